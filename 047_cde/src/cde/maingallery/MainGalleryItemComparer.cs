/*
 * Base class for the per-service gallery comparers. It holds the current sort property and
 * direction: ToggleSorting changes them and Compare applies them. Subclasses only override
 * GetCompareMethod to choose a property comparison, while folder grouping and direction are
 * handled here.
 */
using System;
using System.Collections.Generic;
using cde.util;

namespace cde.maingallery
{
    public abstract class MainGalleryItemComparer<T> : IMainGalleryItemComparer, IComparer<T>
        where T : IMainGalleryItemModel
    {
        public PropTypeFlags SortingProp { get; private set; }
        public bool IsAscending { get; private set; }

        public MainGalleryItemComparer()
        {
            SortingProp = PropTypeFlags.NONE;
            IsAscending = GetDefaultAscendingForCurrentProp();
        }

        public void ToggleSorting(PropTypeFlags prop)
        {
            // Choosing the active property again flips the direction. Choosing a new property
            // starts it with that property's default direction.
            if (SortingProp == prop)
            {
                IsAscending = !IsAscending;
            }
            else
            {
                SortingProp = prop;
                IsAscending = GetDefaultAscendingForCurrentProp();
            }
        }

        public int Compare(T a, T b)
        {
            // Folders go before files in both directions, because this test runs before the
            // operands are swapped for a descending sort.
            if (a.IsFolder != b.IsFolder)
            {
                return a.IsFolder ? -1 : 1;
            }

            Func<T, T, int> compareMethod = GetCompareMethod(SortingProp);
            return IsAscending ? compareMethod(a, b) : compareMethod(b, a);
        }

        protected int CompareByName(T a, T b) => NameComparer.Instance.Compare(a.Name, b.Name);

        protected virtual Func<T, T, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            return CompareByName;
        }

        bool GetDefaultAscendingForCurrentProp()
        {
            // Only exact flag values match, so date and size start descending, and every other
            // value, NONE included, starts ascending.
            switch (SortingProp)
            {
                case PropTypeFlags.ModificationDate:
                case PropTypeFlags.Size:
                {
                    return false;
                }
                default:
                {
                    return true;
                }
            }
        }
    }
}
