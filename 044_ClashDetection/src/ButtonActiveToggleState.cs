// Written from its callers: the states SuperTopToolbar gives its mode buttons (MultistateButton.CurrentState;
// a ToggleButton is on at 1), OPENED for the mode shown with no issue open.
public static class ButtonActiveToggleState
{
    public const int OFF = 0;
    public const int ON = 1;
    public const int OPENED = 2;
}
