/*
 * Contracts for the embedded viewer, which shows images, 360 images and sheets. A caller opens
 * itself through the matching IEmbeddedViewer method. Viewer items expose their state as
 * IGetEventedProperty values and connections for toolbar buttons. Sheet items update the page
 * count and page index in place through ref parameters when a revision changes. Containers step
 * through several callers, and modes and page modules drive the toolbar and page navigation.
 */
namespace embedded_viewer;

using System;

using documents;

using amazon.lib;
using amazon.lib.CDE;
using static vim.Marker;
using UnityEngine;
using UIConnection;
using RevisionStory;

using UnityEngine.UI;

using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Action = System.Action;
using Object = UnityEngine.Object;


using aux;
using fts;


/// <summary>
/// revisionsOpen is nullable, so it has three states: true, false and null.
/// </summary>
public struct AuxData
{
    public bool? revisionsOpen;
}

public enum EmbeddedShowType
{
    IMG,
    IMG_360,
    SHEET,
}

/// <summary>
/// ShowIn receives the viewer so that the caller can choose the IEmbeddedViewer overload for its
/// own content.
/// </summary>
public interface IViewerCaller
{
    void ShowIn(IEmbeddedViewer viewer);

    string DocumentName { get; }
}

/// <summary>
/// CheckIsThis matches the caller against an attachment comment, or against a diff comment together
/// with its CDE link.
/// </summary>
public interface IAttachmentViewerCaller : IViewerCaller
{
    bool CheckIsThis(AttachmentComment attach);
    bool CheckIsThis(DiffComment diff, CDELink link);
}

/// Runtime class-level abstraction 
/// for an item in embedded viewer
/// A base type for all embedded viewers
public interface IViewerItem
{
    IGetEventedProperty<string> GetNameProp();
    bool SupportsRevisions { get; }
    IGetEventedProperty<string> HistoryID { get; }
    IGetEventedProperty<string> HistoryIDAux { get; }

    IGetEventedProperty<bool?> IsLatestVersionProp();
    IGetEventedProperty<bool> IsOfflineProp();
    IGetEventedProperty<DateTime?> OfflineSyncDateProp();

    IIconButtonConnection GetExportConnection();
    IRevisionsHolder CreateNewRevisionsHolder();
    IconButtonConnection GetShowInCdeGalleryConnection();

    void Close();

    IconToggleButtonConnection makeAvaliableOfflineConnection();
}


public interface IImageViewerItem : IViewerItem
{
    void SelectRevision(NN<IRevisionItem> revisionItem);
    void LoadIn(BaseImagePresenter presenter);
    ICanSelectMyLastVersion? CanSelectLastVersion();
}

public interface ICanSelectMyLastVersion
{
    void SelectLastVersion();
}
/// <summary>
/// Sheet items add page handling. ResetToAndSelect, SelectRevision and SelectLastVersion write the
/// new page count, which can be null, and the page index back through ref parameters.
/// </summary>
public interface ISheetViewerItem : IViewerItem
{
    int GetInitPageIndex();
    IGetEventedProperty<bool> GetIsPagesEnabledProp();

    void LoadIn(SheetLoadInPresenterData1 data1, Vector2 viewportUiSize);
    void ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision,
        ref int? pagesCount, ref int pageIndex);
    void SelectRevision(NN<IRevisionItem> revisionItem, ref int? pagesCount, ref int pageIndex);

    /// <summary>
    /// The out parameters give the nullable CDE link and the loaded path property alongside the
    /// boolean result.
    /// </summary>
    bool IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp);

    // sheet viewer specific type
    ICanSelectMyLastVersionSheet? CanSelectLastVersion();
    IconButtonConnection ShowAs2DConnection();
}

public interface ICanSelectMyLastVersionSheet
{
    void SelectLastVersion(ref int? resultPagesCount, ref int resultPageIndex);
}

/// <summary>
/// All six open methods take AuxData. The two OpenSheet forms that take a revision or a file also
/// take a SheetViewType, while the marker attachment form does not.
/// </summary>
public interface IEmbeddedViewer
{
    void OpenImg(MarkupConfig input, AuxData auxData);
    void OpenImg(ImageAttachConfig input, AuxData auxData);
    void OpenImg(NN<ICdeFile> file, bool as360, AuxData auxData);

    void OpenSheet(NN<global::SheetRevision> revision, AuxData auxData, SheetViewType viewType);
    void OpenSheet(NN<ICdeFile> file, Page page, AuxData auxData, SheetViewType viewType);

    void OpenSheet(MarkerAttach pdfAttach, AuxData auxData);
}

public interface IExportModule
{
    IconButtonConnection conection { get; }
    void SetStat(vim.StatActionType stat);
}

/// <summary>
/// GetNextPreviousState and GetCurrentIndex return nullable structs through out parameters;
/// OnContextChanged reports that load-in was called.
/// </summary>
public interface IItemsContainer
{
    /// Notification that load-in called
    event Action OnContextChanged;

    void Activate();
    void Deactivate();
    IViewerCaller GetCurrent();
    void GetNextPreviousState(out NextPrevData? state);
    void GetCurrentIndex(out IndexData? state);
    void GoNext();
    void GoPrevious();
    bool IsIssueItems();
}

public interface IMode
{
    bool IsVisible { get; }
    bool IsRevisionPanelOpened { get; }
    DependentUIConnection ToolbarConnection { get; }
    void Activate();
    void Close();
}

/// <summary>
/// Numbered from zero in order: Activate, RevisionDoubleClick, RevisionMakeCurrent and Refresh.
/// </summary>
public enum Operation
{
    Activate,
    RevisionDoubleClick,
    RevisionMakeCurrent,
    Refresh
}

/// <summary>
/// totalPages is nullable while currentPage is not, and UserEnteredPageNumberHandler receives the
/// number the user typed.
/// </summary>
public interface IPagesModuleUIConnection
{
    IconButtonConnection prevPage { get; }
    IconButtonConnection nextPage { get; }
    IGetEventedProperty<int?> totalPages { get; }
    IGetEventedProperty<int> currentPage { get; }
    void UserEnteredPageNumberHandler(int obj);
}

/// <summary>
/// OnUserWantsToOpenPageIndex passes on the page index the user asked for, and Close ends the
/// module.
/// </summary>
public interface IPagesModule : IPagesModuleUIConnection
{
    event Action<int> OnUserWantsToOpenPageIndex;

    void Close();
}
