/*
 * Exposes a read-only string identifier through the Id property.
 */
namespace ui6
{
    public interface IUniqueData
    {
        public string Id { get; }
    }
}
