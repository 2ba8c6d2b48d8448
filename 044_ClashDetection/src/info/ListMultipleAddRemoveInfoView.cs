/*
 * Renders one info field as up to three text blocks: a main list of element captions with counts,
 * and lists of elements to add and to remove. Refresh takes a MultiAddRemoveList, sets the warning
 * and background through ConsumeBaseData, and picks which blocks are visible. It then fills each
 * visible block and stores the click and tick callbacks. Last, it shows the expand toggle only if
 * some visible block's text would not fit when collapsed. SetTotalAvailableWidth gives every block
 * the width that check uses, so call it before Refresh; otherwise the estimate uses a width of 0.
 */
using System;
using System.Text;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using LayoutElement = UnityEngine.UI.LayoutElement;

namespace info
{
    public class ListMultipleAddRemoveInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.MultiAddRemoveList>
    {
        //---   PROPERTIES   ---//

        public bool Visible { get => holder.activeSelf; set => holder.SetActive(value); }
        /// <summary>
        /// The field name is ignored; this view has no label for it.
        /// </summary>
        string IInfoFieldView.FieldName { set { } }

        //---   FIELDS   ---//

        [SerializeField] private GameObject holder = default;
        [SerializeField] private Image bg = default;
        /// <summary>
        /// Active only when all three lists (counts, to-add, to-remove) are null or empty.
        /// </summary>
        [SerializeField] private GameObject emptyView = default;
        /// <summary>
        /// Shows the captions from elementsCountDict; visible only while there are no add or remove
        /// elements.
        /// </summary>
        [SerializeField] private ViewBlock mainView = default;
        [SerializeField] private ViewBlock toAddView = default;
        [SerializeField] private ViewBlock toRemoveView = default;
        /// <summary>
        /// Holder of the expand toggle; RefreshExpandedToggleState shows it only when some visible
        /// label overflows its collapsed height.
        /// </summary>
        [SerializeField] private RectTransform expandBtnHolder = default;
        [SerializeField] private ToggleButton6 expandBtn = default;
        [SerializeField] private ToggleButton6 addBtn = default;
        [SerializeField] private ToggleButton6 removeBtn = default;
        /// <summary>
        /// Handed to the add click handler, so it gets the button's inner RectTransform rather than
        /// the button itself.
        /// </summary>
        [SerializeField] private RectTransform addBtnInternalRT = default;
        [SerializeField] private RectTransform removeBtnInternalRT = default;

        [Space]
        [SerializeField] private GameObject warningHolder = default;
        [SerializeField] private StaticTooltip warningTooltip = default;
        [SerializeField] private Button warningBtn = default;

        /// <summary>
        /// These callbacks come from the last Refresh; Clear resets the expand, add, remove and
        /// tick ones to null.
        /// </summary>
        private InfoFieldButtonClickDelegate OnAddClick;
        private InfoFieldButtonClickDelegate OnRemoveClick;
        private WarningButtonClickDelegate WarningClickHandler;

        private Action OnExpandClick;
        /// <summary>
        /// Runs once per frame from Update while it is set.
        /// </summary>
        private Action OnTick;

        //---   UNITY   ---//

        private void Awake()
        {
            // The buttons forward to private handlers, so the callbacks can be swapped on each
            // Refresh without adding listeners again.
            expandBtn.OnClick.AddListener(ExpandBtn_OnClick);
            addBtn.OnClick.AddListener(AddBtn_OnClick);
            removeBtn.OnClick.AddListener(RemoveBtn_OnClick);
            warningBtn.onClick.AddListener(WarningBtn_OnClick);
        }

        private void Update()
        {
            OnTick?.Invoke();
        }

        //---   METHODS  ---//

        public void SetTotalAvailableWidth(float availableWidth)
        {
            // Only stored in each block; it is read later when CheckLabelWillShorten estimates
            // free space.
            mainView.SetTotalAvailableWidth(availableWidth);
            toAddView.SetTotalAvailableWidth(availableWidth);
            toRemoveView.SetTotalAvailableWidth(availableWidth);
        }

        public void Refresh(IssueInfoData.MultiAddRemoveList refreshData)
        {
            // Runs first so the warning state is current; the background it sets is replaced
            // further down.
            ConsumeBaseData(refreshData.baseData);

            var isExpanded = refreshData.isExpanded;
            expandBtn.SetState(isExpanded);
            
            // A null collection counts the same as an empty one (see IsNullOrEmpty).
            var hasMainElements = !IsNullOrEmpty(refreshData.elementsCountDict);
            var hasElementsToAdd = !IsNullOrEmpty(refreshData.elementsToAdd);
            var hasElementsToRemove = !IsNullOrEmpty(refreshData.elementsToRemove);
            var anyDiffElements = hasElementsToAdd || hasElementsToRemove;
            var hasAnyElements = hasMainElements || anyDiffElements;

            emptyView.SetActive(!hasAnyElements);

            // Any add or remove entry hides the main list. For example, 2 main entries and 1 entry
            // to add show only the to-add block, with the highlighted background.
            mainView.Visible = hasMainElements && !anyDiffElements;

            if (mainView.Visible)
            {
                var mainElements = GetMainCaption(refreshData.elementsCountDict, refreshData.maxElementsCount);
                mainView.Refresh(mainElements, isExpanded);
            }

            toAddView.Visible = hasElementsToAdd;

            if (toAddView.Visible)
            {
                // The diff lists are turned into text by ListUtil.FormString; only the main list
                // uses the count format from GetMainCaption.
                var elementsToAdd = ListUtil.FormString(refreshData.elementsToAdd);
                toAddView.Refresh(elementsToAdd, isExpanded);
            }

            toRemoveView.Visible = hasElementsToRemove;

            if (toRemoveView.Visible)
            {
                var elementsToRemove = ListUtil.FormString(refreshData.elementsToRemove);
                toRemoveView.Refresh(elementsToRemove, isExpanded);
            }

            // The open state and the blocked state are set separately, so a button can show as
            // open while it cannot be clicked.
            addBtn.SetState(refreshData.isAddOpen);
            removeBtn.SetState(refreshData.isRemoveOpen);

            addBtn.SetInteractable(!refreshData.isAddBlocked);
            removeBtn.SetInteractable(!refreshData.isRemoveBlocked);

            // This keeps the selection colour set in ConsumeBaseData and also highlights the
            // background when there is any diff.
            var bgColor = (anyDiffElements || refreshData.baseData.showSelectionBackground) ? ColorsDef.lightBlueInfo : Color.white;
            bg.color = bgColor;

            // Replaced on every Refresh, so the buttons always call the handlers from the latest
            // data.
            OnExpandClick = refreshData.OnExpandClick;
            OnAddClick = refreshData.OnAddClick;
            OnRemoveClick = refreshData.OnRemoveClick;
            OnTick = refreshData.OnTick;

            // Must run after the Visible flags above are set, because the overflow check reads
            // them.
            RefreshExpandedToggleState(refreshData.isExpanded);
        }

        private void ConsumeBaseData(IssueInfoData.BaseView baseData)
        {
            // Shown when there is a caption, a click handler, or both; the button accepts clicks
            // only when there is a handler.
            warningHolder.SetActive(!string.IsNullOrEmpty(baseData.warningCaption) || baseData.warningClickHandler != null);

            if (warningBtn != null)
            {
                warningBtn.interactable = baseData.warningClickHandler != null;
            }

            warningTooltip.SetText(baseData.warningCaption);
            WarningClickHandler = baseData.warningClickHandler;

            // With no diff, this value is kept by the same expression in Refresh.
            bg.color = baseData.showSelectionBackground ? ColorsDef.lightBlueInfo : Color.white;
        }

        public void Clear()
        {
            OnExpandClick = null;

            OnAddClick = null;
            OnRemoveClick = null;

            OnTick = null;
        }

        public void SetVisible(bool visible) => Visible = visible;

        private void RefreshExpandedToggleState(bool isExpanded)
        {
            // Measured against the collapsed layout, so an expanded field whose text overflows
            // still keeps its toggle.
            var willMainLabelShorten = CheckAnyVisibleLabelWillShorten();

            expandBtnHolder.gameObject.SetActive(willMainLabelShorten);
            expandBtn.SetState(isExpanded);
        }

        private bool CheckAnyVisibleLabelWillShorten()
        {
            // Hidden blocks are skipped; the check stops at the first block that overflows.
            if (mainView.Visible && mainView.CheckLabelWillShorten()) return true;
            if (toAddView.Visible && toAddView.CheckLabelWillShorten()) return true;
            if (toRemoveView.Visible && toRemoveView.CheckLabelWillShorten()) return true;

            return false;
        }

        /// <summary>
        /// Joins the entries with ", " in the dictionary's order, each as its caption and a count
        /// in parentheses. For example, with maxElementsCount 10, {"A": 3, "B": 12} gives "A (3), B
        /// (" + UserText.All + ")".
        /// </summary>
        private string GetMainCaption(Dictionary<string, int> elementsCountDict, int maxElementsCount)
        {
            StringBuilder stringBuilder = new StringBuilder();

            bool isFirstElement = true;

            foreach (var keyValuePair in elementsCountDict)
            {
                if (isFirstElement is false)
                {
                    stringBuilder.Append(',');
                    stringBuilder.Append(' ');
                }

                var elementCaption = keyValuePair.Key;
                var elementCount = keyValuePair.Value;

                stringBuilder.Append(elementCaption);
                stringBuilder.Append(' ');
                stringBuilder.Append('(');
                // A count equal to or above the cap shows UserText.All instead of the number.
                stringBuilder.Append(elementCount >= maxElementsCount ? UserText.All : elementCount.ToString());
                stringBuilder.Append(')');

                isFirstElement = false;
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Takes the non-generic ICollection, so one helper covers the dictionary and both lists.
        /// </summary>
        private bool IsNullOrEmpty(System.Collections.ICollection collection) => collection == null || collection.Count == 0;

        //---   HANDLERS   ---//

        private void ExpandBtn_OnClick()
        {
            OnExpandClick?.Invoke();
        }

        private void AddBtn_OnClick()
        {
            // Does nothing when no add handler was given by Refresh or after Clear.
            OnAddClick?.Invoke(addBtnInternalRT);
        }

        private void RemoveBtn_OnClick()
        {
            OnRemoveClick?.Invoke(removeBtnInternalRT);
        }

        private void WarningBtn_OnClick()
        {
            WarningClickHandler?.Invoke();
        }

        //---   CLASSES   ---//

        [Serializable]
        private class ViewBlock
        {
            //---   PROPERTIES   ---//

            public bool Visible { get => holder.activeSelf; set => holder.SetActive(value); }

            //---   FIELDS   ---//

            [SerializeField] private GameObject holder = default;
            /// <summary>
            /// Text whose height is collapsed to labelLayout.minHeight until the field is expanded.
            /// </summary>
            [SerializeField] private Text label = default;
            [SerializeField] private LayoutElement labelLayout = default;
            /// <summary>
            /// Gives the free space the label has for a given total width; used only by
            /// CheckLabelWillShorten.
            /// </summary>
            [SerializeField] private info.components.LayoutFreeSpaceEstimator labelFreeSpaceEstimator = default;

            //---   METHODS   ---//

            public void Refresh(string text, bool isExpanded)
            {
                label.text = text;
                // A LayoutElement preferredHeight of -1 means no override, so the expanded label
                // takes its natural height; collapsed, it is held to minHeight.
                labelLayout.preferredHeight = isExpanded ? -1 : labelLayout.minHeight;
            }

            public void SetTotalAvailableWidth(float availableWidth) => this.availableWidth = availableWidth;

            public bool CheckLabelWillShorten()
            {
                // Width comes from the last SetTotalAvailableWidth call.
                var estimateFreeSpace = labelFreeSpaceEstimator.GetEstimateFreeSpace(availableWidth);
                var preferredHeight = UIHelperShared.GetPreferredHeight(label, ref estimateFreeSpace);

                // True when the text's preferred height exceeds the estimated free height, meaning
                // the collapsed label cuts text off.
                return preferredHeight > estimateFreeSpace.y;
            }

            private float availableWidth;
        }
    }
}
