/*
 * Shows a Sharepoint site's document libraries, one SharepointLibraryModel row each. Its
 * SharepointTablePresenter gets true, where the folder views pass false. The selection check
 * builds one current-folder checker per library root folder and combines them. The name is the
 * site title, and every location query returns the caller's location.
 */
using System.Collections.Generic;
using System.Linq;


using cde.multioperations;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public class SharepointRootFoldersItemsContext : BaseItemsContext<ISharepointItemModel, SharepointRowPresenter>
    {
        /// <summary>
        /// Read-only and taken as passed; no default is built if it is null.
        /// </summary>
        readonly PathSource pathSource;
        readonly SPSite spSite;
        readonly IReadOnlyList<SPLibrary> libraries;

        protected override string SearchDescription => aux.UserText.SharepointSearchDescription;
        
        public SharepointRootFoldersItemsContext(IReadOnlyList<SPLibrary> libraries, SPSite spSite, PathSource pathSource, bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
            : base(isOffline, headerPresenter, searchData, itemToSelect)
        {
            this.spSite = spSite;
            this.libraries = libraries;
            this.pathSource = pathSource;

            // Sized to the library count; the list must be non-null.
            var tempItems = new List<ISharepointItemModel>(this.libraries.Count);
            foreach (SPLibrary library in libraries)
            {
                tempItems.Add(new SharepointLibraryModel(library));
            }
            TryAddItems(tempItems);
        }

        protected override MainGalleryTablePresenter<ISharepointItemModel, SharepointRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource)
        {
            // true marks this table as the library list; the folder views pass false.
            return new SharepointTablePresenter(tablePrefabSource, true);
        }

        public override cde.maingallery.IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
        {
            // Select is lazy, and ToArray below runs it once so each library's checker is built
            // exactly once. Example: three libraries give a composite of three checkers, and zero
            // libraries give an empty one.
            IEnumerable<SharepointCurrentFolderSelectionChecker> checkers = libraries.Select(lib
                => new SharepointCurrentFolderSelectionChecker(lib.RootFolder, dataProvider));
            // OfType casts each checker to the interface type so the array matches the composite's
            // parameter type.
            return new CompositeMultiSelectionChecker(checkers.OfType<IMultiOperationSelectionChecker>().ToArray());
        }

        protected override string GetCurrentFolderName() => spSite.Title;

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
