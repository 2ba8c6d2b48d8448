/*
 * Search results context at the SharePoint site root. The constructor lists each library as an
 * item and starts one subfolder search loader per library root folder. Each loader that finishes
 * is removed and disposed; its folders and files are appended on success, and errors are logged
 * and trigger a refresh. The context counts as waiting while any loader remains. Path sources for
 * SharePoint items are resolved by parent id and cached, and items from other sources get this
 * context's own path source.
 */
using aux;
using cde.util;
using System.Collections.Generic;
using HUD;
using static amazon.lib.CDE.SharePoint;


namespace cde.maingallery {
    public class SharepointRootSearchContext : BaseItemsContext<ISharepointItemModel, SharepointRowPresenter> {
        List<SPLibrary> libraries;
        List<SharepointSubfolderSearchLoader> loaders;
        PathSource pathSource;

        SearchErrorOutput errorOutput;

        /// <summary>
        /// A null list gives false, because the lifted comparison with null is false.
        /// </summary>
        protected override bool IsWaitingForAdditionalData => loaders?.Count > 0;

        protected override string SearchDescription => UserText.SharepointSearchDescription;


        public SharepointRootSearchContext(List<SPLibrary> libraries,
                                     bool isOffline,
                                     TableHeaderPresenter headerPresenter,
                                     PathSource pathSource= null,
                                     SearchParams searchData = null,
                                     IMainGalleryItemId itemToSelect = null)
                                     : base(isOffline, headerPresenter, searchData, itemToSelect) {
            this.libraries = libraries;
            this.pathSource = pathSource;
            // searchData is dereferenced here and again in CreateLoader, so callers must supply
            // it.
            this.errorOutput = new SearchErrorOutput(searchData.ValueStr, this.GetCurrentFolderName(), SharepointHelper.GetCde());
            loaders = new List<SharepointSubfolderSearchLoader>();
            // With no libraries, no items or loaders are created, and the context is never
            // waiting.
            if(libraries != null) {
                var newItems = new List<ISharepointItemModel>();
                foreach(var library in libraries) {
                    CreateLoader(library);
                    var libraryModel = new SharepointLibraryModel(library);
                    newItems.Add(libraryModel);
                    
                }
                // All library models are added in one batch, ahead of any search results the
                // loaders add later.
                TryAddItems(newItems);
            }
            // The default path source is applied only after the loaders are created, and it is
            // never overwritten later.
            if(this.pathSource == null) {
                this.pathSource = PathSource.CreateForSharepointShortcut();
            }
        }

        private void CreateLoader(SPLibrary library) {
            var loader = new SharepointSubfolderSearchLoader(library.RootFolder, this.searchData.ValueStr);
            // Each handler captures its own loader, so the completion removes and disposes exactly
            // that one.
            loader.OnSuccess += (folders, files, isOffline) => Loader_OnSuccess(loader, folders, files, isOffline);
            loader.OnError += (result) => Loader_OnError(loader, result);
            loaders.Add(loader);
            loader.Load();
        }

        void Loader_OnSuccess(SharepointSubfolderSearchLoader loader,
                            IReadOnlyCollection<SPFolder> folders,
                            IReadOnlyCollection<SPFile> files,
                            bool isOffline) {

            // The loader is removed before items are added, so the waiting state is already false
            // when the last loader's results arrive.
            loaders.Remove(loader);
            loader.Dispose();

            List<ISharepointItemModel> newItems = new List<ISharepointItemModel>();

            foreach(var item in folders) {
                var folderModel = new SharepointFolderModel(item);
                newItems.Add(folderModel);
            }
            foreach(var item in files) {
                var fileModel = new SharepointFileModel(item);
                newItems.Add(fileModel);
            }

            TryAddItems(newItems);
            // Offline is only ever switched on here. One offline result marks the whole context
            // offline.
            if(isOffline) {
                this.SetOffline(true);
            }
        }

        void Loader_OnError(SharepointSubfolderSearchLoader loader, amazon.lib.ResultInfo result) {
            loaders.Remove(loader);
            loader.Dispose();
            errorOutput.Log(result);
            // Called after removal, so the refresh sees the reduced loader count.
            TryRefreshByAdditionalDataError();
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider) {
            return new CompositeMultiSelectionChecker();
        }

        protected override string GetCurrentFolderName() {
            return SharepointHelper.SharepointSiteTitle;
        }

        /// <summary>
        /// Only loaders still running remain in the list, because finished ones were already
        /// disposed and removed.
        /// </summary>
        public override void Dispose() {
            base.Dispose();

            foreach(var loader in this.loaders) {
                loader.Dispose();
            }

            this.loaders.Clear();
        }

        public override PathSource GetOwnPathSource() {
            return this.pathSource;
        }

        /// <summary>
        /// Maps a parent folder id to its path source. Entries are added once and never removed for
        /// the life of the context.
        /// </summary>
        Dictionary<string, PathSource> childrenPathSourceCache = new Dictionary<string, PathSource>();

        /// <summary>
        /// Items from other sources get this context's own path source.
        /// </summary>
        public override PathSource GetPathSourceForItem(BoxItemModel item) => GetOwnPathSource();
        public override PathSource GetPathSourceForItem(IProcoreItemModel item) => GetOwnPathSource();
        public override PathSource GetPathSourceForItem(ForgeFolderModel item)  => GetOwnPathSource();
        public override PathSource GetPathSourceForItem(ForgeFileModel item)    => GetOwnPathSource();
        public override PathSource GetPathSourceForItem(IAsiteItemModel item)   => GetOwnPathSource();

        /// <summary>
        /// Items without a parent get the own path source. Otherwise, for example, two files under
        /// a library whose root folder id is "X": the first call finds that library and caches a
        /// library path under "X", and the second returns the cached value. A parent matching no
        /// library root gets a path built from the id alone.
        /// </summary>
        public override PathSource GetPathSourceForItem(ISharepointItemModel item) {
            PathSource result;
            if (item == null || item.ParentId == null) {
                result = GetOwnPathSource();
            } else if (!childrenPathSourceCache.TryGetValue(item.ParentId, out result)) {
                var library = libraries.Find((x) => x.RootFolder.id == item.ParentId);
                if (library != null) {
                    result = PathSource.CreateForSharepoint(library);
                } else {
                    result = PathSource.CreateForSharepoint(item.ParentId);
                }
                childrenPathSourceCache.Add(item.ParentId, result);
            }
            return result;
        }

        protected override MainGalleryTablePresenter<ISharepointItemModel, SharepointRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource) {
            return new SharepointTablePresenter(tablePrefabSource, false);
        }
    }
}
