/*
 * Draws one row of a tree view, with a caption, an icon, an expand toggle and a selection
 * highlight. Awake turns the row and expand-area button clicks into the OnClicked and
 * OnExpandAreaClicked events. Refresh indents the row by raising the layout group's left padding
 * for each hierarchy level. SetIsExpanded swaps the expanded and collapsed glyphs.
 * GetPreferredWidth measures a caption without a spawned row, so row widths can be computed for
 * rows that are off screen.
 */
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.treeView
{
    public class ElementView : BaseView5
    {
        /// <summary>
        /// Left padding of a level-0 row; each level adds hierarchyLevelOffset.
        /// </summary>
        private const int defaultLeftOffset = 8;
        private const int hierarchyLevelOffset = 12;

        [SerializeField] protected InteractableBehaviour interactableBehaviour;
        [SerializeField] private Button clickArea;
        [SerializeField] private ExpandArea expandArea;
        [SerializeField] private Text caption;
        [SerializeField] private Image icon;
        [SerializeField] private HorizontalLayoutGroup layoutGroup;
        [SerializeField] private SelectableBehaviour selectableBehaviour;

        [Header("Layout")]
        [SerializeField] private float captionLeftOffset = 60;
        [SerializeField] private float captionRightOffset = 8;
        
        public RectTransform Container => thisContainer;

        public event System.Action OnClicked;
        public event System.Action OnExpandAreaClicked;

        protected virtual void Awake()
        {
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
            expandArea.ClickArea.onClick.AddListener(() => OnExpandAreaClicked?.Invoke());
        }

        public void Refresh(string caption, Sprite icon, int hierarchyLevel)
        {
            this.caption.text = caption;
            this.icon.sprite = icon;
            // Example: hierarchyLevel 2 gives a left padding of 8 + 2 * 12 = 32.
            layoutGroup.padding.left = defaultLeftOffset + hierarchyLevel * hierarchyLevelOffset;
        }

        public void SetIsExpanded(bool value)
        {
            expandArea.Refresh(value);
        }

        public void SetIsExpandButtonVisible(bool value)
        {
            // Hides only the button, while SetIsExpandButtonContainerActive toggles the whole
            // expand area.
            expandArea.ClickArea.gameObject.SetActive(value);
        }

        public void SetIsExpandButtonContainerActive(bool value)
        {
            expandArea.Container.SetActive(value);
        }

        public void SetIsSelected(bool value)
        {
            selectableBehaviour.SetSelected(value, false);
        }

        /// <summary>
        /// Deselects the row before it goes back to the pool, so a reused instance does not show up
        /// selected.
        /// </summary>
        public override void BeforeRelease()
        {
            base.BeforeRelease();
            SetIsSelected(false);
        }

        public float GetPreferredWidth(string caption, int hierarchyLevel)
        {
            // Example: level 1 with offsets 60 and 8 gives 12 + 60 + 8 = 80 plus the measured text
            // width.
            return (hierarchyLevel) * hierarchyLevelOffset
                   + captionLeftOffset + captionRightOffset
                   + HelperV5.CalculateCaptionWidth(this.caption, caption);
        }

        
        [System.Serializable]
        private struct ExpandArea
        {
            public GameObject Container;
            public Button ClickArea;
            public GameObject ExpandedView;
            public GameObject CollapsedView;

            /// <summary>
            /// Exactly one of the two glyph objects is active after this call.
            /// </summary>
            public void Refresh(bool isExpanded)
            {
                ExpandedView.gameObject.SetActive(isExpanded);
                CollapsedView.gameObject.SetActive(!isExpanded);
            }
        }
    }
}
