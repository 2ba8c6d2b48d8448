/*
 * Orders Procore gallery rows. A ModificationDate sort compares nullable dates, and any other
 * property falls back to the base name order.
 */
using System;
using aux;

namespace cde.maingallery
{
    public class ProcoreItemComparer : MainGalleryItemComparer<IProcoreItemModel>
    {
        public static ProcoreItemComparer Instance => LSingleton<ProcoreItemComparer>.Instance;

        protected override Func<IProcoreItemModel, IProcoreItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            if ((sortingProp & PropTypeFlags.ModificationDate) == PropTypeFlags.ModificationDate)
            {
                return CompareModificationDate;
            }

            // Size is not handled here, so a Size sort compares names. Because Size starts
            // descending, the first click on it lists names in reverse.
            return base.GetCompareMethod(sortingProp);
        }

        int CompareModificationDate(IProcoreItemModel a, IProcoreItemModel b)
        {
            if (!a.ModificationDate.HasValue && !b.ModificationDate.HasValue)
            {
                return 0;
            }

            // Undated rows rank below dated ones.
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
