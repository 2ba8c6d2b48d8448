/*
 * Marks files and folders as selected, and locks them, when an ancestor folder is in the
 * multi-operation selection. Ancestors are read from the cache of a loader that this checker owns.
 * The first query starts the loader. As folders reach the cache, the base class raises OnRefresh,
 * so answers given before loading finished are asked for again.
 */
using cde.multioperations;
using cde.util;
using FolderInfo = amazon.lib.Forge.FolderInfo;

namespace cde.maingallery
{
    public class ForgeSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<IForgeFoldersCacheReadOnly>
    {
        private ForgeSubfoldersCacheLoader subfoldersCacheLoader;

        public ForgeSubfoldersSelectionChecker(ForgeSubfoldersCacheLoader subfoldersCacheLoader, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCacheLoader.Cache, dataProvider)
        {
            this.subfoldersCacheLoader = subfoldersCacheLoader;
        }

        public override bool IsSelected(ForgeFileModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsSelected(ForgeFolderModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(ForgeFileModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(ForgeFolderModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        private bool CheckIsSelected(string parentId)
        {
            // Loading starts on the first query and only once. Until the cache holds the
            // ancestors, the walk can end early with false.
            if (!subfoldersCacheLoader.WasLoadingStarted)
            {
                subfoldersCacheLoader.Load();
            }
            // Climbs through parent_folder_id until an id is not in the cache, and returns true at
            // the first selected ancestor.
            while (subfoldersCache.TryGetValue(parentId, out FolderInfo parentFolder))
            {
                parentId = parentFolder.parent_folder_id;
                ForgeFolderMultiOperationItem multiOpItem = new ForgeFolderMultiOperationItem(parentFolder, ForgeHelper.GetFolderFlags(parentFolder));
                if (dataProvider.IsItemSelected(multiOpItem))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The base call detaches the cache handler, and then the owned loader is disposed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            subfoldersCacheLoader.Dispose();
        }
    }
}
