/*
 * Hosts the full-screen sheet viewer and wires every overlay, toolbar and gesture blocker around
 * one main and one compare sheet presenter. Awake builds the presenters and registers blockers.
 * Start flushes connection requests that arrived before it ran and attaches the transparency
 * slider. After that, outside callers push markups, image rects, margins, visibility toggles and
 * button connections, and this class fans each one out to the matching overlay components. The
 * views read Presenter.sheetView on every access, so a sheet swapped inside the presenter is
 * picked up with no re-wiring here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using markup;
using ui6;
using ui5;
using UnityEngine.UI;

using static aux.UnityHelpersShared;
using static MarkupsViewDecorator;

using Rect8f = UnityEngine.Rect;
using rect8f = UnityEngine.Rect;
using aux;
using static ralveto.Project;
using vim;

using ui6Connection;
using embedded_viewer;
using documents;
using Vector2 = UnityEngine.Vector2;
using ralveto;

/// <summary>
/// Serves as the test-facing sheet view (ISheetViewTest) and as the component the split compare
/// feature drives.
/// </summary>
public class SheetFullViewScreen : MonoBehaviour, ISheetViewTest, Split.ICompareCompatibleSheetViewerComponent
{
    /// <summary>
    /// Enabled or disabled by Minimized; Awake throws if it is left unassigned.
    /// </summary>
    public Canvas canvas;

    [SerializeField]
    AnySheetPresenterUI comparePresenterView;
    [SerializeField]
    AnySheetPresenterUI presenterView;

    public MarkupShapeDrawer5 markupsOpaqueView5;
    public MarkupShapeDrawer5 markupsTransparentView5;

    public SelectSheetAndRevisionUI selectSheetAndRevisionUI;

    public SheetCompareControlsUI sheetCompareControlsUI;

    public SheetMeasurement sheetMeasurement;

    public Sheet2SheetLinks sheet2sheetLinks;

    public CreateSheetPortManager createSheetPortManager;
    public SheetJumpTo3D jumpTo3dManager;
    public SheetIssuePins issuePins;
    public SheetViewportTo3DButtons sheetViewportButtons;
    

    public FTSTextMarkups ftsTextMarkups;

    [SerializeField]
    SheetContainer2D commonSheetContainer;
    [SerializeField]
    public SheetUserPosition2D userPosition2D;

    [Space]
    [SerializeField]
    public GestureSystem2 gestureSystem;

    [SerializeField]
    public GameObject offlinePanel;
    [SerializeField]
    public OfflineLayoutUI offlineLayout;

    [SerializeField]
    public GUIGesturesHandler guiBlockers;
    [SerializeField]
    public GUIGesturesHandler5 guiBlockers5;

    [SerializeField]
    public MarkerSnapshotPreview5 markerLargePreview;

    [SerializeField]
    CreateSheetPortUI createPortUI;

    [NonSerialized]
    public StampsMode2D stampsUI;

    /// <summary>
    /// Main presenter, built in Awake with both flags true; currentSheetView and every zoom, margin
    /// and focus call go through it.
    /// </summary>
    public AnySheetPresenter Presenter { get; private set; }

    /// <summary>
    /// Compare presenter, built with both flags false; here it only receives viewport size changes.
    /// </summary>
    public AnySheetPresenter ComparePresenter { get; private set; }

    [SerializeField] public AlignToCompareUI alignToCompareUI;

    #region Toolbar1

    [Header("StandardToolbar")]
    public RectTransform StandratToolbarRT;

    public BottomToolbar.Connection toolbarConnection = new BottomToolbar.Connection();

    //navigation group
    public Button ButtonReturnToGallery;

    //profiling groop
    public Button ButtonCompare;
    public Button ButtonCdeRefresh;
    public ToggleButton6 ToggleButtonUpdate;
    public Button ButtonExportToPDF;

    //mode group
    public AddMarkerButton5 ButtonNewIssue;
    public AddMarkerButton5 ButtonNewStamp;
    public Button ButtonMeasurements2D;

    //cde group
    public Button ButtonCdeOpenGallery;
    public Button ButtonCdeUnlink;

    public Button ButtonJumpTo3D;
    public Button ButtonJumpTo3DWithOverlay;
    public Button ButtonSetup3DOverlay;

    public AppProfiler.Dropdown UpdateDropdown;

    /// <summary>
    /// Reset to true at the start of each unminimized Update, so setting it false only suppresses
    /// MoveSheetToMarkerPos until the next frame.
    /// </summary>
    [NonSerialized] public bool moveSheetOnMarkerSelect = true;

    #endregion

    #region Toolbar2

    [Header("Toolbar2")]
    public SheetFullViewToolbar2Layout Toolbar2;

    public TextButton5WithTooltip ButtonBack;
    public TextButton5WithTooltip ButtonForward;

    public Button ButtonFitToScreen;
    public Button ButtonZoomOut;
    public Button ButtonZoomIn;

    MarkupsOnSheetViewLogic markupsOnSheetViewLogic;
    MarkupsTransparencySliderLogicUGUI markupsTransparencySlider;

    public Text DocumentNameCaption;

    public Button ButtonEditMarkup;

    public ToggleButton6 ToggleMarkers;
    public Text ToggleMarkersCaption;

    public Button ButtonPrev;
    public Button ButtonNext;

    IconBtnPresenter cde_goToGalleryPS;
    IconBtnPresenter cde_refreshPS;
    IconBtnPresenter cde_disconnectFromDocsPS;
    ToggleButton6Presenter updateGroupPS;
    ContextMenuButtonPresenter updateByFileButtonPS;
    IconBtnPresenter exportPDFButtonPS;
    ContextMenuButtonPresenter updateByDocumentButtonPS;
    VisibilityPresenter offlinePS;

    /// <summary>
    /// Starts true; it gates both the second toolbar and, together with the offline flag, the
    /// offline panel.
    /// </summary>
    EventedProperty<bool> secondToolbarEnabled;

    #endregion

    bool minimized = false;

    /// <summary>
    /// Set once in Start; until then CallIfStarted queues its actions instead of running them.
    /// </summary>
    bool started = false;

    public event Action OnCurrentViewDoubleClick;
    public IGestureHandler2 sheethandler { get => currentSheetView;}

    public ISheetView GetView() => currentSheetView;

    public bool IsLoaded => currentSheetView != null;

    /// <summary>
    /// Throws if read before Awake has created Presenter.
    /// </summary>
    ISheetView currentSheetView => Presenter.sheetView;

    public bool Minimized
    {
        get => minimized;
        // Setting true hides the whole canvas and makes Update skip its per-frame work, without
        // destroying any state.
        set
        {
            canvas.enabled = !value;
            minimized = value;
        }
    }

    protected void Awake()
    {        
        markerLargePreview.Init();

        secondToolbarEnabled = new EventedProperty<bool>(true);

        cde_goToGalleryPS = new IconBtnPresenter(ButtonCdeOpenGallery);
        cde_refreshPS = new IconBtnPresenter(ButtonCdeRefresh);
        cde_disconnectFromDocsPS = new IconBtnPresenter(ButtonCdeUnlink);
        updateGroupPS = new ToggleButton6Presenter(ToggleButtonUpdate);
        updateByFileButtonPS = new ContextMenuButtonPresenter(() => UserText.File);
        exportPDFButtonPS = new IconBtnPresenter(ButtonExportToPDF);
        updateByDocumentButtonPS = new ContextMenuButtonPresenter(() => UserText.DocumentFirstUpper);

        selectSheetAndRevisionUI.Init();
        offlinePS = new VisibilityPresenter(offlinePanel);

        // Appends the suffix only once, so the name can still be told apart from the main view if
        // the object is duplicated.
        if (!comparePresenterView.name.Contains("Compare"))
        {
            comparePresenterView.name = comparePresenterView.name + " Sheet Compare";
        }

        ComparePresenter = new AnySheetPresenter(comparePresenterView, false, false);
        Presenter = new AnySheetPresenter(presenterView, true, true);

        // HandleCompareOrderChange uses sibling indexes 0 and 1, which only holds when both views
        // share a parent with exactly two children; a mismatch is logged, not thrown.
        if (comparePresenterView.transform.parent != presenterView.transform.parent || comparePresenterView.transform.parent.childCount != 2
            )
        {
            Debug.LogError("something changed in sheet compare-regular hierarchy, comparison relies on siblings indexes, make sure it is working");
        }

        stampsUI = Singleton<StampsMode2D>.Instance;

        // Checked only after the presenters are already built, so a missing canvas still aborts
        // the rest of Awake.
        if (canvas == null)
        {
            throw new NullReferenceException("sheet views == null");
        }

        createSheetPortManager.Init(TextureType.Raster, createPortUI);

        jumpTo3dManager.Init(TextureType.Raster);
        sheet2sheetLinks.Init(TextureType.Raster);
        ftsTextMarkups.Init(TextureType.Vector);

        // The lambda reads the current sheet view lazily, so the markup logic follows whatever
        // sheet the main presenter holds at call time.
        markupsOnSheetViewLogic = new MarkupsOnSheetViewLogic(markupsOpaqueView5, markupsTransparentView5, () => currentSheetView, this);


        // Null blockers are logged and skipped, so one broken entry does not stop the rest from
        // being registered.
        foreach (var blocker in Singleton<SuperTopToolbar>.Instance.gestureBlockers)
        {
            if (blocker != null)
            {
                guiBlockers.runtimeblockContainers.Add(blocker);
            }
            else
            {
                Debug.LogError("one of supertop toolbar blockers is null");
            }
        }

        guiBlockers5.AddCanvasBlocker(BottomToolbar_ui7.Instance.Canvas);

        guiBlockers5.AddBlocker(selectSheetAndRevisionUI.areaRect);
        guiBlockers5.AddBlocker(sheetCompareControlsUI.areaRect);

        guiBlockers5.AddBlocker(Toolbar2.RectTransform);
        guiBlockers5.AddBlocker(StandratToolbarRT);

        guiBlockers5.AddCanvasBlocker(UpdateDropdown.GetCanvas());

        // The popup may not exist yet; its canvas is added as a blocker from the callback once the
        // singleton is available.
        Singleton<DetachSheetsFromDocsPopup>.GetOrWait(instance => guiBlockers5.AddCanvasBlocker(instance.Canvas));

        // Reads and writes the shared settings value and subscribes to its change event; the
        // actual UI slider is attached later in Start.
        markupsTransparencySlider = new MarkupsTransparencySliderLogicUGUI(
            () => settings.OtherMarkupsTransparency,
            val => settings.OtherMarkupsTransparency = val,
            act => settings.OnOtherMarkupsTransparencyChanged += act
        );

        markerLargePreview.SetGuiBlockers(new List<IGestureHandler2> {
            issueTracker.GetGestureBlocker(),
            guiBlockers,
            IGUIMessageGestureBlocker.Instance,
        });

        // Keeps the 3D overlay setup button active only while both props (standalone and loaded
        // project has a scene) are true.
        TypeHelperShared.SetHandlerAndCall(new AllTrueProps(RuntimePropertiesShared.IsStandalone, RuntimeProperties.Instance.IsLoadedProjectHasScene), value =>
        {
            ButtonSetup3DOverlay.gameObject.SetActive(value);
        });

        Presenter.OnDoubleClick += HandleDoubleClick;
        ToggleButtonUpdate.OnClick.AddListener(ButtonUpdateClickedHandler);

        // Mirrors the dropdown's visibility onto the update toggle, so closing the dropdown any
        // other way also resets the button state.
        TypeHelperShared.SetHandlerAndCall(UpdateDropdown.IsVisible, value =>
        {
            ToggleButtonUpdate.SetState(value);
        });

        sheetCompareControlsUI.CreateHotkeys();
    }

    /// <summary>
    /// Passes the same size to both presenters and all three overlays, so they share one viewport;
    /// an overlay left out here would drift out of alignment.
    /// </summary>
    public void ChangeViewport(Vector2 viewportUiSize)
    {
        Presenter.ChangeViewport(viewportUiSize);
        ComparePresenter.ChangeViewport(viewportUiSize);
        markupsOnSheetViewLogic.ChangeViewport(viewportUiSize);
        sheet2sheetLinks.ChangeViewport(viewportUiSize);
        ftsTextMarkups.ChangeViewport(viewportUiSize);
    }

    public void SetMarkupsControlForSheetView(ISheetPositionReciever control)
    {
        Presenter.AddPositionReciever(control);
    }

    public void ToggleEditMarkupVisibe(bool visible)
    {
        Toolbar2.SetEditMarkupContentEnabled(visible);
    }

    public void HandleCompareOrderChange(bool compareToFront)
    {
        // Index 1 draws the compare view above the main view, index 0 below it; this relies on the
        // two-child layout checked in Awake.
        comparePresenterView.transform.SetSiblingIndex(compareToFront ? 1 : 0);
    }

    public void ConnectGoToCdeGallery(IIconButtonConnection connection)
    {
        // Deferred until Start because the connection may arrive before this component has
        // started.
        CallIfStarted(() =>{
            cde_goToGalleryPS.Connect(connection);
        });
    }

    public void InitImport(BtnPropConfig fileConfig, BtnPropConfig docConfig)
    {
        // Each config maps straight to its button connection: visible, interactable, click action.
        var updateByFileButonConn = new IconButtonConnection(fileConfig.visible, fileConfig.interactable, fileConfig.clickAction);
        var updateByDocumentButonConn = new IconButtonConnection(docConfig.visible, docConfig.interactable, docConfig.clickAction);
        // The group toggle is always visible but clickable only if at least one option is visible.
        // It has no click action of its own; ButtonUpdateClickedHandler, attached in Awake,
        // handles its clicks.
        var updateGroupConn = new IconButtonConnection(TypeHelperShared.TRUE_PROP, new AnyTrueProps(fileConfig.visible, docConfig.visible), null);

        updateGroupPS.Connect(updateGroupConn);
        updateByFileButtonPS.Connect(updateByFileButonConn);
        updateByDocumentButtonPS.Connect(updateByDocumentButonConn);
    }

    public void InitExportConnection(IconButtonConnection connction)
    {
        exportPDFButtonPS.Connect(connction);
    }

    public void InitRefreshConnection(IconButtonConnection connction)
    {
        cde_refreshPS.Connect(connction);
    }

    public void InitDetachCdeConnection(IconButtonConnection connction)
    {
        cde_disconnectFromDocsPS.Connect(connction);
    }

    public void InitOfflineToolbar(IGetEventedProperty<bool> isOffline, IGetEventedProperty<DateTime?> offlineSyncDate)
    {
        // Shows the last sync date as the offline title text.
        IGetEventedProperty<string> offlineModeTitleProp = new LastSyncDateConnection(offlineSyncDate).NameProp;

        offlineLayout.Connect(offlineModeTitleProp);

        // The offline panel appears only when offline and the second toolbar is enabled, so hiding
        // Toolbar2 also hides the panel.
        offlinePS.Connect(new AllTrueProps(isOffline, secondToolbarEnabled));
    }

    //start wait condition
    void CallIfStarted(Action act)
    {
        // After Start, actions run right away; before it, they are queued and run once, in order,
        // by Start.
        if (started)
        {
            act?.Invoke();
        }
        else
        {
            delayedUntilStart += act;
        }
    }

    /// <summary>
    /// Holds the queue of actions deferred before Start; Start invokes it and then nulls it so
    /// nothing runs twice.
    /// </summary>
    event Action delayedUntilStart;

    protected void Start()
    {
        started = true;

        delayedUntilStart?.Invoke();
        delayedUntilStart = null;

        // Runs after the queued actions, fetching the slider from the bottom toolbar singleton.
        InitTransparencyLogic();
    }

    private void InitTransparencyLogic()
    {
        var slider = Singleton<BottomToolbar_ui7>.Instance.GetTransparencySlider();
        markupsTransparencySlider.SetSlider(slider);
    }

    public void SetGesturesActive(bool state)
    {
        gestureSystem.SetActive(state);
    }

    public void SetSheetViewMargins(RectOffset margins)
    {
        // The preview gets only the right margin; the sheet view gets all margins, but only if it
        // implements IBasicSheetView.
        markerLargePreview.SetMarginFromRight(margins.right);
        (currentSheetView as IBasicSheetView)?.SetMargins(margins);
    }

    public void ApplyFocusCommand(AnySheetPresenter.FocusCommand focusCommand, RectOffset margins)
    {
        AnySheetPresenter.ApplyFocusCommand(currentSheetView, focusCommand, margins);
    }

    public event System.Action OnUpdate;

    void Update()
    {
        // While minimized, neither OnUpdate subscribers nor the user position and issue pins get
        // per-frame updates.
        if (!Minimized)
        {
            moveSheetOnMarkerSelect = true;
            OnUpdate?.Invoke();
            userPosition2D.ManualUpdate();
            issuePins.ManualUpdate();
        }
    }

    public void MoveSheetToMarkerPos(Vector2 pos, RectOffset margins)
    {
        // A zero position is treated as "no position", so a marker at exactly (0,0) never pans the
        // sheet; nothing happens either when no sheet is loaded.
        if (moveSheetOnMarkerSelect == true && pos != Vector2.zero && currentSheetView != null)
        {
            currentSheetView.SetMargins(margins);
            currentSheetView.AnimateToPosition(pos);
        }
    }

    bool ISheetViewTest.IsMarkupsVisible => markupsOpaqueView5.Visible || markupsTransparentView5.Visible;
    /// <summary>
    /// Counts pins as visible only when the layer is on and at least one cluster exists.
    /// </summary>
    bool ISheetViewTest.IsPinsVisible => issuePins.Visible && issuePins.GetClusterCount() > 0;
    bool ISheetViewTest.IsLinksVisible => sheet2sheetLinks.Visible;
    bool ISheetViewTest.IsViewportsVisible => sheetViewportButtons.Visible;

    int ISheetViewTest.GetVisibleMarkupsCount => markupsOpaqueView5.GetMarkupsCount() + markupsTransparentView5.GetMarkupsCount(); 
    int ISheetViewTest.GetVisibleOpaqueMarkupsCount => markupsOpaqueView5.GetMarkupsCount(); 
    int ISheetViewTest.GetVisibleTransparentMarkupsCount => markupsTransparentView5.GetMarkupsCount(); 

    private IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
    private Markers2 markers2 => Singleton<Markers2>.Instance;
    private GUIMarkers guiMarkers => IssueTrackerScreen.guiMarkers;
    private GUIMarkersList6 markersList => IssueTrackerScreen.markersList;
    private ToggleIssueModes issueModes => IssueTrackerScreen.issueModes;
    private settings.ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;

    private void HandleDoubleClick()
    {
        OnCurrentViewDoubleClick?.Invoke();
    }

    public void ShowMarkupsOnSheet(List<IssueAndMarkupsPack> markupsOpaque, List<IssueAndMarkupsPack> markupsTransparent, bool animateTransparent, bool focusOnMarkups, rect8f? customVectorDocumentViewportUIRect)
    {
        // When the markup logic reports success, the snapshot preview is closed, so sheet markups
        // and the snapshot preview are not shown together.
        if (markupsOnSheetViewLogic.ShowMarkupsOnSheet(markupsOpaque, markupsTransparent, animateTransparent, focusOnMarkups, customVectorDocumentViewportUIRect))
        {
            CloseSnapshotMarkups();
        }
    }

    public void ShowMarkupOnSnapshot(MarkerComponent issue, IMarkupsPack markupsPack, vim.Marker.Comment comment)
    {
        // The reverse of ShowMarkupsOnSheet: opening the snapshot preview clears the sheet
        // markups.
        markerLargePreview.Visible = true;
        markerLargePreview.Refresh(issue, markupsPack, comment, GetFitRect());

        ClearSheetMarkups();
    }

    public void ClearMarkups()
    {
        ClearSheetMarkups();
        CloseSnapshotMarkups();
    }

    private void ClearSheetMarkups()
    {
        markupsOnSheetViewLogic.ClearMarkups();
    }

    private void CloseSnapshotMarkups()
    {
        markerLargePreview.Visible = false;
        markerLargePreview.Clear();
    }

    public void ToggleViewports(bool visibleInCurrentMode)
    {
        // Viewport buttons stay hidden when the loaded project has no scene, whatever the caller
        // asks.
        sheetViewportButtons.Visible = visibleInCurrentMode && LoadedProject.HasScene();
    }

    public void SetRightMargin(int right)
    {
        // offsetMax.x is negative here, so the toolbar and offline panel are inset from the right
        // by the given amount; for example, right = 256 pulls both right edges in by 256 units.
        Toolbar2.RectTransform.offsetMax = new Vector2(-right, Toolbar2.RectTransform.offsetMax.y);
        offlineLayout.container.offsetMax = new Vector2(-right, offlineLayout.container.offsetMax.y);
    }

    public void SetSecondToolbarEnabled(bool val)
    {
        // Updating the evented value also updates the offline panel's visibility through the
        // AllTrueProps built in InitOfflineToolbar.
        secondToolbarEnabled.Value = val;
        Toolbar2.gameObject.SetActive(val); 
    }

    public void RefreshViewportShields(Sheet sheetDoc, ISheetView sheetView)
        => sheetViewportButtons.Refresh(sheetDoc, sheetView);

    public void ClearViewportShields()
        => sheetViewportButtons.Clear();

    public void ToggleLinks(bool visibleInCurrentMode)
    {
        sheet2sheetLinks.Visible = visibleInCurrentMode;
        // When turned on, the links are resized to the current document rect; nothing is resized
        // if no sheet is loaded.
        if (sheet2sheetLinks.Visible && currentSheetView != null)
            sheet2sheetLinks.SetImageRect(currentSheetView.GetDocumentRect());
    }


    public void ToggleFtsMarkups(bool visibleInCurrentMode)
    {
        // Same pattern as ToggleLinks, applied to the full-text-search markups.
        ftsTextMarkups.Visible = visibleInCurrentMode;
        if (ftsTextMarkups.Visible && currentSheetView != null)
            ftsTextMarkups.SetImageRect(currentSheetView.GetDocumentRect());
    }

    public void ToggleIssuesShields(bool visible)
    {
        issuePins.Visible = visible;
    }

    public void ToggleUserPosition(Sheet sheet, bool visible)
    {
        if (visible)
        {
            // The fixed viewport is cleared after the sheet is set, so a viewport belonging to
            // another sheet is dropped.
            userPosition2D.SetSheet(sheet);
            userPosition2D.ClearFixedViewportIfItDoesntBelongToSheet();
            userPosition2D.ToggleVisible(true);
        }
        else
        {
            userPosition2D.SetSheet(null);
            userPosition2D.ToggleVisible(false);
        }
    }

    public void SetImageRect(in rect8f rect)
    {
        // Each overlay gets the same rect so markups, links, search hits and the container stay in
        // register with the sheet image.
        markupsOnSheetViewLogic.SetImageRect(rect);
        sheet2sheetLinks.SetImageRect(rect);
        ftsTextMarkups.SetImageRect(rect);
        commonSheetContainer.SetSheetImageRect(in rect);
    }

    public Vector2 GetImageSize()
    {
        // Reads the size from the opaque drawer only; it reflects the last rect passed through
        // SetImageRect to the markup logic.
        return markupsOpaqueView5.currentImageRect.size;
    }

    public void ZoomIn()
    {
        (currentSheetView as IZoomButtonsHandler)?.ZoomIn();
    }

    public void ZoomOut()
    {
        (currentSheetView as IZoomButtonsHandler)?.ZoomOut();
    }

    public void Fit()
    {
        (currentSheetView as IZoomButtonsHandler)?.Fit();
    }

    public void CloseCreateViewPortMode()
    {
        createSheetPortManager.Close();
    }

    public void EnterCreateViewPortMode(ISheetView sheetView, Sheet sheetDocument, Action<Rect8f, Vector2> CreateSheetPortManager_OnDone, Action CreateSheetPortManager_OnCancel, Action CreateSheetPortManager_OnRemoveAllPorts, rect8f? customVectorDocumentViewportUIRect)
    {
        // Logs and returns before touching the sheet document, so no port UI is shown.
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }
        var sheetSize = sheetView.SheetExtents;
        var presentViewportsUV = sheetDocument.GetOverlayViewports().Select(vp => SheetsHelper.GetPortRectUV(sheetDocument.sheet, vp)).ToList();
        Rect8f uv = sheetView.GetCurrentViewUV();
        const float reduceUI = 0.6f;
        // Shrinks the current view UV to a centered 60% rect for the initial port, e.g. (0,0,1,1)
        // becomes position (0.2,0.2) and size (0.6,0.6).
        uv.position += 0.5f * (1f - reduceUI) * uv.size;
        uv.size *= reduceUI;

        createSheetPortManager.Show(rect =>
        {
            // Adds the sheet extents captured on entry to the rect the user confirmed.
            CreateSheetPortManager_OnDone(rect, sheetSize);
        }, CreateSheetPortManager_OnCancel, CreateSheetPortManager_OnRemoveAllPorts, uv, presentViewportsUV, sheetSize, sheetView.GetVectorTexureView(),
            sheetView.GetDocumentRect(), (float)sheetView.WidthInPoints, customVectorDocumentViewportUIRect
            );
    }

    public void RefreshToggleIssuesButton(bool state, string title)
    {
        ToggleMarkers.SetState(state);
        ToggleMarkersCaption.text = title;
    }

    private void ButtonUpdateClickedHandler()
    {
        // The value read is the dropdown's visibility, so a click while it is open closes it.
        var isHidden = UpdateDropdown.IsVisible.Value;
        if (isHidden)
        {
            UpdateDropdown.Hide();
        }
        else
        {
            var opts = new List<AppProfiler.DropdownOptions>();

            // Only options whose buttons are currently visible are offered, so the list can be
            // empty if neither config is visible.
            if (updateByFileButtonPS.IsVisible) opts.Add(updateByFileButtonPS.GetOption());
            if (updateByDocumentButtonPS.IsVisible) opts.Add(updateByDocumentButtonPS.GetOption());

            UpdateDropdown.SetOptions(opts);
            UpdateDropdown.OpenBySquareButton(ToggleButtonUpdate.transform as RectTransform);
        }
    }

    private rect8f GetFitRect()
    {
        // Screen area for the snapshot preview: 33 off the top, 130 plus 33 off the height, and
        // 256 per visible issue panel off the width. With two panels on a 1920x1080 screen this
        // gives (0, 33, 1408, 917).
        int toolbarsHeight = 130;
        int toolbarHeight = 33; //mini toolbar
        int panelWidth = 0;
        if (issueTracker.Visible)
        {
            panelWidth = guiMarkers.VisiblePanelsCount() * 256;
        }
        return new rect8f(0, toolbarHeight, ui3ScreenWidth - panelWidth, ui3ScreenHeight - toolbarsHeight - toolbarHeight);
    }

    /// <summary>
    /// Groups one button's visibility, interactability and click action for InitImport.
    /// </summary>
    public struct BtnPropConfig
    {
        public IGetEventedProperty<bool> visible;
        public IGetEventedProperty<bool> interactable;
        public Action clickAction;

        public BtnPropConfig(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, Action clickAction)
        {
            this.visible = visible;
            this.interactable = interactable;
            this.clickAction = clickAction;
        }
    }

}
