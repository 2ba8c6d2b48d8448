/*
 * Draws a rectangle that stands in for a window while it is dragged. HandleStartDrag captures the
 * window's estimated size and position, and HandleDrag accumulates deltas and moves it. HandleSnap
 * shows a snap preview rect instead, and HandleStopDrag hides it and resets the state.
 */
using ui6.windows.tree;
using UnityEngine;
namespace ui6.windows
{
    public class WindowDragPhantom : MonoBehaviour
    {
        [SerializeField] RectTransform rt;
        Vector2 dragPosition;
        Vector2 sourceSize;
        public void HandleStartDrag(IPanel3D_UI draggingWindow)
        {
            gameObject.SetActive(true);
            WindowsNode node = draggingWindow.Node;
            sourceSize = node.GetEstimateSize(true);
            Vector2 sourcePosition = node.GetEstimatePosition();
            // The estimate's y is negated before it is used as the starting anchoredPosition.
            dragPosition = new Vector2(sourcePosition.x, -sourcePosition.y);
        }
        public void HandleDrag(Vector2 delta)
        {
            dragPosition += delta;
            rt.anchoredPosition = dragPosition;
            // The source size is reapplied on every drag step, so once no snap target is hit, the
            // phantom returns from a preview size to the window's own size.
            rt.sizeDelta = sourceSize;
        }
        public void HandleSnap(Vector2 snapPosition, Vector2 snapSize)
        {
            rt.anchoredPosition = snapPosition;
            rt.sizeDelta = snapSize;
        }
        public void HandleStopDrag()
        {
            gameObject.SetActive(false);
            dragPosition = new Vector2();
            sourceSize = new Vector2();
        }
    }
}
