/*
 * Holds the inspector references PopupBase reads: the resizable popup rect, canvas, Ok and Cancel
 * buttons, the bottom button layout and the gesture handler.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class PopupBaseView : MonoBehaviour
    {
        [Header("Popup base")]
        public RectTransform PopupRectTransform;
        public Canvas Canvas;
        public Button ButtonOk, ButtonCancel;
        public RectTransform BottomButtonsLayout;
        
        [ui7.util.AfterTextAttrib("Other")]
        public GUIGesturesHandler5 GestureHandler;
    }
}
