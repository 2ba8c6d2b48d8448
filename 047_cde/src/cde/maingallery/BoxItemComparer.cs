/*
 * Orders Box gallery rows for the shared base comparer. It sorts by content-modified date or by
 * size, reading both from each model's Item, and uses name order for any other property.
 */
using System;
using aux;

namespace cde.maingallery
{
    public class BoxItemComparer : MainGalleryItemComparer<BoxItemModel>
    {
        public static BoxItemComparer Instance => LSingleton<BoxItemComparer>.Instance;

        protected override Func<BoxItemModel, BoxItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // Date is tested before size, so a value with both bits, such as ModificationDate |
            // Size, sorts by date.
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

        int CompareSize(BoxItemModel a, BoxItemModel b)
        {
            // Folders count as size 0. Compare already separates folders from files, so two
            // folders always tie here.
            long A = a.IsFolder ? 0 : a.Item.size;
            long B = b.IsFolder ? 0 : b.Item.size;

            return A.CompareTo(B);
        }

        int CompareModificationDate(BoxItemModel a, BoxItemModel b)
        {
            if (!a.Item.ContentModifiedAt.HasValue && !b.Item.ContentModifiedAt.HasValue)
            {
                return 0;
            }

            // A missing ContentModifiedAt ranks below any present one, so such items come last in
            // the default descending date order.
            if (!a.Item.ContentModifiedAt.HasValue)
            {
                return -1;
            }
            else if (!b.Item.ContentModifiedAt.HasValue)
            {
                return 1;
            }

            return a.Item.ContentModifiedAt.Value.CompareTo(b.Item.ContentModifiedAt.Value);
        }
    }
}
