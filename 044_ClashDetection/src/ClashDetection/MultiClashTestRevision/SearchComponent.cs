/*
 * Filters the revision presenters by the search box text. On every filter change, RefreshFilter
 * resets all isFiltered flags when the box is empty, and otherwise hides each presenter that fails
 * the filter. It then raises OnSearchingEnded. The nested request tests the wildcard pattern
 * against each row's cached captions.
 */
using System;
using System.Collections.Generic;

namespace ClashDetection.MultiClashTestRevision
{
    public class SearchComponent
    {
        public event Action OnSearchingEnded;

        private SimpleFilterViewImpl5 filterView;
        private List<MultiRevisionPresenter> presenters;
        private FilterImpl<MultiRevisionPresenter> filter = new FilterImpl<MultiRevisionPresenter>();

        public SearchComponent(SimpleFilterViewImpl5 filterView, List<MultiRevisionPresenter> presenters)
        {
            this.filterView = filterView;
            this.presenters = presenters;
            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new RevisionFilterRequest(filterView));
        }

        public void Clear()
        {
            filterView.Clear();
        }

        private void RefreshFilter()
        {
            if (filterView.IsNullOrEmpty)
            {
                foreach (var item in presenters)
                {
                    item.isFiltered = false;
                }
            }
            else
            {
                foreach (var item in presenters)
                {
                    // A row passes when it is not to be hidden, so the flag is the negation of
                    // PassFilter.
                    item.isFiltered = !filter.PassFilter(item);
                }
            }

            OnSearchingEnded?.Invoke();
        }

        private class RevisionFilterRequest : SearchRequest5<MultiRevisionPresenter>
        {
            public RevisionFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
            {
            }

            /// <summary>
            /// An empty request matches all rows. Otherwise the name, number, date, time and author
            /// are tried in order, with null captions tested as empty strings; counts are not
            /// searched.
            /// </summary>
            public override bool MatchFilter(MultiRevisionPresenter item)
            {
                if (StringRequest == string.Empty)
                {
                    return true;
                }

                bool match = false;

                match = match || wildcardRegex.IsMatch(item.Name ?? string.Empty);
                match = match || wildcardRegex.IsMatch(item.NumberCaption ?? string.Empty);
                match = match || wildcardRegex.IsMatch(item.DateCaption ?? string.Empty);
                match = match || wildcardRegex.IsMatch(item.TimeCaption ?? string.Empty);
                match = match || wildcardRegex.IsMatch(item.Author ?? string.Empty);

                // Archived rows also match on the localized archived label, read at match time,
                // but only when no caption matched; a pattern that matches that label lists every
                // archived revision.
                if (match == false && item.IsArchived)
                {
                    var archivedCaption = aux.UserText.Archived;
                    match = match || wildcardRegex.IsMatch(archivedCaption);
                }

                return match;
            }
        }
    }
}
