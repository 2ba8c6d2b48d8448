// Written from its callers: a button that can be clicked and switched interactable (UnityButtonAdapter).
namespace ui6
{
    public interface IInteractableButton : IInteractable, IClickable
    {
    }
}
