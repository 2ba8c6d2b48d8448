/*
 * Gives indexed read-only access to a counted collection of T elements.
 */
namespace ui6
{
    public interface IElementsHolderGeneric<T>
    {
        int Count { get; }
        T Get(int i);
    }
}
