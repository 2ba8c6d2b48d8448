/*
 * Works out, possibly through a chain of asynchronous loads, whether the current folder or a
 * folder on its path is selected, and then sets the base flag. Given only an id, it first loads
 * the folder info; given the folder info, it starts right away. Either way, StartResolvingState
 * tests the folder itself. Only if that folder is not selected does it load the top folders and
 * hand them, with the current folder, to a path loader whose refresh events are checked one at a
 * time. The three loader fields keep whatever stages have started so Dispose can unhook and
 * release them.
 */
using amazon.lib;
using cde.multioperations;
using cde.util;
using System.Collections.Generic;
using UnityEngine;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        private ForgeTopFoldersLoader topFoldersLoader;
        private ForgeFolderInfoLoader folderLoader;
        private ForgePathLoader pathLoader;

        /// <summary>
        /// Stays null until the folder info loads when built from an id. It must be set before
        /// StartResolvingState runs.
        /// </summary>
        private FolderInfo currentFolder;

        public ForgeCurrentFolderSelectionChecker(string folderId, IMultiOperationDataProvider dataProvider) : base(dataProvider)
        {
            SetIsCurrentFolderInSelectionHierarchy(false);
            StartLoadingFolder(folderId);
        }

        public ForgeCurrentFolderSelectionChecker(FolderInfo currentFolder, IMultiOperationDataProvider dataProvider) : base(dataProvider)
        {
            this.currentFolder = currentFolder;
            SetIsCurrentFolderInSelectionHierarchy(false);
            StartResolvingState();
        }

        /// <summary>
        /// Shared by both constructors. The id constructor reaches it through
        /// FolderLoader_OnSuccess once currentFolder has been filled in.
        /// </summary>
        private void StartResolvingState()
        {
            if (CheckFolderSelected(currentFolder))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
            }
            else
            {
                StartLoadingTopFolders();
            }
        }

        private void StartLoadingFolder(string folderId)
        {
            folderLoader = new ForgeFolderInfoLoader(folderId);
            folderLoader.OnError += FolderLoader_OnError;
            folderLoader.OnSuccess += FolderLoader_OnSuccess;
            // The handlers are attached before Load, so a result delivered during Load itself
            // still reaches them.
            folderLoader.Load();
        }

        private void StartLoadingTopFolders()
        {
            topFoldersLoader = new ForgeTopFoldersLoader();
            topFoldersLoader.Load(HandleTopFoldersLoadDone);
        }

        private void HandleTopFoldersLoadDone(List<FolderInfo> topFolders)
        {
            StartLoadingPath(topFolders);
        }

        private void StartLoadingPath(List<FolderInfo> topFolders)
        {
            pathLoader = new ForgePathLoader(currentFolder, topFolders);
            pathLoader.OnRefresh += PathLoader_OnRefresh;
            pathLoader.OnError += PathLoader_OnError;
            // OnRefresh and OnError are hooked before Clear is called, so no event from the path
            // loader is missed.
            pathLoader.Clear();
        }

        private void PathLoader_OnRefresh()
        {
            // Only the first node of PathToTargetFolder is tested on each refresh. A missing node
            // or a null value is skipped.
            var tail = pathLoader.PathToTargetFolder.First;
            if (tail?.Value != null)
            {
                if (CheckFolderSelected(tail.Value))
                {
                    SetIsCurrentFolderInSelectionHierarchy(true);
                    // Once a selected folder is found the answer is final, since nothing here sets
                    // the flag back to false, so the path loader is cleared.
                    pathLoader.Clear();
                }
            }
        }

        private void PathLoader_OnError()
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Forge folder path");
        }

        private void FolderLoader_OnSuccess(FolderInfo folder, bool isOffline)
        {
            currentFolder = folder;
            StartResolvingState();
        }

        /// <summary>
        /// A failed load is only logged. The flag stays false, so items remain interactable and
        /// unselected.
        /// </summary>
        private void FolderLoader_OnError(ResultInfo result)
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Forge folder info: " + result.res);
        }

        private bool CheckFolderSelected(FolderInfo folder)
        {
            var flags = ForgeHelper.GetFolderFlags(folder);
            ForgeFolderMultiOperationItem item = new ForgeFolderMultiOperationItem(folder, flags);
            return dataProvider.IsItemSelected(item);
        }

        /// <summary>
        /// Each loader is unhooked before it is released so late callbacks no longer reach this
        /// checker. The fields are set to null so a second Dispose does nothing.
        /// </summary>
        public override void Dispose()
        {
            if (topFoldersLoader != null)
            {
                topFoldersLoader.Dispose();
                topFoldersLoader = null;
            }
            if (folderLoader != null)
            {
                folderLoader.OnError -= FolderLoader_OnError;
                folderLoader.OnSuccess -= FolderLoader_OnSuccess;
                folderLoader.Dispose();
                folderLoader = null;
            }
            if (pathLoader != null)
            {
                pathLoader.OnRefresh -= PathLoader_OnRefresh;
                pathLoader.OnError -= PathLoader_OnError;
                pathLoader.Clear();
                pathLoader = null;
            }
        }
    }
}
