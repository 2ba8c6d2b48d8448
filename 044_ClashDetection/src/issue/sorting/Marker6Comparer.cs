/*
 * Adapts a marker comparer to list elements by comparing their markerComponent values. It forwards
 * the unread-first and sorting-type queries to the same comparer.
 */
using System.Collections.Generic;

namespace issue.sorting
{
    public class Marker6Comparer : IComparer<MarkerElement6>
    {
        private MarkerComparerBase baseComparer;
                
        public Marker6Comparer(MarkerComparerBase baseComparer)
        {
            this.baseComparer = baseComparer;
        }

        public int Compare(MarkerElement6 m1, MarkerElement6 m2)
        {
            return baseComparer.Compare(m1.markerComponent, m2.markerComponent);
        }

        public bool IsUnreadFirst()
        {
            return baseComparer.IsUnreadFirst();
        }

        public bool HasSortingOfType(SortingType sortingType)
        {
            return baseComparer.HasSortingOfType(sortingType);
        }
    }
}
