/*
 * Lets the user filter clash results by saved search sets. The presenter lists every loaded set,
 * and the core holds the chosen selection together with a scope and a match setting. The
 * available-set list is rebuilt from the search set API whenever sets are synced, added, changed
 * or deleted, and when the loaded project changes, whether or not the filter is active. Every user
 * action follows the same order: update the core, redraw the presenter from the core, dispatch
 * OnSelectionChanged, and log a usage stat only outside the default state. Deactivation, whether
 * called directly or requested by the presenter, resets the core and dispatches so results are
 * re-filtered without this filter.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using vim;
using static vim.Marker;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class SearchSetFilterController : IFilterController
    {
        public event Action OnSelectionChanged;
        
        public input2.IInteractableConsumer HotkeysConsumer => presenter;
        
        public string Title => presenter.Title;
        /// <summary>
        /// IsActive is exposed only through the interface and tracks the flag set by Activate and
        /// cleared by Deactivate.
        /// </summary>
        bool IFilterController.IsActive => isActive;

        private bool isActive;
        
        protected SearchSetCoreFilter coreFilter;
        protected SearchSetFilterPresenter presenter;        
        
        
        public SearchSetFilterController(SearchSetCoreFilter coreFilter, SearchSetFilterPresenter presenter)
        {
            this.coreFilter = coreFilter;
            this.presenter = presenter;
            
            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
            
            api.SearchSets.OnSynced += SearchSets_OnSynced;
            api.SearchSets.OnAdded += SearchSets_OnAdded;
            api.SearchSets.OnChanged += SearchSets_OnChanged;
            api.SearchSets.OnDeleted += SearchSets_OnDeleted;
            
            presenter.OnMatchClicked += Presenter_OnMatchClicked;
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
            presenter.OnApplySelectionRequested += Presenter_OnApplySelectionRequested;
            presenter.OnDeactivateRequested += Deactivate;
        }
        
        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }
        
        /// <summary>
        /// Sets and selection are refreshed before scope and match are drawn, and before the
        /// presenter is shown in the given holders.
        /// </summary>
        public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            
            RefreshAvailableSets();
            RefreshPresenterSelectionByCoreSelection();

            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMatch(coreFilter.Match);
            
            presenter.Activate(headerHolder, dropdownHolder);
        }
        
        /// <summary>
        /// Reset clears the core and redraws the presenter but, unlike Deactivate, dispatches
        /// nothing.
        /// </summary>
        public virtual void Reset()
        {
            coreFilter.Reset();
            
            RefreshPresenterSelectionByCoreSelection();

            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMatch(coreFilter.Match);
        }
        
        public void Deactivate()
        {
            isActive = false;
            
            presenter.Deactivate();
            
            coreFilter.Reset();
            DispatchSelectionChanged();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }
        
        private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
        {
            coreFilter.SetScope(scope);
            presenter.RefreshScope(coreFilter.Scope);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }

        private void Presenter_OnMatchClicked(ClashResultEntitiesMatch match)
        {
            coreFilter.SetMatch(match);
            presenter.RefreshMatch(coreFilter.Match);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
        
        /// <summary> Manually selecting sets by clicking them in the presenter </summary>
        private void Presenter_OnApplySelectionRequested(List<SetRef> setRefs)
        {
            // The core takes the clicked refs, and the presenter is then redrawn from the core's
            // resulting selection rather than from the refs it sent.
            coreFilter.RefreshSelection(setRefs);
            RefreshPresenterSelectionByCoreSelection();
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }

        private void LogUsageStat()
        {
            // Logs under the search-set stat type with the core's current scope.
            FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.SearchSets, coreFilter.Scope);
        }

        #region React to search set data changes
        
        private void SearchSets_OnSynced()
        {
            RefreshAvailableSets();
        }

        private void SearchSets_OnAdded(List<MarkerSearchSet> sets)
        {
            RefreshAvailableSets();
        }

        private void SearchSets_OnChanged(List<MarkerSearchSet> sets)
        {
            // A changed set may be part of the selection, so the presenter's selection is also
            // rebuilt from the core.
            RefreshAvailableSets();
            RefreshPresenterSelectionByCoreSelection();
        }

        private void SearchSets_OnDeleted(List<MarkerSearchSet> sets)
        {
            RefreshAvailableSets();
            
            //- Check that selection is still actual
            
            var selection = coreFilter.Selection;
            var needsToClearSelection = false;
            
            // With no selection there is nothing to check, and no change is dispatched.
            if (selection != null)
            {
                //- Selected sets can be missing now, let's check this
                foreach (var token in selection.set.Expression)
                {
                    // Only SetCondition tokens reference other sets. The scan stops at the first
                    // one whose link the API reports as broken or not found. For example, a
                    // selection of sets A and B where B was deleted clears the whole selection,
                    // redraws the presenter and dispatches a change.
                    if (token.Type == Set.TokenEnum.Condition)
                    {
                        if (token.condition is SetCondition setCondition)
                        {
                            var linkFoundStatus = api.SearchSets.GetLinkFoundStatus(setCondition.Ref);
                            needsToClearSelection |= linkFoundStatus == LinkFoundStatusEnum.Broken;
                            needsToClearSelection |= linkFoundStatus == LinkFoundStatusEnum.NotFound;
                        }
                    }
                    
                    if (needsToClearSelection) break;
                }
                            
                if (needsToClearSelection)
                {
                    coreFilter.ClearSelection();
                    RefreshPresenterSelectionByCoreSelection();
                
                    DispatchSelectionChanged();
                }
            }
        }
        
        #endregion
    
        /// <summary>
        /// A project switch only rebuilds the available sets and leaves the core's selection as it
        /// is.
        /// </summary>
        private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            RefreshAvailableSets();
        }
        
        #region Refresh

        private void RefreshAvailableSets()
        {
            // The presenter receives every set the API has loaded, through the out parameter.
            api.SearchSets.GetAllLoaded(out var searchSets);
            presenter.RefreshAvailableSets(searchSets);
        }
        
        private void RefreshPresenterSelectionByCoreSelection()
        {
            List<SetRef> setRefs = GetCoreSelectionAsPresenterSelection();
            presenter.RefreshSelection(setRefs);
        }
        
        /// <summary>
        /// Returns null when the core has no selection. Otherwise it returns the refs of the
        /// set-condition tokens in expression order, which is an empty list if there are none.
        /// </summary>
        private List<SetRef> GetCoreSelectionAsPresenterSelection()
        {
            var coreSelection = coreFilter.Selection;
            
            if (coreSelection == null)
            {
                return null;
            }
            
            var setRefs = new List<SetRef>();
            
            foreach (var token in coreSelection.set.Expression)
            {
                if (token.Type == Set.TokenEnum.Condition)
                {
                    if (token.condition is SetCondition setCondition)
                    {
                        setRefs.Add(setCondition.Ref);
                    }
                }
            }
        
            return setRefs;
        }
        
        #endregion
        
        private void DispatchSelectionChanged()
        {
            OnSelectionChanged?.Invoke();
        }
    }
}
