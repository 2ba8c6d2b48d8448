/*
 * Side a window snaps to, Left to Bottom valued 0 to 3.
 */
namespace ui6.windows.snap
{
    public enum SnapPosition
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
