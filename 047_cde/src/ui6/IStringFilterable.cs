/*
 * A filterable object that also exposes its own read-only filter string.
 */
namespace ui6
{
    public interface IStringFilterable:IFilterable
    {
        string filterString { get; }
    }
}
