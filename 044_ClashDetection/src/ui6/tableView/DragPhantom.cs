/*
 * Floating placeholder shown while an item is dragged. On start it is placed at the dragged item's
 * centre and sized to match it. Each drag delta then moves it, and it is hidden when the drag
 * stops.
 */
using UnityEngine;
using ViewerData.GUI_5.Common.DragNDrop;
using aux;
using ui7;

namespace ui6.tableView
{
    public class DragPhantom : MonoBehaviour, IDragPhantom
    {
        [SerializeField] private RectTransform container;

        public void HandleStartDrag(IDragNDropItem draggingItem)
        {
            var itemRt = draggingItem.GetActiveDragableRT();
            container.position = itemRt.RTGetCenterPositionAsWorldPos();
            container.sizeDelta = new Vector2(itemRt.rect.width, itemRt.rect.height);

            gameObject.SetActive(true);
        }

        public void HandleDrag(Vector2 delta)
        {
            // Deltas are multiplied by ui3Scale before being added to the world position.
            delta *= aux.UnityHelpersShared.ui3Scale;
            transform.position += new Vector3(delta.x, delta.y, 0);
        }

        public void HandleStopDrag()
        {
            gameObject.SetActive(false);
        }
    }
}
