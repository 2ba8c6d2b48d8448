/*
 * Builds the chain of Forge ancestors above a target folder by loading one parent at a time.
 * StartLoading clears the old state. Each loaded parent is then prepended to PathToTargetFolder
 * and announced, and the next parent is requested until a folder counts as a stopping point: one
 * with no parent id, or one of the given top folders. The target itself is never added, so the
 * finished list runs from the topmost ancestor down to the target's direct parent.
 * GalleryLoaderHelper, shared with the search loaders, reduces a result code to an offline flag.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Forge;

namespace cde.util
{
    public static class GalleryLoaderHelper
    {
        public static bool IsResultConsideredOffline(Result result)
        {
            // Every result other than OK counts as offline.
            return result != amazon.lib.Result.OK;
        }
    }

    public class ForgePathLoader
    {
        public FolderInfo TargetFolder { get; private set; }
        public LinkedList<FolderInfo> PathToTargetFolder { get; private set; } = new LinkedList<FolderInfo>();

        List<FolderInfo> topFolders;
        ForgeFolderInfoLoader currentLoader;

        public event Action<FolderInfo> OnRefreshWithData;
        public event Action OnRefresh;
        public event Action OnSuccess;
        public event Action OnError;

        #region Life Cycle

        public ForgePathLoader(FolderInfo targetFolder, List<FolderInfo> topFolders)
        {
            TargetFolder = targetFolder;
            this.topFolders = topFolders;
        }

        public void StartLoading()
        {
            Clear();
            LoadPath();
        }
        #endregion

        #region Loading Logic

        void LoadPath()
        {
            // A target that is itself a stopping point finishes at once with an empty path.
            if (CheckIsShortcut(TargetFolder))
            {
                OnSuccess?.Invoke();
                return;
            }
            LoadParentFolderInfo(TargetFolder);
        }

        void LoadParentFolderInfo(FolderInfo folder)
        {
            currentLoader = new ForgeFolderInfoLoader(folder.parent_folder_id);
            currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
            currentLoader.OnError += HandleParentFolderInfoLoadError;
            currentLoader.Load();
        }

        void HandleParentFolderInfoLoaded(FolderInfo parentFolder, bool isOffline)
        {
            // Prepending keeps the list top-down: for target C under B under A, loading B gives
            // [B], then loading A gives [A, B].
            PathToTargetFolder.AddFirst(parentFolder);
            OnRefresh?.Invoke();
            OnRefreshWithData?.Invoke(parentFolder);
            if (CheckIsShortcut(parentFolder))
            {
                OnSuccess?.Invoke();
                currentLoader = null;
                return;
            }
            LoadParentFolderInfo(parentFolder);
        }

        void HandleParentFolderInfoLoadError(ResultInfo result)
        {
            OnError?.Invoke();
            currentLoader = null;
        }

        bool CheckIsShortcut(FolderInfo folder)
        {
            // A null topFolders list leaves only the parent id test.
            return string.IsNullOrEmpty(folder.parent_folder_id)
                   || (topFolders != null
                       && topFolders.Exists(x => folder.id == x.id));
        }
        #endregion

        #region Cleanup

        public void Clear()
        {
            if (currentLoader != null)
            {
                currentLoader.Dispose();
                currentLoader = null;
            }
            PathToTargetFolder.Clear();
        }
        #endregion
    }
}
