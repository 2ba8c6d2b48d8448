/*
 * Adds a Toggle method taking the new toggled state as a bool.
 */
namespace ui6
{
    public interface ITogglable : IHasToggleState
    {
        void Toggle(bool state);
    }
}
