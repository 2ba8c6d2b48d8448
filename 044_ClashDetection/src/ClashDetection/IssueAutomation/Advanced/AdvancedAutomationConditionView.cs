/*
 * Draws one advanced automation condition row in Unity UI and turns its button clicks into plain
 * events for the controller; the And/Or event passes straight through to the nested logicalView.
 * Refresh applies a RefreshData snapshot to labels, buttons, warning and expand state. An
 * EventedProperty keeps that expand state and drives the search-set label's preferred height. The
 * expand toggle appears only when there is a caption and the label needs more height than the
 * space left for it at the current width. GetEstimateHeight computes a row height from serialized
 * sizes and a RefreshData.
 */
using aux;
using info.components;
using Evvirel.Clashes;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationConditionView : MonoBehaviour
    {
        public event Action OnAddConditionRequested;
        public event Action OnRemoveConditionRequested;
        public event Action OnEditConditionSearchSetsRequsted;
        public event Action OnEditConditionTypeRequested;
        public event Action OnExpandClick;

        /// <summary>
        /// Custom accessors attach subscribers directly to logicalView's event, so this view never
        /// raises it itself.
        /// </summary>
        public event Action OnAndOrToggleClick
        {
            add => logicalView.OnAndOrToggleClicked += value;
            remove => logicalView.OnAndOrToggleClicked -= value;
        }

        [SerializeField] private RectTransform holder;
        /// <summary>
        /// Fixed part of the row height that GetEstimateHeight starts from.
        /// </summary>
        [SerializeField] private float staticHeight;
        [SerializeField] public RectTransform conditionTypeBtnTransform;
        [SerializeField] private ui6.ToggleButton6 conditionTypeBtn;
        [SerializeField] private ZText conditionTypeLabel;
        [SerializeField] private LogicalView logicalView;
        /// <summary>
        /// Height of the top row; the bottom row starts this far below the And/Or row.
        /// </summary>
        [SerializeField] private float topRowHeight;
        [SerializeField] private RectTransform topRowTransform;
        [SerializeField] private RectTransform bottomRowTransform;
        [SerializeField] private Button addBtn;
        [SerializeField] private Button removeBtn;
        [SerializeField] private ZText searchSetsLabel;
        [SerializeField] private AdvancedAutomationConditionSearchSetLabelSpaceEstimator searchSetsLabelSpaceEstimator;
        [SerializeField] private LayoutElement searchSetsLabelLayout;
        [SerializeField] private RectTransform searchSetEditHolder;
        [SerializeField] private ui6.ToggleButton6 searchSetEditBtn;
        [SerializeField] private GameObject searchSetWarningHolder;
        [SerializeField] private StaticTooltip searchSetWarningTooltip;
        [SerializeField] private ui6.ToggleButton6 searchSetExpandBtn;
        /// <summary>
        /// Width last passed to SetTotalAvailableWidth; it stays 0 until then and feeds the expand
        /// toggle check.
        /// </summary>
        private float totalAvailableWidth;

        public RectTransform RectTransform => holder;
        public RectTransform EditBtnTransform => searchSetEditHolder;

        /// <summary>
        /// Empty, Collapsed or Expanded; each change runs StateProp_OnChanged.
        /// </summary>
        private EventedProperty<ExpandState> expandStateProp = new();

        private void Awake()
        {
            addBtn.onClick.AddListener(() => OnAddConditionRequested?.Invoke());
            removeBtn.onClick.AddListener(() => OnRemoveConditionRequested?.Invoke());
            searchSetEditBtn.OnClick.AddListener(() => OnEditConditionSearchSetsRequsted?.Invoke());
            searchSetExpandBtn.OnClick.AddListener(ExpandedToggle_OnClick);
            conditionTypeBtn.OnClick.AddListener(() => OnEditConditionTypeRequested?.Invoke());
            // Registers the handler that sizes the search-set label from the expand state.
            expandStateProp.SetHandlerAndCall(StateProp_OnChanged);
        }

        public void SetTotalAvailableWidth(float totalAvailableWidth)
        {
            this.totalAvailableWidth = totalAvailableWidth;
            
            // After available space change the search sets label size will change and this label may be shortem to fit in added free space
            // Go check if expanded is required again
            if (expandStateProp.Value == ExpandState.Collapsed && !string.IsNullOrEmpty(searchSetsLabel.text))
            {
                RefreshSearchSetsExpandedToggleState();
            }
        }
        
        public void SetLayout(float y, float height, bool isLogicalVisible)
        {
            // Places the row y below the parent's top edge with the given height.
            holder.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, y, height);

            // Rows stack from the top: with a logical height of 20 and topRowHeight 30, the top
            // row starts at 20 and the bottom row at 50; with the logical row hidden they start at
            // 0 and 30.
            var logicalHeight = isLogicalVisible ? logicalView.height : 0f;
            topRowTransform.SetTop(logicalHeight);

            var bottomPos = logicalHeight + topRowHeight;
            bottomRowTransform.SetTop(bottomPos);
        }

        public void Refresh(RefreshData refreshData)
        {
            logicalView.Refresh(refreshData.isLogicalVisible, refreshData.logicalOP, refreshData.isViewOnly);
            conditionTypeLabel.text = IssueAutomationHelperShared.GetCaption(refreshData.conditionType);
            searchSetsLabel.text = refreshData.selectedSetsCaption;
            // Add and remove need both edit mode and the owner's permission; the condition type
            // button stays visible but is made non-interactive in view-only mode.
            addBtn.gameObject.SetActive(!refreshData.isViewOnly && refreshData.isAddAllowed);
            removeBtn.gameObject.SetActive(!refreshData.isViewOnly && refreshData.isRemoveAllowed);
            searchSetEditBtn.gameObject.SetActive(!refreshData.isViewOnly);
            conditionTypeBtn.SetInteractable(!refreshData.isViewOnly);
            searchSetEditBtn.SetState(refreshData.isEditingSearchSets);
            conditionTypeBtn.SetState(refreshData.isEditingConditionType);
            searchSetWarningHolder.SetActive(!string.IsNullOrEmpty(refreshData.warningCaption));
            searchSetWarningTooltip.SetText(refreshData.warningCaption);

            // A null or empty caption means no search sets, which gives Empty whatever isExpanded
            // says.
            if (!string.IsNullOrEmpty(refreshData.selectedSetsCaption))
            {
                expandStateProp.Value = refreshData.isExpanded ? ExpandState.Expanded : ExpandState.Collapsed;
            }
            else
            {
                expandStateProp.Value = ExpandState.Empty;
            }

            // Runs last because the label check reads the activeSelf of the edit button and
            // warning holder set above.
            RefreshSearchSetsExpandedToggleState();
        }

        public float GetEstimateHeight(float totalAvailableWidth, RefreshData data)
        {
            // Sums staticHeight, the And/Or row when shown, and the label height; for example 40 +
            // 20 + a minHeight of 18 = 78 when collapsed.
            var estimateHeight = staticHeight;
            if (data.isLogicalVisible)
            {
                estimateHeight += logicalView.height;
            }

            if (data.isExpanded)
            {
                // Button and warning visibility come from data, not from activeSelf, so this also
                // works on a prefab that was never refreshed.
                var freeSpace = searchSetsLabelSpaceEstimator.GetEstimateFreeSpace(totalAvailableWidth, !data.isViewOnly, !string.IsNullOrEmpty(data.warningCaption));
                var searchSetsHeight = searchSetsLabel.GetPreferredHeight(ref freeSpace, data.selectedSetsCaption);
                // The expanded label never gets less than the collapsed minHeight.
                if (searchSetsHeight < searchSetsLabelLayout.minHeight)
                {
                    searchSetsHeight = searchSetsLabelLayout.minHeight;
                }

                estimateHeight += searchSetsHeight;
            }
            else
            {
                estimateHeight += searchSetsLabelLayout.minHeight;
            }
            return estimateHeight;
        }

        private void RefreshSearchSetsExpandedToggleState()
        {
            var state = expandStateProp.Value;
            // The toggle shows only when there are search sets and the full label does not fit;
            // its pressed state mirrors Expanded.
            var isExpandedToggleState = state != ExpandState.Empty && CheckSearchSetsLabelWillShorten(totalAvailableWidth);
            searchSetExpandBtn.gameObject.SetActive(isExpandedToggleState);
            searchSetExpandBtn.SetState(state == ExpandState.Expanded);
        }

        private void StateProp_OnChanged(ExpandState state)
        {
            // On a LayoutElement, -1 leaves preferredHeight unset, so the expanded label grows to
            // its content; otherwise it is held at minHeight.
            searchSetsLabelLayout.preferredHeight = state == ExpandState.Expanded ? -1 : searchSetsLabelLayout.minHeight;
        }

        private void ExpandedToggle_OnClick()
        {
            // Only reports the click; the controller flips its isExpanded and calls Refresh, which
            // updates expandStateProp.
            OnExpandClick?.Invoke();
        }

        private bool CheckSearchSetsLabelWillShorten(float availableWidth)
        {
            // Unlike GetEstimateHeight, this reads the live visibility of the edit button and
            // warning holder.
            var freeSpace = searchSetsLabelSpaceEstimator.GetEstimateFreeSpace(availableWidth, searchSetEditBtn.gameObject.activeSelf, searchSetWarningHolder.activeSelf);
            var fullHeight = searchSetsLabel.GetPreferredHeight(ref freeSpace);
            // freeSpace.y is the height the estimator leaves the label.
            return fullHeight > freeSpace.y;
        }

        /// <summary>
        /// One snapshot of everything Refresh and GetEstimateHeight need, built by the controller.
        /// </summary>
        public struct RefreshData
        {
            public SAdvancedAutomationConditionEnum conditionType;
            public string selectedSetsCaption;
            public string warningCaption;
            public bool isViewOnly;
            
            public bool isAddAllowed;
            public bool isRemoveAllowed;
            public bool isExpanded;
            public bool isEditingSearchSets;
            public bool isEditingConditionType;

            public bool isLogicalVisible;
            public SLogicalOPEnum logicalOP;
        }

        private enum ExpandState
        {
            /// <summary>
            /// No search sets caption, so the expand toggle is hidden.
            /// </summary>
            Empty,
            Collapsed,
            Expanded,
        }
    }
}
