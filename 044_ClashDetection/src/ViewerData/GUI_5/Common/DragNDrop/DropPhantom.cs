/*
 * A UI marker placed on the upper or lower edge of a drop target to show where a dragged item will
 * land. The screen rect it gets is turned into the parent's local space, and the pixel sizes are
 * scaled down by ui3Scale.
 */
using aux;
using UnityEngine;

namespace ViewerData.GUI_5.Common.DragNDrop
{
    public class DropPhantom : MonoBehaviour, IDropPhantom
    {
        [SerializeField]
        private RectTransform rt = null!;

        public void TryShow(Rect dropAreaScreenRect, bool isBelowArea)
        {
            var screenPoint = dropAreaScreenRect.min;
            var areaRT = rt.parent as RectTransform;
            // If the parent is not a RectTransform or the conversion fails, nothing changes,
            // including whether the marker is visible.
            if (areaRT is {} && UnityHelpersShared.ScreenPointToLocalPointInRectangle(areaRT, screenPoint, UnityHelpersShared.UICamera, out var localPoint))
            {
                gameObject.SetActive(true);
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dropAreaScreenRect.width / UnityHelpersShared.ui3Scale);
                // The screen rect's min is its bottom-left corner, so below keeps that point,
                // while above adds the height in local units: a height of 40 pixels at ui3Scale 2
                // lifts it by 20.
                rt.localPosition = isBelowArea ? localPoint : new Vector2(localPoint.x, localPoint.y + dropAreaScreenRect.height / UnityHelpersShared.ui3Scale);
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
