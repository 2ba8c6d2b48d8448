/*
 * Declares eButtonStyle, whose nine styles are numbered zero through eight in the order listed.
 */
namespace Styles;

public enum eButtonStyle
{
    Primary,
    Secondary,
    Tetriary,
    LowPriority,
    Success,
    Support,
    Danger,
    OnDarkBg,
    SecondaryRed
}
