// Written from its callers: the StyledButtonStyle values they name.
global using StyledButtonStyle = ui7.StyledButtonStyle;

namespace ui7
{
    public enum StyledButtonStyle
    {
        Primary,
        Secondary,
    }
}
