/*
 * Extends the Procore folder view into a search over the folder's whole subtree. The base adds the
 * start folder's own items. A ProcoreSubfoldersLoader then reports further folders. Each reported
 * folder adds its subfolders and files as rows and is stored in a ProcoreFoldersCache. That cache
 * later supplies locations for deeper items and feeds the subfolder selection check. Load errors
 * are logged and trigger a refresh, and the loader's offline flag is wired to SetOffline. Dispose
 * releases the loader, clears the cache and detaches the handlers.
 */
using System.Collections.Generic;
using cde.multioperations;

namespace cde.maingallery
{
    public class ProcoreRecursiveSearchContext : ProcoreItemsContext
    {
        private util.ProcoreFoldersCache loadedFoldersCache;
        private util.ProcoreSubfoldersLoader subfoldersLoader;
        private SearchErrorOutput errorOutput;
        /// <summary>
        /// Reports true while the loader is still null, such as during base construction, and
        /// afterwards follows the loader's IsLoading.
        /// </summary>
        protected override bool IsWaitingForAdditionalData => subfoldersLoader?.IsLoading ?? true;

        /// <summary>
        /// Keyed by the nullable parent id; a null id returns early below and never reaches this
        /// map.
        /// </summary>
        private Dictionary<long?, PathSource> childPathSourceCache = new Dictionary<long?, PathSource>();
        
        public ProcoreRecursiveSearchContext(amazon.lib.Procore.Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData,
                                       PathSource pathSource = null, IMainGalleryItemId itemToSelect = null) 
            : base(currentFolder, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
        {
            subfoldersLoader = new util.ProcoreSubfoldersLoader(currentFolder);
            subfoldersLoader.OnLoadError += SubfoldersLoader_OnLoadError;
            subfoldersLoader.OnLoadedFolder += SubfoldersLoader_OnLoadedFolder;
            subfoldersLoader.IsOffline.OnChanged += SetOffline;
            subfoldersLoader.Load();

            loadedFoldersCache = new util.ProcoreFoldersCache();
            loadedFoldersCache.AddFolder(currentFolder);
            
            // searchData is dereferenced here, so this constructor needs non-null search data.
            errorOutput = new SearchErrorOutput(searchData.ValueStr, currentFolder.name, ProcoreHelper.GetCde());
        }

        private void SubfoldersLoader_OnLoadError(string folderTitle, amazon.lib.ResultInfo result)
        {
            errorOutput.Log(result);
            TryRefreshByAdditionalDataError();
        }

        private void SubfoldersLoader_OnLoadedFolder(amazon.lib.Procore.Folder folder)
        {
            List<IProcoreItemModel> tempItems = new List<IProcoreItemModel>();
            if (folder?.folders != null)
            {
                foreach (amazon.lib.Procore.Folder subfolder in folder.folders)
                {
                    tempItems.Add(new ProcoreFolderModel(subfolder));
                }
            }

            if (folder?.files != null)
            {
                foreach (amazon.lib.Procore.File procoreFile in folder.files)
                {
                    tempItems.Add(new ProcoreFileModel(procoreFile));
                }
            }
            // Recording the folder lets later location lookups for its children build from the
            // full folder rather than from a bare id.
            loadedFoldersCache.AddFolder(folder);
            TryAddItems(tempItems);
        }
        
        /// <summary>
        /// Direct children, items without a parent id, and a null item, use this view's location. Deeper items get the
        /// location of their own parent.
        /// </summary>
        public override PathSource GetPathSourceForItem(IProcoreItemModel item)
        {
            if (item == null || item.ParentId == null || item.ParentId == currentFolder.id)
            {
                return GetOwnPathSource();
            }else
            {
                // Example: an item with parent 42, not the current folder, first checks the folder
                // cache and builds a location from folder 42 if it was loaded, or from the id 42
                // otherwise. Either result is cached, so a location built from the id stays even
                // if folder 42 loads later.
                if (!childPathSourceCache.TryGetValue(item.ParentId, out PathSource source))
                {
                    if (loadedFoldersCache.TryGetValue(item.ParentId, out var folder))
                    {
                        source = PathSource.CreateForProcore(folder);
                    }else
                    {
                        source = PathSource.CreateForProcore(item.ParentId);
                    }
                    childPathSourceCache.Add(item.ParentId, source);
                }
                return source;
            }
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            var subfolders = new ProcoreSubfoldersSelectionChecker(loadedFoldersCache, dataProvider);
            // The base checker covers the start folder, and the subfolder checker covers folders
            // loaded so far.
            var fromSuper = base.GetMultiOperationSelectionChecker(dataProvider);
            return new CompositeMultiSelectionChecker(fromSuper, subfolders);
        }

        public override void Dispose()
        {
            base.Dispose();
            subfoldersLoader.Dispose();
            loadedFoldersCache.Clear();
            // Handlers are detached after the loader is disposed, so it can no longer call into
            // this view.
            subfoldersLoader.OnLoadError -= SubfoldersLoader_OnLoadError;
            subfoldersLoader.OnLoadedFolder -= SubfoldersLoader_OnLoadedFolder;
            subfoldersLoader.IsOffline.OnChanged -= SetOffline;
        }
    }
}
