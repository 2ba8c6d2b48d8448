/*
 * Exposes a read-only filter string; unlike IStringFilterable it has no filtered flag.
 */
namespace ui6
{
    public interface IFilterableByString
    {
        string filterString { get; }
    }
}
