/*
 * Drives the by-selection filter: scope and match radio groups plus a custom view with clear,
 * update and auto-update controls and a selection count. Clicks in the view and radio groups are
 * re-raised as events for the owner, and the clear and update clicks also close the dropdown. The
 * owner reports whether the filter is active through RefreshIsFilterActive, and that flag alone
 * sets the selection caption and the header toggle.
 */
using System;
using aux;
using input2;

namespace ClashDetection.ResultsPanel
{
    public class SelectionFilterPresenter : CustomFilterPresenter<SelectionFilterCustomViewPresenter>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        private ClashResultEntitiesMatchRadioGroup matchRadioGroup;
        private SelectionFilterCustomViewPresenter customViewPresenter;
        
        /// <summary>
        /// Mirrors the active flag the owner last reported, so the selection caption can be built
        /// without asking the view.
        /// </summary>
        private bool isFilterActive;

        public override string Title => UserText.Filters_BySelection;
        protected override bool AllowDeactivate => false;

        protected override SelectionFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public event Action OnClearSelectionRequested;
        public event Action OnUpdateSelectionClicked;
        public event Action OnToggleAutoUpdateModeClicked;
        public event Action<ClashResultFilterScope> OnScopeClicked;
        public event Action<ClashResultEntitiesMatch> OnMatchClicked;
        
        public SelectionFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);

            matchRadioGroup = new ClashResultEntitiesMatchRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            matchRadioGroup.OnOptionClicked += MatchRadioGroup_OnOptionClicked;
            AddRadioGroup(matchRadioGroup);

            customViewPresenter = new SelectionFilterCustomViewPresenter(prefabs.customFilters.selectionView);
            customViewPresenter.OnClearSelectionClick += CustomViewPresenter_OnClearSelectionClick;
            customViewPresenter.OnUpdateSelectionClick += CustomViewPresenter_OnUpdateSelectionClick;
            customViewPresenter.OnToggleAutoUpdateModeClicked += CustomViewPresenter_OnToggleAutoUpdateModeClicked;
        }
        
        public void RefreshSelection(int selectionCount)
        {
            // The count goes only to the view, and neither the caption nor the header toggle
            // changes here.
            customViewPresenter.Refresh(selectionCount);
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
        }

        public void RefreshMatch(ClashResultEntitiesMatch match)
        {
            matchRadioGroup.RefreshCurrentOption(match);
        }
        
        public void RefreshIsAutoUpdateMode(bool isAutoUpdateMode)
        {
            customViewPresenter.RefreshIsAutoUpdateMode(isAutoUpdateMode);
        }

        public void RefreshIsFilterActive(bool isFilterActive)
        {
            // The flag is stored first because RefreshSelectionCaption reads it through
            // GetSelectionCaption.
            this.isFilterActive = isFilterActive;
            customViewPresenter.RefreshIsFilterActive(isFilterActive);
            
            RefreshSelectionCaption();
            RefreshHeaderToggleState(isFilterActive);
        }

        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
            => OnScopeClicked?.Invoke(scope);

        private void MatchRadioGroup_OnOptionClicked(ClashResultEntitiesMatch match) 
            => OnMatchClicked?.Invoke(match);

        private void CustomViewPresenter_OnUpdateSelectionClick()
        {
            OnUpdateSelectionClicked?.Invoke();
            // The dropdown closes after the event is raised, so subscribers run while it is still
            // open.
            dropdown.Expanded = false;
        }

        private void CustomViewPresenter_OnClearSelectionClick()
        {
            OnClearSelectionRequested?.Invoke();
            dropdown.Expanded = false;
        }

        private void CustomViewPresenter_OnToggleAutoUpdateModeClicked() 
            => OnToggleAutoUpdateModeClicked?.Invoke();

        /// <summary>
        /// The caption shows "on" only while the owner reports the filter as active, and none
        /// otherwise.
        /// </summary>
        protected override string GetSelectionCaption()
        {
            if (!isFilterActive)
                return UserText.None;

            return UserText.Filters_On;
        }
    }
}
