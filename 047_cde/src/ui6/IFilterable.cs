/*
 * Marks an object whose filtered flag callers can both read and set.
 */
namespace ui6
{
    public interface IFilterable
    {
        bool isFiltered { get; set; }
    }
}
