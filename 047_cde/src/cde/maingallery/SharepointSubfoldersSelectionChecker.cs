/*
 * Marks Sharepoint files, folders and libraries as locked, and files and folders as selected, when
 * an ancestor folder is in the multi-operation selection. Ancestors come from the cache of a
 * loader this checker owns. The loader starts on the first query. The base class raises OnRefresh
 * as the loader adds folders, so earlier answers can be asked for again.
 */
using cde.multioperations;
using cde.multioperations.Sharepoint;
using cde.util;
using SPFolder = amazon.lib.CDE.SharePoint.SPFolder;

namespace cde.maingallery
{
    public class SharepointSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<ISharepointFoldersCacheReadOnly>
    {
        private SharepointSubfoldersCacheLoader subfoldersCacheLoader;

        public SharepointSubfoldersSelectionChecker(SharepointSubfoldersCacheLoader subfoldersCacheLoader, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCacheLoader.Cache, dataProvider)
        {
            this.subfoldersCacheLoader = subfoldersCacheLoader;
        }

        public override bool IsSelected(SharepointFileModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsSelected(SharepointFolderModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(SharepointFileModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(SharepointFolderModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        /// <summary>
        /// A library is locked when an ancestor is selected. IsSelected is not overridden for
        /// libraries, so the base answer of false means such a library is locked but does not show
        /// as selected.
        /// </summary>
        public override bool IsInteractable(SharepointLibraryModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        private bool CheckIsSelected(string parentId)
        {
            // Loading starts lazily and only once. Before the cache fills, a missing ancestor ends
            // the walk with false.
            if (!subfoldersCacheLoader.WasLoadingStarted)
            {
                subfoldersCacheLoader.Load();
            }
            // Climbs through ParentFolderId until an id is not cached, and returns true at the
            // first selected ancestor.
            while (subfoldersCache.TryGetValue(parentId, out SPFolder parentFolder))
            {
                parentId = parentFolder.ParentFolderId;
                SharepointFolderMultiOperationItem multiOpItem = new SharepointFolderMultiOperationItem(parentFolder, SharepointHelper.GetItemFlags(parentFolder));
                if (dataProvider.IsItemSelected(multiOpItem))
                {
                    return true;
                }
            }
            return false;
        }

        public override void Dispose()
        {
            base.Dispose();
            subfoldersCacheLoader.Dispose();
        }
    }
}
