
/*
 * Reports an object's preferred width as a read-only float property.
 */
namespace ui6
{
    public interface IHasPreferredWidth
    {
        float PreferredWidth { get; }
    }
}
