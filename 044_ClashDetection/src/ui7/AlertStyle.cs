// Written from its callers: the AlertStyle values they name.
global using AlertStyle = ui7.AlertStyle;

namespace ui7
{
    public enum AlertStyle
    {
        Error,
        Info,
        Success,
        Warning,
    }
}
