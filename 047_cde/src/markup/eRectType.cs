/*
 * Three kinds of rectangle-based markup, rect, text and ellipse; RECT is 0 and so the default.
 */
namespace markup
{
    public enum eRectType
    {
        RECT,
        TEXT,
        ELLIPSE
    }
}
