/*
 * A toggle that can be switched on or off, set, flipped, and made interactable or not; IsOn and
 * IsInteractable report its state.
 */
namespace ui5
{
    public interface IToggle5
    {
        void On();
        void Off();
        bool IsOn           { get; }
        bool IsInteractable { get; }
        
        void SetInteractable(bool interactable);
        void SetState(bool        on);
        void Toggle();
    }
}
