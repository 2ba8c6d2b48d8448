/*
 * Builds the shared gallery listing for the Forge views. The constructor turns the given folder
 * and file info into row models and passes them to TryAddItems. A folder is kept only when
 * ForgeHelper.IsSupportedFolder accepts it; files are not filtered. The location is kept in a
 * protected field, and subclasses fill it with their own default after this constructor runs if
 * none was passed. Location queries return that one location, with one exception: in a search that
 * includes subfolders, a ForgeFileModel gets a location built from its parent id, reused through a
 * per-parent cache. Rows are drawn by a ForgeTablePresenter.
 */
using System.Collections.Generic;
using cde.multioperations;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public abstract class ForgeBaseItemsContext : BaseItemsContext<IForgeItemModel, ForgeRowPresenter>
    {
        /// <summary>
        /// Holds the constructor argument, which may be null; each derived constructor shown
        /// replaces a null with its own default afterwards.
        /// </summary>
        protected PathSource pathSource;

        protected override string SearchDescription => aux.UserText.ForgeSearchDescription;

        /// <summary>
        /// Maps a parent id to the location built for it, so every file under one parent shares one
        /// PathSource object.
        /// </summary>
        private Dictionary<string, PathSource> childPathSourceCache = new Dictionary<string, PathSource>();
        
        protected ForgeBaseItemsContext(List<FolderInfo> folders, List<ItemInfo> files, bool isOffline, TableHeaderPresenter headerPresenter, 
                                        PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null) 
            : base(isOffline, headerPresenter, searchData, itemToSelect)
        {
            this.pathSource = pathSource;
            
            // Folders are added before files, so folders come first in the list passed to
            // TryAddItems.
            var tempItems = new List<IForgeItemModel>();
            foreach (FolderInfo folder in folders)
            {
                if (ForgeHelper.IsSupportedFolder(folder))
                {
                    tempItems.Add(new ForgeFolderModel(folder));
                }
            }
            foreach (ItemInfo file in files)
            {
                tempItems.Add(new ForgeFileModel(file));
            }
            TryAddItems(tempItems);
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

        public override PathSource GetPathSourceForItem(ISharepointItemModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(IAsiteItemModel item)
        {
            return GetOwnPathSource();
        }

        public override PathSource GetPathSourceForItem(ForgeFileModel item)
        {
            // Without search data, or when subfolders are excluded, every listed file belongs to
            // this view's own folder.
            if (searchData == null || !searchData.includeSubfolders)
            {
                return GetOwnPathSource();
            }else
            {
                // Example: two files with ParentId "a" build one PathSource on the first call, and
                // the second call gets that cached object back.
                if (!childPathSourceCache.TryGetValue(item.ParentId, out PathSource source))
                {
                    source = PathSource.CreateForForge(item.ParentId);
                    childPathSourceCache.Add(item.ParentId, source);
                }
                return source;
            }
        }

        protected override MainGalleryTablePresenter<IForgeItemModel, ForgeRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource)
        {
            return new ForgeTablePresenter(tablePrefabSource);
        }
    }
}
