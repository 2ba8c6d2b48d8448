/*
 * Filters the revision list by a text search. The filter view's input is wrapped in
 * RevisionFilterRequest. Whenever the filter reports a change, each presenter's isFiltered flag is
 * recomputed and OnSearchingEnded is raised. The presenter list is held by reference, so rows
 * added to it later are included in the next change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;


namespace ClashDetection.ClashTestRevision
{
    public class SearchComponent
    {
        public event System.Action OnSearchingEnded;
        private SimpleFilterViewImpl5 filterView;
        private List<RevisionPresenter> presenters;
        FilterImpl<RevisionPresenter> filter = new FilterImpl<RevisionPresenter>();


        public SearchComponent(SimpleFilterViewImpl5 filterView, List<RevisionPresenter> presenters)
        {
            this.filterView = filterView;
            this.presenters = presenters;
            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new RevisionFilterRequest(filterView));
        }

        class RevisionFilterRequest : SearchRequest5<RevisionPresenter>
        {
            public RevisionFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy)
            {
            }

            public override bool MatchFilter(RevisionPresenter item)
            {
                // An empty request matches every revision.
                if (StringRequest == string.Empty)
                    return true;
                bool isApply = false;
                isApply |= wildcardRegex.IsMatch(item.NumberCaption ?? string.Empty);
                isApply |= wildcardRegex.IsMatch(item.DateCaption ?? string.Empty);
                isApply |= wildcardRegex.IsMatch(item.TimeCaption ?? string.Empty);
                isApply |= wildcardRegex.IsMatch(item.AuthorCaption ?? string.Empty);
                // Archived rows can also match the localized archived word, but this is checked
                // only when no caption matched.
                if (!isApply && item.IsArchived)
                {
                    var text = UserText.Archived;
                    isApply |= wildcardRegex.IsMatch(text);
                }

                return isApply;
            }
        }

        public void Clear()
        {
            filterView.Clear();
        }

        private void RefreshFilter()
        {
            // An empty search clears every flag without running the match.
            if (filterView.IsNullOrEmpty)
            {
                foreach (var revisionPresenter in presenters)
                    revisionPresenter.isFiltered = false;
            }
            else
            {
                foreach (var revisionPresenter in presenters)
                    revisionPresenter.isFiltered = !filter.PassFilter(revisionPresenter);
            }

            OnSearchingEnded?.Invoke();
        }
    }
}
