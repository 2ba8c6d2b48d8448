/*
 * Orders Asite gallery rows for the shared base comparer. A ModificationDate sort compares
 * nullable dates, and any other property falls back to name order.
 */
using System;
using aux;
using cde.util;

namespace cde.maingallery
{
    public class AsiteItemComparer : MainGalleryItemComparer<IAsiteItemModel>
    {
        public static AsiteItemComparer Instance => LSingleton<AsiteItemComparer>.Instance;

        protected override Func<IAsiteItemModel, IAsiteItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            if ((sortingProp & PropTypeFlags.ModificationDate) == PropTypeFlags.ModificationDate)
            {
                return CompareModificationDate;
            }

            return base.GetCompareMethod(sortingProp);
        }

        int CompareModificationDate(IAsiteItemModel a, IAsiteItemModel b)
        {
            if (!a.ModificationDate.HasValue && !b.ModificationDate.HasValue)
            {
                return 0;
            }

            // An undated item counts as older than any dated one. It comes first in an ascending
            // sort and last in a descending sort, which is the default for dates.
            if (!a.ModificationDate.HasValue)
            {
                return -1;
            }
            else if (!b.ModificationDate.HasValue)
            {
                return 1;
            }

            return a.ModificationDate.Value.CompareTo(b.ModificationDate.Value);
        }
    }
}
