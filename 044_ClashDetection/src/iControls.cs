/*
 * Collects the UI contracts for sheet and stamp modes and for issue tracking. Views expose their
 * buttons and toggle their own visibility, and a sheet mode publishes toolbar and layer visibility
 * as evented properties. Stamp mode presenters act as gesture handlers and input consumers, and
 * take drags that start from a list. Test hooks read history and visible markup counts.
 * ToggleButtonData bundles visibility, interactability and state with a click action, and
 * iMarkerPanel refreshes from a marker and an optional clash pair.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;

/// <summary>
/// Buttons are exposed directly, so the owner attaches its own click listeners.
/// </summary>
public interface ISelectStampsMode3DView
{
    void ToggleVisible (bool visible);
    StampModeRightPanel RightPanel { get; }
    Button ManageStamps { get; }
    Button CreateStamp { get; }
    Button CreateMultipleStamps { get; }
    Button Close { get; }
}

/// <summary>
/// A sheet mode is also an input consumer and supplies view margins. Its visibility and permission
/// flags are IGetEventedProperty values rather than plain bools, and OnBottomToolbarChanged and
/// OnMarkupsChanged are separate events.
/// </summary>
public interface ISheetMode : ISheetViewMargins, input2.IConsumer
{
    bool IsVisible { get; }
    bool Persistent { get; }
    void Exit();
    bool CanCreateIssueFromThisMode { get; }
    void RefreshNextPrevState(bool nextInteractable, bool prevInteractable);
    /// <summary>
    /// Back and forward each take an interactable flag, a title and a tooltip, always in
    /// back-then-forward order.
    /// </summary>
    void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip);
    IGetEventedProperty<bool> IsTopToolbarVisible { get; }
    IGetEventedProperty<bool> IsSecondTopToolbarVisible { get; }
    IGetEventedProperty<bool> IsBottomToolbarVisible { get; }
    IGetEventedProperty<bool> IsGesturesActive { get; }
    IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get; }
    IGetEventedProperty<bool> IsViewportsVisible { get; }
    IGetEventedProperty<bool> IsLinksVisible { get; }
    IGetEventedProperty<bool> IsIssuesVisible { get; }
    IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode { get; }
    IGetEventedProperty<bool> Is3wayToggleVisible { get; }
    IGetEventedProperty<bool> IsClusterRadiusSliderVisible { get; }
    IGetEventedProperty<bool> IsHalftoneAllowed { get; }
    IGetEventedProperty<bool> IsShowIssuesIdAllowed { get; }
    IGetEventedProperty<bool> ShowUserPosition { get; }
    event System.Action OnBottomToolbarChanged;
    event System.Action OnMarkupsChanged;
    SheetModeBase.MarkupsData markupsData { get; }
    System.Collections.Generic.List<IGestureHandler2> GetGestureHandlers();
    /// <summary>
    /// With params, callers can pass any number of blockers; passing none gives an empty array, not
    /// null.
    /// </summary>
    IGestureHandler2 GetMouseOverUiHandler(params IGestureHandler2[] topLevelBlockers);
    void RefreshMarkupsOnVisibleMarkersChanged();
    void ZoomInHandler();
    void ZoomOutHandler();
    void FitHandler();
    bool IsOverridingChangeBehaviour();
    void SetImageRect(Rect rect);

    void Activate();
    bool OverrideGoToIssueTrackerMode(eToggleIssueMode? issueMode);
    /// <summary>
    /// Because mode is an out parameter, implementations must assign it on every path, including
    /// when they return false.
    /// </summary>
    bool HasModeType(out SheetOpenData.Mode mode);
    void HandlePermissionsChanged();
    void HandleSheetReload();
}
/// <summary>
/// Adds gallery, paging, history and zoom buttons and the document name text to the stamp selection
/// view.
/// </summary>
public interface ISheetStampSelectUI
{
    void ToggleVisible(bool visible);

    StampModeRightPanel rightPanel { get; }
    markup.StampsMarkupShapeDrawer5 markupsManager { get; }
    UnityEngine.UI.Button gallery { get; }
    UnityEngine.UI.Button manageStamps { get; }
    UnityEngine.UI.Button createStamp { get; }
    UnityEngine.UI.Button close { get; }
    UnityEngine.UI.Button next { get; }
    UnityEngine.UI.Button prev { get; }
    UnityEngine.UI.Button back { get; }
    UnityEngine.UI.Button forward { get; }
    UnityEngine.UI.Button zoomIn { get; }
    UnityEngine.UI.Button zoomOut { get; }
    UnityEngine.UI.Button zoomFit { get; }
    ZText documentName { get; }
}
/// <summary>
/// Update is declared as an event that the implementer raises; Unity does not call an event by name
/// as it calls MonoBehaviour methods.
/// </summary>
public interface ISheetStampCreateUI
{
    void ToggleVisible(bool visible);

    markup.StampsMarkupShapeDrawer5 markupsManager { get; }
    Button cancel { get; }
    Button zoomIn { get; }
    Button zoomOut { get; }
    Button zoomFit { get; }
    event System.Action Update;
}
/// <summary>
/// Test hooks that clear and count navigation history, simulate a markup click and read back the
/// markups on the sheet.
/// </summary>
public interface ISheetLogicTest
{
    void ClearHistory();
    int GetHistoryStackCount();
    void SimulateMarkupClick(MarkerComponent issue);
    SheetMarkupsData GetCurrentMarkupsOnSheet();
}

/// <summary>
/// Read-only counts let a test check the visible markups, both in total and split into opaque and
/// transparent.
/// </summary>
public interface ISheetViewTest
{
    bool IsMarkupsVisible { get; }
    bool IsPinsVisible { get; }
    bool IsLinksVisible { get; }
    bool IsViewportsVisible { get; }
    
    int GetVisibleMarkupsCount { get; }
    int GetVisibleOpaqueMarkupsCount { get; }
    int GetVisibleTransparentMarkupsCount { get; }
}

/// <summary>
/// Combines several ui6 list element contracts with a string id and two getters that try to return
/// category or stamp preset data.
/// </summary>
public interface IStampListElement : ui6.IDrawable, ui6.IFilterable, ui6.ITogglable, ui6.IHasToggleState, UIHelperShared.IExist, ui6.IHasMultiSelectedState
{
    string id { get; }
    vim.MarkerPreset TryGetCategoryData();
    vim.MarkerPreset TryGetStampData();
}

public interface IStampMode2D : IGestureHandler2, IGestureHandlerBase, input2.IConsumer
{
    void SetImageRect(Rect rect);
    void Close();
    bool IsListVisible { get; }
    bool IsFiltersVisible { get; }
    bool IsOfflineCanBeVisible { get; }
    bool IsHalftoneAllowed { get; }
    void StartDragFromList(IStampDataForCreation stamp);
}

/// <summary>
/// Like the 2D stamp mode, it is a gesture handler and an input consumer. It adds navigation and 3D
/// click handling, evented margins, and a handler for a cancelled drag.
/// </summary>
public interface IStampsMode3DPresenter : IGestureHandler2, IGestureHandlerBase, input2.IConsumer
{
    void Close();
    bool IsListVisible { get; }
    bool IsFiltersVisible { get; }
    bool IsNavigationAllowed { get; }
    bool IsClick3DHandlerOrBlocker { get; }
    IClicks3DConnection Clicks3DHandler { get; }
    bool IsGestureSystemActive { get; }
    bool UIShouldBeVisible { get; }
    IGetEventedProperty<RectOffsetStruct> Margins { get; }
    void StartDragFromList(IStampDataForCreation newStamp);
    void ProcessDragCancelled();
}

/// <summary>
/// Handles issue tracker actions: pasted or edited chat textures, list selection, mode clicks,
/// closing, creating an issue and entering stamp mode. Export and stamp availability are evented
/// flags.
/// </summary>
public interface ITHandler
{
    void SubscribeForIssueTracker();
    void UnsubscribeFromIssueTracker();
    
    void HandleTexturePastedInChat(ChatPastedTextureData data, issue.ChatData inputData);
    void HandleTextureEdit(ChatPastedTextureData data, issue.ChatData inputData);
    void HandleIssueListSelectionChanged(GUIMarkersList6.ChangeData change);
    void HandleIssueModeClicked(eToggleIssueMode mode);
    void CloseIssueTracker();
    void HandleCreateNewIssue();
    void HandleEnterStampMode();

    IGetEventedProperty<bool> IsExportButtonInteractable { get; }
    IGetEventedProperty<bool> IsStampButtonInteractable { get; }

    IconButtonConnection ExportToPdfButtonConnection { get; }
    IconButtonConnection RulerButtonConnection { get; }
}
public interface ITooltip3DView
{
    bool IsVisible { get; set; }
    /// <summary>
    /// The properties are a list of string tuples, so order is kept and repeated first strings are
    /// allowed.
    /// </summary>
    void Show(Vector2 positionUI, List<(string, string)> properties);
}

/// <summary>
/// Any field left unset is null, so a consumer has no property or click action until one is
/// assigned.
/// </summary>
public struct ToggleButtonData
{
    public IGetEventedProperty<bool> isVisible;
    public IGetEventedProperty<bool> isInteractable;
    public IGetEventedProperty<bool> state;
    public System.Action clickHandler;
}

public interface iMarkerPanel
{
    /// <summary>
    /// clash is a nullable ClashPair, so a panel can be refreshed for a marker that has no clash.
    /// </summary>
    void Refresh(MarkerComponent comp, ClashPair? clash);
    void Clear();
}
