/*
 * Contracts for the CDE gallery, which browses Box, Procore, Forge, SharePoint and Asite items.
 * Most operations pass a helper object (an opener, converter, provider, checker or view) to the
 * item, and the helper has one overload for each concrete model type. An item can therefore reach
 * the handling for its own kind without type tests. Item loaders report through events, and the
 * IItemsContext they produce serves as context, path source provider and file opener together.
 */
using amazon.lib.CDE;
using aux;
using System;
using System.Collections.Generic;
using loader;
using input2;
using cde.util;
using cde.treetrace;
using cde.homefolder;
using cde.maingallery;
using cde.multioperations;

namespace cde
{
    /// <summary>
    /// ShowIn receives the UI, whose ShowMode overloads accept only the two concrete modes, home
    /// folder and main gallery.
    /// </summary>
    public interface ICdeGalleryMode
    {
        bool IsWhitelistState { get; }
        void ShowIn(ICdeGalleryUI ui);
        void Dispose();
    }

    public interface ICdeGalleryUI
    {
        bool Visible { get; set; }

        void ShowMode(HomeFolderMode homeFolderMode);
        void ShowMode(MainGalleryMode mainGalleryMode);
    }
}

namespace cde.homefolder
{
    /// <summary>
    /// Open, Detach and ShowIn each hand the item a worker or view, so the operation takes place
    /// against the item's own type; IsThis matches the item against an id.
    /// </summary>
    public interface IHomeFolderItemModel
    {
        string Title { get; }
        string IntegrationTitle { get; }

        void Open(HomeFolderItemOpener opener);
        void Detach(HomeFolderItemDetacher detacher);

        void ShowIn(HomeFolderItem view);
        bool IsThis(IHomeFolderItemId id);
    }

    /// <summary>
    /// An id answers IsThis once for each of the five home folder model types, so it can be matched
    /// without casts; IsSame compares two ids directly.
    /// </summary>
    public interface IHomeFolderItemId
    {
        bool IsThis(HomeFolderBoxItemModel model);
        bool IsThis(HomeFolderProcoreItemModel model);
        bool IsThis(HomeFolderForgeItemModel model);
        bool IsThis(HomeFolderSharepointItemModel model);
        bool IsThis(HomeFolderAsiteItemModel model);
        bool IsSame(IHomeFolderItemId other);
    }
}

namespace cde.maingallery
{
    /// <summary>
    /// There are nine IsThis overloads, one for each main gallery model type; Asite has a single
    /// AsiteItemModel overload and no separate file and folder overloads.
    /// </summary>
    public interface IMainGalleryItemId
    {
        bool IsSame(IMainGalleryItemId other);
        bool IsThis(BoxItemModel model);
        bool IsThis(ProcoreFileModel model);
        bool IsThis(ProcoreFolderModel model);
        bool IsThis(ForgeFileModel model);
        bool IsThis(ForgeFolderModel model);
        bool IsThis(SharepointFileModel model);
        bool IsThis(SharepointFolderModel model);
        bool IsThis(SharepointLibraryModel model);
        bool IsThis(AsiteItemModel model);
    }

    /// <summary>
    /// Maps each PathSource element kind to an id of type T. The Procore overload is the only one
    /// whose return is not declared nullable.
    /// </summary>
    public interface IPathSourceElementIdProvider<T>
    {
        T? TryGetId(PathSource.ErrorElement errorElement);
        T? TryGetId(PathSource.BoxElement boxElement);
        T? TryGetId(PathSource.ForgeElement forgeElement);
        T TryGetId(PathSource.ProcoreElement procoreElement);
        T? TryGetId(PathSource.SharepointElement spElement);
        T? TryGetId(PathSource.AsiteElement asiteElement);
    }

    /// <summary>
    /// Holds the sort state: which PropTypeFlags property is in use and the IsAscending direction.
    /// ToggleSorting receives the property to act on.
    /// </summary>
    public interface IMainGalleryItemComparer
    {
        PropTypeFlags SortingProp { get; }
        bool IsAscending { get; }

        void ToggleSorting(PropTypeFlags prop);
    }

    /// <summary>
    /// The shared contract for every main gallery item. Opening, converting, path lookup and
    /// multi-select queries each take a helper and let the item supply its concrete type. OpenIn
    /// has two forms: one for parent navigation and one that takes a revision and an openAsDoc
    /// flag.
    /// </summary>
    public interface IMainGalleryItemModel
    {
        CDEItemFlags ItemFlags { get; }
        bool IsFolder { get; }
        string Name { get; }
        string FileExtension { get; }
        ralveto.Project.Sheet? sheetDoc { get; }

        void SetItemFlagsDirty();

        void OpenIn(MainGalleryParentOpener opener);
        void OpenIn(MainGalleryItemOpener opener,
                    embedded_viewer.RevisionItemStruct revision,
                    bool openAsDoc);

        ElementWithTitle Convert(TreeTraceItemConverter converter);
        BaseMultiOperationItem Convert(MultiOperationItemConverter converter);
        void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad);

        ICdeFile CreateCdeFile();
        PathSource GetPathSource(IPathSourceProvider provider);

        /// <summary>
        /// The three multi-select queries take the same checker, whose overloads for each model
        /// type give the answer.
        /// </summary>
        bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider);
        bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider);
        bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider);
        bool IsThis(NN<IMainGalleryItemId> id);
        NN<IMainGalleryItemId> GetId();

        RevisionStory.IRevisionsHolder GetRevisionHolder();

        /// <summary>
        /// Returns null when the item has no CDEId, so callers must check before use.
        /// </summary>
        CDEId? TryGetCdeId();
        loader.ILoader<string> GetThumbnailLoader();
        paramData.PropertyGridDataProviderBase GetInfoDataProvider();
    }

    /// <summary>
    /// Procore metadata. Here ParentId is a nullable long, while Forge and SharePoint use nullable
    /// strings and Asite uses its own Id type.
    /// </summary>
    public interface IProcoreItemModel : IMainGalleryItemModel
    {
        DateTime? ModificationDate { get; }
        long? ParentId { get; }
    }

    public interface IFileOpenerFacade
    {
        void TryOpen(FileOpener.TargetData target, bool openAsDoc);
    }

    /// <summary>
    /// Lets a component receive a replacement file opener facade after it is built.
    /// </summary>
    public interface IFileOpenerFacadeChangeHandler
    {
        void SetFileOpenerFacade(IFileOpenerFacade facade);
    }

    /// <summary>
    /// Lets a component receive a replacement path source provider after it is built.
    /// </summary>
    public interface IPathSourceProviderChangeHandler
    {
        void SetPathSourceProvider(IPathSourceProvider provider);
    }

    /// <summary>
    /// GetOwnPathSource gives the provider's own path. The per-item overloads take interfaces for
    /// Procore, SharePoint and Asite, so files and folders share one overload there, while Forge
    /// has separate file and folder overloads and Box has one concrete model.
    /// </summary>
    public interface IPathSourceProvider
    {
        PathSource GetOwnPathSource();
        PathSource GetPathSourceForItem(BoxItemModel item);
        PathSource GetPathSourceForItem(IProcoreItemModel item);
        PathSource GetPathSourceForItem(ForgeFileModel item);
        PathSource GetPathSourceForItem(ForgeFolderModel item);
        PathSource GetPathSourceForItem(ISharepointItemModel item);
        PathSource GetPathSourceForItem(IAsiteItemModel item);
    }

    /// <summary>
    /// Forge metadata uses a nullable string ParentId and a nullable long Size.
    /// </summary>
    public interface IForgeItemModel : IMainGalleryItemModel
    {
        DateTime? ContentModifiedAt { get; }
        long? Size { get; }
        string? ParentId { get; }
    }

    public interface ISharepointItemModel : IMainGalleryItemModel
    {
        DateTime? ModificationDate { get; }
        string? ParentId { get; }
        long? Size { get; }
    }

    public interface IAsiteItemModel : IMainGalleryItemModel
    {
        DateTime? ModificationDate { get; }
        ralveto.CDE.Asite.Id ParentId { get; }
    }

    /// <summary>
    /// A loaded gallery context that draws itself into a MainGalleryModeView and must be disposed
    /// when it is replaced.
    /// </summary>
    public interface IMainGalleryContext
    {
        bool IsWhitelistState { get; }
        void ShowIn(MainGalleryModeView view);

        void Dispose();
    }

    /// <summary>
    /// One object fills three roles: context, path source provider and file opener.
    /// OnReceivedAdditionalData reports data that arrives after the context exists.
    /// </summary>
    public interface IItemsContext : IMainGalleryContext, IPathSourceProvider, IFileOpenerFacade
    {
        event Action OnReceivedAdditionalData;

        IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider);
    }


    /// <summary>
    /// Load returns nothing, so the outcome arrives only through OnSuccess, which carries the
    /// context, or OnError; handlers should be attached before Load is called.
    /// </summary>
    public interface IItemsLoader
    {
        event Action<IItemsContext> OnSuccess;
        event Action<BaseErrorContext> OnError;

        LoadingContext GetContext();
        void Load();
    }

    public interface IActionHandler
    {
        void HandleActionRequested();
    }

    /// <summary>
    /// One LoadFrom overload for each backend's open-data type.
    /// </summary>
    public interface IMainGalleryItemsLoader
    {
        void LoadFrom(BoxOpenData boxOpenData);
        void LoadFrom(ProcoreOpenData procoreOpenData);
        void LoadFrom(ForgeOpenData openData);
        void LoadFrom(SharepointOpenData openData);
        void LoadFrom(AsiteOpenData asiteOpenData);
    }

    public interface IMainGalleryTablePrefabs
    {
        MainGalleryNameItem Name { get; }
        MainGalleryPropertyItem Prop { get; }
    }

    /// <summary>
    /// The return value of RefreshMultiOperations, with separate counts for selected, selectable
    /// and interactable items.
    /// </summary>
    public struct MultiSelectItemCount
    {
        public int selected;
        public int selectable;
        public int interactable;
    }

    /// <summary>
    /// A property cell built from ui6 capability interfaces; Type gives the PropTypeFlags column,
    /// and ForceRefresh redraws on demand.
    /// </summary>
    public interface IMainGalleryPropertyPresenter : ui6.IClickable, ui6.IDoubleClickable, ui6.ISelectable, ui6.IHasSelectedState, ui6.ITogglable, ui6.IHasToggleState, ui6.IDrawable, ui6.IFilterable, ui6.IHasWidth
    {
        PropTypeFlags Type { get; }

        event Action OnDoubleShiftClick;

        void ForceRefresh();
    }

    public interface IMainGalleryRowPresenter : ui6.IClickable, ui6.IDoubleClickable, ui6.ISelectable, ui6.IHasSelectedState, ui6.ITogglable, ui6.IHasToggleState, ui6.IFilterable, ui6.IDrawableCustomHeight, ui6.IDrawable, ui6.IHasHeight
    {
        MultiSelectData MultiSelectData { get; }
    }

    /// <summary>
    /// Table contract. Events report open requests, item count changes, selection changes and
    /// multi-select requests. RefreshMultiOperations re-queries the checker for an operation type
    /// and returns the counts.
    /// </summary>
    public interface IMainGalleryTablePresenter : IToggleConsumer
    {
        event Action OnOpenSelectedItemRequested;
        event Action OnItemsCountChanged;
        event Action OnSelectedItemChanged;

        event Action<System.Collections.Generic.List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;

        void SetView(MainGalleryTableView view);
        IMainGalleryItemModel SelectedItem { get; }

        int ItemsCount { get; }

        MultiSelectItemCount RefreshMultiOperations(cde.multioperations.MultiOperationType type, IMultiOperationSelectionChecker dataProvider);

        void TryRefreshSingleItemByData(IMainGalleryItemModel item);
        void TrySelectItemById(NN<IMainGalleryItemId> id);

        void ToggleCommonMultiSelectionState();

        void ReSortPresenters();
        List<IMainGalleryItemModel> GetFileModelsWithCurrentSorting();
    }

    /// <summary>
    /// Three overload families, IsSelectable, IsSelected and IsInteractable, each cover the same
    /// ten model types. OnRefresh tells holders to query again.
    /// </summary>
    public interface IMultiOperationSelectionChecker
    {
        event Action OnRefresh;

        bool IsSelectable(AsiteFolderModel model);
        bool IsSelectable(AsiteFileModel model);
        bool IsSelectable(BoxItemModel model);
        bool IsSelectable(ProcoreFileModel model);
        bool IsSelectable(ProcoreFolderModel model);
        bool IsSelectable(ForgeFileModel model);
        bool IsSelectable(ForgeFolderModel model);
        bool IsSelectable(SharepointFileModel model);
        bool IsSelectable(SharepointFolderModel model);
        bool IsSelectable(SharepointLibraryModel model);

        bool IsSelected(AsiteFolderModel model);
        bool IsSelected(AsiteFileModel model);
        bool IsSelected(BoxItemModel model);
        bool IsSelected(ProcoreFileModel model);
        bool IsSelected(ProcoreFolderModel model);
        bool IsSelected(ForgeFileModel model);
        bool IsSelected(ForgeFolderModel model);
        bool IsSelected(SharepointFileModel model);
        bool IsSelected(SharepointFolderModel model);
        bool IsSelected(SharepointLibraryModel model);

        bool IsInteractable(AsiteFolderModel model);
        bool IsInteractable(AsiteFileModel model);
        bool IsInteractable(BoxItemModel model);
        bool IsInteractable(ProcoreFileModel model);
        bool IsInteractable(ProcoreFolderModel model);
        bool IsInteractable(ForgeFileModel model);
        bool IsInteractable(ForgeFolderModel model);
        bool IsInteractable(SharepointFileModel model);
        bool IsInteractable(SharepointFolderModel model);
        bool IsInteractable(SharepointLibraryModel model);

        void Dispose();
    }

    /// <summary>
    /// Bit flags. NONE is 0, ModificationDate is 1, Size is 2 and ALL is 3, the union of both;
    /// values can combine, so test bits rather than compare for equality.
    /// </summary>
    [Flags]
    public enum PropTypeFlags
    {
        NONE = 0,
        ModificationDate = 1,
        Size = 2,
        ALL = 3,
    }
}
