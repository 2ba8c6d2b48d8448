/*
 * Kinds of markup layer, sheet or image; SHEET is 0 and so the default.
 */
namespace markup
{
    public enum MarkupLayerType
    {
        SHEET,
        IMAGE
    }
}
