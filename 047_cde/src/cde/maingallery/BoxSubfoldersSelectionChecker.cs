/*
 * Marks a Box item as selected and not interactable when any ancestor folder found in the
 * read-only folder cache is selected. It finds ancestors by walking up the parent chain using
 * string ids.
 */
using cde.multioperations;
using cde.util;
using Folder = amazon.lib.Box.Folder;

namespace cde.maingallery
{
    public class BoxSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<IBoxFoldersCacheReadOnly>
    {
        public BoxSubfoldersSelectionChecker(IBoxFoldersCacheReadOnly subfoldersCache, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCache, dataProvider)
        {
        }
        public override bool IsSelected(BoxItemModel model)
        {
            return CheckIsSelected(model.ParentId);
        }
        public override bool IsInteractable(BoxItemModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        /// <summary>
        /// Example: parent "B" is cached with parent "A", so the walk tests B and then A. It stops
        /// when an id is null or missing from the cache. The next id is read before each test, so a
        /// null cached entry makes the id null and ends the walk.
        /// </summary>
        private bool CheckIsSelected(string parentId)
        {
            while (parentId != null && subfoldersCache.TryGetValue(parentId, out Folder parentFolder))
            {
                parentId = parentFolder?.parent?.id;
                if (parentFolder != null)
                {
                    BoxMultiOperationItem multiOpItem = new BoxMultiOperationItem(parentFolder, true, BoxHelper.GetItemFlags(parentFolder), null);
                    if (dataProvider.IsItemSelected(multiOpItem))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
