/*
 * Loads a folder tree one depth level at a time. The constructor gathers the source folder's
 * loadable subfolders, and Load starts a loader for each. Each successful load queues that
 * folder's subfolders. The next level starts only once every active loader has succeeded or
 * failed. Load resets the offline flag, and any offline result or offline-type error sets it
 * again. Events report each loaded folder, and each error together with the failed target's title.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;

namespace cde.util
{
    public abstract class SubfoldersLoader<ID, FOLDER, LOADER> where LOADER : FolderLoader<ID, FOLDER>
    {
        public event Action<FOLDER> OnLoadedFolder;
        public event Action<string, ResultInfo> OnLoadError;

        private EventedProperty<bool> isOfflineProp;
        /// <summary>
        /// Subfolders found by the current level, held until that whole level has finished.
        /// </summary>
        private List<Loadable> targetsForNextDepthLoading;

        private Dictionary<LOADER, Loadable> activeLoaders;

        protected abstract List<Loadable> GetLoadableSubfolders(FOLDER folder);

        public EventedPropertyGet<bool> IsOffline { get { return isOfflineProp; } }
        /// <summary>
        /// Stays true between levels too, while queued targets wait for the running loaders to
        /// drain.
        /// </summary>
        public bool IsLoading { get { return activeLoaders.Count > 0 || targetsForNextDepthLoading.Count > 0; } }

        public SubfoldersLoader(FOLDER sourceFolder)
        {
            isOfflineProp = new EventedProperty<bool>();
            targetsForNextDepthLoading = GetLoadableSubfolders(sourceFolder);
            activeLoaders = new Dictionary<LOADER, Loadable>();
        }

        public void Load()
        {
            isOfflineProp.Value = false;

            StartLoadingNextDepth();
        }

        /// <summary>
        /// With two folders loading, the first success gives count 1, so nothing starts; the second
        /// gives 0, so the queued subfolders start.
        /// </summary>
        private void TryStartLoadingNextDepth()
        {
            if (activeLoaders.Count == 0 && targetsForNextDepthLoading.Count > 0)
                StartLoadingNextDepth();
        }

        private void StartLoadingNextDepth()
        {
            foreach (var target in targetsForNextDepthLoading)
            {
                var loader = target.ToLoader();
                activeLoaders.Add(loader, target);

                // Each handler captures its own loader, so the callback can find and remove the
                // matching dictionary entry.
                loader.OnSuccess += (FOLDER folder, bool isOffline) => Loader_OnSuccess(loader, folder, isOffline);
                loader.OnError += (ResultInfo result) => Loader_OnError(loader, result);

                loader.Load();
            }

            targetsForNextDepthLoading.Clear();
        }

        private void Loader_OnSuccess(LOADER loader, FOLDER folder, bool isOffline)
        {
            if (isOffline)
                isOfflineProp.Value = true;

            var subfolders = GetLoadableSubfolders(folder);
            if (subfolders != null && subfolders.Count > 0)
                targetsForNextDepthLoading.AddRange(subfolders);

            // Removal comes before the check so the count can reach zero and the next level can
            // start.
            RemoveLoader(loader);
            TryStartLoadingNextDepth();
            OnLoadedFolder?.Invoke(folder);
        }

        private void Loader_OnError(LOADER loader, ResultInfo result)
        {
            var target = RemoveLoader(loader);
            TryStartLoadingNextDepth();

            if (GalleryLoaderHelper.IsResultConsideredOffline(result.res))
                isOfflineProp.Value = true;

            OnLoadError?.Invoke(target.Title, result);
        }

        private Loadable RemoveLoader(LOADER loader)
        {
            Loadable loadable;
            // A loader that is no longer tracked is not disposed twice, and the returned target is
            // then null.
            if (activeLoaders.TryGetValue(loader, out loadable))
            {
                activeLoaders.Remove(loader);
                loader.Dispose();
            }

            return loadable;
        }

        public void Dispose()
        {
            foreach (var loader in activeLoaders.Keys)
                loader.Dispose();

            activeLoaders.Clear();
            targetsForNextDepthLoading.Clear();
        }

        /// <summary>
        /// A subclass supplies the title used in error reports and creates the loader for its
        /// folder.
        /// </summary>
        protected abstract class Loadable
        {
            public abstract string Title { get; }
            public abstract LOADER ToLoader();
        }
    }
}
