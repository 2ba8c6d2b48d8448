/*
 * An immutable-in-practice snapshot of one gallery item's multi-select state for a given operation
 * type. Get builds it by letting the item query the selection checker.
 */
using cde.multioperations;

namespace cde.maingallery
{
    public struct MultiSelectData
    {
        public MultiOperationType opType;
        public bool IsSelectable;
        public bool IsSelected;
        public bool IsInteractable;

        public static MultiSelectData Get(IMainGalleryItemModel item, MultiOperationType opType, IMultiOperationSelectionChecker dataProvider = null)
        {
            // With no operation or no checker, all three flags are false and the item is never
            // queried; only opType is carried through.
            if (opType == MultiOperationType.None || dataProvider == null)
            {
                return new MultiSelectData()
                {
                    opType = opType,
                    IsSelectable = false,
                    IsInteractable = false,
                    IsSelected = false
                };
            }

            // Otherwise each flag comes from the item, which is given the checker to query.
            return new MultiSelectData()
            {
                opType = opType,
                IsSelectable = item.IsMultiSelectable(dataProvider),
                IsInteractable = item.IsMultiSelectInteractable(dataProvider),
                IsSelected = item.IsMultiSelected(dataProvider)
            };
        }
    }
}
