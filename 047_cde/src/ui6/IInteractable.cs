/*
 * Lets callers read and change whether an object is interactable.
 */
namespace ui6
{
    public interface IInteractable
    {
        bool Interactable { set; get; }
    }
}
