/*
 * Describes which Procore location the main gallery should open: a folder id, or none for the
 * shortcut view. BaseOpenData keeps the selection, path, search and refresh settings. Instances
 * come only from the factories, and each CloneWith method copies every field except one into a new
 * object. LoadIn passes the object to the loader's Procore overload.
 */
using static amazon.lib.Procore;

namespace cde.maingallery
{
    public class ProcoreOpenData : BaseOpenData
    {
        public long? FolderId { get; }

        public static ProcoreOpenData GetForShortcut(
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            // When no path is given, one is built to match the target: the shortcut root here, and
            // the folder in the other factories.
            pathSource ??= PathSource.CreateForProcoreShortcut();
            return new ProcoreOpenData(null, itemToSelect, pathSource, searchData, refreshData);
        }

        public static ProcoreOpenData GetForFolder(
            Folder folder,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            pathSource ??= PathSource.CreateForProcore(folder);
            // folder is dereferenced for its id, so it must not be null.
            return new ProcoreOpenData(folder.id, itemToSelect, pathSource, searchData, refreshData);
        }

        public static ProcoreOpenData GetForFolder(
            long? folderId,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
        {
            pathSource ??= PathSource.CreateForProcore(folderId);
            return new ProcoreOpenData(folderId, itemToSelect, pathSource, searchData, refreshData);
        }

        private ProcoreOpenData(
            long? folderId,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null,
            bool refreshData = false)
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            this.FolderId = folderId;
        }

        /// <summary>
        /// Because this is typed as ProcoreOpenData, overload resolution picks the loader's
        /// Procore-specific LoadFrom.
        /// </summary>
        public override void LoadIn(IMainGalleryItemsLoader loader) => loader.LoadFrom(this);

        public override BaseOpenData CloneWithSearch(SearchParams searchData)
        {
            return new ProcoreOpenData(
                FolderId,
                ItemToSelect,
                PathSource,
                searchData,
                RefreshData);
        }

        public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
        {
            return new ProcoreOpenData(
                FolderId,
                selection,
                PathSource,
                SearchData,
                RefreshData);
        }

        public override BaseOpenData CloneWithRefresh(bool refreshData)
        {
            return new ProcoreOpenData(
                FolderId,
                ItemToSelect,
                PathSource,
                SearchData,
                refreshData);
        }

        public override bool IsSame(BaseOpenData otherData)
        {
            // A null argument, or one of another open-data type, never counts as the same.
            if ((otherData as ProcoreOpenData) is not { } other)
            {
                return false;
            }

            // Nullable ids are equal when both are null, so two shortcut objects match if their
            // base fields do.
            return FolderId == other.FolderId &&
                   base.IsSame(otherData);
        }
    }
}
