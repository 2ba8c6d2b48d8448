/*
 * Marks Procore files and folders as selected, and locks them, when a cached ancestor folder is in
 * the multi-operation selection. Ancestors are found by climbing the read-only folder cache using
 * nullable numeric parent ids.
 */
using cde.multioperations;
using cde.util;
using Folder = amazon.lib.Procore.Folder;

namespace cde.maingallery
{
    public class ProcoreSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<IProcoreFoldersCacheReadOnly>
    {
        public ProcoreSubfoldersSelectionChecker(IProcoreFoldersCacheReadOnly subfoldersCache, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCache, dataProvider)
        {
        }

        public override bool IsSelected(ProcoreFileModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsSelected(ProcoreFolderModel model)
        {
            return CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(ProcoreFileModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        public override bool IsInteractable(ProcoreFolderModel model)
        {
            return !CheckIsSelected(model.ParentId);
        }

        /// <summary>
        /// Example: parent 5 is cached with parent_id 3, so folder 5 is tested and then the walk
        /// moves to 3. A cached folder whose parent_id is null ends the walk with false before that
        /// folder is tested. A null cached entry also gives a null id, and so false.
        /// </summary>
        private bool CheckIsSelected(long? parentId)
        {
            while (subfoldersCache.TryGetValue(parentId, out Folder parentFolder))
            {
                parentId = parentFolder?.parent_id;
                if (parentId == null)
                {
                    return false;
                }
                ProcoreFolderMultiOperationItem itemInModel = new ProcoreFolderMultiOperationItem(parentFolder, ProcoreHelper.GetFolderFlags(parentFolder));
                if (dataProvider.IsItemSelected(itemInModel))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
