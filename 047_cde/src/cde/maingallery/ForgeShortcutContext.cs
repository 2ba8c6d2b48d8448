/*
 * Lists the top-level Forge folders, and no files, as a shortcut view. When no location is passed
 * it uses the shortcut location. The selection checker is an empty composite, and the view is
 * named after the project title.
 */
using System.Collections.Generic;
using cde.multioperations;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeShortcutContext : ForgeBaseItemsContext
    {
        public ForgeShortcutContext(AnswerTopFolders topFoldersAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
                              PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
            : base(topFoldersAnswer.folders, new List<ItemInfo>(), isOffline, headerPresenter, pathSource, searchData, itemToSelect)
        {
            if (this.pathSource == null)
            {
                this.pathSource = PathSource.CreateForForgeShortcut();
            }
        }

        public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            return new CompositeMultiSelectionChecker();
        }

        protected override string GetCurrentFolderName() => ForgeHelper.ForgeProjectTitle;
    }
}
