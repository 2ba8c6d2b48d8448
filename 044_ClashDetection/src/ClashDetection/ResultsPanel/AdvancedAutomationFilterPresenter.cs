/*
 * Drives the advanced-automation filter in the filters panel by wrapping a custom view presenter
 * that holds the rule list, the selection and the filter mode. The constructor builds that view
 * and re-raises its test-click, selection-change and mode-change events through this class's own
 * events, so the owner hears user actions only from here. The owner pushes state back through
 * RefreshItems, RefreshSelection and SetMode. Each updates the view first and then recomputes
 * captions, so the captions read the view's new state. Input reaches the view only while it is
 * active.
 */
using System;
using System.Collections.Generic;
using input2;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationFilterPresenter : CustomFilterPresenter<AdvancedAutomationFilterCustomViewPresenter>
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every caption and refresh method
        /// reads selection and mode from it.
        /// </summary>
        private AdvancedAutomationFilterCustomViewPresenter customViewPresenter;

        public override string Title => aux.UserText.Filters_AdvancedAutomation;
        protected override bool AllowDeactivate => true;

        protected override AdvancedAutomationFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;
        
        public event Action OnTestAutomationRulesClicked;
        public event Action<IEnumerable<IAdvancedAutomationRuleWrapper>, bool> OnItemsSelectionStateChanged;
        public event Action<ListFilterMode> OnListFilterModeChanged;

        public AdvancedAutomationFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            customViewPresenter = new AdvancedAutomationFilterCustomViewPresenter(prefabs);
            // The null-conditional invoke lets the view fire events before anyone outside has
            // subscribed.
            customViewPresenter.OnTestAutomationRulesClicked += () => OnTestAutomationRulesClicked?.Invoke();
            customViewPresenter.OnItemsSelectionStateChanged += (items, state) => OnItemsSelectionStateChanged?.Invoke(items, state);
            customViewPresenter.OnFilterModeChanged += FilterModeChangedHandler;
        }

        /// <summary>
        /// With nothing selected, the plain title shows. With a selection in NoneOf mode, the
        /// negated title shows. A selection in any other mode gives an empty string.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (!customViewPresenter.HasAnySelectedItem())
                return aux.UserText.Filters_AdvancedAutomation;

            if (customViewPresenter.CurrentFilterMode == ListFilterMode.NoneOf)
                return aux.UserText.Filters_AdvancedAutomationNot;

            return string.Empty;
        }

        public void SetMode(ListFilterMode mode)
        {
            customViewPresenter.SetFilterMode(mode);
            // Only the title caption depends on the mode here, so the selection caption and header
            // toggle are left as they are.
            RefreshTitleCaption();
        }
        
        public void SetNoAdavancedAutomationValue(bool value)
        {
            customViewPresenter.SetNoAdavancedAutomationValue(value);
        }
        
        public void RefreshSelection(IEnumerable<IAdvancedAutomationRuleWrapper> selection, bool reGroup)
        {
            customViewPresenter.RefreshSelection(selection, reGroup);
            RefreshTitleCaption();
            RefreshSelectionCaption();
            // The header toggle follows whether any item is still selected after the view has
            // applied the new selection.
            RefreshHeaderToggleState(customViewPresenter.HasAnySelectedItem());
        }

        public void RefreshItems(IEnumerable<IAdvancedAutomationRuleWrapper> rules)
        {
            customViewPresenter.RefreshItems(rules);
            RefreshTitleCaption();
            RefreshSelectionCaption();
            
            // The header toggle is turned off after the items reload, whatever the view reports as
            // selected.
            RefreshHeaderToggleState(false);
        }

        public void SetDefaultState(bool value) => CustomViewPresenter.SetDefaultState(value);

        protected override string GetSelectionCaption()
        {
            if (customViewPresenter.HasAnySelectedItem()) 
                return customViewPresenter.GetSelectionCaption();

            return aux.UserText.None;
        }

        protected override void Dropdown_OnExpandedChanged()
        {
            base.Dropdown_OnExpandedChanged();
            
            // The view's list builder runs only while the dropdown is open, and the base handling
            // runs first.
            customViewPresenter.SetIsListBuilderActive(dropdown.Expanded);
        }

        private void FilterModeChangedHandler(ListFilterMode mode) => OnListFilterModeChanged?.Invoke(mode);

        public override void Consume(input2.IReusableData inputData)
        {
            base.Consume(inputData);
            
            // Input is passed to the view only while it is active, so a hidden view receives none.
            if(customViewPresenter.IsActive)
                customViewPresenter.Consume(inputData);
        }
    }
}
