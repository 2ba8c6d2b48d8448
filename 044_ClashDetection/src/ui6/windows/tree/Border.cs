/*
 * Window tree borders valued 0 to 3, in the same order as SnapPosition.
 */
namespace ui6.windows.tree
{
    public enum Border
    {
        Left = 0,
        Right = 1,
        Top = 2,
        Bottom = 3
    }
}
