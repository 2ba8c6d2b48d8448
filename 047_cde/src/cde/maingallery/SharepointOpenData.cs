/*
 * Describes which SharePoint location the main gallery should open, in one of three forms. The
 * library form holds the library, its root folder and that folder's id. The folder form holds a
 * folder and its id, and the id form holds a bare folder id, which is null for the shortcut view.
 * BaseOpenData keeps the selection, path, search and refresh settings. Each CloneWith method
 * rebuilds the same form with one setting replaced, and IsSame compares only the folder id besides
 * the base fields.
 */
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public class SharepointOpenData : BaseOpenData
    {
        public string FolderId { get; }
        public SPFolder Folder { get; }
        public SPLibrary Library { get; }

        public static SharepointOpenData GetForShortcut(
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            pathSource ??= PathSource.CreateForSharepointShortcut();
            // The cast makes this call resolve to the constructor that takes a string folder id.
            return new SharepointOpenData((string)null, itemToSelect, pathSource, searchData, refreshData);
        }

        public static SharepointOpenData GetForLibrary(
            SPLibrary library,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            pathSource ??= PathSource.CreateForSharepoint(library);
            // library must not be null, and neither may its RootFolder, because the constructor
            // reads both.
            return new SharepointOpenData(library, itemToSelect, pathSource, searchData, refreshData);
        }

        public static SharepointOpenData GetForFolder(
            SPFolder folder,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            pathSource ??= PathSource.CreateForSharepoint(folder);
            return new SharepointOpenData(folder, itemToSelect, pathSource, searchData, refreshData);
        }

        public static SharepointOpenData GetForFolder(
            string folderId,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            pathSource ??= PathSource.CreateForSharepoint(folderId);
            return new SharepointOpenData(folderId, itemToSelect, pathSource, searchData, refreshData);
        }

        private SharepointOpenData(
            SPLibrary library,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            this.Library = library;
            // The library form also fills Folder and FolderId from the root folder, so IsSame
            // compares it by the root folder's id.
            this.Folder = library.RootFolder;
            this.FolderId = this.Folder.id;
        }

        private SharepointOpenData(
            SPFolder folder,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            // Library stays null here, so a clone keeps the folder form.
            this.FolderId = folder.id;
            this.Folder = folder;
        }

        private SharepointOpenData(
            string folderId,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            // Folder and Library stay null in this form, and the clone methods rely on that to
            // rebuild it.
            this.FolderId = folderId;
        }

        /// <summary>
        /// The static type here makes overload resolution choose the loader's SharePoint LoadFrom.
        /// </summary>
        public override void LoadIn(IMainGalleryItemsLoader loader) => loader.LoadFrom(this);

        public override BaseOpenData CloneWithSearch(SearchParams searchData)
        {
            // Library is tested before Folder because the library form has both set. Testing
            // Folder first would turn a cloned library into a plain folder.
            if (Library != null)
            {
                return new SharepointOpenData(
                    Library,
                    ItemToSelect,
                    PathSource,
                    searchData,
                    RefreshData);
            }
            else if (Folder != null)
            {
                return new SharepointOpenData(
                    Folder,
                    ItemToSelect,
                    PathSource,
                    searchData,
                    RefreshData);
            }

            // Only the id form reaches this point, including the shortcut with a null id.
            return new SharepointOpenData(
                FolderId,
                ItemToSelect,
                PathSource,
                searchData,
                RefreshData);
        }

        public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
        {
            if (Library != null)
            {
                return new SharepointOpenData(
                    Library,
                    selection,
                    PathSource,
                    SearchData,
                    RefreshData);
            }
            else if (Folder != null)
            {
                return new SharepointOpenData(
                    Folder,
                    selection,
                    PathSource,
                    SearchData,
                    RefreshData);
            }

            return new SharepointOpenData(
                FolderId,
                selection,
                PathSource,
                SearchData,
                RefreshData);
        }

        public override BaseOpenData CloneWithRefresh(bool refreshData)
        {
            if (Library != null)
            {
                return new SharepointOpenData(
                    Library,
                    ItemToSelect,
                    PathSource,
                    SearchData,
                    refreshData);
            }
            else if (Folder != null)
            {
                return new SharepointOpenData(
                    Folder,
                    ItemToSelect,
                    PathSource,
                    SearchData,
                    refreshData);
            }

            return new SharepointOpenData(
                FolderId,
                ItemToSelect,
                PathSource,
                SearchData,
                refreshData);
        }

        public override bool IsSame(BaseOpenData otherData)
        {
            // Null, or a different open-data type, never matches.
            if ((otherData as SharepointOpenData) is not { } other)
            {
                return false;
            }

            // Only FolderId is compared, besides the base fields. A library and an id form holding
            // the library's root folder id therefore count as the same when the base fields match,
            // and two shortcut forms with null ids also match.
            return FolderId == other.FolderId &&
                   base.IsSame(otherData);
        }
    }
}
