/*
 * Main cell of a regular object-tree row. Refresh binds an ObjectsTreeNodeRegular and works out
 * the icon colour, name style, indentation, folder arrows and selection markers from the node's
 * flags, then passes the node to NodeAnimation. Clicks, right clicks, double clicks and expand
 * clicks are each raised again as events with no arguments, so the owner acts on the node it
 * bound. The preferred width is measured once and cached until BeforeRelease clears it for pooled
 * reuse.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;

namespace V50
{
    public class ObjectsTreeElementViewMain : BaseView5
    {
        [SerializeField] RectTransform widthLayoutRect;
        [SerializeField] ZText nameLabel;
        [SerializeField] Button areaButton;
        [SerializeField] DoubleClickButton areadButton;
        [SerializeField] RightClickArea rightClickArea;

        [Header("toggle folder")]
        [SerializeField] ToggleActive5 expandToggleContainer;
        [SerializeField] Button expandBtn;
        [SerializeField] GameObject arrowRight;
        [SerializeField] GameObject arrowDown;

        [Space]
        [SerializeField] Image objectTypeImage;
        [SerializeField] Toggle5 selectedToggle;

        [SerializeField] Toggle5 childSelectedToggle;
        [SerializeField] Toggle5 childSelectedToggle_top;

        [SerializeField] LayoutElement leftOffset;

        [SerializeField] MultiStateButton6 nameStyleButton;
        [SerializeField] NodeAnimation animationComponent;

        /// <summary>
        /// Cached layout measurement; null means it has not been measured since the last release.
        /// </summary>
        float? lastPreferredWidth;

        public event Action OnAreaClick;
        public event Action OnAreaRightClick;
        public event Action OnAreaDoubleClick;
        public event Action OnExpandClick;

        private void Awake()
        {
            // These handlers are added once in Awake and never removed here, so a pooled instance
            // keeps them when it is reused; subscribers to the public events must manage their own
            // subscriptions.
            areaButton.onClick.AddListener(HandleAreaClicked);
            rightClickArea.onRightClick += RightClickArea_onRightClick;
            areadButton.onDoubleClick.AddListener(HandleAreaDoubleClicked);
            expandBtn.onClick.AddListener(HandleExpandClick);
        }

        ObjectsTreeNodeRegular node;
        public void Refresh(ObjectsTreeNodeRegular node)
        {
            this.node = node;
            RefreshVisuals(node);
            NodeAnimation.RefreshAnimation(node, animationComponent);
        }

        void RefreshVisuals(ObjectsTreeNodeRegular node)
        {
            bool isSelected = node.IsSelected;
            bool isRequired = node.IsRequredInHierarchy;
            bool isHidden = node.IsHiddenInHierarchy;
            // A head node that has not loaded yet is drawn like a hidden node.
            bool isLoading = node.IsHead && !node.IsLoaded;

            Color color = ColorsDef.objectsTreeRegularIcon;
            // Hidden or loading takes priority over required; the regular icon colour is used only
            // when neither applies.
            if (isHidden || isLoading)
            {
                color = ColorsDef.objectsTreeHiddenIcon;
            }
            else if (isRequired)
            {
                color = ColorsDef.objectsTreeRequiredIcon;
            }
            objectTypeImage.color = color;

            // Name style states: 0 plain, 1 selected, 2 hidden or loading, 3 hidden or loading and
            // selected, 4 required. Required wins over selection: a required selected node gets 4,
            // while a hidden selected node gets 3.
            nameStyleButton.SetState(
                isHidden || isLoading
                    ? (isSelected ? 3 : 2)
                    : isRequired ? 4
                    : isSelected ? 1
                    : 0);
            // A null name is shown as empty text.
            nameLabel.text = node.NormeraName ?? "";

            var isExpanded = node.IsExpanded;
            // Indentation is set as the minimum width of the spacer element, taken from the node's
            // offset.
            leftOffset.minWidth = node.offset;
            RefreshFolderToggle(node.IsFolder, isExpanded);
            selectedToggle.SetState(isSelected);
            // The marker for selected children shows only on a folder that is collapsed and has at
            // least one selected child.
            var showChildSelectedToggle = node.IsFolder && ((isExpanded == false) && node.IsAnyChildSelected);
            childSelectedToggle.SetState(showChildSelectedToggle);
            RefreshObjectIconType(node);
        }

        public bool HasSelectionBorders()
        {
            // Reads the marker state set in RefreshVisuals, so the result depends on the last
            // Refresh.
            return childSelectedToggle.IsOn;
        }

        public void RefreshSelectionBorders(bool elementAboveHasBorderSelection)
        {
            // A top border is drawn only on the first row of a run of marked rows. For three
            // marked folders in a row, only the first gets it, because each later row sees that
            // the row above is marked.
            childSelectedToggle_top.SetState(HasSelectionBorders() && (elementAboveHasBorderSelection == false));
        }

        public void SetHeight(int elemHeight)
        {
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
        }

        private void RefreshObjectIconType(ObjectsTreeNodeRegular node)
        {
            objectTypeImage.sprite = node.Icon;
        }

        void RefreshFolderToggle(bool isFolder, bool isOpen)
        {
            expandToggleContainer.SetState(isFolder);
            // Arrows are updated only for folders; for other nodes the arrow objects are left
            // unchanged.
            if (isFolder)
            {
                arrowRight.SetActive(!isOpen);
                arrowDown.SetActive(isOpen);
            }
        }

        private void HandleExpandClick()
        {
            OnExpandClick?.Invoke();
        }

        private void HandleAreaClicked()
        {
            OnAreaClick?.Invoke();
        }

        private void RightClickArea_onRightClick()
        {
            OnAreaRightClick?.Invoke();
        }

        private void HandleAreaDoubleClicked()
        {
            OnAreaDoubleClick?.Invoke();
        }

        public override void BeforeRelease()
        {
            base.BeforeRelease();
            // Stops the animation and drops the cached width, so a reused instance measures again
            // for its next node.
            animationComponent.StopIt();
            lastPreferredWidth = null;
        }

        public float GetPreferredWidth()
        {
            // Measured on the first call and reused until BeforeRelease clears it.
            if (lastPreferredWidth == null)
            {
                lastPreferredWidth = LayoutUtility.GetPreferredWidth(widthLayoutRect);
            }
            return lastPreferredWidth.Value;
        }
    }
}
