/*
 * Drag visual that gets the item at drag start, movement deltas while dragging, and a stop call.
 */
using UnityEngine;

namespace ViewerData.GUI_5.Common.DragNDrop
{
    public interface IDragPhantom
    {
        void HandleStartDrag(IDragNDropItem draggingItem);
        void HandleDrag(Vector2 delta);
        void HandleStopDrag();
    }
}
