/*
 * Drives the grid filter: a scope radio group plus a custom view that lists grid items with search
 * and selection. Radio clicks and the view's select or deselect requests are re-raised as events,
 * and the owner answers by calling the Refresh methods, which update the view and then recompute
 * the caption and header toggle. Opening the dropdown activates the lists and focuses search.
 * Closing it clears search and raises OnSelectionCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using static SceneBuilder;
using ui6;

namespace ClashDetection.ResultsPanel
{
    public class GridFilterPresenter : CustomFilterPresenter<GridFilterCustomViewPresenter>, IListFilterPresenter<GridMem>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;

        private GridFilterCustomViewPresenter customViewPresenter;

        public override string Title => UserText.Filters_Grid;
        protected override bool AllowDeactivate => false;

        protected override GridFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public event Action<ClashResultFilterScope> OnScopeClicked;
        public event Action<IEnumerable<GridMem>, bool> OnChangeSelectItemsRequested;
        public event Action OnSelectionCompleted;

        public GridFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);

            customViewPresenter = new GridFilterCustomViewPresenter(prefabs);
            customViewPresenter.OnChangeSelectItemsRequested += CustomViewPresenter_OnChangeSelectItemsRequested;
        }
        
        public void RefreshItems(IEnumerable<GridMem> allItems, IEnumerable<GridMem> selectedItems)
        {
            customViewPresenter.RefreshItems(allItems, selectedItems);
            
            RefreshSelectionCaption();
            // A null or empty selection counts as none and turns the header toggle off.
            RefreshHeaderToggleState(selectedItems != null && selectedItems.Any());
        }

        public void RefreshSelection(IEnumerable<GridMem> selectedItems, bool reGroup)
        {
            customViewPresenter.RefreshSelection(selectedItems, reGroup);
            
            RefreshSelectionCaption();
            RefreshHeaderToggleState(selectedItems != null && selectedItems.Any());
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
        }
        
        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
        {
            OnScopeClicked?.Invoke(scope);
        }
        
        private void CustomViewPresenter_OnChangeSelectItemsRequested(IEnumerable<GridMem> items, bool state)
        {
            OnChangeSelectItemsRequested?.Invoke(items, state);
        }

        protected override string GetSelectionCaption()
        {
            var result = customViewPresenter.GetSelectionCaption();
            return result;
        }

        protected override string GetTitleCaption()
        {
            // Any selection suppresses the title caption by returning null. With no selection, the
            // base caption is used.
            if (customViewPresenter.CheckHasAnySelection())
                return null;
            return base.GetTitleCaption();
        }

        protected override void Dropdown_OnExpandedChanged()
        {
            base.Dropdown_OnExpandedChanged();
            
            customViewPresenter.SetListsActive(dropdown.Expanded);

            // Opening focuses search. Closing clears the search text, then signals that the
            // selection made while the dropdown was open is complete.
            if (dropdown.Expanded)
            {
                customViewPresenter.TryFocusSearch();
            }
            else
            {
                customViewPresenter.ClearSearch();
                OnSelectionCompleted?.Invoke();
            }
        }

        public override void Consume(input2.IReusableData inputData)
        {
            base.Consume(inputData);

            // Input is forwarded to the view on every call, with no check of the view's active
            // state.
            customViewPresenter.Consume(inputData);
        }
        
        /// <summary>
        /// Writes a heading, then the base entries, then the view's entries one tab deeper. AddTab
        /// and RemoveTab must stay paired so later log lines keep their indent.
        /// </summary>
        public override void Fill (Input2Log log)
        {
            log.Add("Grid filter");
            base.Fill(log);
            log.AddTab();
            customViewPresenter.Fill(log);
            log.RemoveTab();
        }
    }
}
