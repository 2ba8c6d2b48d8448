/*
 * Shows search results that start at one Sharepoint folder, using the folder and file collections
 * supplied. A SharepointSubfoldersCacheLoader for the start folder holds an id-to-folder cache
 * that serves two purposes: resolving the locations of deeper items and checking subfolder
 * selection. Items directly under the start folder share the view's location. Other items get one
 * location per parent id, cached here. The loader is owned by this view and disposed after the
 * base.
 */
using System.Collections.Generic;
using cde.multioperations;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public class SharepointFolderSearchContext : BaseItemsContext<ISharepointItemModel, SharepointRowPresenter>
    {
        private util.SharepointSubfoldersCacheLoader subfoldersCacheLoader;
        private PathSource pathSource;
        private SPFolder beginSearchFolder;

        protected override string SearchDescription => aux.UserText.SharepointSearchDescription;

        /// <summary>
        /// Maps a parent folder id to its location, so items with the same parent share one
        /// PathSource object.
        /// </summary>
        private Dictionary<string, PathSource> childrenPathSourceCache = new Dictionary<string, PathSource>();
        
        public SharepointFolderSearchContext(SPFolder beginSearchFolder, IReadOnlyCollection<SPFolder> folders, IReadOnlyCollection<SPFile> files, bool isOffline,
                               TableHeaderPresenter headerPresenter, PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null) 
            : base(isOffline, headerPresenter, searchData, itemToSelect)
        {
            this.beginSearchFolder = beginSearchFolder;
            var tempItems = new List<ISharepointItemModel>();
            foreach (SPFolder folder in folders)
            {
                tempItems.Add(new SharepointFolderModel(folder));
            }
            foreach (SPFile file in files)
            {
                tempItems.Add(new SharepointFileModel(file));
            }
            // Folders are added before files, unlike SharepointFolderItemsContext.
            TryAddItems(tempItems);

            subfoldersCacheLoader = new util.SharepointSubfoldersCacheLoader(beginSearchFolder);
            this.pathSource = pathSource;
            if (this.pathSource == null)
            {
                // Built from the start folder only when the caller passed no location.
                this.pathSource = PathSource.CreateForSharepoint(beginSearchFolder);
            }
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            var current = new SharepointCurrentFolderSelectionChecker(beginSearchFolder, dataProvider);
            var subfolders = new SharepointSubfoldersSelectionChecker(subfoldersCacheLoader, dataProvider);
            // Combines the start-folder check and the subfolder check into one checker.
            return new CompositeMultiSelectionChecker(current, subfolders);
        }

        /// <summary>
        /// Falls back to the site title when no folder name is available.
        /// </summary>
        protected override string GetCurrentFolderName() => SharepointHelper.GetFolderName(beginSearchFolder) ?? SharepointHelper.SharepointSiteTitle;

        public override void Dispose()
        {
            base.Dispose();
            subfoldersCacheLoader.Dispose();
        }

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

        public override PathSource GetPathSourceForItem(IAsiteItemModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(ISharepointItemModel item)
        {
            // A null item and any item directly under the start folder use the view's own
            // location.
            if (item == null || item.ParentId == beginSearchFolder.id)
            {
                return GetOwnPathSource();
            }else
            {
                // Example: items with parent "x" look up "x" once and every later item with that
                // parent gets the cached location.
                if (!childrenPathSourceCache.TryGetValue(item.ParentId, out PathSource source))
                {
                    // When the loader's cache has no entry for the parent, the location is built
                    // from the id alone. Either result is cached, so a later cache entry does not
                    // replace it.
                    if (subfoldersCacheLoader.Cache.TryGetValue(item.ParentId, out SPFolder parent))
                    {
                        source = PathSource.CreateForSharepoint(parent);
                    }else
                    {
                        source = PathSource.CreateForSharepoint(item.ParentId);
                    }
                    childrenPathSourceCache.Add(item.ParentId, source);
                }
                return source;
            }
        }
        
        protected override MainGalleryTablePresenter<ISharepointItemModel, SharepointRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource)
        {
            // Uses the same false flag as the plain folder view.
            return new SharepointTablePresenter(tablePrefabSource, false);
        }
    }
}
