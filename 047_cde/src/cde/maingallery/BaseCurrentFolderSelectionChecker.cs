/*
 * Base for the current-folder checkers. It holds a single flag saying whether the folder being
 * browsed lies in or under a selected folder, and answers every selection query from that flag
 * alone, ignoring the model passed in. Subclasses work out the flag, sometimes after asynchronous
 * loading, and push it through SetIsCurrentFolderInSelectionHierarchy. That setter raises
 * OnRefresh only on a real change, so listeners know when to query again. When the flag is true,
 * every item reads as selected and non-interactable; when it is false, none reads as selected and
 * all are interactable.
 */
using cde.multioperations;

namespace cde.maingallery
{
    public abstract class BaseCurrentFolderSelectionChecker : IMultiOperationSelectionChecker
    {
        protected readonly IMultiOperationDataProvider dataProvider;
        /// <summary>
        /// Starts false and is written only through SetIsCurrentFolderInSelectionHierarchy.
        /// </summary>
        private bool isCurrentFolderInSelectedHierarchy;

        protected BaseCurrentFolderSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
        }

        /// <summary>
        /// Notifies only on change. Calling it with the current value, as the subclass constructors
        /// do with false, raises nothing.
        /// </summary>
        protected void SetIsCurrentFolderInSelectionHierarchy(bool value)
        {
            if (isCurrentFolderInSelectedHierarchy != value)
            {
                isCurrentFolderInSelectedHierarchy = value;
                OnRefresh?.Invoke();
            }
        }

        public abstract void Dispose();
        public event System.Action OnRefresh;

        /// <summary>
        /// Always true, so in an all-of combination such as CompositeMultiSelectionChecker this
        /// checker leaves selectability to the other parts.
        /// </summary>
        public bool IsSelectable(AsiteFolderModel model) => true;
        public bool IsSelectable(AsiteFileModel model) => true;
        public bool IsSelectable(BoxItemModel model) => true;
        public bool IsSelectable(ProcoreFileModel model) => true;
        public bool IsSelectable(ProcoreFolderModel model) => true;
        public bool IsSelectable(ForgeFileModel model) => true;
        public bool IsSelectable(ForgeFolderModel model) => true;
        public bool IsSelectable(SharepointFileModel model) => true;
        public bool IsSelectable(SharepointFolderModel model) => true;
        public bool IsSelectable(SharepointLibraryModel model) => true;

        /// <summary>
        /// Once a folder on the current path is selected, every item shown reads as selected,
        /// whatever its type or identity.
        /// </summary>
        public bool IsSelected(AsiteFolderModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(AsiteFileModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(BoxItemModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(ProcoreFileModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(ProcoreFolderModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(ForgeFileModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(ForgeFolderModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(SharepointFileModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(SharepointFolderModel model) => isCurrentFolderInSelectedHierarchy;
        public bool IsSelected(SharepointLibraryModel model) => isCurrentFolderInSelectedHierarchy;

        /// <summary>
        /// The inverse of IsSelected, so items covered by a selected ancestor cannot be toggled one
        /// by one.
        /// </summary>
        public bool IsInteractable(BoxItemModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(AsiteFolderModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(AsiteFileModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(ProcoreFileModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(ProcoreFolderModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(ForgeFileModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(ForgeFolderModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(SharepointFileModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(SharepointFolderModel model) => !isCurrentFolderInSelectedHierarchy;
        public bool IsInteractable(SharepointLibraryModel model) => !isCurrentFolderInSelectedHierarchy;
    }
}
