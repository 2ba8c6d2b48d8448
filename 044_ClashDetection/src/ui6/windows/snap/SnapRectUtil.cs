/*
 * Computes the rectangle shown as a preview when a window is snapped to one side of a tree node.
 * GetSize clamps the preferred size to the width or height the node can spare along the snap axis
 * and takes the node's full extent on the other axis. GetEstimatePosition then places a box of
 * that size against the chosen edge of the node's estimated area. GetPreview combines the two and
 * negates y.
 */
using UnityEngine;
using ui6.windows.tree;

namespace ui6.windows.snap {
    public static class SnapRectUtil {
        public static Rect GetPreview(WindowsNode node,SnapPosition snap,Vector2 preferredSize) {
            var size=GetSize(node,snap,preferredSize);
            var position=GetEstimatePosition(node,snap,size);
            // GetEstimatePosition measures y downward from the top by adding the heights of
            // earlier siblings. Negating it expresses the preview with y pointing up.
            position=new Vector2(position.x,-position.y);
            return new Rect(position,size);
        }

        public static Vector2 GetSize(WindowsNode node,SnapPosition snap,Vector2 preferredSize) {
            var estimateSize=node.GetEstimateSize();
            var width=preferredSize.x;
            var height=preferredSize.y;
            // Example: snapping Left with preferred 400x300, a width resource of 250 and an
            // estimated node size of 800x600 yields 250x600. Snap values that are not listed
            // return preferredSize unchanged.
            if(snap==SnapPosition.Left||snap==SnapPosition.Right) {
                var resourceWidth=node.GetWidthResource();
                if(width>resourceWidth) width=resourceWidth;
                height=estimateSize.y;
            } else if(snap==SnapPosition.Top||snap==SnapPosition.Bottom) {
                var resourceHeight=node.GetHeightResource();
                if(height>resourceHeight) height=resourceHeight;
                width=estimateSize.x;
            }
            return new Vector2(width,height);
        }

        private static Vector2 GetEstimatePosition(WindowsNode node,SnapPosition snap,Vector2 preferredSize) {
            var estimatePosition=node.GetEstimatePosition();
            var estimateSize=node.GetEstimateSize();

            switch(snap) {
                case SnapPosition.Left: return estimatePosition;
                // Right aligns the preview's right edge with the node's right edge. Example:
                // position (100,0), node width 800 and preview width 250 give x = 650. Left and
                // Top keep the node's own origin.
                case SnapPosition.Right: return new Vector2(estimatePosition.x+estimateSize.x-preferredSize.x,estimatePosition.y);
                case SnapPosition.Bottom: return new Vector2(estimatePosition.x,estimatePosition.y+estimateSize.y-preferredSize.y);
            }
            return estimatePosition;
        }
    }
}
