/*
 * Decides whether a gallery item sits under a selected folder, so that it shows as selected and
 * cannot be changed. Each query asks the tree info provider for the folder path of the item's
 * parent. It then tests each folder on that path against the shared multi-operation selection. No
 * cache event is subscribed, so this class never raises OnRefresh.
 */
using cde.multioperations;
using cde.util;
using Folder = amazon.lib.CDE.Asite.Folder;
using static ralveto.CDE.Asite;

namespace cde.maingallery
{
    public class AsiteSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker
    {
        private readonly AsiteFoldersTreeInfoProvider _foldersTreeInfoProvider;

        public AsiteSubfoldersSelectionChecker(AsiteFoldersTreeInfoProvider foldersTreeInfoProvider, IMultiOperationDataProvider dataProvider)
            : base(dataProvider)
        {
            _foldersTreeInfoProvider = foldersTreeInfoProvider;
        }

        public override bool IsSelected(AsiteFileModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsSelected(AsiteFolderModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(AsiteFileModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(AsiteFolderModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        /// <summary>
        /// There is nothing to release, because the constructor subscribes to nothing.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Returns true at the first selected folder on the path. A null path, which comes from a
        /// parent the provider cannot resolve, gives false.
        /// </summary>
        private bool CheckIsSelected(Id parentId)
        {
            var parentPath = _foldersTreeInfoProvider.GetFolderPath(parentId);
            if (parentPath != null)
            {
                foreach (Folder parent in parentPath)
                {
                    AsiteFolderMultiOperationItem itemInModel = new AsiteFolderMultiOperationItem(parent, AsiteHelper.GetItemFlags(parent), null);
                    if (dataProvider.IsItemSelected(itemInModel))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
