/*
 * Applies the search box text to the archived-test presenters. When the filter reports a change,
 * RefreshFilter clears every isFiltered flag if the box is empty, or otherwise marks each
 * presenter that fails the filter. It then raises OnSearchingEnded so the owner can redraw. The
 * nested request matches the wildcard pattern against the formatted captions the rows show.
 */
using System;
using System.Collections.Generic;

namespace ClashDetection.ArchivedTestsScreen
{
    public class SearchComponent
    {
        public event Action OnSearchingEnded;

        private SimpleFilterViewImpl5 filterView;
        private List<ArchivedTestPresenter> presenters;
        private FilterImpl<ArchivedTestPresenter> filter = new FilterImpl<ArchivedTestPresenter>();

        public SearchComponent(SimpleFilterViewImpl5 filterView, List<ArchivedTestPresenter> presenters)
        {
            this.filterView = filterView;
            this.presenters = presenters;
            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new PresenterFilterRequest(filterView));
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
                    // isFiltered is true for rows to hide, so it is the negation of PassFilter.
                    item.isFiltered = !filter.PassFilter(item);
                }
            }

            OnSearchingEnded?.Invoke();
        }


        private class PresenterFilterRequest : SearchRequest5<ArchivedTestPresenter>
        {
            public PresenterFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
            {
            }

            /// <summary>
            /// An empty request matches everything. Otherwise a row matches if any of the name, the
            /// number, or the created or deleted date, time or user caption matches; counts are not
            /// searched, and null captions are tested as empty strings. Example: typing part of a
            /// displayed deletion date finds rows by that date exactly as it is formatted in the
            /// row.
            /// </summary>
            public override bool MatchFilter(ArchivedTestPresenter item)
            {
                if (StringRequest == string.Empty)
                {
                    return true;
                }
                
                return 
                    false
                    || wildcardRegex.IsMatch(item.Data.Name ?? string.Empty)
                    || wildcardRegex.IsMatch(item.NumberCaption ?? string.Empty)
                    || wildcardRegex.IsMatch(item.CreatedAtDateCaption ?? string.Empty)
                    || wildcardRegex.IsMatch(item.CreatedAtTimeCaption ?? string.Empty)
                    || wildcardRegex.IsMatch(item.CreatedByCaption ?? string.Empty)
                    || wildcardRegex.IsMatch(item.DeletedAtDateCaption ?? string.Empty)
                    || wildcardRegex.IsMatch(item.DeletedAtTimeCaption ?? string.Empty)
                    || wildcardRegex.IsMatch(item.DeletedByCaption ?? string.Empty);
            }
        }
    }
}
