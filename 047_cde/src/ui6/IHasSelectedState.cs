
/*
 * Reports selection read-only; ISelectable extends it with a Select method.
 */
namespace ui6
{
    public interface IHasSelectedState
    {
        bool IsSelected { get; }
    }
    
}
