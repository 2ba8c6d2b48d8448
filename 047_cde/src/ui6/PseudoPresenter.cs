using UnityEngine;

namespace ui6 {

    /// <summary>
    /// Renders a non-interactable ui element
    /// </summary>
    public class PseudoPresenter : IDrawableCustomHeight {
        /// <summary>
        /// Without visibility control the element is always treated as present.
        /// </summary>
        public bool IsViewExist { 
            get {
                if (!controlVisibility) {
                    return true;
                }
                return uiElement.gameObject.activeSelf;
            }
        }
        public bool isFiltered { get; set; }
        /// <summary>
        /// Initial height of the element, can be changed with <see cref="SetHeight"/>
        /// </summary>
        public float height { get; private set; }

        public PseudoPresenter(RectTransform uiElement, bool controlVisibility = false) { 
            this.uiElement = uiElement;
            // Height is taken from the rect once. Later layout changes are not picked up unless
            // SetHeight is called.
            height = uiElement.rect.height;
            this.controlVisibility = controlVisibility;
        }

        /// Set height of <see cref="height"/> and UI element itself to make it
        /// more flexible
        public void SetHeight(float height)
        {
            this.height = height;
            // Resizes vertically and keeps the current anchors.
            uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        public void Create(Transform parent) {
            if (controlVisibility) {
                // Only with controlVisibility does this presenter show and hide the element.
                uiElement.gameObject.SetActive(true);
            }
        }

        public void Release() {
            if (controlVisibility) {
                uiElement.gameObject.SetActive(false);
            }
        }

        public void SetPosition(float x, float y) {
            // y is a downward offset, while anchoredPosition y points up, so it is negated.
            uiElement.anchoredPosition = new Vector2(x, -y);
        }

        // Element which is rendered on screen
        RectTransform uiElement;

        /// True if the UI element should be shown beforehand and
        /// hidden afterwards, false if something else controls it.
        bool controlVisibility;
    }

}
