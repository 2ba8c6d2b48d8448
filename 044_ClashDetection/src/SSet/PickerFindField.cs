/*
 * Filters a tree of picker rows by the text in a filter view. Any change to the filter calls
 * RefreshFilter. When the text is empty, RefreshFilter clears filtering and restores each row's
 * user open state. Otherwise it marks rows that neither match nor have a matching descendant as
 * filtered and expands rows with a matching descendant. Either way the list builder is then marked
 * dirty.
 */
using System.Collections.Generic;

namespace SSet
{
    public class PickerFindField
    {
        public bool IsFilterEnabled;
        
        private SimpleFilterViewImpl5 filterView;
        private List<SearchSetPickerData> rows;
        private SearchSetPickerListBuilder listBuilder;
        private FilterImpl<string> filter = new FilterImpl<string>();

        public PickerFindField(SimpleFilterViewImpl5 filterView, List<SearchSetPickerData> topLevelPresenters, SearchSetPickerListBuilder listBuilder)
        {
            this.filterView = filterView;
            rows = topLevelPresenters;
            this.listBuilder = listBuilder;
            IsFilterEnabled = false;
            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new StringFilterRequest5(filterView, 0));
        }

        public void ClearFinding()
        {       
            filterView.Clear();
        }

        /// <summary>
        /// Re-applies a non-empty filter; does nothing when the text is empty.
        /// </summary>
        public void RefreshSearch()
        {
            if (filterView.IsNullOrEmpty)
            {
                return;
            }

            RefreshFilter();
        }

        private void RefreshFilter()
        {
            IsFilterEnabled = !filterView.IsNullOrEmpty;
            if (filterView.IsNullOrEmpty)
            {
                foreach (var row in rows)
                {
                    row.RunActionRecursive((r) => { r.ReturnToUserOpenState(); r.isFiltered = false; });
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
        /// Children are checked first, so a folder passes when any descendant matches even if its
        /// own name does not. The |= visits every child without short-circuit, so each child gets
        /// its flag.
        /// </summary>
        private bool IsFinded(SearchSetPickerData row)
        {
            bool findAnyChild = false;
            if (row.children != null)
            {
                foreach (var child in row.children)
                {
                    findAnyChild |= IsFinded(child);
                }
            }

            var currentFilterPassed = findAnyChild || filter.PassFilter(row.Name);
            row.isFiltered = !currentFilterPassed;
            row.SetIsExpanded(findAnyChild, false);

            return currentFilterPassed;
        }
    }
}
