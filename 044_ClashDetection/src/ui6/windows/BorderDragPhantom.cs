/*
 * Shows a rectangle that stands in for a dragged border. HandleStartDrag shows it and sizes and
 * places it over the node. HandleDrag shifts it along one axis from that start point, and
 * HandleStopDrag hides it again.
 */
using ui6.windows.tree;
using UnityEngine;

namespace ui6.windows
{
    public class BorderDragPhantom : MonoBehaviour
    {
        [SerializeField] private RectTransform rt;

        private bool isVertical;
        private Vector2 dragStartPosition;

        public void HandleStartDrag(WindowsNode node, bool isVertical)
        {
            gameObject.SetActive(true);

            this.isVertical = isVertical;
            Vector2 size = node.GetEstimateSize(true);
            Vector2 pivot = node.GetEstimatePosition();
            // The node's estimated y is negated before it is used as the anchored y.
            this.dragStartPosition = new Vector2(pivot.x, -pivot.y);

            this.rt.anchoredPosition = this.dragStartPosition;
            this.rt.sizeDelta = size;
        }

        public void HandleDrag(float accumulatedDelta)
        {
            if (this.isVertical)
            {
                // On a vertical drag only y moves and the delta is subtracted: start y -100 with
                // delta 20 gives -120.
                this.rt.anchoredPosition = new Vector2(this.dragStartPosition.x, this.dragStartPosition.y - accumulatedDelta);
            }
            else
            {
                this.rt.anchoredPosition = new Vector2(this.dragStartPosition.x + accumulatedDelta, this.dragStartPosition.y);
            }
        }

        public void HandleStopDrag()
        {
            gameObject.SetActive(false);
            this.dragStartPosition = default;
        }
    }
}
