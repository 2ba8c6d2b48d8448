/*
 * Loads an image in two stages and shows it in the presenter's containers. Each public Load builds
 * a file loader through CdeHelper, and that loader hands a FileLoadResult to LoadImgByPath.
 * LoadImgByPath then starts an ImageLoader for the texture itself. lastLoader holds the loader
 * that was started most recently, and a texture that arrives from any other loader is released
 * with UnUse instead of being shown. SetView asks the subclass to display the texture, then
 * switches between the image and loading containers and updates HasContent. The ILoadingUI members
 * route offline, login, access and server failures to loadingHandler, together with an optional
 * action that shows a previously loaded result.
 */
using loader;
using UnityEngine;
using aux;

namespace embedded_viewer
{
    public abstract class BaseImagePresenter : ILoadingUI
    {
        private BaseImagePresenterUI ui;

        private GameObject imageContainer => ui.imageContainer;
        private GameObject loadingContainer => ui.loadingContainer;
        private LoadingAndErrorsUIBase loadingHandler => ui.loadingHandler;

        public string LoadedPath { get; private set; }

        public IEventedProperty<bool> HasContent = new EventedProperty<bool>();

        private ILoaderProcess lastLoader;

        /// <summary>
        /// Starts with the loading container active and the loading state shown. ui and its three
        /// referenced objects must be set before this runs, because the constructor uses them at
        /// once.
        /// </summary>
        public BaseImagePresenter(BaseImagePresenterUI ui)
        {
            this.ui = ui;
            ToggleContainers(false);
            loadingHandler.ShowLoadingState();
        }

        /// <summary>
        /// Loads an image from a markup comment. Like the attachment overload, it passes a null cde
        /// type to the file loader.
        /// </summary>
        public void Load(MarkupConfig markup, IImageSuccessHandler successHandler)
        {
            var loadable = new MarkupFileLoader(markup.issue.data, markup.comment, markup.loadFromAttachment);
            System.Action<FileLoadResult> setImg = (path) => LoadImgByPath(path, successHandler);
            var loader = GetImgLoader(setImg, loadable, null);
            StartLoadingProcessOrShowError(loader);
        }

        public void Load(MarkerAttach attach, IImageSuccessHandler successHandler)
        {
            var loadable = new AttachmentFileLoader(attach);
            System.Action<FileLoadResult> setImg = (path) => LoadImgByPath(path, successHandler);
            var loader = GetImgLoader(setImg, loadable, null);
            StartLoadingProcessOrShowError(loader);
        }

        /// <summary>
        /// The versioned loader is wrapped in LoaderAdapter2Simple, which takes successHandler as
        /// well as the loader. This is the only public overload that passes a cde type to
        /// CdeHelper.
        /// </summary>
        public void LoadCde(ILoader<ICdeFileWithVersionResult> loadable, IVersionImgHandler successHandler, NN<ICde> cdeType)
        {
            ILoader<ICdeFileResult> loader = new LoaderAdapter2Simple(loadable, successHandler);
            System.Action<FileLoadResult> setImg = (path) => LoadImgByPath(path, successHandler);
            var imgLoader = GetImgLoader(setImg, loader, cdeType.nn);
            StartLoadingProcessOrShowError(imgLoader);
        }

        /// <summary>
        /// Nulling lastLoader means a texture still in flight fails the current-loader check in
        /// LoadImgByPath and is released with UnUse, not shown.
        /// </summary>
        public void AbortLoadingAndClear()
        {
            SetView(null, null);
            lastLoader = null;
        }

        private void Load(ILoader<ICdeFileResult> loadable, IImageSuccessHandler successHandler)
        {
            System.Action<FileLoadResult> setImg = (path) => LoadImgByPath(path, successHandler);
            var loader = GetImgLoader(setImg, loadable, null);
            StartLoadingProcessOrShowError(loader);
        }

        /// <summary>
        /// Second stage of loading. The adapter becomes lastLoader when it starts, so if another
        /// Load or an abort happens before the texture arrives, the comparison fails and the
        /// texture is released.
        /// </summary>
        private void LoadImgByPath(FileLoadResult fileres, IImageSuccessHandler successHandler)
        {
            var loader = new ImageLoader(fileres.path.nn);
            var loaderAdapter = new LoaderAdaper<Texture2D>(loader);

            loaderAdapter.OnResult += (Texture2D res) => {
                this.ExecuteIfCurrentLoader(loaderAdapter,
                    act: () => HandleLoadedImageFromPath(fileres, res, successHandler),
                    actIfNotCurrent: () => res.UnUse());
            };

            StartLoadingProcessOrShowError(loaderAdapter);
        }

        private ILoaderProcess GetImgLoader(System.Action<FileLoadResult> setImg, ILoader<ICdeFileResult> loadable, ICde cdeType)
        {
            // Passes a getter rather than the current value, so CdeHelper can read lastLoader at a
            // later time.
            return CdeHelper.GetFileLoader(setImg, loadable, cdeType, this, () => lastLoader);
        }

        private void StartLoadingProcessOrShowError(ILoaderProcess loader)
        {
            if (loader != null)
            {
                ClearViewAndStartLoader(loader);
            }
            else
            {
                Debug.LogWarning("Exception: could not start img loading");
                // Clearing the view switches to the loading container, so the error message set on
                // the next line is what stays visible.
                AbortLoadingAndClear();
                loadingHandler.ShowUnexpectedError("Invalid loader");
            }
        }

        private void ClearViewAndStartLoader(ILoaderProcess loader)
        {
            // Clears the previous image first, so the old picture does not stay on screen while
            // the new file loads.
            SetView(null, null);

            loadingHandler.ShowLoadingState();
            StartLoader(loader);
        }

        private void StartLoader(ILoaderProcess loader)
        {
            // lastLoader is assigned before Load is called, so a result delivered synchronously
            // inside Load already compares equal to the current loader.
            lastLoader = loader;
            lastLoader?.Load();
        }

        /// <summary>
        /// Returns null when there is no earlier result. Otherwise it returns an action that feeds
        /// that result back into setImg.
        /// </summary>
        private static System.Action LoadFromCacheAction(FileLoadResult? loadRes, System.Action<FileLoadResult> setImg)
        {
            if (loadRes.HasValue)
            {
                return (() =>
                {
                    setImg?.Invoke(loadRes.Value);
                });
            }

            return null;
        }

        /// <summary>
        /// A null texture shows an error but still goes through SetView, which clears the view.
        /// successHandler is notified only when a real texture is shown.
        /// </summary>
        protected void HandleLoadedImageFromPath(FileLoadResult fileres, Texture2D res, IImageSuccessHandler successHandler)
        {
            if (res == null)
            {
                Debug.LogWarning("Exception: [HandleLoadedImageFromPath] loaded null image");
                loadingHandler.ShowUnexpectedError("Could not load image");
            }

            SetView(res, fileres.path.nn);

            if (res != null && successHandler != null)
            {
                successHandler.FireReady(fileres);
            }
        }

        private void ExecuteIfCurrentLoader(ILoaderProcess loader, System.Action act, System.Action actIfNotCurrent = null)
        {
            if (lastLoader == loader)
            {
                act?.Invoke();
            }
            else
            {
                actIfNotCurrent?.Invoke();
            }
        }

        /// <summary>
        /// Subclasses display img, or clear the display when img is null. They return whether an
        /// image is now shown, and that return value drives the containers, LoadedPath and
        /// HasContent.
        /// </summary>
        protected abstract bool SetCurrentTexture(Texture2D img);

        private void SetView(Texture2D img, string path)
        {
            bool hasImage = SetCurrentTexture(img);
            // LoadedPath is non-null only while an image is actually displayed.
            LoadedPath = hasImage ? path : null;

            ToggleContainers(hasImage);
            HasContent.Value = hasImage;
        }

        /// <summary>
        /// Exactly one of the two containers is active at any time.
        /// </summary>
        private void ToggleContainers(bool hasImage)
        {
            imageContainer.SetActive(hasImage);
            loadingContainer.SetActive(!hasImage);
        }

        #region ILoadingUI
        void ILoadingUI.HandleOffline(System.Action retry, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
        {
            // If an earlier result exists, it is shown right away instead of the offline screen.
            var loadres = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
            if (loadres is not null)
            {
                loadres();
            }
            else
            {
                loadingHandler.ShowOffline(retry, null);
            }
        }

        void ILoadingUI.ShowLoadingState()
        {
            loadingHandler.ShowLoadingState();
        }

        void ILoadingUI.HandleNoLogin(NN<ICde> cde, System.Action login, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
        {
            // The cache action may be null when no earlier result exists. The same holds for the
            // no-access and server-error handlers below.
            loadingHandler.ShowLogin(cde, login, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
        }

        void ILoadingUI.HandleNoAccess(System.Action retry, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
        {
            loadingHandler.ShowNoAccess(retry, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
        }

        void ILoadingUI.HandleServerError(System.Action retry, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
        {
            loadingHandler.ShowServerError(retry, CdeHelper.LoadFromCacheAction(loadResP, successHandler));
        }

        void ILoadingUI.HandleBodyNull()
        {
            loadingHandler.ShowBodyNull();
        }

        void ILoadingUI.HandleUnexpectedError(string extraReason)
        {
            loadingHandler.ShowUnexpectedError(extraReason);
        }
        #endregion
    }
}
