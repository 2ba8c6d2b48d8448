/// <summary>
/// An iGUIToggleButton that adds one public integer field, state.
/// </summary>
public class iGUIRadioButton : iGUIToggleButton
{
    public int state;
}
