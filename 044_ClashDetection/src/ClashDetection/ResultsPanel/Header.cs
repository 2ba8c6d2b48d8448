/*
 * Unity view for one additional column header. It positions and sizes its RectTransform, shows a
 * caption and an optional tooltip, and relays sort clicks as OnSortAreaClicked. It also answers
 * hit tests for its presenter: whether the pointer is on the resize border or on the body, and
 * which half of the header a dragged point falls on.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class Header : MonoBehaviour
    {
        private const float SortButtonWidth = 24f;


        [SerializeField] private RectTransform RectTransform;
        [SerializeField] private Text NameCaption;
        [SerializeField] private LayoutElement NameCaptionLayoutElement;
        [SerializeField] private Button SortClickArea;
        [SerializeField] private RectTransform RightBorderRT;
        [SerializeField] private StaticTooltip staticTooltip;
        [SerializeField] private HeaderLayout layout;

        public float PositionX => RectTransform.anchoredPosition.x;

        public event System.Action OnSortAreaClicked; 
        
        private void Awake()
        {
            // The lambda reads OnSortAreaClicked at click time, so handlers subscribed after Awake
            // are still reached.
            SortClickArea.onClick.AddListener(() => { OnSortAreaClicked?.Invoke(); });
        }

        public void SetPosition(Vector2 pos)
        {
            // Assigns only when the position actually differs, so repeated calls with the same
            // value leave the transform untouched.
            if(RectTransform.anchoredPosition != pos)
            RectTransform.anchoredPosition = pos;
        }

        public void SetWidth(float value)
        {
            RectTransform.sizeDelta = new Vector2(value, RectTransform.sizeDelta.y);
        }
        public void SetName(string value)
        {
            NameCaption.text = value;
            layout.CallRefresh();
        }
        public void SetTooltip(string caption)
        {
            // A null or empty caption disables the tooltip component.
            staticTooltip.enabled = !string.IsNullOrEmpty(caption);
            staticTooltip.SetText(caption);
        }


        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            // The border is tested first, so a point inside both the border and the body counts as
            // a resize target.
            if(UnityHelpersShared.RectangleContainsUIPoint(RightBorderRT, mousePos))
                return eHeaderGestureConsumer.HeaderBorder;
            if(UnityHelpersShared.RectangleContainsUIPoint(RectTransform, mousePos))
                return eHeaderGestureConsumer.HeaderBody;
            return eHeaderGestureConsumer.None;
        }


        public eHeaderDropSide GetDropSide(Vector2 pos)
        {
            if (!UnityHelpersShared.RectangleContainsScreenPoint(RectTransform, pos))
            {
                return eHeaderDropSide.None;
            }
            
            // Right when the point lies past the world x plus half the rect width; a point exactly
            // on that line counts as Left. This check uses the screen-point helper, while the
            // hover test uses the UI-point helper.
            return RectTransform.position.x + RectTransform.rect.width * 0.5f < pos.x
                ? eHeaderDropSide.Right
                : eHeaderDropSide.Left;
        }
    }
}
