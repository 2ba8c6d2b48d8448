/*
 * Horizontal text alignment; Left is 0 and so the default.
 */
namespace markup
{
    public enum TextAlignmentEnum
    {
        Left,
        Center,
        Right,
    }
}
