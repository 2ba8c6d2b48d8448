/*
 * Drives the search-set filter: scope and match radio groups plus a custom view listing the
 * available search sets. The owner supplies the available sets and the applied selection, and this
 * class keeps that selection to build the selection caption and a warning caption about missing or
 * flagged sets. Selection made in the view is not applied on each click. Instead, closing the
 * dropdown reads the view's current selection and raises OnApplySelectionRequested. The owner is
 * then expected to call RefreshSelection with the applied result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using vim;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.ResultsPanel
{
    public class SearchSetFilterPresenter : CustomFilterPresenter<SearchSetFilterCustomViewPresenter>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        private ClashResultEntitiesMatchRadioGroup matchRadioGroup;
        private SearchSetFilterCustomViewPresenter customViewPresenter;

        /// <summary>
        /// The last selection pushed by the owner, which may be null before the first
        /// RefreshSelection. Both captions read it; the view's own selection does not change it.
        /// </summary>
        private List<SetRef> selectedSets;

        public override string Title => UserText.Filters_SearchSets;
        protected override bool AllowDeactivate => false;

        protected override SearchSetFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public event Action<List<SetRef>> OnApplySelectionRequested;
        public event Action<ClashResultFilterScope> OnScopeClicked;
        public event Action<ClashResultEntitiesMatch> OnMatchClicked;

        public SearchSetFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);

            matchRadioGroup = new ClashResultEntitiesMatchRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            matchRadioGroup.OnOptionClicked += MatchRadioGroup_OnOptionClicked;
            AddRadioGroup(matchRadioGroup);

            customViewPresenter = new SearchSetFilterCustomViewPresenter(prefabs.customFilters.searchSetView);
        }

        public void RefreshAvailableSets(List<MarkerSearchSet> mssList)
        {
            customViewPresenter.RefreshAvailableSets(mssList);
        }

        public void RefreshSelection(List<SetRef> setRefs)
        {
            // The list is stored before the captions are refreshed, because both caption builders
            // read this field.
            selectedSets = setRefs;
            customViewPresenter.RefreshSelection(setRefs);
            
            RefreshSelectionCaption();
            RefreshWarningCaption();
            // A null or empty list turns the header toggle off.
            RefreshHeaderToggleState(setRefs != null && setRefs.Any());
        }
        
        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
        }
        
        public void RefreshMatch(ClashResultEntitiesMatch match)
        {
            matchRadioGroup.RefreshCurrentOption(match);
        }

        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
        {
            OnScopeClicked?.Invoke(scope);
        }
        
        private void MatchRadioGroup_OnOptionClicked(ClashResultEntitiesMatch match)
        {
            OnMatchClicked?.Invoke(match);
        }

        protected override void Dropdown_OnExpandedChanged()
        {
            base.Dropdown_OnExpandedChanged();

            var expanded = dropdown.Expanded;
            customViewPresenter.SetListActive(expanded);
            
            // On close, the view's current selection is sent out for applying before the search is
            // cleared. The stored selectedSets changes only when the owner calls RefreshSelection
            // back.
            if (!expanded)
            {
                var currentSelection = customViewPresenter.GetCurrentSelection();
                OnApplySelectionRequested?.Invoke(currentSelection);
                
                customViewPresenter.ClearSearch();
            }
            else
            {
                customViewPresenter.TryFocusSearch();
            }
        }

        protected override string GetSelectionCaption()
        {
            if(selectedSets == null || selectedSets.Count == 0)
                return UserText.None;
            return ListUtil.FormStringGeneric(selectedSets, null, HelperV5.GetSearchSetName);
        }

        /// <summary>
        /// Builds one message per selected set and joins them with newlines, or returns null when
        /// there are none. Each set is looked up by GUID among the loaded sets. A set that is not
        /// loaded gives the localized missing message, and a loaded set gives its status string.
        /// Empty strings are dropped. For example, two selected sets, one not loaded and one with
        /// an empty status, produce a single missing line.
        /// </summary>
        protected override string GetWarningCaption()
        {
            if(selectedSets == null || selectedSets.Count == 0)
                return null;

            List<string> strList = null;
            foreach(var set in selectedSets)
            {
                var mset = Marker.api.SearchSets.GetLoaded(set.GUID);
                var str = mset == null ? string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), HelperV5.TryGetSearchSetDisplayName(mset, set)) : HelperV5.searchSetStatusUtil.GetNodeStatusString(mset);

                if (!string.IsNullOrEmpty(str))
                {
                    // The list is created only when the first message appears, so the null check
                    // below tells whether any message was found.
                    if (strList == null)
                        strList = new List<string>();
                    strList.Add(str);
                }
            }

            if(strList != null)
                return ListUtil.FormStringGeneric(strList, "\n");
            return null;
        }

        public override void Consume(input2.IReusableData inputData)
        {
            base.Consume(inputData);
            
            // Input reaches the view only while it is active.
            if(customViewPresenter.IsActive)
                customViewPresenter.Consume(inputData);            
        }
        
        public override void Fill (Input2Log log)
        {
            log.Add("Search set filter");
            base.Fill(log);
            customViewPresenter.Fill(log);
        }
    }
}
