/*
 * Exposes an object's width as a read-only float property.
 */
namespace ui6
{
    public interface IHasWidth
    {
        float width { get; }
    }
}
