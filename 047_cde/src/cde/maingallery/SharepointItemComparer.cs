/*
 * Orders SharePoint gallery rows by ModificationDate or by Size, and otherwise by name through the
 * base comparer.
 */
using System;
using aux;

namespace cde.maingallery
{
    public sealed class SharepointItemComparer : MainGalleryItemComparer<ISharepointItemModel>
    {
        public static SharepointItemComparer Instance => LSingleton<SharepointItemComparer>.Instance;

        protected override Func<ISharepointItemModel, ISharepointItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // Date is checked first, so a value with both bits sorts by date.
            if ((sortingProp & PropTypeFlags.ModificationDate) == PropTypeFlags.ModificationDate)
            {
                return CompareModificationDate;
            }
            else if ((sortingProp & PropTypeFlags.Size) == PropTypeFlags.Size)
            {
                return CompareSize;
            }

            return base.GetCompareMethod(sortingProp);
        }


        /// <summary>
        /// A null Size counts as 0. For example, null compared with 5 gives -1, and null compared
        /// with 0 ties.
        /// </summary>
        int CompareSize(ISharepointItemModel a, ISharepointItemModel b) => (a.Size ?? 0).CompareTo(b.Size ?? 0);

        int CompareModificationDate(ISharepointItemModel a, ISharepointItemModel b)
        {
            if (!a.ModificationDate.HasValue && !b.ModificationDate.HasValue)
            {
                return 0;
            }

            // Undated rows rank below dated ones, so they come last in the default descending date
            // order.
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
