/*
 * Holds the popup's scene references and drives its three text areas. The current-tags caption
 * collapses to a set number of lines and has an expand toggle. The pending add and remove lists
 * are each hidden when their text is empty. Awake configures the dropdown's bottom bar and the
 * starting state, and Reset restores an empty state after a session closes.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.UI;
using ui7.styles;
using common;

namespace documents.v2.infoPanel.multiEditTags
{
    public class MultiEditTagsPopupView : PopupBaseView
    {
        public CurrentTags CurrentTagsGroup;
        public Group AddTagsGroup;
        public Group RemoveTagsGroup;
        public TagsPickerDropdown Dropdown;
        public ElementView DropdownItemPrefab;

        /// <summary>
        /// The clear-selection button is hidden. The current-tags block is initialised here so its
        /// line heights are known before the first Refresh.
        /// </summary>
        private void Awake()
        {
            Dropdown.SetBottomBarButtonsActive(false, true, true);
            Dropdown.SetClearSelectionButtonActive(false);

            CurrentTagsGroup.Init();
            AddTagsGroup.Refresh(null);
            RemoveTagsGroup.Refresh(null);
        }

        public void Reset()
        {
            AddTagsGroup.Refresh(Enumerable.Empty<string>());
            RemoveTagsGroup.Refresh(Enumerable.Empty<string>());
            CurrentTagsGroup.Refresh(string.Empty);
        }

        [System.Serializable]
        public class CurrentTags
        {
            [SerializeField]
            private LayoutElement contentLayout;
            [SerializeField]
            private float collapsedViewLinesCount = 3;
            [SerializeField]
            private GameObject noTagsView;
            [SerializeField]
            private Text caption;

            public Button ExpandCollapseButton;
            public Image ExpandCollapseIcon;
            public Text ExpandCollapseButtonCaption;
            [SerializeField]
            private Sprite expandedSprite;
            [SerializeField]
            private Sprite collapsedSprite;
            [SerializeField]
            private SemanticLink tagsNumCaptionColor;

            private float prefHeight;
            private float collapsedHeight;
            private float lineHeight;
            private bool isExpanded;
            private string tagsNumCaptionColorCode;

            /// <summary>
            /// Built once from the semantic color as "#RRGGBB" without alpha, then reused.
            /// </summary>
            public string TagsNumCaptionColorCode
            {
                get
                {
                    if (tagsNumCaptionColorCode.IsNullOrEmpty()) {
                        tagsNumCaptionColorCode = "#" + ColorUtility.ToHtmlStringRGB(tagsNumCaptionColor.GetColor());
                    }
                    return tagsNumCaptionColorCode;
                }
            }

            /// <summary>
            /// The collapsed height is measured now and again whenever the UI DPI scale changes,
            /// since line height depends on that scale.
            /// </summary>
            public void Init()
            {
                ExpandCollapseButton.onClick.AddListener(() => SetIsExpanded(!isExpanded));
                RefreshCollpasedHeight();
                RetinaSupport.OnUiDPIScaleWasChanged += RefreshCollpasedHeight;
            }

            /// <summary>
            /// The measured height is raised to at least one line. If it fits within the collapsed
            /// height, the block collapses and the button hides; otherwise the current expanded
            /// state is kept and the button shows. Example: a 20 line with 3 collapsed lines gives
            /// 60, so a 90-high caption shows at 60 or 90, while a 40-high caption shows at 40.
            /// </summary>
            public void Refresh(string tagsCaption)
            {
                caption.text = tagsCaption;
                RefreshNoTagsView();
                prefHeight = HelperV5.CalculateCaptionHeight(caption, tagsCaption);
                prefHeight = Mathf.Max(prefHeight, lineHeight);
                if (prefHeight <= collapsedHeight)
                {
                    SetIsExpanded(false);
                }
                else
                {
                    RefreshHeight();
                }
                ExpandCollapseButton.gameObject.SetActive(prefHeight > collapsedHeight);
            }

            public void SetIsExpanded(bool value)
            {
                isExpanded = value;
                ExpandCollapseIcon.sprite = value ? expandedSprite : collapsedSprite;
                ExpandCollapseButtonCaption.text = value ? "Show less".LocalizeString() : "Show more".LocalizeString();
                RefreshHeight();
            }

            private void RefreshHeight()
            {
                if (prefHeight <= collapsedHeight)
                {
                    contentLayout.minHeight = prefHeight;
                    return;
                }
                contentLayout.minHeight = isExpanded ? prefHeight : collapsedHeight;
            }
            /// <summary>
            /// Measures one line with a single character in a 100-wide box, then multiplies by the
            /// serialized line count.
            /// </summary>
            private void RefreshCollpasedHeight()
            {
                lineHeight = HelperV5.CalculateCaptionHeight(caption, "1", new Vector2(100f, 0f));
                collapsedHeight = lineHeight * collapsedViewLinesCount;
            }

            /// <summary>
            /// An empty caption swaps in the no-tags placeholder.
            /// </summary>
            private void RefreshNoTagsView()
            {
                if (caption.text.IsNullOrEmpty())
                {
                    noTagsView.SetActive(true);
                    caption.gameObject.SetActive(false);
                }
                else
                {
                    noTagsView.SetActive(false);
                    caption.gameObject.SetActive(true);
                }
            }
        }

        [System.Serializable]
        public struct Group
        {
            public GameObject ContentContainer;
            public Text Content;
            public Button EditButton;

            /// <summary>
            /// The container is hidden whenever the joined text is empty.
            /// </summary>
            public void Refresh(IEnumerable<string> tags)
            {
                Content.text = aux.ListUtil.FormString(tags);
                ContentContainer.SetActive(!string.IsNullOrEmpty(Content.text));
            }
        }
    }
}
