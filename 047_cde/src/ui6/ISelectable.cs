/*
 * Adds a Select method taking the new selected state as a bool.
 */
namespace ui6
{
    public interface ISelectable : IHasSelectedState
    {
        void Select(bool state);
    }
    
}
