/*
 * Fills a read-only SharePoint folder cache with a folder's subfolders. When built from an id, it
 * first loads that folder through SharepointFolderLoader. When built from folder data, it starts
 * straight at the subfolder stage. In that stage a SharepointSubfoldersLoader reports folders, and
 * each is added to the cache as a whole SPFolder. A failure loading the start folder logs a
 * warning and disposes everything, emptying the cache. SharepointSubfolderSearchLoader separately
 * runs one search request under a folder and reports the found folders and files with an offline
 * flag.
 */
using amazon.lib;
using loader;
using System;
using System.Collections.Generic;
using ralveto;
using static amazon.lib.CDE.SharePoint;

namespace cde.util
{
    public class SharepointSubfoldersCacheLoader
    {
        string folderId;
        /// <summary>
        /// Only the folder-data constructor sets this. When it is null, Load fetches the folder by
        /// folderId first.
        /// </summary>
        SPFolder folderData;

        SharepointFolderLoader dataLoader;
        SharepointSubfoldersLoader subfoldersLoader;

        SharepointFoldersCache cache;
        public ISharepointFoldersCacheReadOnly Cache { get { return cache; } }

        /// <summary>
        /// True once Load has run and until Dispose. When there is a data-loader stage, the data
        /// loader is kept after it succeeds.
        /// </summary>
        public bool WasLoadingStarted { get { return dataLoader != null || subfoldersLoader != null; } }

        public SharepointSubfoldersCacheLoader(string folderId)
        {
            this.folderId = folderId;
            cache = new SharepointFoldersCache();
        }

        public SharepointSubfoldersCacheLoader(SPFolder folderData)
        {
            this.folderData = folderData;
            this.folderId = folderData.id;
            cache = new SharepointFoldersCache();
        }

        public void Load()
        {
            if (folderData == null)
            {
                StartLoadingData();
                return;
            }
            // When folder data is given, no data loader is created, so dataLoader stays null for
            // the whole life of this loader.
            StartLoadingSubfolders(folderData);
        }

        void StartLoadingData()
        {
            dataLoader = new SharepointFolderLoader(folderId);
            dataLoader.OnSuccess += DataLoader_OnSuccess;
            dataLoader.OnError += DataLoader_OnError;
            dataLoader.Load();
        }

        void StartLoadingSubfolders(SPFolder folder)
        {
            subfoldersLoader = new SharepointSubfoldersLoader(folder);
            subfoldersLoader.OnLoadedFolder += Loader_OnLoadedFolder;
            subfoldersLoader.Load();
        }

        void DataLoader_OnSuccess(SPFolder folder, bool isOffline)
        {
            StartLoadingSubfolders(folder);
        }
        void DataLoader_OnError(ResultInfo result)
        {
            UnityEngine.Debug.LogWarning("Sharepoint Subfolders Cache Loader - failed to load folder info: "+ result.res);
            // Dispose clears the cache and nulls both loaders, so WasLoadingStarted reads false
            // after this failure.
            Dispose();
        }

        void Loader_OnLoadedFolder(SPFolder folder)
        {
            cache.AddFolder(folder);
        }

        public void Dispose()
        {
            if (dataLoader != null)
            {
                dataLoader.OnSuccess -= DataLoader_OnSuccess;
                dataLoader.OnError -= DataLoader_OnError;
                dataLoader.Dispose();
                dataLoader = null;
            }
            if (subfoldersLoader != null)
            {
                subfoldersLoader.OnLoadedFolder -= Loader_OnLoadedFolder;
                subfoldersLoader.Dispose();
                subfoldersLoader = null;
            }
            cache.Clear();
        }
    }

    public class SharepointSubfolderSearchLoader : ILoaderProcess
    {
        SPFolder beginSearchFolder;
        string searchStr;

        public event Action<IReadOnlyCollection<SPFolder>, IReadOnlyCollection<SPFile>, bool> OnSuccess;
        public event Action<ResultInfo> OnError;

        public SharepointSubfolderSearchLoader(SPFolder beginSearchFolder, string searchStr)
        {
            this.beginSearchFolder = beginSearchFolder;

            this.searchStr = searchStr;
        }

        public void Load()
        {
            SharepointHelper.RequestSearchInSubfolders(beginSearchFolder, searchStr, HandleLoadDone);
        }

        void HandleLoadDone(Project project, ResultInfo result, IReadOnlyCollection<SPFolder> folders, IReadOnlyCollection<SPFile> files)
        {
            // A failed result goes to OnError, and so does a reply for a project other than the
            // one now loaded. Otherwise the collections are passed on unchanged.
            if (!result.IsOk || LoadedProject.Instance != project)
            {
                OnError?.Invoke(result);
                return;
            }

            OnSuccess?.Invoke(folders, files, GalleryLoaderHelper.IsResultConsideredOffline(result.res));
        }

        public void Dispose()
        {
            // Once the subscribers are removed, a reply arriving after Dispose reaches no handler.
            OnSuccess = null;
            OnError = null;
        }
    }
}
