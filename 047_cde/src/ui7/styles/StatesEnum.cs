namespace ui7.styles
{
    /// <summary>
    /// Visual states of a control; values are explicit so stored numbers stay stable.
    /// </summary>
    public enum StatesEnum
    {
        Default = 0,
        Hover = 1,
        Disabled = 2,
        Selected = 3,
        Focus = 4,
        Error = 5,
        ErrorDisabled = 6,
        // the 044 styled controls' name of the default state
        Normal = Default,
        // the 044 widget controllers' names of the other states
        Presed = Selected,
        Pressed = Selected,
        Active = Focus,
        Focused = Focus,
        Error_Disabled = ErrorDisabled,
        NonInteractable = Disabled,
        NonInteractable_WithError = ErrorDisabled,
        // a disabled look the colour controllers draw like Disabled
        DisabledSafety = 7
    }
}
