/*
 * Filters the scene tree by search text and restores it when the text is cleared. With non-empty
 * text, a filter change walks each listed presenter depth-first. It marks a row filtered unless
 * the row or a descendant matches, and expands (as the app) exactly the rows that have a matching
 * descendant. Empty text instead marks every row found again, restores each row's user-chosen
 * expansion and releases its views, then requests a scroll to the selected row. Clicking a row
 * during a search expands it and its ancestors as the user, so that path stays open once the
 * search is cleared.
 */
using System;
using System.Collections.Generic;

namespace ui.screens.SceneAndScheduler
{
    public class SceneAndSchedulerSearch
    {
        SimpleFilterViewImpl5 filterView;
        List<ScenePresenter> presenters;
        public bool IsFindStringEmpty => filterView.IsNullOrEmpty;
        FilterImpl<ScenePresenter> filter = new FilterImpl<ScenePresenter>();
        public SceneAndSchedulerSearch(SimpleFilterViewImpl5 filterView, List<ScenePresenter> list)
        {
            this.filterView = filterView;
            presenters = list;

            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new ScenePresenterFilterRequest(filterView));
        }
        public void ClearSearching()
        {
            filterView.Clear();
        }
        public void Presenter_OnClicked(ScenePresenter presenter)
        {
            // Without search text the click changes nothing here, because the plain tree keeps the
            // user's own expansion.
            if (!IsFindStringEmpty)
            {
                ExpandPathToPresenter(presenter);
            }
        }
        void ExpandPathToPresenter(ScenePresenter presenter)
        {
            ScenePresenter current = presenter;
            while(current != null)
            {
                // Recorded as the user's expansion, for the clicked row too, so
                // RefreshIsExpandedByUser keeps the path open after the search ends.
                current.SetIsExpanded(true, true);
                current = current.parent;
            }
        }

        public event Action OnFilteringEnded;
        public event Action OnScrollToSelectedPresenterRequested;
        void RefreshFilter()
        {
            if (filterView.IsNullOrEmpty)
            {
                foreach (ScenePresenter presneter in presenters)
                {
                    // Each row is shown again, gets back the expansion the user last set, and has
                    // its views released; this recurses through all descendants.
                    RefreshState(presneter);
                }

                OnScrollToSelectedPresenterRequested?.Invoke();
            }
            else
            {
                foreach (ScenePresenter presenter in presenters)
                {
                    passFilter(presenter);
                }
            }
            OnFilteringEnded?.Invoke();

            // Children are evaluated first, with no early exit, so every descendant gets its
            // filtered and expanded flags set even after a match is found. For example, if a
            // folder's name does not match but one grandchild does, the grandchild passes. Its
            // parent and the folder then pass through isPresenterHasFindedChilds and are both
            // expanded, while the non-matching siblings are marked filtered.
            bool passFilter(ScenePresenter presenter)
            {
                bool isPresenterHasFindedChilds = false;
                foreach (ScenePresenter pr in presenter.Children)
                {
                    bool hasFindedChildren = passFilter(pr);
                    isPresenterHasFindedChilds |= hasFindedChildren;
                }

                bool presenterPassBothFilters = isPresenterHasFindedChilds || filter.PassFilter(presenter);
                presenter.isFiltered = !presenterPassBothFilters;

                // Passing false records this as the app's expansion, leaving the user's stored
                // choice untouched for when the search is cleared.
                presenter.SetIsExpanded(isPresenterHasFindedChilds, false);//being expanded by app

                return presenterPassBothFilters;
            }
        }

        void RefreshState(ScenePresenter presenter)
        {
            presenter.SetIsFinded(true);
            presenter.RefreshIsExpandedByUser();
            presenter.Release();
            foreach (ScenePresenter child in presenter.Children)
            {
                RefreshState(child);
            }
        }

        System.Collections.Generic.IEnumerable<ScenePresenter> GetEnumerationOFSelfAndChild(ScenePresenter presenter)
        {
            yield return presenter;
            foreach (ScenePresenter children in presenter.Children)
            {
                var items = GetEnumerationOFSelfAndChild(children);
                foreach (var item in items)
                {
                    yield return item;
                }
            }
        }
    }

    class ScenePresenterFilterRequest : SearchRequest5<ScenePresenter>
    {
        public ScenePresenterFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
        {
        }

        public override bool MatchFilter(ScenePresenter item)
        {
            // Blank or whitespace-only text matches everything. Otherwise a row matches if the
            // wildcard pattern matches any of six text fields: name, exported, exported by,
            // synced, synced by and size.
            if (MarkersHelperShared.IsNullOrWhiteSpace(StringRequest)) return true;
            return wildcardRegex.IsMatch(item.data.Name) ||
                    wildcardRegex.IsMatch(item.data.Exported) ||
                    wildcardRegex.IsMatch(item.data.ExportedBy) ||
                    wildcardRegex.IsMatch(item.data.Synced) ||
                    wildcardRegex.IsMatch(item.data.SyncedBy) ||
                    wildcardRegex.IsMatch(item.data.Size);
        }
    }
}
