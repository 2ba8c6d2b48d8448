/*
 * Orders Forge gallery rows by ContentModifiedAt or by Size, and otherwise by name through the
 * base comparer.
 */
using System;
using aux;

namespace cde.maingallery
{
    public class ForgeItemComparer : MainGalleryItemComparer<IForgeItemModel>
    {
        public static ForgeItemComparer Instance => LSingleton<ForgeItemComparer>.Instance;

        protected override Func<IForgeItemModel, IForgeItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // Date wins over size when both flag bits are set.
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
        /// A null Size is read as 0, so an item of unknown size ties with an empty one. For
        /// example, null compared with 10 gives -1.
        /// </summary>
        int CompareSize(IForgeItemModel a, IForgeItemModel b) => (a.Size ?? 0).CompareTo(b.Size ?? 0);

        int CompareModificationDate(IForgeItemModel a, IForgeItemModel b)
        {
            if (!a.ContentModifiedAt.HasValue && !b.ContentModifiedAt.HasValue)
            {
                return 0;
            }

            // Items with no ContentModifiedAt rank below dated ones.
            if (!a.ContentModifiedAt.HasValue)
            {
                return -1;
            }
            else if (!b.ContentModifiedAt.HasValue)
            {
                return 1;
            }

            return a.ContentModifiedAt.Value.CompareTo(b.ContentModifiedAt.Value);
        }
    }
}
