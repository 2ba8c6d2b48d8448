/*
 * Decides once, synchronously in the constructor, whether the given folder or any entry in its
 * path collection is selected, and stores the answer in the base flag. Nothing is loaded in the
 * background, so Dispose has nothing to release.
 */
using static amazon.lib.Box;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
    public class BoxCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        public BoxCurrentFolderSelectionChecker(Folder currentFolder, IMultiOperationDataProvider dataProvider) : base(dataProvider)
        {
            SetIsCurrentFolderInSelectionHierarchy(false);
            if (CheckFolderSelected(currentFolder, dataProvider))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
            }
            else
            {
                // Checked only when the folder itself is not selected. The loop stops at the first
                // selected path entry, because one match is enough to set the flag.
                foreach (var item in currentFolder.path_collection.entries)
                {
                    if (CheckFolderSelected(item, dataProvider))
                    {
                        SetIsCurrentFolderInSelectionHierarchy(true);
                        break;
                    }
                }
            }
        }

        private bool CheckFolderSelected(ItemShort item, IMultiOperationDataProvider dataProvider)
        {
            var flags = BoxHelper.GetItemFlags(item);
            BoxMultiOperationItem boxItem = new BoxMultiOperationItem(item, true, flags);
            return dataProvider.IsItemSelected(boxItem);
        }

        public override void Dispose()
        {
        }
    }
}
