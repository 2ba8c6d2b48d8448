/*
 * Works out whether the open Sharepoint folder lies under a selected folder, and records the
 * answer with SetIsCurrentFolderInSelectionHierarchy. The constructor first tests the folder
 * itself. Only if that folder is not selected does it start a path loader. Each loader refresh
 * then tests the head of the loaded path and clears the loader at the first selected folder. Load
 * errors are only logged, so the answer stays false.
 */
using cde.multioperations;
using cde.multioperations.Sharepoint;
using cde.util;
using UnityEngine;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public sealed class SharepointCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        private readonly SharepointPathLoader pathLoader;

        public SharepointCurrentFolderSelectionChecker(SPFolder folder, IMultiOperationDataProvider dataProvider)
            : base(dataProvider)
        {
            this.pathLoader = new SharepointPathLoader(folder);
            this.pathLoader.OnRefresh += this.PathLoader_OnRefresh;
            this.pathLoader.OnError += this.PathLoader_OnError;
            
            // The loader is cleared and the answer reset to false before any test. A true answer
            // can therefore only come from the checks that follow.
            this.pathLoader.Clear();
            SetIsCurrentFolderInSelectionHierarchy(false);

            bool alreadySelected = this.CheckFolderSelected(folder);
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
        /// Both handlers are detached before clearing, so no later loader event can call back into
        /// this checker.
        /// </summary>
        public override void Dispose()
        {
            this.pathLoader.OnRefresh -= this.PathLoader_OnRefresh;
            this.pathLoader.OnError -= this.PathLoader_OnError;
            this.pathLoader.Clear();
        }

        private void PathLoader_OnRefresh()
        {
            // Each refresh tests only the first node of the loaded path. An empty path leaves the
            // answer unchanged.
            SPFolder folder = this.pathLoader.PathToTargetFolder.First?.Value;
            if (folder != null)
            {
                bool alreadySelected = this.CheckFolderSelected(folder);
                if (alreadySelected)
                {
                    SetIsCurrentFolderInSelectionHierarchy(true);
                    // Once a selected folder is found, clearing the loader stops any further path
                    // loading.
                    this.pathLoader.Clear();
                }
            }
        }

        private bool CheckFolderSelected(SPFolder folder)
        {
            CDEItemFlags folderFlags = SharepointHelper.GetItemFlags(folder);
            SharepointFolderMultiOperationItem itemInModel = new SharepointFolderMultiOperationItem(folder, folderFlags);
            return this.dataProvider.IsItemSelected(itemInModel);
        }
        private void PathLoader_OnError()
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Sharepoint folder path");
        }
    }
}
