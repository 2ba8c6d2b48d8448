/*
 * Owns one list view and one date view and tracks which filter is currently bound to a view.
 * Showing a filter first clears the previous owner's view, so at most one filter is bound at a
 * time. ClearCurrentView does nothing when no filter is bound.
 */
using UnityEngine;

namespace issue.filter
{
    public class FilterEditViews6 : MonoBehaviour, IFilterEditViews
    {
        [SerializeField] private ListFilterView6 listView;
        [SerializeField] private DateFilterView6 dateView;

        private IFilterViewSupport currentHandler;

        public void ShowListView(IFilterListViewSupport filter)
        {
            RefreshHandler(filter);
            filter.SetView(listView);
        }

        public void ShowDateView(IFilterDateViewSupport filter)
        {
            RefreshHandler(filter);
            filter.SetView(dateView);
        }

        public void ClearCurrentView()
        {
            if (currentHandler != null)
            {
                currentHandler.ClearView();
                currentHandler = null;
            }
        }

        private void RefreshHandler(IFilterViewSupport filter)
        {
            // The previous filter must release its view before the new one takes a view, so it
            // stops driving a view it no longer owns.
            ClearCurrentView();
            currentHandler = filter;
        }
    }
}
