/*
 * Holds the optional id of the row to select when the home folder opens, and compares two such
 * requests. IsSame treats two requests without an id as equal and one with and one without as
 * different. Otherwise it defers to the ids' own IsSame. The other request must not be null.
 */
namespace cde.homefolder
{
    public class HomeOpenData
    {
        public IHomeFolderItemId ItemToSelect { get; }

        public HomeOpenData(IHomeFolderItemId itemToSelect = null)
        {
            ItemToSelect = itemToSelect;
        }
        
        public bool IsSame(HomeOpenData other)
        {
            var hasItem = ItemToSelect != null;
            var hasOtherItem = other.ItemToSelect != null;
            if (hasItem != hasOtherItem)
            {
                return false;
            }

            if (hasItem && hasOtherItem)
            {
                return ItemToSelect.IsSame(other.ItemToSelect);
            }

            if (!hasItem && !hasOtherItem)
            {
                return true;
            }
            return false;
        }
    }
}
