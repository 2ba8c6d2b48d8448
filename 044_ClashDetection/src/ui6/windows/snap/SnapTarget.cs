/*
 * Drop zones shown while a window is being dragged. SnapTarget wraps one zone's RectTransform and
 * toggles its GameObject. SnapTargetGroup holds four such zones, shows the horizontal and vertical
 * pairs independently, and maps a screen point to the first visible zone under it.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.windows.snap {
    public class SnapTarget:MonoBehaviour {
        [SerializeField] RectTransform rt;
        public RectTransform RectTransform => rt;
        /// <summary>
        /// This uses activeSelf, so a target counts as visible even if an ancestor GameObject is
        /// inactive.
        /// </summary>
        public bool IsVisible => rt.gameObject.activeSelf;

        public void SetVisible(bool value) {
            rt.gameObject.SetActive(value);
        }
    }

    public class SnapTargetGroup:MonoBehaviour {
        [SerializeField] RectTransform rt;
        [SerializeField] SnapTarget left;
        [SerializeField] SnapTarget right;
        [SerializeField] SnapTarget top;
        [SerializeField] SnapTarget bottom;
        public RectTransform RectTransform => rt;

        /// <summary>
        /// The left and right targets always share one visibility flag. Top and bottom share the
        /// other.
        /// </summary>
        public void SetVisible(bool horizontalVisible,bool verticalVisible) {
            left.SetVisible(horizontalVisible);
            right.SetVisible(horizontalVisible);
            top.SetVisible(verticalVisible);
            bottom.SetVisible(verticalVisible);
        }

        /// <summary>
        /// Zones are tested in the order Left, Right, Top, Bottom, so where zones overlap the
        /// earlier one wins. Hidden zones are skipped. Returns null when the point is in no visible
        /// zone.
        /// </summary>
        public SnapPosition? CheckIfDraggedOverTarget(Vector2 mousePos) {
            if(left.IsVisible&&UnityHelpersShared.RectangleContainsScreenPoint(left.RectTransform,mousePos)) {
                return SnapPosition.Left;
            }
            if(right.IsVisible&&UnityHelpersShared.RectangleContainsScreenPoint(right.RectTransform,mousePos)) {
                return SnapPosition.Right;
            }
            if(top.IsVisible&&UnityHelpersShared.RectangleContainsScreenPoint(top.RectTransform,mousePos)) {
                return SnapPosition.Top;
            }
            if(bottom.IsVisible&&UnityHelpersShared.RectangleContainsScreenPoint(bottom.RectTransform,mousePos)) {
                return SnapPosition.Bottom;
            }
            return null;
        }
    }
}
