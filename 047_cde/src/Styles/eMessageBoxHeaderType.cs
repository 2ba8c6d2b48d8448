/*
 * Declares eMessageBoxHeaderType, with None as zero and Info through Success counting upward.
 */
namespace Styles;

public enum eMessageBoxHeaderType
{
    None,
    Info,
    Error,
    Warning,
    Confirmation,
    Success
}
