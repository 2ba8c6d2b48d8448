/*
 * Sibling handling on snap: Unspecified, the default 0, SnapFirst or SnapLast.
 */
namespace ui6.windows.snap
{
    public enum SnapSiblingHandling
    {
        Unspecified,
        SnapFirst,
        SnapLast
    }
}
