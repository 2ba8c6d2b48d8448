/*
 * Works out whether the open Procore folder lies under a selected folder, and records the answer
 * with SetIsCurrentFolderInSelectionHierarchy. The constructor first tests the folder itself. Only
 * if that folder is not selected does it start a path loader. Each loader refresh then tests the
 * head of the loaded path, and the loader is cleared at the first selected folder. Load errors are
 * only logged, so the answer stays false.
 */
using static amazon.lib.Procore;
using cde.multioperations;
using cde.util;
using UnityEngine;

namespace cde.maingallery
{
    public class ProcoreCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        private ProcorePathLoader pathLoader;

        public ProcoreCurrentFolderSelectionChecker(Folder currentFolder, IMultiOperationDataProvider dataProvider)
            : base(dataProvider)
        {
            pathLoader = new ProcorePathLoader(currentFolder);
            pathLoader.OnRefresh += PathLoader_OnRefresh;
            pathLoader.OnError += PathLoader_OnError;

            // The loader is cleared and the answer reset to false before any test. A true answer
            // can therefore only come from a check that follows.
            pathLoader.Clear();
            SetIsCurrentFolderInSelectionHierarchy(false);

            bool alreadySelected = CheckFolderSelected(currentFolder);
            if (alreadySelected)
            {
                // Has alteady checked, => break
                SetIsCurrentFolderInSelectionHierarchy(true);
            }
            else
            {
                pathLoader.StartLoading();
            }
        }

        /// <summary>
        /// Both handlers are detached before clearing, so no later loader event can change the
        /// answer.
        /// </summary>
        public override void Dispose()
        {
            pathLoader.OnRefresh -= PathLoader_OnRefresh;
            pathLoader.OnError -= PathLoader_OnError;
            pathLoader.Clear();
        }

        private void PathLoader_OnRefresh()
        {
            // Each refresh tests only the first node of PathToTargetFolder. An empty path changes
            // nothing.
            Folder currentFolder = pathLoader.PathToTargetFolder.First?.Value;
            if (currentFolder != null)
            {
                bool alreadySelected = CheckFolderSelected(currentFolder);
                if (alreadySelected)
                {
                    SetIsCurrentFolderInSelectionHierarchy(true);
                    // Clearing the loader stops further path loading once the answer is known to
                    // be true.
                    pathLoader.Clear();
                }
            }
        }

        private bool CheckFolderSelected(Folder folder)
        {
            CDEItemFlags folderFlags = ProcoreHelper.GetFolderFlags(folder);
            ProcoreFolderMultiOperationItem itemInModel = new ProcoreFolderMultiOperationItem(folder, folderFlags);
            return dataProvider.IsItemSelected(itemInModel);
        }
        private void PathLoader_OnError()
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Procore folder path");
        }
    }
}
