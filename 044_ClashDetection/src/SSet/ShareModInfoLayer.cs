/*
 * Shows an info block that toggles between a collapsed text and an expanded text from an arrow
 * button, and sets the block's layout height to match. SetIsOpen switches the arrow state and text
 * visibility and then recomputes the height. A width observer, ticked every frame, recomputes the
 * height while the block is open, because wrapped text gets taller or shorter when the width
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace SSet
{
    public class ShareModInfoLayer : MonoBehaviour
    {
        /// <summary>
        /// Padding added to the measured text height. For example, text measuring 40 gives a
        /// preferred height of 57.
        /// </summary>
        private const float textOffset = 17f;
        [SerializeField] private LayoutElement myElement;
        [SerializeField] private MultiStateButton6 arrowStyles;
        /// <summary>
        /// Height used whenever the block is closed, whatever the collapsed text needs.
        /// </summary>
        [SerializeField] private float minSize;
        [SerializeField] private Text textCollapsed;
        [SerializeField] private Text textExpanded;

        private WidthChangeObserver widthObserver;
        /// <summary>
        /// Kept in step with the arrow state and text visibility only through SetIsOpen.
        /// </summary>
        private bool IsOpen;
        
        private void Awake()
        {
            arrowStyles.OnClick.AddListener(ArrowButton_OnClick);

            var layoutTransform = transform as RectTransform;
            widthObserver = new WidthChangeObserver(layoutTransform);
            widthObserver.OnChanged += WidthObs_OnWidthChanged;
        }

        private void Update()
        {
            // The observer only raises OnChanged from Tick, so width changes are noticed once per
            // frame and no sooner.
            widthObserver.Tick();
        }

        private void WidthObs_OnWidthChanged()
        {
            // While closed the height is the fixed minSize, so a width change cannot alter it.
            if (IsOpen)
            {
                RefreshSize();
            }
        }

        private void ArrowButton_OnClick()
        {
            SetIsOpen(!IsOpen);
        }

        public void SetIsOpen(bool value)
        {
            IsOpen = value;
            // State 1 shows the open arrow and state 0 the closed one.
            arrowStyles.SetState(value ? 1 : 0);
            textCollapsed.gameObject.SetActive(!value);
            textExpanded.gameObject.SetActive(value);

            RefreshSize();
        }
        
        private void RefreshSize()
        {
            var size = minSize;

            if (IsOpen)
            {
                // Measures against the expanded text's current rect, so the result follows the
                // width the layout has given it.
                var rect = textExpanded.rectTransform.rect;
                var constraintSize = new Vector2(rect.width, rect.height);
                size = UIHelperShared.GetPreferredHeight(textExpanded, ref constraintSize) + textOffset;
            }

            myElement.preferredHeight = size;
        }
    }
}
