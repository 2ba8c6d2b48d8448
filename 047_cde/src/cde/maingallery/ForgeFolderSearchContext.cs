/*
 * Lists search results that start from one Forge folder, identified by an id and an optional
 * title. It creates a ForgeSubfoldersCacheLoader for that id and owns it until Dispose. The
 * selection check combines a check against the start folder with one against the subfolders that
 * loader provides. The default location is built from the id.
 */
using cde.multioperations;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeFolderSearchContext : ForgeBaseItemsContext
    {
        private string beginSearchFromFolderId;
        private string beginSearchFromFolderTitle;
        private util.ForgeSubfoldersCacheLoader subfoldersCacheLoader;
        
        public ForgeFolderSearchContext(string beginSearchFromFolderId, string beginSearchFromFolderTitle, AnswerFolderContents contentAnswer, 
                               bool isOffline, TableHeaderPresenter headerPresenter, 
                                       PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null) 
            : base(contentAnswer.folders, contentAnswer.items, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
        {
            this.beginSearchFromFolderId = beginSearchFromFolderId;
            this.beginSearchFromFolderTitle = beginSearchFromFolderTitle;
            
            // Created in the constructor, so the selection checker and Dispose can rely on it
            // being present.
            subfoldersCacheLoader = new util.ForgeSubfoldersCacheLoader(beginSearchFromFolderId);
            
     
            if (this.pathSource == null)
            {
                this.pathSource = PathSource.CreateForForge(beginSearchFromFolderId);
            }
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            var current = new ForgeCurrentFolderSelectionChecker(beginSearchFromFolderId, dataProvider);
            var subfolders = new ForgeSubfoldersSelectionChecker(subfoldersCacheLoader, dataProvider);
            // Combines the start-folder check and the subfolder check into one checker.
            return new CompositeMultiSelectionChecker(current, subfolders);
        }

        /// <summary>
        /// The title may be null, and then the project title is shown instead.
        /// </summary>
        protected override string GetCurrentFolderName() => beginSearchFromFolderTitle ?? ForgeHelper.ForgeProjectTitle;

        public override void Dispose()
        {
            base.Dispose();
            // Runs after the base has been disposed; this class owns the loader and is the only
            // one to release it.
            subfoldersCacheLoader.Dispose();
        }
    }
}
