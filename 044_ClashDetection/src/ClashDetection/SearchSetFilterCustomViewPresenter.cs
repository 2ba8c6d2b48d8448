/*
 * Wraps a spawned search-set picker view. It keeps the available sets and the current selection,
 * as set references, and pushes both to the view whenever the view exists. Refreshing the
 * available sets reloads all view data, while refreshing the selection only reapplies the selected
 * sets. When the user changes the selection in the view, the picked sets are converted to set
 * references and stored for GetCurrentSelection; no event is raised.
 */
using System.Collections.Generic;
using input2;

namespace ClashDetection
{
    public class SearchSetFilterCustomViewPresenter 
        : IFilterCustomViewPresenter
        , IToggleConsumer
    {        
        private SearchSetPickerComponent.SearchSetPickerComponentController prefab;
        private SearchSetPickerComponent.SearchSetPickerComponentController view;
        private List<vim.MarkerSearchSet> availableSets;
        /// <summary>
        /// Null or empty means no selection; RefreshView then clears the view's selection instead
        /// of selecting sets.
        /// </summary>
        private List<ralveto.Project.Props5.Search.SetRef> selectedSets;

        public SearchSetFilterCustomViewPresenter(SearchSetPickerComponent.SearchSetPickerComponentController prefab)
        {
            this.prefab = prefab;
        }

        public List<ralveto.Project.Props5.Search.SetRef> GetCurrentSelection()
        {
            // Returns the stored list itself, which is null when nothing is selected.
            return selectedSets;
        }

        public void CreateView(CustomFilterDropdown dropdown)
        {
            view = dropdown.SpawnCustomView(prefab);
            // The view is filled before subscribing, so applying the stored selection does not
            // reach View_OnSelectionChanged.
            RefreshView(true);
            view.OnSelectionChanged += View_OnSelectionChanged;
        }

        public void RefreshAvailableSets(List<vim.MarkerSearchSet> mssList)
        {
            availableSets = mssList;

            RefreshView(true);
        }

        public void RefreshSelection(List<ralveto.Project.Props5.Search.SetRef> setRefs)
        {
            selectedSets = setRefs;
            
            RefreshView(false);
        }

        public void RefreshLocale()
        {
        }

        public void SetListActive(bool value)
        {
            if (view != null)
            {
                view.SetIsActive(value);

                if (value)
                {
                    // Activation also marks the view's list dirty; deactivation only switches it
                    // off.
                    view.SetListDirty();
                }
            }
        }
        
        public void ReleaseView()
        {
            if (view != null)
            {
                view.OnSelectionChanged -= View_OnSelectionChanged;
                view.Clear();
                view.Recycle();
                view = null;
            }
        }

        public void TryFocusSearch()
        {
            view?.TryFocusSearch();
        }
        
        public void ClearSearch()
        {
            view?.ClearSearch();
        }

        private void View_OnSelectionChanged()
        {
            var selectedSm = view.GetSelectedSets();

            // An empty selection is stored as null, not as an empty list.
            if (selectedSm == null || selectedSm.Count == 0)
            {
                selectedSets = null;
                return;
            }
            
            selectedSets = new List<ralveto.Project.Props5.Search.SetRef>();
            foreach (var selectedMs in selectedSm)
            {
                // Each picked set is turned into a set reference through the SearchSets API,
                // keeping the view's order.
                var setRef = vim.Marker.api.SearchSets.GetSetRef(selectedMs);
                selectedSets.Add(setRef);
            }
        }

        private void RefreshView(bool refreshAllData)
        {
            if (view != null)
            {
                if (refreshAllData)
                {
                    view.Refresh(availableSets);
                }
                
                if (selectedSets == null || selectedSets.Count == 0)
                {
                    view.ClearSelection();
                }
                else
                {
                    view.SelectSearchSets(selectedSets);
                }
            }
        }
        
        public bool IsActive => view != null;

        public void Consume(IReusableData inputData)
        {
            view.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            view?.Fill(log);
        }
    }
}
