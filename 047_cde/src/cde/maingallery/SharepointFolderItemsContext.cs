/*
 * Shows one Sharepoint folder's files and subfolders, with files added before folders. The
 * location comes from the caller and is not replaced with a default. Every location query returns
 * it. The selection check and the displayed name come from the folder, and rows are drawn by a
 * SharepointTablePresenter with its flag set to false.
 */
using System.Collections.Generic;


using cde.multioperations;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public class SharepointFolderItemsContext : BaseItemsContext<ISharepointItemModel, SharepointRowPresenter>
    {
        /// <summary>
        /// Read-only and taken as passed; unlike the other contexts, no default is built when it is
        /// null.
        /// </summary>
        readonly PathSource pathSource;
        readonly SPFolder folder;

        protected override string SearchDescription => aux.UserText.SharepointSearchDescription;

        public SharepointFolderItemsContext(SPFolder folder, PathSource pathSource, bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
            : base(isOffline, headerPresenter, searchData, itemToSelect)
        {
            this.folder = folder;
            this.pathSource = pathSource;
            var files = folder.ListFiles;
            var folders = folder.ListFolders;

            // Sized to the exact item count, so the list never grows; both collections must be
            // non-null.
            var tempItems = new List<ISharepointItemModel>(files.Count + folders.Count);
            foreach (var file in files)
            {
                tempItems.Add(new SharepointFileModel(file));
            }
            foreach (var f in folders)
            {
                tempItems.Add(new SharepointFolderModel(f));
            }
            TryAddItems(tempItems);
        }

        protected override MainGalleryTablePresenter<ISharepointItemModel, SharepointRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource)
        {
            // Passes false here, as the search context does; the library list view passes true.
            return new SharepointTablePresenter(tablePrefabSource, false);
        }

        public override cde.maingallery.IMultiOperationSelectionChecker
            GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
        {
            return new SharepointCurrentFolderSelectionChecker(folder, dataProvider);
        }

        protected override string GetCurrentFolderName() => SharepointHelper.GetFolderName(folder);

        public override PathSource GetOwnPathSource()
        {
            return pathSource;
        }

        public override PathSource GetPathSourceForItem(BoxItemModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(IProcoreItemModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(ForgeFolderModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(ForgeFileModel item)
        {
            return GetOwnPathSource();
        }
        public override PathSource GetPathSourceForItem(ISharepointItemModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(IAsiteItemModel item)
        {
            return GetOwnPathSource();
        }
    }
}
