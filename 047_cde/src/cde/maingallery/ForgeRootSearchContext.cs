/*
 * Runs one search across all top-level Forge folders. The base lists the top folders and no files.
 * For each supported folder, a ForgeSubfolderSearchLoader starts with the search text. When a
 * loader reports, it is removed from the list and disposed. A success adds its files as rows and
 * may switch the view offline. A failure is logged through SearchErrorOutput and triggers a
 * refresh. The view counts as waiting while any loader is still listed. Search data must not be
 * null.
 */
using System.Collections.Generic;
using cde.multioperations;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeRootSearchContext : ForgeBaseItemsContext
    {
        private SearchErrorOutput errorOutput;
        private List<util.ForgeSubfolderSearchLoader> loaders;
        /// <summary>
        /// Before the list is assigned, loaders?.Count is null and the comparison gives false;
        /// afterwards it is true until every loader has reported.
        /// </summary>
        protected override bool IsWaitingForAdditionalData => loaders?.Count > 0;
        
        public ForgeRootSearchContext(AnswerTopFolders topFoldersAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
                              PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
            : base(topFoldersAnswer.folders, new List<ItemInfo>(), isOffline, headerPresenter, pathSource, searchData, itemToSelect)
        {
            // searchData is dereferenced without a check, so this context cannot be built without
            // search data.
            errorOutput = new SearchErrorOutput(searchData.ValueStr, GetCurrentFolderName(), ForgeHelper.GetCde());
            
            List<amazon.lib.Forge.FolderInfo> folders = topFoldersAnswer.folders;
            loaders = new List<util.ForgeSubfolderSearchLoader>();
            if (folders != null)
            {
                foreach (var folder in folders)
                {
                    if (ForgeHelper.IsSupportedFolder(folder))
                    {
                        CreateLoader(folder);
                    }
                }
            }
         
            if (this.pathSource == null)
            {
                // With no location passed, the view uses the shortcut location, like
                // ForgeShortcutContext.
                this.pathSource = PathSource.CreateForForgeShortcut();
            }
        }

        private void CreateLoader(FolderInfo folder)
        {
            var loader = new util.ForgeSubfolderSearchLoader(folder, searchData.ValueStr);
            // Each lambda captures its own loader, so the handler can remove exactly the loader
            // that reported.
            loader.OnSuccess += (list, isOffline) => Loader_OnSuccess(loader, list, isOffline);
            loader.OnError += (result) => Loader_OnError(loader, result);
            loaders.Add(loader);
            // The loader is added to the list before Load, so the removal in either handler finds
            // it however soon it reports.
            loader.Load();
        }

        private void Loader_OnSuccess(util.ForgeSubfolderSearchLoader loader, List<amazon.lib.Forge.ItemInfo> list, bool isOffline)
        {
            // Removing it first means the waiting flag is already false when the last loader's
            // items are added.
            loaders.Remove(loader);
            loader.Dispose();
            
            var tempItems = new List<IForgeItemModel>();
            if (list != null)
            {
                foreach (var file in list)
                {
                    tempItems.Add(new ForgeFileModel(file));
                }
            }
            
            TryAddItems(tempItems);
            // A loader can only switch the view to offline; an online result never switches it
            // back.
            if (isOffline)
            {
                SetOffline(true);
            }
        }

        private void Loader_OnError(util.ForgeSubfolderSearchLoader loader, amazon.lib.ResultInfo result)
        {
            loaders.Remove(loader);
            loader.Dispose();
            errorOutput.Log(result);
            // The loader is already removed, so the refresh sees the reduced waiting state.
            TryRefreshByAdditionalDataError();
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            // An empty composite is returned, so no folder-based check is applied to this view.
            return new CompositeMultiSelectionChecker();
        }

        protected override string GetCurrentFolderName() => ForgeHelper.ForgeProjectTitle;

        public override void Dispose()
        {
            base.Dispose();
            // Disposes loaders that have not reported yet; finished ones were disposed and removed
            // in their handlers.
            foreach (var loader in loaders)
            {
                loader.Dispose();
            }
            loaders.Clear();
        }
    }
}
