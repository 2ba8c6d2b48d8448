// Written from its callers (GUIProxySettings): the states of a ui.common.ToggleButton, whose state 1 is on.
namespace ui.common
{
    public enum ToggleButtonState
    {
        OFF = 0,
        ON = 1
    }
}
