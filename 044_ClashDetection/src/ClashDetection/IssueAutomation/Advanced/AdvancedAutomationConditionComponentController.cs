/*
 * Keeps the state of one advanced automation condition (its condition type, And/Or operator and
 * chosen search sets) and binds it to an AdvancedAutomationConditionView. The view raises button
 * events, and the controller handles them in one of two ways. Add, remove and expand requests go
 * to the owner along with this condition's index. Edits open editors through
 * IssueAutomationEditContext, and a confirmed edit replaces Value and raises OnValueChanged. Every
 * change ends in RefreshView, which builds a RefreshData snapshot from Value, index and the edit
 * and expand flags and pushes it to the view. SetView must come before any view event can fire,
 * since the edit handlers use both view and editContext.
 */
using @async;
using aux;
using Evvirel.Clashes;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationConditionComponentController
    {
        public event Action OnValueChanged;
        public event Action<int> OnAddConditionRequested;
        public event Action<int> OnRemoveConditionRequested;
        public event Action OnExpandedChanged;

        /// <summary>
        /// Height from the latest GetEstimateHeight call; Clear resets it to -1.
        /// </summary>
        public float LastEstimateHeight { get; private set; }

        /// <summary>
        /// Position in the condition list; index 0 is the first condition, which hides the And/Or
        /// row and the remove button because GetViewRefreshData and SetViewLayout test index &gt;
        /// 0.
        /// </summary>
        private readonly int index;
        private AdvancedAutomationConditionView view;
        private IssueAutomationEditContext editContext;

        public SAdvancedAutomationCondition Value { get; private set; } = AdvancedAutomationDefaults.GetConditionData();
        private bool isViewOnlyMode;
        private bool allowAddMoreConditions;
        private bool isExpanded;
        /// <summary>
        /// True while the matching editor opened through editContext is open; the view shows it as
        /// the pressed state of the button, and the editor callbacks clear it.
        /// </summary>
        private bool isEditingConditionType;
        private bool isEditingSearchSets;

        public AdvancedAutomationConditionComponentController(int index)
        {
            this.index = index;
        }

        /// <summary>
        /// Loads new data from the owner and collapses the search-set label; the two editing flags
        /// are left as they are.
        /// </summary>
        public void Refresh(SAdvancedAutomationCondition data, bool allowAddMoreConditions, bool isViewOnly)
        {
            Value = data;
            isViewOnlyMode = isViewOnly;
            this.allowAddMoreConditions = allowAddMoreConditions;
            isExpanded = false;
            RefreshView();
        }

        public void Clear()
        {
            // Resets data, mode and expansion but keeps allowAddMoreConditions, which the next
            // Refresh supplies.
            Value = AdvancedAutomationDefaults.GetConditionData();
            isViewOnlyMode = false;
            isExpanded = false;
            LastEstimateHeight = -1;
            RefreshView();
        }

        /// <summary>
        /// Subscribes to the view's events; ReleaseView removes exactly these six handlers, so each
        /// SetView pairs with a ReleaseView before another view is bound.
        /// </summary>
        public void SetView(AdvancedAutomationConditionView view, IssueAutomationEditContext editContext)
        {
            this.view = view;
            this.editContext = editContext;
            view.OnAndOrToggleClick += LogicalView_OnAndOrToggleClick;
            view.OnAddConditionRequested += View_OnAddConditionRequested;
            view.OnEditConditionSearchSetsRequsted += View_OnEditConditionSearchSetsRequsted;
            view.OnEditConditionTypeRequested += View_OnEditConditionTypeRequested;
            view.OnRemoveConditionRequested += View_OnRemoveConditionRequested;
            view.OnExpandClick += View_OnExpandClick;
        }

        public void ReleaseView()
        {
            if (view != null)
            {
                view.OnAndOrToggleClick -= LogicalView_OnAndOrToggleClick;
                view.OnAddConditionRequested -= View_OnAddConditionRequested;
                view.OnEditConditionSearchSetsRequsted -= View_OnEditConditionSearchSetsRequsted;
                view.OnEditConditionTypeRequested -= View_OnEditConditionTypeRequested;
                view.OnRemoveConditionRequested -= View_OnRemoveConditionRequested;
                view.OnExpandClick -= View_OnExpandClick;
                view.Recycle(true);
                view = null;
                editContext = null;
            }
        }

        /// <summary>
        /// Does nothing while no view is bound, so state changed between ReleaseView and SetView
        /// shows up only on the next refresh.
        /// </summary>
        public void RefreshView()
        {
            if (view != null)
            {
                var data = GetViewRefreshData();
                view.Refresh(data);
            }
        }

        public bool CheckIsConditionComplete()
        {
            // A condition is complete only with at least one search set; null and empty lists both
            // give false, and ApplyEditResult stores null for an empty selection.
            return Value.SearchSets != null && Value.SearchSets.Count > 0;
        }

        public float GetEstimateHeight(float totalAvailableWidth, AdvancedAutomationConditionView prefab)
        {
            // Measures with the given prefab instead of the bound view, so heights can be computed
            // for conditions that have no view yet.
            var estimatedHeight = prefab.GetEstimateHeight(totalAvailableWidth, GetViewRefreshData());
            LastEstimateHeight = estimatedHeight;
            return estimatedHeight;
        }

        public void SetViewLayout(float y, float height)
        {
            // index > 0 tells the view to reserve room for the And/Or row above the top row.
            view?.SetLayout(y, height, index > 0);
        }

        private AdvancedAutomationConditionView.RefreshData GetViewRefreshData()
        {
            var conditionType = EnumUtil.FromInt<SAdvancedAutomationConditionEnum>(Value.AdvancedAutomationCondition, 0);

            var selectedSets = Value.SearchSets;
            // Null when no search sets are chosen, which the view turns into its Empty expand
            // state with no expand toggle.
            var selectedSetsCaption = selectedSets?.FormStringGeneric(null, HelperV5.GetSearchSetName);
            var warningCaption = GetWarningCaption(selectedSets);

            var logicalOP = EnumUtil.FromInt<SLogicalOPEnum>(Value.LogicalOP, 0);
            return new AdvancedAutomationConditionView.RefreshData
            {
                conditionType = conditionType,
                isAddAllowed = allowAddMoreConditions,
                isRemoveAllowed = index > 0,
                isViewOnly = isViewOnlyMode,
                selectedSetsCaption = selectedSetsCaption,
                warningCaption = warningCaption,
                isLogicalVisible = index > 0,
                logicalOP = logicalOP,

                isExpanded = isExpanded,
                isEditingConditionType = isEditingConditionType,
                isEditingSearchSets = isEditingSearchSets,
            };
        }

        private string GetWarningCaption(List<SSearchSetRef> selectedSets)
        {
            return AdvancedAutomationHelper.GetAdvancedAutomationSearchsetsWarning(selectedSets, false);
        }

        private void View_OnEditConditionTypeRequested()
        {
            // Anchors the editor at the condition type button and passes ConditionTypeEdit_OnDone
            // as its callback.
            editContext.OpenConditionTypeEdit(view.conditionTypeBtnTransform, ConditionTypeEdit_OnDone);
            isEditingConditionType = true;
            RefreshView();
        }
        private void ConditionTypeEdit_OnDone(bool isConfirmEdit, SAdvancedAutomationConditionEnum conditionType)
        {
            // The flag is cleared whether the edit was confirmed or cancelled; only a confirm
            // replaces Value and raises OnValueChanged.
            isEditingConditionType = false;
            if (isConfirmEdit)
            {
                Value = new SAdvancedAutomationCondition
                {
                    AdvancedAutomationCondition = (int)conditionType,
                    LogicalOP = this.Value.LogicalOP,
                    SearchSets = this.Value.SearchSets,
                };
                OnValueChanged?.Invoke();
            }
            RefreshView();
        }

        private void LogicalView_OnAndOrToggleClick()
        {
            // Flips And to Or and Or to And; a stored value matching neither case is written back
            // unchanged.
            var logicalOP = EnumUtil.FromInt<SLogicalOPEnum>(Value.LogicalOP, 0);
            switch (logicalOP)
            {
                case SLogicalOPEnum.And:
                    logicalOP = SLogicalOPEnum.Or;
                    break;

                case SLogicalOPEnum.Or:
                    logicalOP = SLogicalOPEnum.And;
                    break;
            }

            Value = new SAdvancedAutomationCondition
            {
                AdvancedAutomationCondition = this.Value.AdvancedAutomationCondition,
                LogicalOP = (int)logicalOP,
                SearchSets = this.Value.SearchSets,
            };

            // The view is refreshed before listeners hear of the change.
            RefreshView();
            OnValueChanged?.Invoke();
        }

        private void View_OnAddConditionRequested()
        {
            OnAddConditionRequested?.Invoke(index);
        }

        private void View_OnEditConditionSearchSetsRequsted()
        {
            // All loaded search sets are offered as choices, with the condition's current refs as
            // the starting selection.
            vim.Marker.api.SearchSets.GetAllLoaded(out var allSets);
            editContext.OpenSearchSetsEdit(allSets, Value.SearchSets, view.EditBtnTransform, EditController_OnComplete);
            isEditingSearchSets = true;
            RefreshView();
        }

        private void EditController_OnComplete(bool isApplyChanges, List<vim.MarkerSearchSet> selectedSets)
        {
            // Clears the edit button's pressed state at once, before any confirmation message
            // appears.
            isEditingSearchSets = false;
            RefreshView();

            if (isApplyChanges)
            {
                // Missing captions are looked up for the refs currently stored in Value; if any
                // exist, the new selection is applied only after the user confirms a warning.
                var missingSearchSetsCaptions = AdvancedAutomationHelper.GetAdvancedAutomationMissingSearchsetsCaptions(Value.SearchSets);
                if (missingSearchSetsCaptions != null && missingSearchSetsCaptions.Count > 0)
                {
                    var missingCaption = missingSearchSetsCaptions.FormStringWithQuotes();
                    var message = string.Format(UserText.IssueAutomation_Advanced_ConfirmRemoveMissingSearchSetsOnEditFormat, missingCaption);
                    Action decisionReaction1 = () => ApplyEditResult(selectedSets);
                    // OK (Return) applies the new selection; Cancel (Escape) only refreshes the
                    // view and keeps the old Value.
                    var interruptionParams = new InterruptionViewParams
                    {
                        iconType = IconTypeEnum.Warning,
                        DecisionReaction2 = decisionReaction1,
                        DecisionReaction1 = RefreshView,
                        DecisionHotkey1 = KeyCode.Escape,
                        DecisionHotkey2 = KeyCode.Return,
                        DecisionTitle1 = UserText.Cancel,
                        DecisionTitle2 = UserText.OK
                    };

                    SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, interruptionParams);
                }
                else
                {
                    ApplyEditResult(selectedSets);
                }
            }
        }

        private void ApplyEditResult(List<vim.MarkerSearchSet> selectedSets)
        {
            // A null or empty selection is stored as null, not as an empty list; for example,
            // unselecting every set leaves SearchSets null.
            List<SSearchSetRef> selectedSetRefs = null;
            if (selectedSets != null && selectedSets.Count > 0)
            {
                selectedSetRefs = new List<SSearchSetRef>();
                foreach (var selectedSet in selectedSets)
                {
                    var setRef = vim.Marker.api.SearchSets.GetSetRef(selectedSet);
                    // Each marker set becomes a ref that holds only its GUID and path.
                    var convertedSetRef = new SSearchSetRef { GUID = setRef.GUID, path = setRef.Path };
                    selectedSetRefs.Add(convertedSetRef);
                }
            }
            Value = new SAdvancedAutomationCondition
            {
                AdvancedAutomationCondition = this.Value.AdvancedAutomationCondition,
                LogicalOP = this.Value.LogicalOP,
                SearchSets = selectedSetRefs,
            };
            RefreshView();
            OnValueChanged?.Invoke();
        }

        private void View_OnRemoveConditionRequested()
        {
            // Adding and removing are left to the owner, which receives this condition's index.
            OnRemoveConditionRequested?.Invoke(index);
        }

        private void View_OnExpandClick()
        {
            // The view is refreshed first; OnExpandedChanged then lets listeners re-run
            // GetEstimateHeight, which reads isExpanded through GetViewRefreshData.
            isExpanded = !isExpanded;
            RefreshView();
            OnExpandedChanged?.Invoke();
        }
    }
}
