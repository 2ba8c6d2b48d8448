/*
 * Reports, read-only, whether an object is in the multi-selected state.
 */
namespace ui6
{
    public interface IHasMultiSelectedState
    {
        bool IsMultiSelected { get; }
    }
}
