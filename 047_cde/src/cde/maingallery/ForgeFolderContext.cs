/*
 * Shows the contents of one Forge folder. The rows come from the contents answer, and the folder
 * itself comes from the info answer. That folder sets the default location, the selection checker
 * and the displayed name.
 */
using cde.multioperations;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeFolderContext : ForgeBaseItemsContext
    {
        private FolderInfo currentFolder;
        
        public ForgeFolderContext(AnswerFolderInfo infoAnswer, AnswerFolderContents contentAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
                                         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
            : base(contentAnswer.folders, contentAnswer.items, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
        {
            currentFolder = infoAnswer.folder;
            // The base constructor has already stored the argument, so a default is built from the
            // folder only when none was given.
            if (this.pathSource == null)
            {
                this.pathSource = PathSource.CreateForForge(currentFolder);
            }
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            return new ForgeCurrentFolderSelectionChecker(currentFolder, dataProvider);
        }

        protected override string GetCurrentFolderName() => ForgeHelper.GetName(currentFolder);
    }
}
