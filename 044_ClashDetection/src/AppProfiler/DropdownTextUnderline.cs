/*
 * Keeps an underline as wide as the dropdown element's caption text, recalculated each time the
 * caption changes and capped to fit inside the element.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler {
    public class DropdownTextUnderline : MonoBehaviour
    {
        [SerializeField] private DropdownElement dropdownElement;
        [SerializeField] private Text textCaption;
        [SerializeField] private RectTransform rectTransform;

        float leftOffset = 12;
        RectTransform parentRT;

        private void Awake()
        {
            parentRT = dropdownElement.transform as RectTransform;
            dropdownElement.OnCaptionChanged += OnCaptionChangedHandler;
        }

        private void OnCaptionChangedHandler()
        {
            float captionPreferredWidth = textCaption.GetPreferredWidth();
            // Caps the width at the parent width minus the 12 left offset and 2 more. For example,
            // a preferred width of 300 in a 200-wide element gives 186.
            captionPreferredWidth = Mathf.Min(captionPreferredWidth, parentRT.rect.width - leftOffset - 2);
            // Only the width changes; the current height is kept.
            rectTransform.sizeDelta = new Vector2(captionPreferredWidth, rectTransform.rect.height);
        }
    }
}
