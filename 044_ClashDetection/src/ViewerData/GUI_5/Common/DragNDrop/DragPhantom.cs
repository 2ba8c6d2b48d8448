/*
 * A UI marker that follows the pointer during a drag. HandleStartDrag shows it with the width and
 * vertical position of the dragged item's drop target. HandleDrag adds each delta to a stored
 * local position, and HandleStopDrag hides it and resets that position.
 */
#nullable enable
using UnityEngine;

namespace ViewerData.GUI_5.Common.DragNDrop
{
    public class DragPhantom : MonoBehaviour, IDragPhantom
    {
        [SerializeField]
        private RectTransform rt = null!;

        private Vector2 dragPosition;

        public void Awake()
        {
            // Height is fixed once at startup; only the width is changed per drag.
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, HelperV5.UIElementHeight);
        }

        public void HandleStartDrag(IDragNDropItem draggingItem)
        {
            gameObject.SetActive(true);

            dragPosition = Vector2.zero;
            // Without a drop target rect the phantom keeps its old width and starts from the
            // parent's local origin.
            var targetRT = draggingItem.GetActiveDropTargetRT();
            if (targetRT != null)
            {
                var targetItemWorldCorner = targetRT.position;
                var worldPointInParentLocal = rt.parent.InverseTransformPoint(targetItemWorldCorner);

                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetRT.rect.width);
                // x is 0 so the phantom stays aligned with the list column, and y is the target's
                // pivot in the parent's local space.
                dragPosition = new Vector2(0, worldPointInParentLocal.y);
            }
        }

        public void HandleDrag(Vector2 delta)
        {
            dragPosition += delta;
            // Deltas accumulate, so each delta is an increment, not an offset from the press
            // point.
            rt.localPosition = dragPosition;
        }

        public void HandleStopDrag()
        {
            gameObject.SetActive(false);
            dragPosition = new Vector2();
        }
    }
}
