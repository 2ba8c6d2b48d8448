/*
 * Switches the CDE gallery between minimized, home folder and main gallery modes. Multi-item
 * operations go to one shared MultiOperationsController, which every opened mode also receives.
 * The current mode is shown, and the previous one disposed, only while a view is attached.
 * SetVisible attaches the view; SetHidden collapses to MinimizedMode and detaches it.
 */
using aux;

namespace cde
{
    public class GalleryModesController : navhistory.INavHistoryElementOpener, multioperations.IMultiOperationsAPI
    {
        multioperations.MultiOperationsController multiOperations;
        navhistory.INavHistory navHistory;
        ICdeGalleryMode currentMode;
        ICdeGalleryUI view;


        /// <summary>
        /// Subscriptions go straight to the shared operations controller, so handlers stay attached
        /// across mode changes.
        /// </summary>
        public event System.Action OnCurrentMultiOperationChanged
        {
            add => multiOperations.OnCurrentOperationChanged += value;
            remove => multiOperations.OnCurrentOperationChanged -= value;

        }

        /// <summary>
        /// True only when no multi-operation is running and the current mode also reports the
        /// whitelist state.
        /// </summary>
        public bool IsWhitelistState => multiOperations.CurrentOperationType == multioperations.MultiOperationType.None && currentMode.IsWhitelistState;

        public GalleryModesController(navhistory.INavHistory navHistory)
        {
            this.navHistory = navHistory;
            this.multiOperations = new multioperations.MultiOperationsController();
            this.currentMode = new MinimizedMode();
        }

        public void ShowHomeFolder(homefolder.HomeOpenData openData)
        {
            ChangeModeTo(new homefolder.HomeFolderMode(navHistory, multiOperations, openData));
        }

        public void ShowMainGallery(maingallery.BaseOpenData openData)
        {
            ChangeModeTo(new maingallery.MainGalleryMode(navHistory, multiOperations, openData));
        }

        public void SetVisible(ICdeGalleryUI view)
        {
            this.view = view;
            // A minimized gallery has nothing to show, so the platform layer is asked to restore
            // history or a default view instead.
            if (currentMode is MinimizedMode)
            {
                SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowHistoryOrDefault();
                return;
            }

            currentMode.ShowIn(view);
        }

        public void SetHidden()
        {
            // The mode is swapped before view is cleared, so the old mode is still disposed;
            // reversing the order would leave it undisposed.
            ChangeModeTo(new MinimizedMode());
            this.view = null;
        }

        public string GetCurrentOperationDescriptionText()
        {
            return multiOperations.GetCurrentOperationDescriptionText();
        }

        void ChangeModeTo(ICdeGalleryMode mode)
        {
            var prevMode = currentMode;
            currentMode = mode;
            // Without a view, the new mode is stored but not shown, and the old one is not
            // disposed.
            if (view != null)
            {
                prevMode.Dispose();
                currentMode.ShowIn(view);
            }
        }

        public void StartAttachOperation(System.Action<System.Collections.Generic.List<issue.VimCdeLinkData>> onAttach, System.Action onAbort)
        {
            multiOperations.StartAttachOperation(onAttach, onAbort);
        }

        public void StartMAOOperation()
        {
            multiOperations.StartMAOOperation();
        }

        public void StartExportOperation()
        {
            multiOperations.StartExportOperation();
        }

        public void StartToSheet2DOperation(vim.StatActionType stat, ralveto.Project.Sheet targetSheet, System.Collections.Generic.List<string> targetPath)
        {
            multiOperations.StartToSheet2DOperation(stat, targetSheet, targetPath);
        }

        public void TryAbortCurrentMultiOperation()
        {
            multiOperations.TryAbortCurrentOperation();
        }
    }

    /// <summary>
    /// A mode with no view content that is always in the whitelist state.
    /// </summary>
    public class MinimizedMode : ICdeGalleryMode
    {
        public bool IsWhitelistState { get { return true; } }

        public void Dispose()
        {
        }

        public void ShowIn(ICdeGalleryUI ui) { }
    }
}
