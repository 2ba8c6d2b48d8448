/*
 * Fills a read-only Forge folder cache in two stages. First ForgeFolderDataLoader fetches the
 * start folder's data. On success a ForgeSubfoldersLoader is started on that data, and the info of
 * each folder it reports is added to the cache. A failure in the first stage logs a warning and
 * disposes everything, which empties the cache. ForgeSubfolderSearchLoader is a separate one-shot
 * request that searches under a folder and reports the found items with an offline flag.
 */
using Project = ralveto.Project;
using amazon.lib;
using loader;
using System;
using System.Collections.Generic;
using ralveto;
using static amazon.lib.Forge;

namespace cde.util
{
    public class ForgeSubfoldersCacheLoader
    {
        string folderId;

        ForgeFolderDataLoader dataLoader;
        ForgeSubfoldersLoader subfoldersLoader;

        ForgeFoldersCache cache;
        public IForgeFoldersCacheReadOnly Cache { get { return cache; } }

        /// <summary>
        /// True from Load until Dispose. The data loader is kept after it succeeds, so this stays
        /// true while subfolders are loading.
        /// </summary>
        public bool WasLoadingStarted { get { return dataLoader != null || subfoldersLoader != null; } }

        public ForgeSubfoldersCacheLoader(string folderId)
        {
            this.folderId = folderId;
            cache = new ForgeFoldersCache();
        }

        public void Load()
        {
            StartLoadingData();
        }

        void StartLoadingData()
        {
            dataLoader = new ForgeFolderDataLoader(folderId);
            dataLoader.OnSuccess += DataLoader_OnSuccess;
            dataLoader.OnError += DataLoader_OnError;
            dataLoader.Load();
        }

        void StartLoadingSubfolders(ForgeFolderData folder)
        {
            subfoldersLoader = new ForgeSubfoldersLoader(folder);
            subfoldersLoader.OnLoadedFolder += Loader_OnLoadedFolder;
            subfoldersLoader.Load();
        }

        void DataLoader_OnSuccess(ForgeFolderData folder, bool isOffline)
        {
            StartLoadingSubfolders(folder);
        }
        void DataLoader_OnError(ResultInfo result)
        {
            UnityEngine.Debug.LogWarning("Forge Subfolders Cache Loader - failed to load folder info: " + result.res);
            // Dispose nulls both loaders, so WasLoadingStarted reads false again after a failure.
            Dispose();
        }

        void Loader_OnLoadedFolder(ForgeFolderData folder)
        {
            cache.AddFolder(folder.Info);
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
            // The cache object itself is kept and emptied, so holders of Cache see it cleared
            // rather than replaced.
            cache.Clear();
        }
    }

    public class ForgeSubfolderSearchLoader : ILoaderProcess
    {
        string folderId;
        string searchStr;

        public event Action<List<ItemInfo>, bool> OnSuccess;
        public event Action<ResultInfo> OnError;

        public ForgeSubfolderSearchLoader(FolderInfo folder, string searchStr)
        {
            this.folderId = folder.id;
            this.searchStr = searchStr;
        }

        public ForgeSubfolderSearchLoader(string folderId, string searchStr)
        {
            this.folderId = folderId;
            this.searchStr = searchStr;
        }

        public void Load()
        {
            ForgeHelper.RequestSearchInSubfolders(folderId, searchStr, HandleLoadDone);
        }

        void HandleLoadDone(Project project, ResultInfo result, AnswerFolderContents contentAnswer)
        {
            // An answer for a project other than the one now loaded is reported as an error, and
            // so is a missing answer.
            if (LoadedProject.Instance != project || contentAnswer == null)
            {
                OnError?.Invoke(result);
                return;
            }

            List<ItemInfo> files = contentAnswer.items;
            // Null items become an empty list, so success handlers always receive a list.
            if (files == null)
            {
                files = new List<ItemInfo>();
            }

            OnSuccess?.Invoke(files, GalleryLoaderHelper.IsResultConsideredOffline(result.res));
        }

        public void Dispose()
        {
            // Once the subscribers are dropped, a reply arriving after Dispose reaches no one.
            OnSuccess = null;
            OnError = null;
        }
    }
}
