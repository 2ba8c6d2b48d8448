/*
 * Applies the search text to the presenter tree. When the filter text changes, every row that
 * neither matches nor has a matching descendant is marked filtered. Rows with matching descendants
 * are expanded. Then ListBuilder is asked to redraw. When the text is empty, each row returns to
 * its user-chosen expansion state and is unfiltered. IsFiltering reports whether search text is
 * present.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SearchSetPickerComponent
{
    public class SearchFilter
    {
        public bool IsFiltering;

        SimpleFilterViewImpl5 filterView;
        FilterImpl<string> filter = new FilterImpl<string>();
        List<SearchSetPresenter> rows;
        ListBuilder listBuilder;

        public SearchFilter(SimpleFilterViewImpl5 filterView, List<SearchSetPresenter> topLevelPresenters, ListBuilder listBuilder)
        {
            this.filterView = filterView;
            
            rows            = topLevelPresenters;

            this.listBuilder = listBuilder;

            IsFiltering = false;
            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new StringFilterRequest5(filterView));
        }

        public void TryFocus()
        {
            if(filterView.gameObject.activeSelf && !filterView.IsFocused)
            {
                filterView.ActivateInputField();
            }
        }

        public void ClearFinding()
        {
            filterView.Clear();
        }

        public void RefreshSearch()
        {
            // An empty search is skipped here, so calling this after new data arrives does not
            // reset the rows' expansion state.
            if(filterView.IsNullOrEmpty) return;
            RefreshFilter();
        }

        void RefreshFilter()
        {
            IsFiltering = !filterView.IsNullOrEmpty;
            if(filterView.IsNullOrEmpty)
            {
                foreach(var r in rows)
                {
                    r.RunActionRecursive(r =>
                    {
                        r.ReturnToUserOpenState();
                        r.isFiltered = false;
                    });
                }
            }
            else
            {
                foreach (var row in rows)
                {
                    IsFinded(row);
                }
            }

            listBuilder.SetDirty();
        }

        /// <summary>
        /// Post-order: all children are checked before the row itself. The |= does not
        /// short-circuit, so every child gets its filtered flag set. Example: folder "Floors" does
        /// not match "wal", but its child "Walls" does. "Walls" stays visible, and "Floors" stays
        /// visible and expanded.
        /// </summary>
        bool IsFinded(SearchSetPresenter row)
        {
            bool haveFindedChild = false;
            if(row.children != null)
            {
                foreach (var child in row.children)
                {
                    haveFindedChild |= IsFinded(child);
                }
            }
            
            bool anyFindes = haveFindedChild || filter.PassFilter(row.Name);

            row.isFiltered = !anyFindes;


            // Called with false, as OpenPath does, while expand clicks pass true. Rows without
            // matching children are collapsed.
            row.SetIsExpanded(haveFindedChild, false);

            return anyFindes;
        }
    }
}
