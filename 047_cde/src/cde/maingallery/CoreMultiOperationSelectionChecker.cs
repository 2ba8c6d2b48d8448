/*
 * Answers each selection query about a single item. It converts the gallery model into a
 * multi-operation item with MultiOperationItemConverter and asks the data provider about that
 * item, so the provider's rules decide interactability, selectability and selection. Apart from
 * the converter and provider references it keeps no state and holds no loaders, so Dispose has
 * nothing to release. Its OnRefresh is raised only in the constructor, so changes in the
 * provider's answers are not announced through this checker.
 */
using cde.multioperations;
using System;

namespace cde.maingallery
{
    public class CoreMultiOperationSelectionChecker : IMultiOperationSelectionChecker
    {
        public event Action OnRefresh;

        /// <summary>
        /// Created once per checker and reused for every query.
        /// </summary>
        private readonly MultiOperationItemConverter itemConverter;
        private readonly IMultiOperationDataProvider dataProvider;

        public CoreMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            itemConverter = new MultiOperationItemConverter();
            this.dataProvider = dataProvider;
            OnRefresh?.Invoke();
        }

        /// <summary>
        /// The matching Convert overload is chosen at compile time from the model's static type.
        /// The conversion and the provider call happen on every query, so each answer reflects the
        /// provider's state at that moment; nothing is cached here.
        /// </summary>
        public bool IsInteractable(BoxItemModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(AsiteFolderModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(AsiteFileModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(ProcoreFileModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(ProcoreFolderModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(ForgeFileModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(ForgeFolderModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(SharepointFileModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(SharepointFolderModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));
        public bool IsInteractable(SharepointLibraryModel model) => dataProvider.IsItemInteractable(itemConverter.Convert(model));

        /// <summary>
        /// Delegated the same way, so unlike the current-folder checkers, which always return true,
        /// this can refuse an item.
        /// </summary>
        public bool IsSelectable(BoxItemModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(AsiteFolderModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(AsiteFileModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(ProcoreFileModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(ProcoreFolderModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(ForgeFileModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(ForgeFolderModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(SharepointFileModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(SharepointFolderModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));
        public bool IsSelectable(SharepointLibraryModel model) => dataProvider.IsItemSelectable(itemConverter.Convert(model));

        /// <summary>
        /// Reports the item as the provider sees it. When used inside
        /// CompositeMultiSelectionChecker, this answer is combined by Any with the current-folder
        /// checkers' answers.
        /// </summary>
        public bool IsSelected(BoxItemModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(AsiteFileModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(AsiteFolderModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(ProcoreFileModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(ProcoreFolderModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(ForgeFileModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(ForgeFolderModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(SharepointFileModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(SharepointFolderModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));
        public bool IsSelected(SharepointLibraryModel model) => dataProvider.IsItemSelected(itemConverter.Convert(model));

        public void Dispose()
        {
        }
    }
}
