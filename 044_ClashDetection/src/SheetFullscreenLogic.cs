/*
 * Runs the fullscreen sheet viewer. The viewer always works through exactly one ISheetMode at a
 * time (minimized, normal, issue tracker, stamps, measurement, jump to 3D, align, create or edit
 * issue, pasted texture). Every mode switch goes through SetMode: it exits the old mode, builds
 * the new one through a getter that subscribes this controller to the mode's properties and
 * events, pushes the mode's flags into the view, then activates the mode. Open resolves a sheet
 * revision, loads it into the main presenter and finishes in OnLoadEnd, which sets up overlays,
 * offline state and compare settings. Screen-state changes decide visibility: entering the
 * fullview screen reopens the global current sheet, and leaving it minimizes the viewer and clears
 * it. Compare state loads a second sheet into View.ComparePresenter and links it to the main
 * presenter through the shared properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using documents;
using documents.v2;
using issue;
using issue.filter;
using issue.status;
using markup;
using markup.create;
using QR;
using settings;
using Split;
using ui;
using ui5;
using ui.screens;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using vim.Switchback;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Process-wide controller reached through LSingleton. It receives zoom-button calls and
/// sheet-position updates, and consumes hotkeys only while visible.
/// </summary>
public class SheetFullscreenLogic : IZoomButtonsHandler, ISheetPositionReciever,
  input2.IToggleConsumer
{
  public static SheetFullscreenLogic Instance => LSingleton<SheetFullscreenLogic>.Instance;

  /// <summary>
  /// State shared between this controller and every mode it creates; each mode constructor receives
  /// this same instance. It adds the issue-bubble and other-markups setting properties and a
  /// stamp-size reader to the base sheet data.
  /// </summary>
  public class SharedData : SheetBaseSharedData<SheetFullViewScreen>
  {
    /// <summary>
    /// Read on every StampSizeSetting access, so modes always get the current setting and never a
    /// value cached when the object was built.
    /// </summary>
    private readonly Func<float> stampSizeSettingGetter;

    /// <summary>
    /// Always null. It is passed as the custom viewport rect to the link overlay, the text-markup
    /// overlay and ShowMarkupsOnSheet.
    /// </summary>
    public Rect? CustomVectorDocumentViewportUIRect => null;

    public IGetEventedProperty<bool> ShowOtherMarkupsInITProp { get; }

    public IGetEventedProperty<bool> ShowIssueBubblesIn2DProp { get; }

    public float StampSizeSetting => stampSizeSettingGetter();

    public SharedData(SheetFullViewScreen view, 
      IGetEventedProperty<MarkupsFilterMode> pyre2dModeProp,
      IGetEventedProperty<bool> settingsHalftone2dModeProp,
      IGetEventedProperty<bool> settingsOverlaysVisibleProp,
      IGetEventedProperty<bool> showIssueBubblesIn2DProp,
      IGetEventedProperty<bool> showOtherMarkupsInITProp,
      Func<float> stampSizeSettingGetter) : base(view, pyre2dModeProp, settingsHalftone2dModeProp, settingsOverlaysVisibleProp)
    {
      ShowIssueBubblesIn2DProp = showIssueBubblesIn2DProp;
      ShowOtherMarkupsInITProp = showOtherMarkupsInITProp;
      this.stampSizeSettingGetter = stampSizeSettingGetter;
    }
  }

  /// <summary>
  /// Passed into SheetLoadInPresenterData2 by Load, so every load of a main or compare sheet asks
  /// for the single-page viewer.
  /// </summary>
  private const bool UseMulipagedViewer = false;

  /// <summary>
  /// Static, so it outlives any one open sheet. HandleModeChanged updates it only when a visible
  /// mode becomes current. Reopening paths (CDE refresh, prev/next, links, screen re-entry, body
  /// changes) pass it so the sheet opens in the mode last seen.
  /// </summary>
  public static SheetOpenData.Mode lastModeType = SheetOpenData.Mode.NORMAL;

  private readonly SharedData shared;
  private readonly MarkupsSheetClickHandler markupsClickHandler;
  private readonly SheetClusterClickHandler sheetClusterClickHandler;
  /// <summary>
  /// This and the next few currentModeAllows* properties mirror single flags of the current mode.
  /// The constructor combines them with content and compare-load state in AllTrueProps that toggle
  /// the overlays.
  /// </summary>
  private readonly IEventedProperty<bool> currentModeAllowsIssuesShields;
  private readonly IEventedProperty<bool> currentModeAllowsViewports;
  private readonly IEventedProperty<bool> currentModeAllowsUserPosition;
  /// <summary>
  /// True only while SetMode swaps modes. It keeps the links overlay hidden during the swap and is
  /// used to detect a nested SetMode call.
  /// </summary>
  private readonly EventedProperty<bool> isChangingMode;
  private readonly IEventedProperty<bool> currentModeAllowsLinks;
  /// <summary>
  /// Follows the current sheet data's IsRevisionWithCdeLinkProp through hasCdeLink. It falls back
  /// to false when Open passes a null source.
  /// </summary>
  private readonly EventedProperty<bool> hasCdeProp;
  private readonly LinkedProps<bool> hasCdeLink;
  private readonly EventedProperty<bool> hasEditRights;
  private readonly IconButtonConnection exportToPdfConnection;
  private readonly IconButtonConnection measureConnection;

  /// <summary>
  /// Its source is switched in ApplyCurrentModeVisuals to the new mode's
  /// IsCompareControlsCouldBeVisible. With a null source it reads false.
  /// </summary>
  private readonly LinkedProps<bool> currentModeAllowsCompareControlsLink;

  private readonly EventedProperty<bool> currentModeAllowsHalftone;
  private readonly EventedProperty<bool> currentModeAllowsIssuesId;
  private readonly CanOpenMeasurementsWithCurrentDoc canOpenMeasurementsWithCurrentDoc;
  /// <summary>
  /// Set to the minimized mode inside the constructor before any handler that reads it runs. Most
  /// members below dereference it without a null check.
  /// </summary>
  private ISheetMode currentMode;
  /// <summary>
  /// Set when the UI size changes while the viewer is hidden. HandleModeChanged replays the stored
  /// size once a visible mode is current.
  /// </summary>
  private bool isViewportDirty;
  /// <summary>
  /// Cached results of the gallery neighbour lookup, so a mode switch can hand them to the new mode
  /// without searching the gallery again.
  /// </summary>
  private bool nextInteractable;
  private bool prevInteractable;
  private input2.tools.ConsumersQueueAll queue;
  /// <summary>
  /// Last state shown on the issues toggle, computed by RefreshToggleIssuesButton. The toggle
  /// callback flips it to decide between turning the filter on or off.
  /// </summary>
  private bool toggleIssuesState;

  /// <summary>
  /// Accumulates time spent in each compare setting every frame while comparing. It is sent and
  /// cleared on the first visible frame with no compare.
  /// </summary>
  private readonly SheetCompare.MaxTimeStatistics sheetCompareStatistics = new();


  public ralveto.Project.Sheet SheetDocument => shared.SheetDoc;

  /// <summary>
  /// Visible is not enough: the presenter must also have produced a sheet view.
  /// </summary>
  public bool IsLoaded => IsVisible && View.GetView() != null;

  /// <summary>
  /// Driven from the current mode's IsVisible at the end of ApplyCurrentModeVisuals, so the
  /// minimized mode makes this false.
  /// </summary>
  public bool IsVisible => isVisibleProp.Value;

  private static SheetsNavigationHistoryLogic NavigationHistory =>
    CurrentSheetGlobalContext.Instance.NavigationHistory;

  private IssueTrackerScreen issueTracker => aux.Singleton<IssueTrackerScreen>.Instance;

  private Markers2 markers2 => aux.Singleton<Markers2>.Instance;

  private IssueFilteringHost issueFilteringHost => aux.LSingleton<IssueFilteringHost>.Instance;

  private GUIMarkers guiMarkers => IssueTrackerScreen.guiMarkers;

  private GUIMarkersList6 markersList => IssueTrackerScreen.markersList;

  private ToggleIssueModes issueModes => IssueTrackerScreen.issueModes;

  private SheetFullViewScreen View => shared.view;

  private EventedProperty<bool> IsOffline => shared.isOffline;

  private EventedProperty<DateTime?> OfflineSyncDate => shared.offlineSyncDate;

  private IGetEventedProperty<SheetRevision> ComparingSheetProp => shared.ComparingSheetProp;

  private IGetEventedProperty<SheetCompare.ModeSettings> CompareSettingsProp => shared.CompareSettingsProp;

  private IGetEventedProperty<bool> IsComparing => shared.isComparing;

  private IGetEventedProperty<bool> HasContentProp => shared.hasContentProp;

  private IGetEventedProperty<bool> CompareSheetLoadNotFinished => shared.CompareSheetLoadNotFinished;

  private IGetEventedProperty<Vector2> CompareOffsetPoints => shared.CompareOffsetPoints;

  private readonly EventedProperty<bool> isVisibleProp = new();



  /// <summary>
  /// Reports the fullscreen UI size. HandleViewportChanged is attached in the constructor and
  /// receives every change.
  /// </summary>
  private readonly IGetEventedProperty<Vector2> fullscreenUiSizeObserver = new FullscreenUISizeObserver();

  /// <summary>
  /// Wiring order matters here. The shared data and property composites are built first, then the
  /// minimized mode is set, then handlers that fire immediately are attached, because several of
  /// them read currentMode.
  /// </summary>
  public SheetFullscreenLogic()
  {
    settings.ApplicationOptions currentSettings = Singleton<SettingsService>.Instance.CurrentSettings;
    var halftone2dModeProp = currentSettings.Halftone2dMode;
    var showIssueIdsProp = currentSettings.ShowIssueIDs;
    // Created locally with the value true and never changed here, so the base class always sees
    // overlays enabled by settings.
    var overlaysVisibleProp = new EventedProperty<bool>(true);

    shared = new SharedData(
      Singleton<SheetFullViewScreen>.Instance,
      currentSettings.Pyre2dMode,
      halftone2dModeProp,
      overlaysVisibleProp,
      currentSettings.ShowIssueBubblesIn2D,
      currentSettings.ShowOtherMarkupsInIT,
      () => currentSettings.StampSize
    );
    // Calls the handler at once. No mode exists yet and isVisibleProp is false, so this first call
    // only stores the size and marks the viewport dirty.
    fullscreenUiSizeObserver.SetHandlerAndCall(HandleViewportChanged);

    isChangingMode = new();
    currentModeAllowsIssuesShields = new EventedProperty<bool>();
    currentModeAllowsViewports = new EventedProperty<bool>();
    currentModeAllowsUserPosition = new EventedProperty<bool>();
    currentModeAllowsLinks = new EventedProperty<bool>();
    var currentModeAllowsCompareControls = new EventedProperty<bool>();
    // A null source with default false, so compare controls stay non-interactable until a mode
    // supplies its own property.
    currentModeAllowsCompareControlsLink = new LinkedProps<bool>(null, currentModeAllowsCompareControls, false);
    currentModeAllowsHalftone = new EventedProperty<bool>();
    currentModeAllowsIssuesId = new EventedProperty<bool>();

    // The user-position overlay needs all four: loaded content, permission from the mode, a loaded
    // 3D scene, and no compare sheet still loading.
    var should3dOverlayBeVisible = new AllTrueProps(
        HasContentProp,
        currentModeAllowsUserPosition,
        RuntimePropertiesShared.Instance.IsLoaded3dScene,
        new PropertyNot(CompareSheetLoadNotFinished)
    );
    var shouldViewportsOverlayBeVisible = new AllTrueProps(
        HasContentProp,
        currentModeAllowsViewports,
        new PropertyNot(CompareSheetLoadNotFinished)
    );
    var ShouldIssueShieldsOverlayBeVisible = new AllTrueProps(
        HasContentProp,
        currentModeAllowsIssuesShields,
        new PropertyNot(CompareSheetLoadNotFinished)
    );
    // Links and full-text markups are hidden during a mode swap as well, because this composite
    // also includes the negated isChangingMode.
    var shouldLinksOverlayBeVisible = new AllTrueProps(
        HasContentProp,
        currentModeAllowsLinks,
        new PropertyNot(CompareSheetLoadNotFinished),
        new PropertyNot(isChangingMode)
    );

    // Clicking a cluster of issue pins turns off moving the sheet to the selected marker, so the
    // view does not jump after the click.
    sheetClusterClickHandler = new SheetClusterClickHandler(
      () => View.moveSheetOnMarkerSelect = false
    );
    markupsClickHandler = new MarkupsSheetClickHandler(View.markupsOpaqueView5, View.markupsTransparentView5);
    hasEditRights = new EventedProperty<bool>(false);
    // The export button is shown only on PC standalone. It is enabled when the runtime allows PDF
    // export and a sheet has content.
    exportToPdfConnection = new(
      RuntimePropertiesShared.IsPcStandalone,
      new AllTrueProps(
        RuntimeProperties.Instance.IsExportSheetToPdfEnabled,
        HasContentProp
      ),
      HandleExportPdf
    );
    // Evaluates measurement availability against whatever SheetDocument is when asked. OnLoadEnd
    // calls OnDocumentChangeHandler after every open.
    canOpenMeasurementsWithCurrentDoc = new(() => SheetDocument);
    measureConnection = new(
      TypeHelperShared.TRUE_PROP,
      canOpenMeasurementsWithCurrentDoc,
      Measurement2d_ClickHandler
    );

    // The compare panel shows only while comparing with content in both presenters. Its controls
    // are interactable only when the current mode also allows them.
    var isCompareControlViewVisible = new AllTrueProps(IsComparing, HasContentProp, shared.СompareHasContentProp);
    var isCompareControlViewInteractable = new AllTrueProps(IsComparing, currentModeAllowsCompareControls);

    // Halftone controls are offered only on a loaded, non-compared sheet in a mode that allows
    // halftone. Halftone is applied only when the user setting is also on.
    var canHalftoneView = new AllTrueProps(
      HasContentProp,
      currentModeAllowsHalftone,
      new PropertyNot(IsComparing)
    );
    var shouldUseHalftone = new AllTrueProps(canHalftoneView, halftone2dModeProp);

    // Hiding the viewer minimizes the screen view. SetHandlerAndCall applies the current false
    // value straight away.
    TypeHelperShared.SetHandlerAndCall(isVisibleProp,
      (bool visible) => { View.Minimized = !visible; }
    );

    View.ComparePresenter.SetExtraAction(new cde.messageBox.ButtonConfig("Exit compare",
      () => ExitCompare()));

    // Pins show issue IDs according to the user setting. Cluster clicks go to
    // sheetClusterClickHandler.
    View.issuePins.Init(showIssueIdsProp);
    View.issuePins.OnClusterClicked += View_issuesSheilds_OnClusterClicked;
    View.issuePins.OnClusterDoubleClicked += View_issuesSheilds_OnClusterDoubleClicked;


    // Must run before the SetHandlerAndCall lines below. Those call their handlers at once, and
    // handlers such as HandleLoadedChanged dereference currentMode.
    SetMinimizedMode();
    TypeHelperShared.SetHandlerAndCall(should3dOverlayBeVisible,
      val => { View.ToggleUserPosition(SheetDocument, val); });
    TypeHelperShared.SetHandlerAndCall(ShouldIssueShieldsOverlayBeVisible,
      val => { View.ToggleIssuesShields(val); });
    TypeHelperShared.SetHandlerAndCall(shouldViewportsOverlayBeVisible,
      val => { View.ToggleViewports(val); });
    TypeHelperShared.SetHandlerAndCall(shouldLinksOverlayBeVisible,
      val =>
      {
        View.ToggleLinks(val);
        View.ToggleFtsMarkups(val);
      });
    // Content arriving or disappearing refreshes markups, gesture handlers and the reported sheet
    // position.
    TypeHelperShared.SetHandlerAndCall(HasContentProp, HandleLoadedChanged);
    // Fires with the compare-load-pending flag. It reorders the presenters and clears or restores
    // markups while the compare sheet loads.
    TypeHelperShared.SetHandlerAndCall(CompareSheetLoadNotFinished, HandleCompareOrderChange);
    TypeHelperShared.SetHandlerAndCall(isCompareControlViewVisible, HandleLinkCompareSheetsChange);
    TypeHelperShared.SetHandlerAndCall(isCompareControlViewInteractable, HandleCompareControlsStateChanged);
    TypeHelperShared.SetHandlerAndCall(canHalftoneView, HandleHalftoneControlsVisibleChanged);
    TypeHelperShared.SetHandlerAndCall(currentModeAllowsIssuesId, HandleIssuesIdControlsVisibleChanged);
    TypeHelperShared.SetHandlerAndCall(shouldUseHalftone, HandleShouldUseHalftoneChange);
    markupsClickHandler.OnMarkerMarkupClicked += MarkupsClickHandler_OnMarkerMarkupClicked;
    issueFilteringHost.OnSelectedSheetsChanged += HandleOnSelectedSheetsChanged;
    // Screen transitions are the only thing that makes the viewer visible or hidden;
    // ProcessStateChanging does this work.
    Singleton<FeaturesController>.Instance.CurrentStateChanged +=
      ProcessStateChanging;
    markers2.OnMarkersAdded += Markers2_OnMarkersAdded;
    markers2.OnMarkersDeleted += Markers2_OnMarkersDeleted;
    // Permission changes refresh the 3D-overlay button and let the current mode react.
    markers2.OnPermissionsChanged += RefreshAccess;
    markers2.OnLoadedProjectChanged += Markers2_OnLoadedProjectChanged;
    markers2.OnMarkersChanged += markers2_OnMarkerChanged;
    Singleton<ProjectOpener>.Instance.AfterLoad += AfterProjectLoaded;

    SheetsEventDispatcher.Instance.OnRemovedSheets += HandleRemovedSheets;
    SheetsEventDispatcher.Instance.OnChangedSheetsBody += HandleChangedSheetsBody;
    SheetsEventDispatcher.Instance.OnChangedSheetsPath += HandleChangedSheetsPath;
    issueTracker.OnVisibilityChanged += HandleIssueTrackerVisibilityChanged;


    // The lambda calls BackToGallery with its default onError false.
    View.ButtonReturnToGallery.onClick.AddListener(() => BackToGallery());

    View.ToggleMarkers.OnClick.AddListener(HandleXIssuesToggleCallback);
    View.ButtonBack.onClick.AddListener(HistoryBack);
    View.ButtonForward.onClick.AddListener(HistoryForward);
    View.ButtonPrev.onClick.AddListener(OpenPrevSheet);
    View.ButtonNext.onClick.AddListener(OpenNextSheet);
    View.ButtonZoomIn.onClick.AddListener(ZoomIn);
    View.ButtonFitToScreen.onClick.AddListener(Fit);
    View.ButtonZoomOut.onClick.AddListener(ZoomOut);
    View.sheetViewportButtons.OnClick += View_Sheet3dViewportButton_OnClick;
    View.ButtonJumpTo3DWithOverlay.onClick.AddListener(View_JumpTo3DWithOverlay_clickCallback);
    View.ButtonJumpTo3D.onClick.AddListener(View_jumpTo3d_clickCallback);
    View.ButtonNewIssue.onCreateMarker += HandleOnCreateNewIssue;
    View.ButtonNewStamp.onCreateMarker += HandleClickEnterStampsMode;
    View.ButtonSetup3DOverlay.onClick.AddListener(View_positionOn3d_clickCallback);
    View.OnUpdate += HandleUpdate;

    View.sheetCompareControlsUI.InitStatistics(SheetStatistics.SheetStatSource.Regular);
    View.sheetCompareControlsUI.OnSetColorsMode += CompareControlsUI_OnSetColorsMode;
    View.sheetCompareControlsUI.OnSetSingleMode += CompareControlsUI_OnSetSingleMode;
    View.sheetCompareControlsUI.OnColorsChange += CompareControlsUI_OnColorsChange;
    View.sheetCompareControlsUI.OnSwitchColors += CompareControlsUI_OnSwitchColors;
    View.sheetCompareControlsUI.OnSheetCurrentClick += CompareControlsUI_OnSheetCurrentClick;
    View.sheetCompareControlsUI.OnSheetCompareClick += CompareControlsUI_OnSheetCompareClick;
    View.sheetCompareControlsUI.OnSwitchSingle += CompareControlsUI_OnSwitchSingle;
    View.sheetCompareControlsUI.OnAlign += AlignSheet_clickCallback;
    View.sheetCompareControlsUI.OnClose += CompareControlsUI_OnClose;
    // Only subscribed, not called now. The initial compare-controls refresh happens through
    // HandleCompareSettingsChanged on the next line.
    IsComparing.OnChanged += IsComparing_OnChanged;
    TypeHelperShared.SetHandlerAndCall(CompareSettingsProp, HandleCompareSettingsChanged);
    TypeHelperShared.SetHandlerAndCall(CompareOffsetPoints, HandleCompareOffsetChanged);

    // Created after the compare wiring but before any connection below reads it.
    hasCdeProp = new EventedProperty<bool>(false);
    hasCdeLink = new LinkedProps<bool>(null, hasCdeProp, false);
    // Refresh is shown only for CDE-linked sheets. Detach additionally needs edit rights, which
    // Open sets for each sheet.
    View.InitRefreshConnection(new IconButtonConnection(hasCdeProp, TypeHelperShared.CreateTrueProp(), HandleCdeRefresh));
    View.InitDetachCdeConnection(new IconButtonConnection(
      new AllTrueProps(hasCdeProp, hasEditRights),
      TypeHelperShared.CreateTrueProp(),
      HandleCdeDetach));
    View.InitOfflineToolbar(IsOffline, OfflineSyncDate);
    View.InitExportConnection(exportToPdfConnection);
    new ui6Connection.IconBtnPresenter(View.ButtonMeasurements2D).Connect(measureConnection);

    // Updating from a file is offered only for sheets without a CDE link in the standalone build.
    // Updating from a document needs a loaded cloud project. Both pass hasEditRights as their
    // second property.
    IGetEventedProperty<bool> canUpdateWithFile = new AllTrueProps(new PropertyNot(hasCdeProp), RuntimePropertiesShared.IsStandalone);
    var updateWithFileConfig = new SheetFullViewScreen.BtnPropConfig(canUpdateWithFile, hasEditRights, HandleUpdateWithFile);
    IGetEventedProperty<bool> canUpdateWithDoc = new AllTrueProps(new PropertyNot(hasCdeProp), RuntimePropertiesShared.Instance.IsLoadedCloudProject);
    var updateWithDocConfig = new SheetFullViewScreen.BtnPropConfig(canUpdateWithDoc, hasEditRights, HandleUpdateWithDoc);
    View.InitImport(updateWithFileConfig, updateWithDocConfig);

    // view2D is read out, changed and assigned back, then CallChange pushes the new toolbar state.
    // The same pattern appears in every view2D handler below.
    var view2DBlock = View.toolbarConnection.view2D;
    view2DBlock.resetClusterCanBeVisible = true;
    View.toolbarConnection.view2D = view2DBlock;
    View.toolbarConnection.CallChange();

    View.SetMarkupsControlForSheetView(this);
    View.ToggleEditMarkupVisibe(false);
    View.sheet2sheetLinks.OnOpenLink += OpenSheetFrom2DLink;
    // Hotkeys are wired last, after all the buttons they target exist.
    InitHotkeys();
  }

  /// <summary>
  /// The result of TrySetAlignMode is ignored. If there is no sheet view, or a compare sheet is
  /// still loading, the click does nothing.
  /// </summary>
  private void AlignSheet_clickCallback()
  {
    TrySetAlignMode();
  }

  #region Cde

  /// <summary>
  /// The popup starts with Cached selected, and None means the user cancelled. SheetDocument is
  /// read again when the callback fires, not captured at click time.
  /// </summary>
  private void HandleCdeDetach()
  {
    if (SheetDocument != null)
    {
      DetachSheetsFromDocsPopup.Instance.Open(DetachSheetsFromDocsPopup.DetachedSheetContentEnum.Cached,
        result =>
        {
          if (result != DetachSheetsFromDocsPopup.DetachedSheetContentEnum.None)
            HandleDetachChoise(SheetDocument, result);
        });
    }
  }

  /// <summary>
  /// Only Latest detaches the latest content; any other non-None choice passes false.
  /// </summary>
  private static void HandleDetachChoise(ralveto.Project.Sheet sheetDoc, DetachSheetsFromDocsPopup.DetachedSheetContentEnum type)
  {
    Statistics.AddStat(vim.StatActionType.CdeSheetDetached);
    bool detachLatest = type == DetachSheetsFromDocsPopup.DetachedSheetContentEnum.Latest;
    SheetsHelper.DetachSheets(new List<ralveto.Project.Sheet> { sheetDoc }, detachLatest);
  }

  /// <summary>
  /// Reopens the same sheet with forceReload set, so Open takes the reload path even though the
  /// sheet did not change, in the last used mode.
  /// </summary>
  private void HandleCdeRefresh()
  {
    if (SheetDocument != null)
    {
      var openData = new SheetOpenData(SheetDocument.UUID, lastModeType)
      {
        forceReload = true
      };
      Open(openData);
    }
  }

  #endregion

  #region Hotkeys

  /// <summary>
  /// The input system asks this before routing keys, so hotkeys stop as soon as the viewer is
  /// minimized.
  /// </summary>
  bool input2.IToggleConsumer.IsActive => IsVisible;

  /// <summary>
  /// Consumers are registered in this order: the current mode's consumer, then the compare
  /// controls, then the common buttons. The controller itself is registered as main logic with the
  /// input system.
  /// </summary>
  private void InitHotkeys()
  {
    queue = new input2.tools.ConsumersQueueAll("Sheet Full View", true);
    queue.Register(GenerateCurrentModeConsumer());
    queue.Register(View.sheetCompareControlsUI);
    queue.Register(GenerateCommonConsumer());
    aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
  }

  void input2.IConsumer.Consume(input2.IReusableData inputData)
  {
    queue.Consume(inputData);
  }

  void input2.IConsumer.Fill(input2.Input2Log log)
  {
    queue.Fill(log);
  }

  /// <summary>
  /// Common bindings: the issue and stamp creation shortcuts, Escape or Backspace for the gallery,
  /// and Alt+Left or Alt+Right for sheet history.
  /// </summary>
  private input2.IToggleConsumer GenerateCommonConsumer()
  {
    // Builds an Alt+key binding for a history button and writes the matching tooltip onto the
    // button before creating the trigger.
    input2.TriggerData BuildHistoryButtonTrigger(ui5.TextButton5WithTooltip btn, KeyCode mainKey)
    {
      var config = new input2.HotKeyConfig(mainKey, new[] { KeyCode.LeftAlt });
      var tooltip = UIHelperShared.GetHotKeyTooltip(config);
      btn.SetHotkeyTooltip(tooltip);
      return UIHelperShared.Generate(btn.button, new[] { config });
    }

    var triggers = new List<input2.TriggerData>
    {
      UIHelperShared.Generate(View.ButtonNewIssue.GetAreaForHotKey(), new[] { input2.Input2.createIssueConfig }),
      UIHelperShared.Generate(View.ButtonNewStamp.GetAreaForHotKey(), new[] { input2.Input2.createStampConfig }),
      UIHelperShared.Generate(View.ButtonReturnToGallery, new[]
      {
        new input2.HotKeyConfig(KeyCode.Escape),
        new input2.HotKeyConfig(KeyCode.Backspace)
      }),
      BuildHistoryButtonTrigger(View.ButtonBack, KeyCode.LeftArrow),
      BuildHistoryButtonTrigger(View.ButtonForward, KeyCode.RightArrow)
    };
    return new input2.tools.TriggersContainer("Common", triggers);
  }

  /// <summary>
  /// Resolves currentMode at consume time, so mode switches need no re-registration with the queue.
  /// </summary>
  private input2.IToggleConsumer GenerateCurrentModeConsumer()
  {
    return new input2.tools.CustomConsumer(null, ConsumeByCurrentMode, LogAllModes);
  }

  /// <summary>
  /// The cast requires every mode object to implement input2.IConsumer; otherwise an
  /// InvalidCastException is thrown when input arrives.
  /// </summary>
  private void ConsumeByCurrentMode(input2.IReusableData inputData)
  {
    ((input2.IConsumer)currentMode).Consume(inputData);
  }

  private void LogAllModes(input2.Input2Log log)
  {
  }

  #endregion

  #region Export and import

  private void HandleExportPdf()
  {
    // The dialog receives a copy of the current filter presets and the selected index.
    // HandleExport runs with the options the user confirms.
    var presets = issueFilteringHost.GetCopyOfCurrentPresets(out var selectedPresetIndex);
    Singleton<Export2PDFController>.Instance.Open(presets, selectedPresetIndex, false, HandleExport, null);
  }

  private void HandleUpdateWithFile()
  {
    // An empty initial file list lets the user pick files. The import targets the sheet shown now.
    Singleton<SheetsImport>.Instance.SelectFilesFromFileSystemAndImport(new List<string>(), SheetDocument, null);
  }

  private void HandleUpdateWithDoc()
  {
    // The sheet is captured before the gallery is shown, so the operation is bound to the sheet
    // that was open at click time.
    var sheetDoc = SheetDocument;
    var gallery = aux.LSingleton<cde.Gallery>.Instance;
    gallery.ShowHistoryOrDefault();
    gallery.StartToSheet2DOperation(vim.StatActionType.CdeSheetUpdateWithDoc, sheetDoc, null);
  }

  private void HandleExport(ExportToPdfOptions options)
  {
    // && binds before ||. Export is skipped when the view is not loaded, or when there is no sheet
    // document and no compare sheet is still loading.
    if (!IsLoaded || SheetDocument == null && !CompareSheetLoadNotFinished.Value)
      return;
    var handler = new SheetExport.Handler();
    handler.Export(SheetDocument, options);
  }

  #endregion

  #region Sheet view events

  private void View_issuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
  {
    sheetClusterClickHandler.IssuesSheilds_OnClusterDoubleClicked(cluster, pos);
  }

  private void View_issuesSheilds_OnClusterClicked(IssueCluster cluster, Vector2 pos)
  {
    // After the cluster handler runs, the viewer switches to the issue tracker unless the current
    // mode handles that request itself.
    sheetClusterClickHandler.IssuesSheilds_OnClusterClicked(cluster);
    SetIssueTrackerModeWithCheck();
  }

  private void MarkupsClickHandler_OnMarkerMarkupClicked(MarkerComponent issue, Vector2 mouse)
  {
    // A click on empty space passes null and is ignored. A marker click selects the issue without
    // scrolling the sheet, then enters the tracker.
    if (issue != null)
    {
      View.moveSheetOnMarkerSelect = false;
      MarkersHelper.MarkerClicked(new IssueClick(issue));
      SetIssueTrackerModeWithCheck();
    }
  }

  /// <summary>
  /// Reports whether the large marker preview image is on screen.
  /// </summary>
  public bool HasTexture()
  {
    return View.markerLargePreview.Visible;
  }

  /// <summary>
  /// The flag value itself is unused; any content change triggers the same three refreshes.
  /// </summary>
  private void HandleLoadedChanged(bool obj)
  {
    RefreshMarkups();
    RefreshGestureSystem();
    OnSheetPositionUpdated();
  }

  /// <summary>
  /// The size is always stored in shared data. It is applied to the view only while visible;
  /// otherwise it is deferred through isViewportDirty until a visible mode is set.
  /// </summary>
  private void HandleViewportChanged(Vector2 viewportUiSize)
  {
    shared.vectorDocumentViewportUiSizeProp.Value = viewportUiSize;
    if (IsVisible)
    {
      isViewportDirty = false;
      View.ChangeViewport(viewportUiSize);
      OnSheetPositionUpdated();
      return;
    }
    isViewportDirty = true;
  }

  /// <summary>
  /// Does nothing while hidden or before a sheet view exists. It keeps the mode, the view and the
  /// global context in step with the rect, UV position and zoom, all adjusted by margins.
  /// </summary>
  public void OnSheetPositionUpdated()
  {
    var sheetView = View.GetView();
    if (IsVisible && sheetView != null)
    {
      var documentRect = sheetView.GetDocumentRect();
      currentMode.SetImageRect(documentRect);
      View.SetImageRect(in documentRect);
      var uvPosition = sheetView.GetCurrentUVPositionAdjustedByMargins();
      var relativeZoom = sheetView.GetCurrentRelativeZoomAdjustedByMargins();
      CurrentSheetGlobalContext.Instance.HandleSheetZoomOrPositionUpdated(uvPosition, relativeZoom);
    }
  }

  /// <summary>
  /// Both flags reset to false first, so with no sheet both buttons are disabled. Otherwise each
  /// flag is true when the gallery has a neighbouring file.
  /// </summary>
  public void RefreshNextPrevState()
  {
    var sheetDoc = SheetDocument;
    nextInteractable = false;
    prevInteractable = false;
    if (sheetDoc != null)
    {
      nextInteractable = Singleton<DocumentsGallery2>.Instance.FindNextFile(sheetDoc) != null;
      prevInteractable = Singleton<DocumentsGallery2>.Instance.FindPreviousFile(sheetDoc) != null;
    }
    View.ButtonNext.interactable = nextInteractable;
    View.ButtonPrev.interactable = prevInteractable;
    currentMode.RefreshNextPrevState(nextInteractable, prevInteractable);
  }

  #endregion

  /// <summary>
  /// Entry point for showing a sheet. It decides whether a reload is needed, updates rights, CDE
  /// state, pins, filters and caption, applies the mode, and then either loads the file or only
  /// refocuses. In both cases it finishes in OnLoadEnd.
  /// </summary>
  public void Open(SheetOpenData openData)
  {
    if (openData == null)
    {
      Debug.LogError("not supported");
      return;
    }
    var project = LoadedProject.Instance;
    if (project == null)
    {
      Debug.LogError("project not loaded");
      return;
    }
    // The global context is told about the request before the sheet is resolved, so it sees every
    // request, including ones for missing sheets.
    CurrentSheetGlobalContext.Instance.HandleSheetOpeningInFullView(openData);
    var sheetIdToOpen = openData.sheetUUID;
    var openedSheetRev = project.GetSheet(sheetIdToOpen);
    // Reference comparison. An unknown UUID yields null and counts as changed whenever a sheet was
    // open.
    var sheetChanged = openedSheetRev != SheetDocument;
    var reloadSheet = sheetChanged || openData.forceReload;
    // The same sheet is still reloaded when its body differs from the one held, as judged by
    // IsSameBody.
    if (reloadSheet || !SheetsHelper.IsSameBody(openedSheetRev, SheetDocument))
    {
      SheetRevision sheetRevision = null;
      // With no revision found, sheetRevision stays null. SetCurrentSheet then clears the shared
      // sheet, and the method ends in the not-found branch below.
      var currentSheetToOpen = GeneralHelper.CreateNN(openedSheetRev);
      if (currentSheetToOpen.HasValue)
        sheetRevision = SheetRevision.GenerateLastVersion(currentSheetToOpen.Value).nn;
      SetCurrentSheet(sheetRevision);
      CurrentSheetGlobalContext.Instance.HandleCurrentSheetFoundToOpen(sheetRevision);
    }
    hasEditRights.Value = shared.SheetDoc != null && shared.SheetDoc.HasEditRights();

    // A null sheet data yields null here, which disconnects the CDE gallery button and resets
    // hasCdeProp to false.
    View.ConnectGoToCdeGallery(shared.SheetData?.openInCdeConnection);
    hasCdeLink.ChangeSource(shared.SheetData?.IsRevisionWithCdeLinkProp);

    // Uses the shield mode of the mode active before this open, since SetMode for the new request
    // runs later.
    View.issuePins.Refresh(SheetDocument, reloadSheet, false, currentMode.IssuesShieldsMode.Value);
    // Only a real sheet change drops the compare. The global compare state is kept here;
    // ApplyCompareSettings decides later whether compare resumes.
    if (sheetChanged)
    {
      ExitCompare(false);
      issueFilteringHost.SetCurrentSheet(SheetDocument);
    }
    ClearSelectedMarkerIfItsNotOnTheSheet(SheetDocument, false);
    View.DocumentNameCaption.text = SheetDocument != null ? SheetDocument.GetFullName() : "";
    // The custom cluster filter is reset only when the sheet reloads, not when the same sheet is
    // refocused.
    if (reloadSheet)
      issueFilteringHost.ResetCustomClusterFilter();
    RefreshToggleIssuesButton(SheetDocument);
    RefreshHistoryBackForwardButtons();
    RefreshNextPrevState();
    if (SheetDocument != null)
    {
      // The requested mode is applied before loading. If the sheet reloads and that mode is not
      // persistent, it is swapped for normal mode, and OnLoadEnd applies the request again.
      SetMode(openData);


      Singleton<FeaturesController>.Instance.CurrentState =
        ScreensEnum.SHEET_FULLVIEW_SCREEN;

      // Example: a reload requested in ISSUE_TRACKER mode whose tracker mode is not persistent
      // runs in normal mode during loading, and the tracker is set again in OnLoadEnd.
      bool setModeFromOpenData = true;
      var focusCommand = openData.focusCommand;
      if (reloadSheet)
      {
        if (!currentMode.Persistent)
        {
          SetNormalMode();
          setModeFromOpenData = false;
        }
        // History is recorded only when a sheet actually loads, so refocusing within the same
        // sheet adds no entry.
        NavigationHistory.ProcessSheetOpenedInFullView(openData);

        RefreshHistoryBackForwardButtons();

        // The margins lambda reads currentMode when the load succeeds, so it uses whichever mode
        // is current at that moment, not the one current now.
        loader.ISheetSuccessHandler handler = new loader.SheetSuccessHandler(focusCommand, () =>
        {
          return (currentMode as ISheetViewMargins).GetMargins();
        }
        );
        handler.AddSuccessHandler(fileRes =>
        {
          OnLoadEnd(fileRes);
        });

        // Offline flags are cleared before every load and filled from the load result in
        // OnLoadEnd.
        IsOffline.Value = false;
        OfflineSyncDate.Value = null;

        var viewType = ResolveViewType(openData);

        Load(shared.SheetData, View.Presenter, handler, viewType);
      }
      else
      {
        // Without a reload, only the focus is applied. With animatePositionWithCurrentZoom the
        // sheet moves to the centre of the focus rect, or to its position if there is no rect,
        // keeping the zoom; otherwise the full focus command is applied.
        if (focusCommand != null)
        {
          var viewportMargins = ((ISheetViewMargins)currentMode).GetMargins();
          if (openData.animatePositionWithCurrentZoom)
          {
            var markupCenter = focusCommand.Rect?.center ?? focusCommand.position;
            View.MoveSheetToMarkerPos(markupCenter, viewportMargins);
          }
          else
          {
            View.ApplyFocusCommand(focusCommand, viewportMargins);
          }
        }
        // Called synchronously without a result, so the offline fields and the CDE-opened
        // statistic are left unchanged.
        OnLoadEnd();
      }

      // Shared finish step for both paths. res has a value only when it arrives from the load
      // success handler.
      void OnLoadEnd(loader.SheetFileLoadResult? res = null)
      {
        // Both jump-to-3D buttons need a sheet with overlays and a loaded scene.
        var hasOverlays = SheetDocument != null
                                               && SheetDocument.SheetHasOverlays()
                                               && LoadedProject.HasScene();

        View.ButtonJumpTo3D.interactable = hasOverlays;
        View.ButtonJumpTo3DWithOverlay.interactable = hasOverlays;
        canOpenMeasurementsWithCurrentDoc.OnDocumentChangeHandler();
        RefreshCreateOverlayAccess();
        if (!setModeFromOpenData)
        {
          SetMode(openData);
        }
        if (reloadSheet)
        {
          // Lets the mode react to fresh sheet content, but only after an actual reload.
          currentMode.HandleSheetReload();
        }
        View.sheet2sheetLinks.Open(SheetDocument, View.GetView(), shared.CustomVectorDocumentViewportUIRect);
        View.ftsTextMarkups.Open(SheetDocument, View.GetView(), shared.CustomVectorDocumentViewportUIRect);

        View.RefreshViewportShields(SheetDocument, View.GetView());

        // Replays the stored UI size now that the sheet view exists, applying any size change that
        // happened while loading.
        HandleViewportChanged(shared.vectorDocumentViewportUiSizeProp.Value);

        if (res.HasValue)
        {
          var file = res.Value.file;
          IsOffline.Value = file.isOffline;
          OfflineSyncDate.Value = file.syncDate;

          // Counted only for sheets whose revision is linked to a CDE.
          if (hasCdeProp.Value)
            Statistics.AddStat(vim.StatActionType.CdeSheetOpened);
        }

        // Compare is applied after overlays are opened. With no compare data in the request it
        // ends any compare.
        ApplyCompareSettings(openData);

        // Runs last; CreateIssueFromExternalMarker uses it to start issue creation once the sheet
        // is ready.
        openData.whenSheetLoadedArg?.Invoke();
      }
    }
    else
    {
      UnityEngine.Debug.LogWarning("Can't find sheet with guid: " + sheetIdToOpen);
      // An unknown sheet sends the user back to the gallery two frames later and marks the sheet
      // as not found.
      View.StartCoroutine(DelayedBackToGallery(true));
    }

  }

  private void Load(SheetRevision sheetRevision, AnySheetPresenter presenter, loader.ISheetSuccessHandler successHandler, SheetViewType viewType)
  {
    // The stamps view always loads low-detail markups. Other views use the user's markup filter
    // setting.
    var markupsFilterMode = viewType == SheetViewType.Stamps
      ? MarkupsFilterMode.LowDetail
      : shared.Pyre2dModeProp.Value;
    var halftone = shared.SettingsHalftone2dModeProp.Value;

    // Requires evvirelRevSheet to be non-null; its nn access is used throughout this method.
    var page = SheetsHelper.GetPage(sheetRevision.evvirelRevSheet.nn);
    var data = new SheetLoadInPresenterData2(presenter as IVectorLoader, UseMulipagedViewer,
      page, tryLoadFirstPage: false, tryUseLoadedFilePath: false, tryLoadCdeVersionLabelOnFileLoad: true,
      successHandler, viewType, markupsFilterMode, halftone);

    var viewportRect = shared.vectorDocumentViewportUiSizeProp.Value;
    // CDE-linked revisions load through their CDE object. Others are loaded directly by the
    // presenter with the same page, handler, view type, filter and halftone values.
    if (sheetRevision.cde != null)
    {
      sheetRevision.cde.Load(data, viewportRect);
    }
    else
    {
      data.presenter.Load(new loader.SheetLoadInputG<ralveto.Project.Sheet>(sheetRevision.evvirelRevSheet.nn,
          data.useMulipagedViewer, data.page, data.tryLoadFirstPage, data.handler, viewType,
          data.pyre2dMode, data.isHalftone),
          viewportRect);
    }
  }

  /// <summary>
  /// Any mode outside the three listed falls back to the default view type.
  /// </summary>
  private static SheetViewType ResolveViewType(SheetOpenData openData)
  {
    switch (openData.mode)
    {
      case SheetOpenData.Mode.NORMAL: return SheetViewType.Default;
      case SheetOpenData.Mode.ISSUE_TRACKER: return SheetViewType.IssueTracker;
      case SheetOpenData.Mode.STAMPS: return SheetViewType.Stamps;
    }

    return SheetViewType.Default;
  }

  #region Sheet modes

  /// <summary>
  /// Modes that report no type make this return defaultMode, which is NORMAL unless the caller
  /// passes another.
  /// </summary>
  private SheetOpenData.Mode GetCurrentModeType(SheetOpenData.Mode defaultMode = SheetOpenData.Mode.NORMAL)
  {
    if (currentMode.HasModeType(out var res))
      return res;
    return defaultMode;
  }

  private void SetMode(SheetOpenData openData)
  {
    switch (openData.mode)
    {
      case SheetOpenData.Mode.NORMAL:
        SetNormalMode();
        return;
      case SheetOpenData.Mode.ISSUE_TRACKER:
        // The tracker sub-mode is optional. WithCheck lets the current mode handle the request
        // before a new tracker mode is built.
        eToggleIssueMode? issueMode = null;
        if (openData.issueTrakerOpenData != null)
          issueMode = openData.issueTrakerOpenData.issueTrackerMode;
        SetIssueTrackerModeWithCheck(issueMode);
        return;
      case SheetOpenData.Mode.STAMPS:
        SetStampMode(openData.stampOpenData);
        return;
    }
    SetNormalMode();
  }

  /// <summary>
  /// Core mode swap: raise the flag, exit the old mode, build the new one (its getter subscribes to
  /// it), apply its visuals while links are still hidden, lower the flag, and only then activate
  /// it. A nested call only logs an error and continues.
  /// </summary>
  private void SetMode(Func<ISheetMode> modeGetter)
  {
    if (isChangingMode.Value)
      Debug.LogError("Exception: ChangeCurrentMode recursive");

    isChangingMode.Value = true;
    currentMode?.Exit();
    currentMode = modeGetter();
    HandleModeChanged();
    isChangingMode.Value = false;
    currentMode.Activate();
  }

  /// <summary>
  /// lastModeType is recorded only for visible modes, so minimizing keeps the mode used before. Any
  /// deferred viewport size is applied as soon as a visible mode appears.
  /// </summary>
  private void HandleModeChanged()
  {
    ApplyCurrentModeVisuals();
    OnSheetPositionUpdated();
    RefreshGestureSystem();
    RefreshHistoryBackForwardButtons();
    if (currentMode.IsVisible)
    {
      lastModeType = GetCurrentModeType();
      if (isViewportDirty)
        HandleViewportChanged(shared.vectorDocumentViewportUiSizeProp.Value);
    }
  }

  /// <summary>
  /// Property subscriptions fire only on later changes, so every current value of the new mode is
  /// pushed through its handler here. The last step sets visibility, which also toggles
  /// View.Minimized.
  /// </summary>
  private void ApplyCurrentModeVisuals()
  {
    CurrentMode_IsIssuesVisible_OnChanged(currentMode.IsIssuesVisible.Value);
    CurrentMode_ShowUserPosition_OnChanged(currentMode.ShowUserPosition.Value);
    Mode_IssuesShieldsMode_OnChanged(currentMode.IssuesShieldsMode.Value);
    // Switches the compare-controls link to the new mode's property; the interactable composite
    // then follows that mode.
    currentModeAllowsCompareControlsLink.ChangeSource(currentMode.IsCompareControlsCouldBeVisible);

    CurrentMode_IsGesturesActive_OnChanged(currentMode.IsGesturesActive.Value);
    CurrentMode_RefreshViewPortShieldsVisibility(currentMode.IsViewportsVisible.Value);
    CurrentMode_IsLinksVisible_OnChanged(currentMode.IsLinksVisible.Value);

    CurrentMode_IsTopToolbarVisible_OnChanged(currentMode.IsTopToolbarVisible.Value);
    CurrentMode_IsBottomToolbarVisible_OnChanged(currentMode.IsBottomToolbarVisible.Value);
    CurrentMode_IsSecondTopToolbarVisible_OnChanged(currentMode.IsSecondTopToolbarVisible.Value);
    Mode_IsClusterRadiusSliderVisible_OnChanged(currentMode.IsClusterRadiusSliderVisible.Value);
    Mode_Is3wayToggleVisible_OnChanged(currentMode.Is3wayToggleVisible.Value);
    Mode_IsHalftoneAllowed_OnChanged(currentMode.IsHalftoneAllowed.Value);


    RefreshMarkups();

    Mode_OnBottomToolbarChanged();

    currentMode.RefreshNextPrevState(nextInteractable, prevInteractable);
    RefreshHistoryBackForwardButtons();
    isVisibleProp.Value = currentMode.IsVisible;
  }

  /// <summary>
  /// Called for every mode object built. Only IsShowIssuesIdAllowed is applied immediately; the
  /// others were already applied by ApplyCurrentModeVisuals.
  /// </summary>
  private void SubscribeForMode(ISheetMode mode)
  {
    mode.IsGesturesActive.OnChanged += CurrentMode_IsGesturesActive_OnChanged;
    mode.IsSecondTopToolbarVisible.OnChanged += CurrentMode_IsSecondTopToolbarVisible_OnChanged;
    mode.IsTopToolbarVisible.OnChanged += CurrentMode_IsTopToolbarVisible_OnChanged;
    mode.IsBottomToolbarVisible.OnChanged += CurrentMode_IsBottomToolbarVisible_OnChanged;
    mode.IsViewportsVisible.OnChanged += CurrentMode_RefreshViewPortShieldsVisibility;
    mode.IsLinksVisible.OnChanged += CurrentMode_IsLinksVisible_OnChanged;
    mode.IsIssuesVisible.OnChanged += CurrentMode_IsIssuesVisible_OnChanged;
    mode.ShowUserPosition.OnChanged += CurrentMode_ShowUserPosition_OnChanged;
    mode.IssuesShieldsMode.OnChanged += Mode_IssuesShieldsMode_OnChanged;
    mode.Is3wayToggleVisible.OnChanged += Mode_Is3wayToggleVisible_OnChanged;
    mode.IsHalftoneAllowed.OnChanged += Mode_IsHalftoneAllowed_OnChanged;
    mode.IsShowIssuesIdAllowed.SetHandlerAndCall(Mode_IsShowIssuesIdAllowed_OnChanged);
    mode.IsClusterRadiusSliderVisible.OnChanged += Mode_IsClusterRadiusSliderVisible_OnChanged;

    mode.OnMarkupsChanged += RefreshMarkups;
    mode.OnBottomToolbarChanged += Mode_OnBottomToolbarChanged;
  }

  /// <summary>
  /// While a compare sheet is loading, all markups are cleared and clicks are disabled. Otherwise
  /// sheet markups win over texture markups, and a rendered sheet is needed before sheet markups
  /// show.
  /// </summary>
  private void RefreshMarkups()
  {
    bool isMarkupRelated = true;
    bool isMarkupInteressted = false;
    var markupsData = currentMode.markupsData;
    if (!CompareSheetLoadNotFinished.Value)
    {
      if (markupsData.markupsOverSheet.IsVisible && View.Presenter.HasContent.Value)
      {
        var data = markupsData.markupsOverSheet;
        View.ShowMarkupsOnSheet(data.opaqueMarkups, data.transparentMarkups,
          data.animateTransparentMarkups, data.focusOnMarkups,
          shared.CustomVectorDocumentViewportUIRect);
        isMarkupRelated = false;
        // Clicks on markups are enabled when only opaque markups exist or when more than one
        // markup is shown. Example: one opaque and no transparent gives true; no opaque and one
        // transparent gives false; one of each gives true because the total 2 exceeds 1.
        isMarkupInteressted = (data.transparentMarkups.Count == 0 && data.opaqueMarkups.Count > 0)
          || data.opaqueMarkups.Count + data.transparentMarkups.Count > 1; // can be hidden
      }
      else if (markupsData.markupsOverTexture.IsVisible)
      {
        var data = markupsData.markupsOverTexture;
        View.ShowMarkupOnSnapshot(data.issue, data.markups, data.comment);
        isMarkupRelated = false;
      }
    }
    if (isMarkupRelated)
      View.ClearMarkups();
    markupsClickHandler.IsActive = isMarkupInteressted;
  }

  private void Mode_IssuesShieldsMode_OnChanged(SheetIssuePins.Mode smode)
  {
    // Refreshes the pins only when the shield mode really changed, as the method name states.
    View.issuePins.RefreshIfModeChange(smode, SheetDocument, false, false);
  }

  private void CurrentMode_IsIssuesVisible_OnChanged(bool val)
  {
    currentModeAllowsIssuesShields.Value = val;
  }

  private void CurrentMode_ShowUserPosition_OnChanged(bool val)
  {
    currentModeAllowsUserPosition.Value = val;
  }

  private void CurrentMode_IsLinksVisible_OnChanged(bool val)
  {
    currentModeAllowsLinks.Value = val;
  }

  private void CurrentMode_RefreshViewPortShieldsVisibility(bool val)
  {
    currentModeAllowsViewports.Value = val;
  }

  private void CurrentMode_IsBottomToolbarVisible_OnChanged(bool val)
  {
    // The shared bottom toolbar is attached to this view only while the mode wants it, and
    // detached otherwise.
    if (val)
      BottomToolbar_ui7.Instance.ConnectHandler(View.toolbarConnection);
    else
      BottomToolbar_ui7.Instance.DisconnectHandler(View.toolbarConnection);
  }

  private void CurrentMode_IsTopToolbarVisible_OnChanged(bool val)
  {
    View.StandratToolbarRT.gameObject.SetActive(val);
  }
  private void CurrentMode_IsSecondTopToolbarVisible_OnChanged(bool val)
  {
    View.SetSecondToolbarEnabled(val);
  }

  private void CurrentMode_IsGesturesActive_OnChanged(bool val)
  {
    View.SetGesturesActive(val);
  }

  private void Mode_OnBottomToolbarChanged()
  {
    View.toolbarConnection.CallChange();
  }

  /// <summary>
  /// The toolbar block is written back without CallChange. During ApplyCurrentModeVisuals, the
  /// later Mode_OnBottomToolbarChanged call pushes the change.
  /// </summary>
  private void Mode_IsClusterRadiusSliderVisible_OnChanged(bool val)
  {
    var viewBlock = View.toolbarConnection.view2D;
    viewBlock.clusterRadiusVisible = val;
    View.toolbarConnection.view2D = viewBlock;
  }

  private void Mode_Is3wayToggleVisible_OnChanged(bool val)
  {
    var viewBlock = View.toolbarConnection.view2D;
    viewBlock.markups3WayToggleVisible = val;
    View.toolbarConnection.view2D = viewBlock;
  }

  private void Mode_IsHalftoneAllowed_OnChanged(bool val)
  {
    currentModeAllowsHalftone.Value = val;
  }

  private void Mode_IsShowIssuesIdAllowed_OnChanged(bool val)
  {
    currentModeAllowsIssuesId.Value = val;
  }


  /// <summary>
  /// Rebuilt on every visibility, content or mode change. When hidden the list is empty, which
  /// removes all handlers. The sheet handler and markup clicks are added only once a sheet handler
  /// exists, followed by the mode's handlers, UI blockers and popup proxies.
  /// </summary>
  private void RefreshGestureSystem()
  {
    var gestureHandlers = new List<IGestureHandler2>();
    if (IsVisible)
    {
      if (View.sheethandler != null)
      {
        gestureHandlers.Add(View.sheethandler);
        gestureHandlers.Add(markupsClickHandler);
      }

      gestureHandlers.AddRange(currentMode.GetGestureHandlers());
      gestureHandlers.Add(View.guiBlockers);
      gestureHandlers.Add(View.guiBlockers5);
      gestureHandlers.Add(IGUIMessageGestureBlocker.Instance);

      gestureHandlers.Add(new DynamicUiGestureHandlerProxy<SelectReplacementCustomStatusPopup>());
      gestureHandlers.Add(new DynamicUiGestureHandlerProxy<CustomStatusMappingPopup>());
      gestureHandlers.Add(new DynamicUiGestureHandlerProxy<Export2PDFController>());
      gestureHandlers.Add(new DynamicUiGestureHandlerProxy<LinkToIssuePopup>());
    }
    View.gestureSystem.Refresh(gestureHandlers);
  }

  /// <summary>
  /// If issue creation from rulers cannot start, the measurement flow ends in normal mode rather
  /// than staying in the ruler mode.
  /// </summary>
  private void HandleRulerModeCreateIssue(List<IRawData> rulers)
  {
    if (!CreateNewIssue(rulers))
      SetNormalMode();
  }

  private void SetMinimizedMode()
  {
    SetMode(MinimizedMode_Getter);
  }

  private SheetMinimizedMode MinimizedMode_Getter()
  {
    // Every mode switch builds a new mode object and subscribes to it before SetMode makes it
    // current.
    var mode = new SheetMinimizedMode(shared);
    SubscribeForMinimizedMode(mode);
    return mode;
  }

  private void SubscribeForMinimizedMode(SheetMinimizedMode mode)
  {
    SubscribeForMode(mode);
  }

  private void SetNormalMode()
  {
    SetMode(NormalMode_Getter);
  }

  private SheetNormalMode NormalMode_Getter()
  {
    var mode = new SheetNormalMode(shared);
    SubscribeForNormalMode(mode);
    return mode;
  }

  private void SubscribeForNormalMode(SheetNormalMode mode)
  {
    mode.OnGoToIssueTrackerMode += NormalToIssueTrackerMode;
    mode.OnCompareSheetSelected += CompareWith;
    SubscribeForMode(mode);
  }

  /// <summary>
  /// Reuses any saved alignment offset for this sheet pair and starts with the A_100_100_B colour
  /// setting. A null revision reaches Compare, which logs an error and does nothing.
  /// </summary>
  private void CompareWith(SheetRevision sheetRevision)
  {
    var offset = SheetsHelper.GetAlignOffsetPoints(SheetDocument?.UUID,
      sheetRevision?.sheetDoc.nn.UUID);
    Compare(sheetRevision, new SheetCompare.Settings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B), offset));
  }

  /// <summary>
  /// An explicit tracker mode wins. Otherwise, with a selected issue: in LowDetail mode, List is
  /// chosen only when the issue's marker was created on this sheet; any other filter mode chooses
  /// All. With no issue the mode stays null.
  /// </summary>
  private void NormalToIssueTrackerMode(eToggleIssueMode? issueMode)
  {
    if (issueMode.HasValue)
    {
      SetIssueTrackerMode(issueMode);
      return;
    }

    var issue = markersList.selectedIssue;
    if (issue != null && SheetDocument != null)
    {
      if (shared.Pyre2dModeProp.Value == MarkupsFilterMode.LowDetail)
      {
        var is2dView = issue.selectedData.IsMarkerCreatedOnSheet(SheetDocument.UUID);
        if (is2dView)
          issueMode = eToggleIssueMode.List;
      }
      else
      {

        issueMode = eToggleIssueMode.All;
      }
    }
    SetIssueTrackerMode(issueMode);
  }

  /// <summary>
  /// The current mode may take over the request, for example to change its own sub-mode; only if it
  /// declines is a new tracker mode created. Nothing happens if no mode exists.
  /// </summary>
  private void SetIssueTrackerModeWithCheck(eToggleIssueMode? issueMode = null)
  {
    if (currentMode != null)
    {
      if (!currentMode.OverrideGoToIssueTrackerMode(issueMode))
        SetMode(() => IssueTrackerMode_Getter(issueMode));
    }
  }

  private void SetIssueTrackerMode(eToggleIssueMode? issueMode = null)
  {
    SetMode(() => IssueTrackerMode_Getter(issueMode));
  }

  private SheetIssueTrackerMode IssueTrackerMode_Getter(eToggleIssueMode? issueMode)
  {
    var mode = new SheetIssueTrackerMode(shared, issueMode, exportToPdfConnection, measureConnection);
    SubscribeForIssueTrackerMode(mode);
    return mode;
  }

  private void SubscribeForIssueTrackerMode(SheetIssueTrackerMode mode)
  {
    SubscribeForMode(mode);
    mode.OnCloseIssueTracker += SetNormalMode;
    mode.OnEditMarkup += IssueTrackerMode_OnEditMarkup;
    mode.OnTexturePastedInChat += Handle_OnTexturePastedInChat_IssueTracker;
    mode.OnTextureEdit += Handle_OnEditTextureInChat_IssueTracker;
    mode.OnCreateIssue += HandleOnCreateNewIssue;
    mode.OnCreateStamp += EnterStampsModeFromIssueTracker;
    mode.OnCompareIssue += Mode_OnCompareIssue;
  }

  private void EnterStampsModeFromIssueTracker()
  {
    // Shows a warning first if needed, then enters stamps mode bound to the issue selected in the
    // list.
    SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(
      shared.SheetDoc, () => EnterStampsModeWithIssue());
  }

  private void Mode_OnCompareIssue(SheetRevision obj)
  {
    CompareWith(obj);
  }

  private void HandleClickEnterStampsMode()
  {
    SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(
      shared.SheetDoc, EnterStampsModeWithoutIssue);
  }

  private void EnterStampsModeWithIssue()
  {
    SetStampMode(new SheetOpenData_StampMode(markersList.selectedIssue));
  }

  private void EnterStampsModeWithoutIssue()
  {
    SetStampMode();
  }

  private void SetStampMode(SheetOpenData_StampMode openData = null)
  {
    SetMode(() => StampMode_Getter(openData));
  }

  private SheetStampsMode StampMode_Getter(SheetOpenData_StampMode openData)
  {
    var mode = new SheetStampsMode(shared, openData);
    SubscribeForStampsMode(mode);
    return mode;
  }

  private void SubscribeForStampsMode(SheetStampsMode mode)
  {
    SubscribeForMode(mode);
    mode.OnCancel += SetNormalMode;
    mode.OnEditStamp += StampsMode_OnEditStamp;
    mode.NonStampIssueClicked += OnNonStampIssueClicked;
    mode.OnNext += OpenNextSheet;
    mode.OnPrev += OpenPrevSheet;
    mode.OnBack += HistoryBack;
    mode.OnForward += HistoryForward;
    mode.OnGallery += () => BackToGallery();
    mode.OnTexturePastedInChat += Handle_OnTexturePastedInChat_Stamps;
    mode.OnEditTextureInChat += Handle_OnEditTextureInChat_Stamps;
  }

  private void View_Sheet3dViewportButton_OnClick(ralveto.Project.Sheet sheetDoc, vim.SViewPort port)
  {
    documents.OpenSheetIn3DStrategy.LoadSceneIfNotLoaderAndOpenSheetIn3D(sheetDoc, port, View.sheetViewportButtons,
      SheetStatistics.SectionCutOverSheetStatisticEvent.Source.Standard);
  }

  private void View_jumpTo3d_clickCallback()
  {
    TrySetJump3dMode(JumpTo3d);
  }

  private void View_JumpTo3DWithOverlay_clickCallback()
  {
    TrySetJump3dMode(JumpTo3DWithOverlay);
  }

  /// <summary>
  /// Shared precondition for the tool modes below: a sheet view must exist and no compare sheet may
  /// be loading. Otherwise it returns false and the mode stays unchanged.
  /// </summary>
  private bool TrySetJump3dMode(Action<SheetsHelper.Transfrom2SceneData> confirmCallback)
  {
    var sheetView = View.GetView();
    if (sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      SetMode(() => Jump3dMode_Getter(sheetView, confirmCallback));
      return true;
    }
    return false;
  }

  private SheetJump3DMode Jump3dMode_Getter(ISheetView sheetView, Action<SheetsHelper.Transfrom2SceneData> confirmCallback)
  {
    var mode = new SheetJump3DMode(shared, sheetView);
    SubscribeForJumpMode(mode, confirmCallback);
    return mode;
  }

  private void SubscribeForJumpMode(SheetJump3DMode mode, Action<SheetsHelper.Transfrom2SceneData> confirmCallback)
  {
    SubscribeForMode(mode);
    mode.OnCancel += SetNormalMode;
    mode.OnClick += confirmCallback;
  }

  /// <summary>
  /// Returns to normal mode and fixes the viewport first. The camera direction is computed from the
  /// current sheet before the scene loads asynchronously; the camera flies only if loading ends in
  /// Loaded.
  /// </summary>
  private void JumpTo3d(SheetsHelper.Transfrom2SceneData data)
  {
    SetNormalMode();
    FixViewportAndSaveAsLastUsed(data.port);
    var forward = SheetDocument.GetForwardOrCurrentCameraIfPortHorizontal(data.port);
    var up = Scene3DHelperShared.CalculateUp(forward);
    Scene3DHelper.LoadTheSceneIfNotLoaded((state) =>
    {
      if (state == SceneLoader.StateEnum.Loaded)
      {
        aux.LSingleton<SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
        aux.LSingleton<FlyCameraShared>.Instance.FlyCamera(data.scenePos, forward, up, true, null);
      }
    });
  }

  private void JumpTo3DWithOverlay(SheetsHelper.Transfrom2SceneData data)
  {
    SetNormalMode();
    FixViewportAndSaveAsLastUsed(data.port);
    // Captured before the asynchronous scene load, so the overlay uses the sheet shown at click
    // time even if another sheet opens meanwhile.
    var sheetDoc = SheetDocument;
    Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
    {
      if (state == SceneLoader.StateEnum.Loaded)
      {
        aux.LSingleton<SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
        OpenSheetIn3d(sheetDoc, data);
      }
    });
  }

  private void FixViewportAndSaveAsLastUsed(vim.SViewPort viewport)
  {
    // The chosen viewport is fixed on the 2D user-position overlay and stored as the last used
    // viewport in the global context.
    View.userPosition2D.FixViewport(viewport);
    CurrentSheetGlobalContext.Instance.SetLastUsedFixedViewport(viewport);
  }

  private static void OpenSheetIn3d(ralveto.Project.Sheet sheetDoc, SheetsHelper.Transfrom2SceneData data)
  {
    Statistics.AddStat(new SheetStatistics.SectionCutOverSheetStatisticEvent(
      SheetStatistics.SectionCutOverSheetStatisticEvent.Source.JumpToSpecificPoint));
    // Switches to the scene screen before placing the user, which minimizes this viewer through
    // ProcessStateChanging.
    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
    Scene3DHelperShared.PositionUserIn3DWith2DOverlay(sheetDoc, data);
  }

  private void Measurement2d_ClickHandler()
  {
    TrySetMeasurementMode();
  }

  private bool TrySetMeasurementMode()
  {
    var sheetView = View.GetView();
    if (sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      SetMode(() => MeasurementMode_Getter(sheetView));
      return true;
    }
    return false;
  }

  private SheetMeasurementMode MeasurementMode_Getter(ISheetView sheetView)
  {
    var mode = new SheetMeasurementMode(shared, sheetView);
    SubscribeForMeasurementMode(mode);
    return mode;
  }

  private void SubscribeForMeasurementMode(SheetMeasurementMode mode)
  {
    SubscribeForMode(mode);
    mode.OnCancel += SetNormalMode;
    mode.OnCreateIssue += HandleRulerModeCreateIssue;
  }

  private void View_positionOn3d_clickCallback()
  {
    TrySetCreateViewportMode();
  }

  private bool TrySetCreateViewportMode()
  {
    var sheetView = View.GetView();
    if (sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      SetMode(() => CreateViewportMode_Getter(sheetView));
      return true;
    }
    return false;
  }

  private SheetCreateViewportMode CreateViewportMode_Getter(ISheetView sheetView)
  {
    var mode = new SheetCreateViewportMode(shared, sheetView);
    SubscribeForCreateViewportMode(mode);
    return mode;
  }

  private void SubscribeForCreateViewportMode(SheetCreateViewportMode mode)
  {
    SubscribeForMode(mode);
    mode.OnCancel += SetNormalMode;
  }

  private bool TrySetAlignMode()
  {
    var sheetView = View.GetView();
    if (sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      SetMode(() => AlignMode_Getter(sheetView));
      return true;
    }
    return false;
  }

  private SheetAlignMode AlignMode_Getter(ISheetView sheetView)
  {
    var mode = new SheetAlignMode(shared, sheetView);
    // Creating the align mode resets the compare colours to A_100_100_B and records an align
    // statistic each time.
    shared.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B));
    SubscribeForAlignMode(mode);

    Statistics.AddStat(vim.StatActionType.AlignModeEnter);
    return mode;
  }

  private void SubscribeForAlignMode(SheetAlignMode mode)
  {
    SubscribeForMode(mode);
    // On done, the offset is saved for the current sheet and compare sheet pair, so CompareWith
    // can reuse it, and the viewer returns to normal mode.
    mode.OnDone += () =>
    {
      SheetsHelper.SetAlignOffsetPoints(SheetDocument?.UUID,
        ComparingSheetProp.Value?.sheetDoc.nn.UUID,
        CompareOffsetPoints.Value);
      SetNormalMode();
    };
    mode.OnDragDuringCompareAlign += HandleDragDuringCompareAlign;
    mode.OnReset += HandleAlignReset;
  }

  private void HandleAlignReset()
  {
    shared.SetCompareOffsetPoints(Vector2.zero);
  }

  private void HandleDragDuringCompareAlign(Vector2 val)
  {
    // Drags accumulate. Example: an offset of (10, 5) followed by a drag of (2, -1) becomes (12,
    // 4).
    shared.SetCompareOffsetPoints(CompareOffsetPoints.Value + val);
  }

  private void HandleOnCreateNewIssue()
  {
    SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(
      shared.SheetDoc, () => CreateNewIssue());
  }

  /// <summary>
  /// Returns false, with no mode change, when the mode forbids issue creation, there is no sheet
  /// view, or a compare sheet is loading. Markups and CAD data from outside are passed through to
  /// the created issue.
  /// </summary>
  private bool CreateNewIssue(List<IRawData> externalMarkups = null, ToIssue_Request externalCadData = null)
  {
    var sheetView = View.GetView();
    if (currentMode.CanCreateIssueFromThisMode && sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      var onDone = new Action<ReturnData>(returnData =>
      {
        HandleIssueCreated_WithBlockerUI(returnData, externalCadData);
      });
      var input = new SheetCreateIssueMode.Input(sheetView, this, externalMarkups);
      TrySetCreateIssueMode(input, onDone, HandleIssueCreationCanceled);
      return true;
    }
    return false;
  }

  private void HandleIssueCreated_WithBlockerUI(ReturnData returnData, ToIssue_Request externalCadData)
  {
    // Runs the asynchronous creation on the scene operations queue with a cancellation token.
    SceneOperationsQueue
      .Instance.EnqueueThreadingOperation(
        "HandleIssueCreated_WithBlockerUI",
        cancelToken => HandleIssueCreated(cancelToken, returnData, externalCadData));
  }


  /// <summary>
  /// Opens the sheet in issue tracker mode fitted to screen, then starts issue creation once
  /// loaded. If the external data names a valid viewport with finite scale and marker, the focus
  /// moves to that marker instead.
  /// </summary>
  public void CreateIssueFromExternalMarker(string sheetUUID, ToIssue_Request externalCadData)
  {
    Action whenSheetLoaded = () =>
    {
      SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(SheetDocument, () =>
      {
        CreateNewIssue(externalCadData: externalCadData);
      });
    };
    var openData = new SheetOpenData(sheetUUID, SheetOpenData.Mode.ISSUE_TRACKER)
    {
      whenSheetLoadedArg = whenSheetLoaded,
      focusCommand = AnySheetPresenter.FocusCommand.Fit()
    };

    if (externalCadData?.Sheet != null)
    {
      var portId = externalCadData.Sheet.portId;
      var viewScale = externalCadData.Sheet.viewScale;
      var viewMarker = externalCadData.Sheet.viewMarker;
      if (!string.IsNullOrEmpty(portId)
          && !float.IsNaN(viewScale)
          && !float.IsNaN(viewMarker.x)
          && !float.IsNaN(viewMarker.y)
          && LoadedProject.Instance != null)
      {
        var sheet = LoadedProject.Instance.GetSheet(sheetUUID);
        var port = sheet?.sheet?.GetViewPort(portId);
        if (port != null)
        {
          var portRect = SheetsHelper.GetPortRectUV(sheet.sheet, port);
          // Example: a port rect at (0.2, 0.1) with size (0.4, 0.3), view scale 2 and marker (0.5,
          // 0.5) gives zoom 0.15 and a rect built at (0.4, 0.25) with size 0.15 by 0.15.
          var zoom = portRect.height / viewScale;
          var rect = SheetsHelper.CreateRect(portRect.position + new Vector2(
              viewMarker.x * portRect.width,
              viewMarker.y * portRect.height),
            new Vector2(zoom, zoom));
          openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnRect(rect);
        }
      }
    }
    openData.animatePositionWithCurrentZoom = false; // fit should has priority over 3d camera zoom

    aux.LSingleton<SheetFullscreenLogic>.Instance
      .Open(openData);
  }

  /// <summary>
  /// Switches to the tracker list before extracting data. Creation proceeds only when a pin is
  /// found in the returned markups. The 3D position is attached only if the creation mode returned
  /// one.
  /// </summary>
  private async Task HandleIssueCreated(CancellationToken cancelToken, ReturnData returnData, ToIssue_Request externalCadData)
  {
    SetIssueTrackerMode(eToggleIssueMode.List);


    MarkupHelper.ExtractDataFor2DIssue(
      returnData.markupsOverSheet, returnData.markupsOverImage,
      out var vimMarkups, out var pinData);
    // Stores the current compare state with the issue, so ApplyIssueCompareSettings can restore it
    // later.
    var compareData = shared.GetCompareData();
    if (pinData != null)
    {
      Vector3? issuePos3D = null;
      if (returnData.issuePosition3D.HasValue)
        issuePos3D = returnData.issuePosition3D.Value.data;

      var sheetData = SheetsHelper.GetSheetData(SheetDocument, SheetsHelper.GetRevisionVimData(shared.SheetData), pinData.pos);
      NN<IssueTemplateData> issueData = returnData.createIssueTemplate;
      issueData.nn.SetPinData(pinData.GetApplyData());

      var issueCreateData = new Markers2.IssueCreateData
      {
        templateDataNN = issueData,
        issueScreenshot = new SnapshotAndPreview(returnData.screenShotTexture, true),
        applyIssueView = false,
        issuePos = issuePos3D,
        externalCadData = externalCadData,
        textureBackground = returnData.texture,
        sheetData = sheetData,
        compareData = compareData,
        markups = vimMarkups,
      };

      await markers2.UserFinishedMarkerCreation(cancelToken, issueCreateData);
    }
    else
      Debug.LogError("no pin data found");
  }

  private void HandleIssueCreationCanceled()
  {
    // Cancelling creation lands in the issue tracker with no explicit sub-mode.
    SetIssueTrackerMode();
  }

  private bool TrySetCreateIssueMode(SheetCreateIssueMode.Input input,
    Action<ReturnData> onDone, Action onCancel)
  {
    var sheetView = View.GetView();
    if (sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      SetMode(() => CreateIssueMode_Getter(sheetView, input, onDone, onCancel));
      return true;
    }
    return false;
  }

  private SheetCreateIssueMode CreateIssueMode_Getter(ISheetView sheetView, SheetCreateIssueMode.Input input, Action<ReturnData> onDone, Action onCancel)
  {
    var mode = new SheetCreateIssueMode(shared, sheetView, input);
    SubscribeForCreateIssueMode(mode, onDone, onCancel);
    return mode;
  }

  private void SubscribeForCreateIssueMode(SheetCreateIssueMode mode, Action<ReturnData> onDone, Action onCancel)
  {
    SubscribeForMode(mode);
    mode.OnDone += onDone;
    mode.OnCancel += onCancel;
  }

  private void IssueTrackerMode_OnEditMarkup()
  {
    var issue = markersList.selectedIssue;
    if (issue != null)
      OpenEditIssueMarkup(issue);
  }

  private void StampsMode_OnEditStamp(MarkerComponent obj)
  {
    OpenEditIssueMarkup(obj, true);
  }

  private void OnNonStampIssueClicked(MarkerComponent issue)
  {
    if (issue != null)
    {
      View.moveSheetOnMarkerSelect = false;
      var issueClick = new IssueClick(issue);
      MarkersHelper.MarkerClicked(issueClick);
      SetIssueTrackerModeWithCheck(eToggleIssueMode.List);
    }
  }

  /// <summary>
  /// Edits the markup of a selected issue. Nothing happens unless the view is loaded, the mode
  /// allows issue creation and no compare sheet is loading. For markups over a texture, the
  /// snapshot is downloaded first, so the editor opens asynchronously.
  /// </summary>
  private void OpenEditIssueMarkup(MarkerComponent issue, bool tryOpenStampModeOnFinish = false)
  {
    if (issue == null)
    {
      Debug.LogError("not supported");
      return;
    }
    if (!IsLoaded || !currentMode.CanCreateIssueFromThisMode || CompareSheetLoadNotFinished.Value)
      return;

    // Decides where to go after editing: back to stamps mode for a 2D stamp when requested,
    // otherwise the issue tracker through the override check.
    var openModeOnFinish = new Action(() =>
    {
      if (tryOpenStampModeOnFinish && issue.data.IsStamp2D())
      {
        SetStampMode(new SheetOpenData_StampMode(issue));
      }
      else SetIssueTrackerModeWithCheck();
    });
    var marker = issue.selectedData;
    var lastSelectedComment = issue.selectedComment;
    var selectedMarkups = issue.selectedMarkups;

    var OpenEditGui = new Action<TextureInfo?, string>((tex, backgroundName) =>
    {
      // Must check lastSelectedComment because the callback may fire asynchronously  
      // after texture download. If user switches comments/issues during this timeframe,  
      // the selection changes, making this edit operation stale and invalid.  
      if (IsLoaded && currentMode.CanCreateIssueFromThisMode
                   && issue.selectedComment == lastSelectedComment && CompareSheetLoadNotFinished.Value == false)
      {
        ImgProps savedProps = null;
        // Saving/restoring bg image. It can be temporary destroyed for correct input field color display.
        if (View.markerLargePreview.Visible)
          savedProps = View.markerLargePreview.GetProps();

        var input = new SheetEditIssueMode.Input(issue, marker, selectedMarkups, tex, savedProps, this);

        var onDone = new Action<ReturnData>(
          returnData => { HandleEditMarkupFinished(returnData, issue, backgroundName, tex, openModeOnFinish); }
        );

        var onCancel = new Action(() => { HandleEditMarkupCanceled(openModeOnFinish); });

        TrySetEditIssueMode(input, onDone, onCancel);
      }
    });

    if (marker.IsOverTexture())
    {
      var callback = new Action<ResultInfo, string, string, int>((result, path, backgroundName, backgroundType) =>
      {
        // An empty path, or a download that is not a Texture2D, stops the flow silently, leaving
        // the current mode unchanged.
        if (!string.IsNullOrEmpty(path))
        {
          Action<Texture> onTextureDownloaded = texture =>
          {
            var texture2D = texture as Texture2D;
            if (texture2D != null)
            {
              var bgType = MarkersHelperShared.ConvertToSnapshotBackgroundType(backgroundType);
              var info = new TextureInfo(new CacheTexture(texture2D), bgType);

              OpenEditGui(info, backgroundName);
            }
          };

          aux.ProjectHelperShared.RequestToDownloadImage(
            path, false, FilterMode.Point, onTextureDownloaded);
        }
      });

      MarkersHelperShared.RequestSnapshot(issue, lastSelectedComment, false, callback);
    }
    else
    {
      // Markups drawn on the sheet need no background texture, so the editor opens immediately
      // with no texture and an empty background name.
      OpenEditGui(null, string.Empty);
    }
  }

  private bool TrySetEditIssueMode(SheetEditIssueMode.Input input, Action<ReturnData> onDone, Action onCancel)
  {
    var sheetView = View.GetView();
    if (sheetView != null && !CompareSheetLoadNotFinished.Value)
    {
      SetMode(() => EditIssueMode_Getter(sheetView, input, onDone, onCancel));
      return true;
    }
    return false;
  }

  private SheetEditIssueMode EditIssueMode_Getter(ISheetView sheetView,
      SheetEditIssueMode.Input input, Action<ReturnData> onDone, Action onCancel)
  {
    var mode = new SheetEditIssueMode(shared, sheetView, input);
    SubscribeForEditIssueMode(mode, onDone, onCancel);
    return mode;
  }

  private void SubscribeForEditIssueMode(SheetEditIssueMode mode, Action<ReturnData> onDone, Action onCancel)
  {
    SubscribeForMode(mode);
    mode.OnDone += onDone;
    mode.OnCancel += onCancel;
  }


  /// <summary>
  /// Decides which texture, pin data and sheet position to send with the edited markup, then queues
  /// the update. The mode to return to is passed on and invoked when the update finishes, or at
  /// once when no pin is found.
  /// </summary>
  private void HandleEditMarkupFinished(ReturnData returnData,
    MarkerComponent issue, string backgroundName, TextureInfo? tex, Action openModeOnFinish)
  {
    TextureInfo? changeTexture = null;
    // A texture returned by the editor wins. Otherwise the original texture is sent only when the
    // background name is empty or is not the issue's last markup background; if it matches, no
    // texture change is sent.
    if (returnData.texture.HasValue)
    {
      changeTexture = returnData.texture;
    }
    else if (string.IsNullOrEmpty(backgroundName)
             || !issue.data.IsLastMarkupBackground(backgroundName))
    {
      if (tex.HasValue)
        changeTexture = tex;
    }

    SheetMarkerData? sheetData = null;
    MarkupHelper.ExtractDataFor2DIssue(returnData.markupsOverSheet, returnData.markupsOverImage,
                            out var vimMarkups, out var pinData);
    if (pinData != null)
    {
      var isChangePinPosition = false;
      var prevSheetData = issue.data.sheet;
      // The sheet position is recomputed for issues in history mode, for issues with no previous
      // sheet data, or when the pin moved. Example: previous centre (0.5, 0.5) and pin (0.5, 0.5)
      // give no change, and sheetData stays null.
      if (issue.IsInHistoryMode())
      {
        isChangePinPosition = true;
      }
      else if (prevSheetData != null)
      {
        isChangePinPosition = !Mathf.Approximately(pinData.pos.x, prevSheetData.ViewCenter.x)
                              || !Mathf.Approximately(pinData.pos.y, prevSheetData.ViewCenter.y);
      }
      else
        isChangePinPosition = true;
      if (isChangePinPosition)
        sheetData = SheetsHelper.GetSheetData(SheetDocument, SheetsHelper.GetRevisionVimData(shared.SheetData), pinData.pos);



      var compareData = shared.GetCompareData();

      // The issue history component is prepared before the update is queued.
      aux.LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);

      SceneOperationsQueue.Instance.EnqueueThreadingOperation(
        "HandleEditMarkupFinished -> UserFinished2DMarkerUpdate",
        cancelToken => markers2
        .UserFinished2DMarkerUpdate(cancelToken, issue, pinData.GetApplyData(), sheetData, compareData,
        vimMarkups, changeTexture, new SnapshotAndPreview(returnData.screenShotTexture, true),
        openModeOnFinish));
    }
    else
      openModeOnFinish.Invoke();
  }

  private static void HandleEditMarkupCanceled(Action openModeOnFinish)
  {
    openModeOnFinish.Invoke();
  }

  private void Handle_OnTexturePastedInChat_IssueTracker(ChatPastedTextureData data, issue.ChatData inputData)
  {
    Handle_OnTexturePastedInChat(data, inputData, MarkersHelper.eGoBackToChatModes.IssueTracker);
  }

  private void Handle_OnTexturePastedInChat_Stamps(ChatPastedTextureData data, issue.ChatData inputData)
  {
    Handle_OnTexturePastedInChat(data, inputData, MarkersHelper.eGoBackToChatModes.Stamps2D);
  }

  private void Handle_OnEditTextureInChat_IssueTracker(ChatPastedTextureData data, issue.ChatData inputData)
  {
    Handle_OnEditTextureInChat(data, inputData, MarkersHelper.eGoBackToChatModes.IssueTracker);
  }

  private void Handle_OnEditTextureInChat_Stamps(ChatPastedTextureData data, issue.ChatData inputData)
  {
    Handle_OnEditTextureInChat(data, inputData, MarkersHelper.eGoBackToChatModes.Stamps2D);
  }

  /// <summary>
  /// The pasted-texture and attached-texture flows differ only in the done callback. Both use the
  /// same edit mode and cancel handling.
  /// </summary>
  private void Handle_OnTexturePastedInChat(ChatPastedTextureData data,
      issue.ChatData inputData, MarkersHelper.eGoBackToChatModes goBackTo)
  {
    Action<ReturnData> handlerDone = (returnData) =>
    {
      PastedTextureEditDone(data, inputData, returnData, goBackTo);
    };
    StartEditTexture(data, inputData, goBackTo, handlerDone);
  }

  private void Handle_OnEditTextureInChat(ChatPastedTextureData data,
      issue.ChatData inputData, MarkersHelper.eGoBackToChatModes goBackTo)
  {
    Action<ReturnData> handlerDone = (returnData) =>
    {
      AttachTextureEditDone(data, inputData, returnData, goBackTo);
    };
    StartEditTexture(data, inputData, goBackTo, handlerDone);
  }

  private void StartEditTexture(ChatPastedTextureData data,
      issue.ChatData inputData, MarkersHelper.eGoBackToChatModes goBackTo,
      Action<ReturnData> handlerDone)
  {
    var input = new SheetEditPastedTextureMode.Input(data)
    {
      DeleteAttachOnCancel = inputData.DeleteAttachOnCancel
    };
    var handlerCancel = new Action(() =>
    {
      // The chat data is marked as cancelled before the chat reopens. Whether the attachment is
      // deleted on cancel comes from the chat input.
      inputData.IsEditingCanceled = true;
      PastedTextureEditCancel(data, inputData, goBackTo);
    });
    SetPasteTextureMode(input, handlerDone, handlerCancel);
  }

  private void SetPasteTextureMode(SheetEditPastedTextureMode.Input input,
    Action<ReturnData> onDone, Action onCancel)
  {
    SetMode(() => PasteTextureMode_Getter(input, onDone, onCancel));
  }

  private SheetEditPastedTextureMode PasteTextureMode_Getter(
    SheetEditPastedTextureMode.Input input, Action<ReturnData> onDone, Action onCancel)
  {
    var mode = new SheetEditPastedTextureMode(shared, input);
    SubscribeForPasteTextureMode(mode, onDone, onCancel);
    return mode;
  }

  private void SubscribeForPasteTextureMode(SheetEditPastedTextureMode mode,
    Action<ReturnData> onDone, Action onCancel)
  {
    SubscribeForMode(mode);
    mode.OnDone += onDone;
    mode.OnCancel += onCancel;
  }

  private void PastedTextureEditDone(ChatPastedTextureData pasteData, issue.ChatData inputData,
    ReturnData returnData, MarkersHelper.eGoBackToChatModes goBackTo)
  {
    // Returns to normal mode before handing the edited texture back to the chat screen.
    SetNormalMode();
    MarkersHelper.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, goBackTo);
  }

  private void AttachTextureEditDone(ChatPastedTextureData pasteData, issue.ChatData inputData,
    ReturnData returnData, MarkersHelper.eGoBackToChatModes goBackTo)
  {
    SetNormalMode();
    MarkersHelper.CameBackFromEditionTexture(pasteData, inputData, returnData, goBackTo);
  }

  private static void PastedTextureEditCancel(ChatPastedTextureData data,
    issue.ChatData inputData, MarkersHelper.eGoBackToChatModes goBackTo)
  {
    MarkersHelper.OpenIssueChat(data.marker, inputData, goBackTo);
  }

  #endregion
  #region Zoom buttons
  /// <summary>
  /// Zoom and fit are delegated to the current mode, so each mode controls how the view reacts.
  /// </summary>
  public void ZoomIn()
  {
    currentMode.ZoomInHandler();
  }

  public void ZoomOut()
  {
    currentMode.ZoomOutHandler();
  }

  public void Fit()
  {
    currentMode.FitHandler();
  }
  #endregion

  #region Unity events

  private void HandleUpdate()
  {
    // Runs on each view update via View.OnUpdate.
    UpdateCompareStat();
  }
  #endregion

  #region Cross-screen events

  /// <summary>
  /// Drives visibility from screen transitions. Message and modal boxes are ignored so they do not
  /// minimize the viewer. Only real transitions act: entering reopens the global current sheet,
  /// leaving tears everything down.
  /// </summary>
  private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
  {
    if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
      return;
    bool isVisible = to == ScreensEnum.SHEET_FULLVIEW_SCREEN;
    if (IsVisible != isVisible)
    {
      if (isVisible)
      {
        var sheetUUID = CurrentSheetGlobalContext.Instance.CurrentSheetUUID.Value;
        if (!string.IsNullOrEmpty(sheetUUID))
        {
          var data = CurrentSheetGlobalContext.Instance;
          // Reopens with the last mode, plus the compare data and focus kept by the global
          // context. The compare therefore resumes because ExitCompare(false) on leaving does not
          // clear the global state.
          var openData = new SheetOpenData(sheetUUID, lastModeType)
          {
            compareData = data.GetCompareData(),
            focusCommand = data.GetCurrentFocusCommand()
          };
          Open(openData);
        }
        else View.StartCoroutine(DelayedBackToGallery(false));
      }
      else
      {
        // The sheet filter is kept when moving to the 3D scene and reset for any other
        // destination.
        if (to != ScreensEnum.SCENE_SCREEN)
        {
          IssueTrackerScreen.ResetSheetFilterIfComingFromSheetView();
        }
        // Minimizes first, then clears compare, overlays, pins, the cluster filter and the
        // presenter, and finally drops the current sheet.
        SetMinimizedMode();
        ExitCompare(false);
        View.ClearViewportShields();
        View.sheet2sheetLinks.Clear();
        View.ftsTextMarkups.Clear();
        View.issuePins.Clear();
        issueFilteringHost.ResetCustomClusterFilter();
        View.Presenter.AbortLoadingAndClear(false);
        SetCurrentSheet(null);
      }
    }
  }

  #endregion
  #region Issue tracker related logic

  /// <summary>
  /// Tries to open the selected issue on this sheet. If there is no sheet or issue, or that attempt
  /// does not handle it, the selection is cleared and the tracker opens.
  /// </summary>
  public void HandleIssueTrackerBtn()
  {
    bool handled = false;
    var markerComponent = markersList.selectedIssue;
    if (SheetDocument != null && markerComponent != null)
    {
      handled = MarkersHelper.TryOpenIssueOnSheet(SheetDocument.UUID, markerComponent, markersList.selectedClashId);
    }
    if (!handled)
    {
      markersList.ClearSelectedMarker();
      SetIssueTrackerModeWithCheck();
    }
  }

  private void OpenSheetFrom2DLink(Sheet2SheetLinks.SheetLinkOpenData linkOpenData)
  {
    // Link targets open in the last used mode, focused on the rect stored in the link.
    var openData = new SheetOpenData(linkOpenData.sheet.UUID, lastModeType);
    openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnRect(linkOpenData.rect);
    Open(openData);
  }

  private void Markers2_OnLoadedProjectChanged(Project proj)
  {
    // Unloading the project clears the sheet used by the issue filter, then refreshes permissions.
    if (proj == null)
      issueFilteringHost.SetCurrentSheet(null);
    RefreshAccess();
  }

  private void Markers2_OnMarkersDeleted(List<MarkerComponent> markerComponents)
  {
    if (IsVisible)
      RefreshToggleIssuesButton(SheetDocument);
  }

  private void Markers2_OnMarkersAdded(List<MarkerComponent> markerComponents)
  {
    if (IsVisible)
      RefreshToggleIssuesButton(SheetDocument);
  }

  /// <summary>
  /// Ignored while hidden or without a sheet. It updates the issue counter and pins, asks the mode
  /// to redraw markups when a shown issue's markups changed or all positions changed, and
  /// re-applies compare if the selected issue's compare sheet field changed.
  /// </summary>
  private void markers2_OnMarkerChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
  {
    if (IsVisible && SheetDocument != null)
    {
      if (changes.Exists(IssueChange.IsMarkupsChanged))
        RefreshToggleIssuesButton(SheetDocument);
      View.issuePins.HandleMarkersChanged(changes, allIssuesPositionChanged);

      bool hasChangesInMarkup = false;
      // GUIDs of the issues whose markups changed, used to check both sheet markups and the
      // texture markup against the shown issues.
      HashSet<string> issuesChangedMarkup = new HashSet<string>(
        changes.FindAll(IssueChange.IsMarkupsChanged).ConvertAll(ch => ch.issue.GuidString));

      var markupsData = currentMode.markupsData.markupsOverSheet;
      if (markupsData.IsVisible)
      {
        hasChangesInMarkup |= markupsData.opaqueMarkups.Exists(
          mdata => { return issuesChangedMarkup.Contains(mdata.marker.GuidString); });
        hasChangesInMarkup |= markupsData.transparentMarkups.Exists(
          mdata => { return issuesChangedMarkup.Contains(mdata.marker.GuidString); });
      }

      var markupsOnTextureData = currentMode.markupsData.markupsOverTexture;
      if (markupsOnTextureData.IsVisible)
      {
        hasChangesInMarkup |= issuesChangedMarkup.Contains(markupsOnTextureData.issue.data.GUID.ToString());
      }
      if (hasChangesInMarkup
          || allIssuesPositionChanged)
        currentMode.RefreshMarkupsOnVisibleMarkersChanged();

      var markerComponent = markersList.selectedIssue;
      if (markerComponent != null
          && changes.Exists(change => change.issue == markerComponent
                                          && (change.fields & vim.Marker.Field.CompareSheet) != 0))
      {
        ApplyIssueCompareSettings(markerComponent);
      }
    }
  }

  private void HandleIssueTrackerVisibilityChanged(bool visib)
  {
    if (IsVisible)
      RefreshToggleIssuesButton(SheetDocument);
  }

  private void HandleOnSelectedSheetsChanged()
  {
    RefreshToggleIssuesButton(SheetDocument);
  }

  /// <summary>
  /// Counts non-closed issues for the sheet. Example: 5 in total with 2 created on this sheet shows
  /// the two-number text with "2" and "5"; zero for both shows the single-count text with 0. The
  /// toggle reads on only when the tracker is visible and the filter selects only this sheet.
  /// </summary>
  private void RefreshToggleIssuesButton(ralveto.Project.Sheet sheet)
  {
    toggleIssuesState = false;
    string issuesCountText;
    if (sheet != null)
    {
      var markers = markers2.GetNonClosedSheetMarkers(sheet);
      var all = markers.Count;
      var onCurrentSheet = markers.Count(x => x.marker.data.IsMarkerCreatedOnSheet(sheet.UUID));

      toggleIssuesState = this.issueTracker.Visible
                          && issueFilteringHost.IsSelectedOnlyThisSheetFilter(sheet);

      if (all == 0 && onCurrentSheet == 0)
        issuesCountText = string.Format(aux.UserText.xIssues, 0);
      else
        issuesCountText = string.Format(aux.UserText.xyIssues, onCurrentSheet.ToString(), all.ToString());
    }
    else
      issuesCountText = string.Format(aux.UserText.xIssues, 0);

    View.RefreshToggleIssuesButton(toggleIssuesState, issuesCountText);
  }

  /// <summary>
  /// Turning on opens the tracker with all issues, filters to this sheet and force-clears a
  /// selection that is off the sheet. Turning off removes this sheet's filter and returns to normal
  /// mode. Both paths reset the cluster filter.
  /// </summary>
  private void HandleXIssuesToggleCallback()
  {
    if (SheetDocument == null)
      return;
    bool isTurningOn = !toggleIssuesState;
    if (isTurningOn)
    {
      SetIssueTrackerModeWithCheck(eToggleIssueMode.All);

      if (!issueFilteringHost.IsSelectedOnlyThisSheetFilter(SheetDocument))
        issueFilteringHost.SetFilterByCurrentSheet();
      ClearSelectedMarkerIfItsNotOnTheSheet(SheetDocument, true);
    }
    else
    {
      if (issueFilteringHost.IsSelectedOnlyThisSheetFilter(SheetDocument))
        issueFilteringHost.ResetSheetFilter();
      SetNormalMode();
    }
    issueFilteringHost.ResetCustomClusterFilter();
  }

  private void ClearSelectedMarkerIfItsNotOnTheSheet(ralveto.Project.Sheet sheetDoc, bool forceClearClashMode)
  {
    if (sheetDoc == null)
      return;

    // In clash group mode the selection is cleared only when forced.
    if (markersList.isClashGroupMode)
    {
      if (forceClearClashMode)
        markersList.ClearSelectedMarker();
    }
    else
    {
      var issue = markersList.selectedIssue;
      if (issue != null)
      {
        var sheets = markers2.GetPossibleIssueSheetsWithDefault(issue, markersList.selectedClashId, out var isAll).Item1;

        // True when no sheet in the issue's possible sheets matches the current one, which
        // includes an empty list. In that case the list switches to All and the selection is
        // cleared.
        bool isMarkerPossibleToBeSeenOnTheCurrentSheet = sheets.All(s => s.UUID != sheetDoc.UUID);

        if (isMarkerPossibleToBeSeenOnTheCurrentSheet)
        {
          issueModes.ToggleOn(eToggleIssueMode.All);
          markersList.ClearSelectedMarker();
        }
      }
    }
  }

  #endregion

  #region Document changes logic

  private void HandleChangedSheetsBody(PooledReadonlySheetCollection sheets)
  {
    if (!IsVisible || SheetDocument == null)
      return;

    // A body change to the open sheet reloads it in the last mode, unless the current mode
    // overrides that behaviour.
    if (sheets.list.Any(d => d.UUID == SheetDocument.UUID))
    {
      if (!currentMode.IsOverridingChangeBehaviour())
      {
        var openData = new SheetOpenData(SheetDocument.UUID, lastModeType)
        {
          forceReload = true
        };
        Open(openData);
      }
    }
  }

  private void HandleChangedSheetsPath(PooledReadonlySheetCollection sheets)
  {
    if (!IsVisible || SheetDocument == null)
      return;

    if (sheets.list.Any(d => d.UUID == SheetDocument.UUID))
    {
      // A path change only renames the caption; no reload happens.
      View.DocumentNameCaption.text = SheetDocument.GetFullName();
    }
  }

  private void HandleRemovedSheets(PooledReadonlySheetCollection sheets)
  {
    if (!IsVisible || SheetDocument == null)
      return;

    if (sheets.list.Any(d => d.UUID == SheetDocument.UUID))
    {
      // Removal of the open sheet returns to the gallery as an error, so the global context marks
      // the sheet as removed.
      BackToGallery(true);
    }
  }

  #endregion
  #region Auth logic

  private void RefreshAccess()
  {
    RefreshCreateOverlayAccess();
    currentMode.HandlePermissionsChanged();
  }

  private void RefreshCreateOverlayAccess()
  {
    // Creating a 3D overlay needs a loaded project with changes allowed, an open sheet and OVERLAY
    // rights on it.
    bool create3DOverlayEnabled = LoadedProject.Instance != null
                                 && !LoadedProject.AllChangeOperationsDisabled()
                                 && SheetDocument != null
                                 && SheetsHelper.HasActionRights(SheetDocument, SheetsHelper.eSheetActions.OVERLAY);
    View.ButtonSetup3DOverlay.interactable = create3DOverlayEnabled;
  }

  #endregion
  #region Front and compare sheets

  /// <summary>
  /// Moves the version-label subscription from the old sheet data to the new one, so label updates
  /// only reach the current sheet's UI.
  /// </summary>
  private void SetCurrentSheet(SheetRevision sheetRevision)
  {
    var prevSheetData = shared.SheetData;
    if (prevSheetData != null)
      prevSheetData.cdeVersionLabelProp.OnChanged -= HandleCurrentVersionLabelChange;

    shared.SetSheet(sheetRevision);

    var newSheetData = shared.SheetData;
    if (newSheetData != null)
      newSheetData.cdeVersionLabelProp.OnChanged += HandleCurrentVersionLabelChange;

    RefreshCurrentSheetVersionUI();
  }

  /// <summary>
  /// Same subscription swap for the compare sheet. A compare-start statistic records whether the
  /// compare began from issue tracker mode.
  /// </summary>
  private void SetCompareSheet(SheetRevision sheetRevision)
  {
    var prevData = ComparingSheetProp.Value;
    if (prevData != null)
      prevData.cdeVersionLabelProp.OnChanged -= HandleCompareVersionLabelChange;

    shared.SetCompareSheet(sheetRevision);

    var newData = ComparingSheetProp.Value;
    if (newData != null)
    {
      var isFromIssue = false;
      if (currentMode != null && currentMode.HasModeType(out var type))
        isFromIssue = type == SheetOpenData.Mode.ISSUE_TRACKER;
      Statistics.AddStat(vim.StatActionType.SheetCompareStarted, "isFromIssue", isFromIssue.ToString());
      newData.cdeVersionLabelProp.OnChanged += HandleCompareVersionLabelChange;
    }
    RefreshCompareSheetVersionUI();
  }

  /// <summary>
  /// Sets the compare sheet, colours and offset in shared data, informs the global context and
  /// loads the sheet into the compare presenter. With forceReAlign, align mode opens once loading
  /// succeeds.
  /// </summary>
  private void Compare(SheetRevision sheetRevisionToCompare,
    SheetCompare.Settings viewProps, bool forceReAlign = false)
  {
    if (sheetRevisionToCompare == null)
    {
      Debug.LogError("Exception: sheetRevision == null");
      return;
    }

    SetCompareSheet(sheetRevisionToCompare);
    shared.SetCompareSettings(viewProps.modeSettings);
    shared.SetCompareOffsetPoints(viewProps.offsetPoints);
    CurrentSheetGlobalContext.Instance.HandleSheetCompareStarted(sheetRevisionToCompare, viewProps);

    loader.ISheetSuccessHandler handler = new loader.SheetSuccessHandler(null, null);
    if (forceReAlign)
      handler.AddSuccessHandler((_) =>
      {
        TrySetAlignMode();
      });

    Load(sheetRevisionToCompare, View.ComparePresenter, handler, SheetViewType.None);
  }

  /// <summary>
  /// Aborts the compare load, resets the offset to zero, drops the compare sheet and unlinks the
  /// presenters. The global compare state is cleared only when asked.
  /// </summary>
  private void ExitCompare(bool shouldClearGlobalState = true)
  {
    View.ComparePresenter.AbortLoadingAndClear(false);
    shared.SetCompareOffsetPoints(Vector2.zero);
    SetCompareSheet(null);
    View.Presenter.UnlinkCompareSheet();
    if (shouldClearGlobalState)
      CurrentSheetGlobalContext.Instance.HandleSheetCompareExited();
  }

  private void UpdateCompareStat()
  {
    // Statistics run only while visible: time accumulates while comparing and is sent once compare
    // ends.
    if (IsVisible)
    {
      if (IsComparing.Value)
      {
        sheetCompareStatistics.Collect(CompareSettingsProp.Value, UnityEngine.Time.deltaTime);
      }
      else
      {
        sheetCompareStatistics.SendAndClear();
      }
    }
  }

  private void HandleCompareVersionLabelChange(string s)
  {
    RefreshCompareSheetVersionUI();
  }

  void RefreshCompareSheetVersionUI()
  {
    RefreshVersionUI(ComparingSheetProp.Value);
  }

  private void HandleCurrentVersionLabelChange(string s)
  {
    RefreshCurrentSheetVersionUI();
  }

  void RefreshCurrentSheetVersionUI()
  {
    RefreshVersionUI(shared.SheetData, true);
  }

  /// <summary>
  /// Null data leaves name, version and CDE null, clearing that side of the compare panel. CDE
  /// sheets show their version label; others show a label built from the database revision.
  /// </summary>
  private void RefreshVersionUI(SheetRevision data, bool isCurrent = false)
  {
    string name = null;
    string version = null;
    ICde cde = null;
    if (data != null)
    {
      name = data.sheetDoc.nn.GetFullName();
      cde = data.GetCdeObj();
      if (cde != null)
      {
        version = data.cdeVersionLabelProp.Value;
      }
      else
      {
        version = SheetsHelper.GetRevisionUILabel(data.dbRevision);
      }
    }
    View.sheetCompareControlsUI.SetNameAndVersion(isCurrent, name, version, cde);
  }

  private void HandleCompareControlsStateChanged(bool visible)
  {
    View.sheetCompareControlsUI.Visible = visible;
  }

  private void IsComparing_OnChanged(bool isComparing)
  {
    RefreshCompareControlsUI();
  }

  /// <summary>
  /// Offset changes move the main presenter's compare overlay and are mirrored into the global
  /// context.
  /// </summary>
  private void HandleCompareOffsetChanged(Vector2 compareOffsetPoints)
  {
    View.Presenter.SetCompareOffsetPoints(compareOffsetPoints);
    CurrentSheetGlobalContext.Instance.HandleCompareOffsetPointsChanged(compareOffsetPoints);
  }

  private void CompareControlsUI_OnClose()
  {
    ExitCompare();
  }

  private void CompareControlsUI_OnSwitchSingle()
  {
    shared.Compare_SwitchSingle();
  }

  private void CompareControlsUI_OnSetSingleMode()
  {
    shared.Compare_SetSingleMode();
  }

  private void CompareControlsUI_OnSetColorsMode()
  {
    shared.Compare_SetColorsMode();
  }

  private void CompareControlsUI_OnSheetCurrentClick()
  {
    shared.Compare_FirstSheetClicked();
  }

  private void CompareControlsUI_OnSheetCompareClick()
  {
    shared.Compare_SecondSheetClicked();
  }

  private void CompareControlsUI_OnColorsChange(SheetCompare.Colors colors)
  {
    shared.Compare_SetColors(colors);
  }

  private void CompareControlsUI_OnSwitchColors()
  {
    shared.Compare_SwitchColors();
  }

  private void HandleCompareSettingsChanged(SheetCompare.ModeSettings settings)
  {
    RefreshCompareControlsUI();
    RefreshComparePresenterSettings();
    CurrentSheetGlobalContext.Instance.HandleSheetCompareSettingsChanged(settings);
  }

  private void RefreshCompareControlsUI()
  {
    View.sheetCompareControlsUI.RefreshCompareSettings(CompareSettingsProp.Value);
  }

  private void RefreshComparePresenterSettings()
  {
    View.Presenter.SetCompareSettings(CompareSettingsProp.Value);
  }


  /// <summary>
  /// An issue in the request takes priority over raw compare data. Compare data without a revision,
  /// or no data at all, ends any running compare.
  /// </summary>
  private void ApplyCompareSettings(SheetOpenData openData)
  {
    var hasCompareData = false;
    if (openData.issue != null)
    {
      hasCompareData = ApplyIssueCompareSettings(openData.issue, openData.forceCompareReAlign);
    }
    else if (openData.compareData.HasValue)
    {
      var compareData = openData.compareData.Value;
      var sheetRevison = compareData.sheetRevision;
      if (sheetRevison != null)
      {
        hasCompareData = true;
        Compare(sheetRevison, compareData.viewProps, openData.forceCompareReAlign);
      }
    }
    if (!hasCompareData)
    {
      ExitCompare();
    }
  }

  /// <summary>
  /// Restores the compare stored on an issue when its revision can be found; otherwise the compare
  /// ends. A null issue returns false without ending compare here.
  /// </summary>
  private bool ApplyIssueCompareSettings(MarkerComponent issue, bool forceReAlign = false)
  {
    var hasCompareData = false;
    if (issue != null)
    {
      var vimCompareData = issue.selectedData.compare_sheet;
      if (vimCompareData != null)
      {
        SheetRevision sheetRev = MarkersHelperShared.TryGetRevisionByVimData(vimCompareData.Revision);
        if (sheetRev != null)
        {
          hasCompareData = true;
          var viewerMode = MarkersHelperShared.ConvertCompareDataVimToViewer(vimCompareData.Mode, vimCompareData.modeParam1);
          Compare(sheetRev, new SheetCompare.Settings(viewerMode, TypeHelperShared.ToV2(vimCompareData.offset)), forceReAlign);
        }
      }
      if (!hasCompareData)
      {
        ExitCompare();
      }
    }
    return hasCompareData;
  }

  private void HandleLinkCompareSheetsChange(bool link)
  {
    if (link)
    {
      // Linking fails for image-based sheets. The warning's OK button ends the compare.
      if (!View.Presenter.TryLinkCompareSheets(View.ComparePresenter, CompareSettingsProp.Value))
      {
        aux.Trace.Instance.Warning(
          "Image based sheets don't support compare mode", UserText.OK, () => ExitCompare());

        return;
      }
    }
    else
    {
      View.Presenter.UnlinkCompareSheet();
    }
  }

  /// <summary>
  /// While the compare sheet loads, the presenter order changes and markups are cleared; they
  /// return once loading finishes.
  /// </summary>
  private void HandleCompareOrderChange(bool compareToFront)
  {
    View.HandleCompareOrderChange(compareToFront);
    RefreshMarkups();
  }

  private void HandleHalftoneControlsVisibleChanged(bool visible)
  {
    var viewBlock = View.toolbarConnection.view2D;
    viewBlock.halftone2dToggleVisible = visible;
    View.toolbarConnection.view2D = viewBlock;
    View.toolbarConnection.CallChange();
  }

  private void HandleIssuesIdControlsVisibleChanged(bool visible)
  {
    var viewBlock = View.toolbarConnection.view2D;
    viewBlock.showIssueIdsToggle2D = visible;
    View.toolbarConnection.view2D = viewBlock;
    View.toolbarConnection.CallChange();
  }

  private void HandleShouldUseHalftoneChange(bool active)
  {
    View.Presenter.ToggleHalftone(active);
  }

  #endregion
  #region Auxilary logic

  /// <summary>
  /// Waits two frames before leaving, so navigation does not happen in the middle of the open call
  /// that failed.
  /// </summary>
  private IEnumerator DelayedBackToGallery(bool onError)
  {
    yield return null;
    yield return null;
    BackToGallery(onError);
  }

  private void BackToGallery(bool onError = false)
  {
    // On error the global context is told the sheet is missing before the screen changes, and the
    // gallery scrolls to the sheet when one is still set.
    if (onError)
      CurrentSheetGlobalContext.Instance.HandleCurrentSheetNotFoundOrRemoved();
    if (SheetDocument != null)
      Singleton<DocumentsGallery2>.Instance.TryToSelectElementAndScrollTo(SheetDocument);
    Singleton<FeaturesController>.Instance.CurrentState =
      ScreensEnum.SHEETS_GALLERY_SCREEN;
  }

  private void AfterProjectLoaded(ralveto.Project project, bool willLoad3d)
  {
    RefreshHistoryBackForwardButtons();
  }

  private void OpenPrevSheet()
  {
    if (SheetDocument == null)
      return;
    // Does nothing at either end of the gallery order; otherwise the neighbour opens in the last
    // used mode.
    var prevBare = Singleton<DocumentsGallery2>.Instance.FindPreviousFile(SheetDocument);
    if (prevBare == null)
      return;
    var openData = new SheetOpenData(prevBare.Sheet.UUID, lastModeType);
    Open(openData);
  }

  private void OpenNextSheet()
  {
    if (SheetDocument == null)
      return;
    var nextBare = Singleton<DocumentsGallery2>.Instance.FindNextFile(SheetDocument);
    if (nextBare == null)
      return;
    var openData = new SheetOpenData(nextBare.Sheet.UUID, lastModeType);
    Open(openData);
  }

  private void HistoryBack()
  {
    HistoryNavigate(forward: false);
  }

  private void HistoryForward()
  {
    HistoryNavigate(forward: true);
  }

  /// <summary>
  /// When history has no entry in that direction, only the buttons are refreshed.
  /// </summary>
  private void HistoryNavigate(bool forward)
  {
    var openData = NavigationHistory.NavigateInFullView(forward);
    if (openData != null)
    {
      Open(openData);
    }
    else
    {
      RefreshHistoryBackForwardButtons();
    }
  }

  /// <summary>
  /// Each history button is enabled only when history supplies a sheet name. The same texts and
  /// tooltips are passed to the current mode for its own controls.
  /// </summary>
  private void RefreshHistoryBackForwardButtons()
  {
    NavigationHistory.GetHistorySheetInfo(out var backName, out var forwardName);
    bool showBackName = !string.IsNullOrEmpty(backName);
    var backBtnText = showBackName ? string.Format(UserText.SheetsGoBack, backName) : UserText.SheetsGoBackDefault;
    var backTooltip = showBackName ? string.Format(UserText.SheetsGoBackTooltip, backName) : string.Empty;

    bool showForwardName = !string.IsNullOrEmpty(forwardName);
    var forwardBtnText = showForwardName ? string.Format(UserText.SheetsGoForward, forwardName) : UserText.SheetsGoForwardDefault;
    var forwardTooltip = showForwardName ? string.Format(UserText.SheetsGoForwardTooltip, forwardName) : string.Empty;

    View.ButtonBack.text = backBtnText;
    View.ButtonBack.Tooltip = backTooltip;
    View.ButtonForward.text = forwardBtnText;
    View.ButtonForward.Tooltip = forwardTooltip;
    View.ButtonBack.button.interactable = showBackName;
    View.ButtonForward.button.interactable = showForwardName;
    currentMode.RefreshHistoryBackForward(showBackName, showForwardName, backBtnText, forwardBtnText, backTooltip, forwardTooltip);
  }
  #endregion
}
