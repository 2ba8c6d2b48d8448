/*
 * Merges several selection checkers into one, so callers query a single object while each part
 * adds its own rule. An item is interactable or selectable only if every part agrees, but it
 * counts as selected if any one part says so. Refresh events from any part are forwarded as the
 * composite's own OnRefresh. Dispose unhooks and disposes every part, so the composite takes
 * ownership of the checkers passed to it.
 */
using System;
using System.Linq;

namespace cde.maingallery
{
    public class CompositeMultiSelectionChecker : IMultiOperationSelectionChecker
    {
        public event Action OnRefresh;

        /// <summary>
        /// Queried in the given order on every call. Because All and Any stop at the first deciding
        /// answer, the order only affects which parts are actually asked.
        /// </summary>
        private readonly IMultiOperationSelectionChecker[] dataProviders;

        /// <summary>
        /// With no arguments the array is empty. All then returns true and Any returns false, so
        /// every item reads as selectable and interactable but not selected.
        /// </summary>
        public CompositeMultiSelectionChecker(params IMultiOperationSelectionChecker[] dataProviders)
        {
            this.dataProviders = dataProviders;
            foreach (var provider in dataProviders)
            {
                // Hooked only now, so a part that raised OnRefresh inside its own constructor did
                // so before this handler existed. Only later changes are forwarded.
                provider.OnRefresh += Provider_OnRefresh;
            }
        }

        private void Provider_OnRefresh()
        {
            OnRefresh?.Invoke();
        }

        /// <summary>
        /// One false answer is enough. For example, a BoxCurrentFolderSelectionChecker whose folder
        /// is selected makes every item non-interactable, whatever the other parts say.
        /// </summary>
        public bool IsInteractable(BoxItemModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(AsiteFileModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(AsiteFolderModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(ProcoreFileModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(ProcoreFolderModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(ForgeFileModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(ForgeFolderModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(SharepointFileModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(SharepointFolderModel model) => dataProviders.All(x => x.IsInteractable(model));
        public bool IsInteractable(SharepointLibraryModel model) => dataProviders.All(x => x.IsInteractable(model));

        public bool IsSelectable(BoxItemModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(AsiteFolderModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(AsiteFileModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(ProcoreFileModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(ProcoreFolderModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(ForgeFileModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(ForgeFolderModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(SharepointFileModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(SharepointFolderModel model) => dataProviders.All(x => x.IsSelectable(model));
        public bool IsSelectable(SharepointLibraryModel model) => dataProviders.All(x => x.IsSelectable(model));

        /// <summary>
        /// Selected if any part says so. An item can therefore count as selected either on its own
        /// or through a current-folder checker's selected-ancestor flag.
        /// </summary>
        public bool IsSelected(BoxItemModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(AsiteFolderModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(AsiteFileModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(ProcoreFileModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(ProcoreFolderModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(ForgeFileModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(ForgeFolderModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(SharepointFileModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(SharepointFolderModel model) => dataProviders.Any(x => x.IsSelected(model));
        public bool IsSelected(SharepointLibraryModel model) => dataProviders.Any(x => x.IsSelected(model));

        /// <summary>
        /// Each part is unsubscribed before it is disposed, so anything it raises while being torn
        /// down does not reach the composite's listeners.
        /// </summary>
        public void Dispose()
        {
            foreach (var provider in dataProviders)
            {
                provider.OnRefresh -= Provider_OnRefresh;
                provider.Dispose();
            }
        }
    }
}
