/*
 * Exposes the RectTransforms a drag-and-drop item uses when dragged and as a drop target.
 */
using UnityEngine;

namespace ViewerData.GUI_5.Common.DragNDrop
{
    public interface IDragNDropItem
    {
        RectTransform GetActiveDragableRT();
        RectTransform GetActiveDropTargetRT();
    }
}
