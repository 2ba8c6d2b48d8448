/*
 * Exposes an object's height as a read-only float property.
 */
namespace ui6
{
    public interface IHasHeight
    {
        float height { get; }
    }
}
