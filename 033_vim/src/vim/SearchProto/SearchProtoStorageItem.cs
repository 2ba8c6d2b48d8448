// Written for the build: vim.SearchProto.SelectionStorageItem, the storage formats a
// SelectionStorageSlot's storage_format names (the viewer reads 1 as packed
// SelectionStorageItemLIIL records and 2 as a serialized SelectionStorageItemsLIILS).
namespace vim.SearchProto
{
    public class SelectionStorageItem
    {
        public enum SelectionStorageFormatEnum
        {
            SSF_NONE = 0,
            SSF_SELECTION_STORAGE_ITEM_LIIL = 1,
            SSF_SELECTION_STORAGE_ITEMS_LIILS = 2,
        }
    }
}
