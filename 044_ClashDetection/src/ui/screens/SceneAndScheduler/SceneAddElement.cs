/*
 * One text cell in a scene row: it sets its text, alignment, width and x position, and maps hover
 * and selection to a color state.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

namespace ui.screens.SceneAndScheduler
{
    public class SceneAddElement : MonoBehaviour
    {
        [SerializeField] Text Text;
        [SerializeField] ColorMultistate5 colorMultistate;

        private RectTransform rectTransform;

        private bool isHover;
        private bool isSelected;

        public float width => rectTransform.rect.width;

        void Awake()
        {
            rectTransform = transform as RectTransform;
        }

        public void SetTextAlign(bool leftSide)
        {
            Text.alignment = leftSide ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
        }

        public void SetPosition(float x)
        {
            // The cell's y is always reset to 0, so cells sit on the row's baseline.
            rectTransform.anchoredPosition = new Vector2(x, 0);
        }

        public void SetText(string str)
        {
            Text.text = str;
        }

        public void SetWidth(float w)
        {
            Vector2 sd = rectTransform.sizeDelta;
            sd.x = w;
            // Height is reset to the shared element height along with the width.
            sd.y = HelperV5.UIElementHeight;
            rectTransform.sizeDelta = sd;
        }

        public void SetIsHover(bool hover)
        {
            isHover = hover;
            RefreshState();
        }

        public void SetIsSelected(bool selected)
        {
            isSelected = selected;
            RefreshState();
        }

        private void RefreshState()
        {
            // Hover outranks selection: state 2 when hovered, otherwise 1 when selected, otherwise
            // 0.
            colorMultistate.State = isHover ? 2 : (isSelected ? 1 : 0);
        }
    }

}
