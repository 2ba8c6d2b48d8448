/*
 * Shows one Procore folder's subfolders and files, with folders added first. When no location is
 * given, it builds one from that folder. Every location query here returns the view's own
 * location; ProcoreRecursiveSearchContext derives from this class and replaces the
 * IProcoreItemModel query. The selection check and the displayed name also come from the folder.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class ProcoreItemsContext : BaseItemsContext<IProcoreItemModel, ProcoreRowPresenter>
    {
        /// <summary>
        /// Protected so the recursive search subclass can compare item parent ids against this
        /// folder's id.
        /// </summary>
        protected amazon.lib.Procore.Folder currentFolder;

        private PathSource pathSource;
        public ProcoreItemsContext(amazon.lib.Procore.Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter, 
                                      PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
            : base(isOffline, headerPresenter, searchData, itemToSelect)
        {
            this.currentFolder = currentFolder;
            
            var tempItems = new List<IProcoreItemModel>();
            // Both lists are iterated without null checks, so the folder and its folders and files
            // lists must be non-null.
            foreach (amazon.lib.Procore.Folder folder in currentFolder.folders)
            {
                tempItems.Add(new ProcoreFolderModel(folder));
            }
            foreach (amazon.lib.Procore.File file in currentFolder.files)
            {
                tempItems.Add(new ProcoreFileModel(file));
            }
            TryAddItems(tempItems);
            
            this.pathSource = pathSource;
            if (this.pathSource == null)
            {
                // Only the base argument was null here; a supplied location is kept as given.
                this.pathSource = PathSource.CreateForProcore(currentFolder);
            }
        }

        protected override MainGalleryTablePresenter<IProcoreItemModel, ProcoreRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs prefabs)
        {
            return new ProcoreTablePresenter(prefabs);
        }

        public override cde.maingallery.IMultiOperationSelectionChecker
            GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
        {
            // Checks selection against this one folder only; the recursive subclass adds a
            // subfolder check on top.
            return new ProcoreCurrentFolderSelectionChecker(currentFolder, dataProvider);
        }

        protected override string GetCurrentFolderName() => currentFolder.name;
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
