/*
 * Maps a snap position to a layout and a sibling ordering. Left and Right give a horizontal
 * layout, Top and Bottom a vertical one. Left and Top snap first, Right and Bottom snap last. Any
 * other value gives None or Unspecified.
 */
using ui6.windows.tree;

namespace ui6.windows.snap
{
    public static class SnapPositionExtensions
    {
        public static NodeLayout GetCorrespondingNodeLayout(this SnapPosition snap)
        {
            if (snap == SnapPosition.Left || snap == SnapPosition.Right)
            {
                return NodeLayout.Horizontal;
            }

            if (snap == SnapPosition.Top || snap == SnapPosition.Bottom)
            {
                return NodeLayout.Vertical;
            }

            return NodeLayout.None;
        }

        public static SnapSiblingHandling GetCorrespondingSnapSiblingHandling(this SnapPosition snap)
        {
            if (snap == SnapPosition.Left || snap == SnapPosition.Top)
            {
                return SnapSiblingHandling.SnapFirst;
            }

            if (snap == SnapPosition.Bottom || snap == SnapPosition.Right)
            {
                return SnapSiblingHandling.SnapLast;
            }

            return SnapSiblingHandling.Unspecified;
        }
    }
}
