/*
 * Holds its own normal, hover and passive colour sets and applies the one for the requested state
 * to a single Element, as called by GroupStyleController. Each set's text colour goes to the
 * element's labelColor and its background colour to backgroundColor. A missing element is ignored.
 */
namespace ui.common
{
    using UnityEngine;

    public class GroupStyleControllerElement : MonoBehaviour
    {
        [SerializeField]
        private Element visibleElement;
        [SerializeField]
        private StyleController.StyleData styleData;
        
        public void SetNormalStyle()
        {
            this.SetStyle(styleData.normal);
        }

        public void SetHoverStyle()
        {
            this.SetStyle(styleData.hover);
        }

        public void SetPassiveStyle()
        {
            this.SetStyle(styleData.passive);
        }

        private void SetStyle(StyleController.StyleSet set)
        {
            this.SetColor(set.text, set.background);
        }

        private void SetColor(Color labelColor, Color backgroundColor)
        {
            if (this.visibleElement == null)
            {
                return;
            }

            // The style's normal text colour is also set to white on every state change, whatever
            // the chosen set holds.
            this.visibleElement.labelColor = labelColor;
            this.visibleElement.backgroundColor = backgroundColor;
            this.visibleElement.Style.normal.textColor = Color.white;
        }
    }
}
