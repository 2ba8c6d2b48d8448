/*
 * Runs a 2D measurement tool over a sheet view and routes gesture, toolbar and keyboard input to
 * whichever IMode is current. Show stores the sheet and its sizes, draws the sheet's viewports as
 * fixed green rectangles, builds snapping and a distance calculator, and resets to default mode.
 * Close undoes this. ChangeCurrentMode swaps modes, and each mode reaches back into this object
 * through a fresh MeasurementContext. CanEditCurrentDocument tracks the EDIT_VIEWPORTS right for
 * the current sheet; when that right is held and no viewport exists, measuring modes lead to
 * calibration instead. Awake must run before Show, because Show uses the shape factory that Awake
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using markup;
using markup.create;
using Measurements2D;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Gets pointer gestures as an IGestureHandler2 and raw key input as an IToggleConsumer, and passes
/// both on to the current mode.
/// </summary>
public class SheetMeasurement : MonoBehaviour, IGestureHandler2, input2.IToggleConsumer
{
    [SerializeField] Canvas canvas;
    [SerializeField] MeasurementMarkupShapeDrawer markupsShapeDrawer;
    [SerializeField] ModesToolbar modesToolbar;
    [SerializeField] MeasurementInspector inspector;
    [SerializeField] NotificationTip5 ctrlTipNotification;

    [Header("Toolbar Mode - Default")]
    [SerializeField] ToolbarDefaultMode toolbarDefaultMode;
    
    [Header("Toolbar Mode - Create Viewport")]
    [SerializeField] public ToolbarCreateViewportMode toolbarCreateViewportMode;
    
    /// <summary>
    /// A second gesture handler, returned next to this one by GetGestureHandlers. The canvases of
    /// the input and calibration dialogs are added to it as blockers.
    /// </summary>
    [SerializeField] private GUIGesturesHandler5 gestureHandler;
    
    public bool IsActive => isActive;
    bool isActive;
    
    /// <summary>
    /// Hotkey bindings that Consume checks after the current mode has seen the input. InitHotkeys
    /// fills this list.
    /// </summary>
    List<input2.TriggerData> triggers = new List<input2.TriggerData>();
    
    /// <summary>
    /// The same list object is handed to MeasurementShapeFactory in Awake. Clear empties it in
    /// place rather than replacing it, so both sides keep sharing one list.
    /// </summary>
    List<MPMeasurement> markups = new List<MPMeasurement>();
    /// <summary>
    /// Links each user viewport to its drawn rectangle, so the rectangle can later be removed or
    /// highlighted by SetIsViewportSelected.
    /// </summary>
    Dictionary<CustomViewport, markup.IEditableMarkup> customViewportsMarkups = new Dictionary<CustomViewport, markup.IEditableMarkup>();

    MarkupDragComponent<MeasurementMarkupShapeDrawer, markup.IEditableMarkup> dragComponent;
    HoverCursorComponent<MeasurementMarkupShapeDrawer, markup.IEditableMarkup> hoverComponent;
    ClickStrategy<markup.IEditableMarkup> clickStrategy;
    
    /// <summary>
    /// Receives the forwarded gestures and input. Awake sets it before any input can arrive, and
    /// PressPrimary, RightClick, Hover, DragStart and FinishDrag call it without a null check.
    /// </summary>
    IMode currentMode;
    Sheet sheetDoc;
    /// <summary>
    /// Holds the sheet scaled to a width of 1. A sheet of 800 x 600 becomes (0, 0, 1, 0.75), and
    /// its height scales the y values of viewport UVs.
    /// </summary>
    Rect sheetRect;
    
    /// <summary>
    /// Sets the stroke thickness of viewport rectangles as 1 / widthPoints, and is also passed to
    /// the shape factory.
    /// </summary>
    float widthPoints;
    
    PDVFSheetView5 pdfView;
    SheetDistanceCalculator distanceCalculator;

    SheetRulerSnapping snapping;

    /// <summary>
    /// Starts as the ruler getter and is replaced each time a MeasureCreationMode activates.
    /// Default mode uses it to drop back into the last creation tool on a drag or click.
    /// </summary>
    Func<IMode> lastCreationModeGetter;

    /// <summary>
    /// Set true by the default-mode entries in Awake and Show, and false once a creation mode
    /// activates. While it is true, ChangeCurrentMode shows no Ctrl tip.
    /// </summary>
    bool lastModeSetupByApp = true;
    
    Vector2 sheetSize;
    
    List<CustomViewport> customViewports = new List<CustomViewport>();
    
    ViewportListController viewportListController => LSingleton<ViewportListController>.Instance;
    ScrollOnBorderHelper scrollOnBorderHelper;

    IToolbarMode [] toolbarModesArray;

    Action<List<markup.IRawData>> OnCreateIssue;
    public event Action<SSheet> OnSaveCurrentSheetRequested;
    Action OnCancel;

    /// <summary>
    /// Reads 0 when the list is null.
    /// </summary>
    int countCustomViewports => customViewports?.Count ?? 0;
    
    MPMeasurement selectedMarkup;

    /// <summary>
    /// A pending render request that RefreshRenderTimer serves at most once every 1.5 seconds.
    /// </summary>
    bool needRefreshRender = false;
    float lastRefreshRenderTime;
    
    /// <summary>
    /// The number of document viewports passed to Show.
    /// NeedToShowCreateViewportMessageBeforeEnteringMode checks this together with the user
    /// viewport count.
    /// </summary>
    int countViewports;
    
    CanEditCurrentDocument canEditCurrentDoc;
    
    /// <summary>
    /// Set only while ChangeCurrentMode closes the old mode and builds the new one, so a nested
    /// mode change can be logged.
    /// </summary>
    bool IsChangingState;

    void Awake()
    {
        markupsShapeDrawer.Init(MarkupsViewDecorator.TextureType.Default);
        markupsShapeDrawer.SetMarkupsType(markup.MarkupLayerType.SHEET);
        modesToolbar.OnButtonClicked += ModesToolbar_OnButtonClicked;
        // One select strategy serves both the measurement click strategy and the drag component,
        // so clicking and dragging agree on what is selected.
        var selectStrategy = new markup.SelectedClickStrategy();
        clickStrategy = new markup.Measurement2DClickStrategy<markup.IEditableMarkup>(selectStrategy);
        dragComponent = new MarkupDragComponent<MeasurementMarkupShapeDrawer, markup.IEditableMarkup>(
            markupsShapeDrawer, selectStrategy);
        hoverComponent = new HoverCursorComponent<MeasurementMarkupShapeDrawer, markup.IEditableMarkup>(
            markupsShapeDrawer, clickStrategy, false);
        // Gives currentMode a value before any gesture arrives. Show later replaces it once
        // snapping exists.
        EnterDefaultMode();
        lastModeSetupByApp = true;
        toolbarDefaultMode.OnButtonBackClicked += ButtonBack_ClickHandler;
        toolbarDefaultMode.OnToggleSnappingClicked += (() =>
        {
            toolbarDefaultMode.IsIPadSnappingEnabled.Value = !toolbarDefaultMode.IsIPadSnappingEnabled.Value;
        });
        toolbarDefaultMode.OnButtonCreateIssueClicked += ButtonCreateIssue_ClickHandler;
        toolbarDefaultMode.OnRefreshShapeLabelsRequested += UnitsDropdowns_OnRebuildLabelsRequestedHandler;
        
        InitHotkeys();
        // When the drawer's rect changes, the snapping candidates are rebuilt for the new view.
        markupsShapeDrawer.OnRectChanged += () =>
        {
            RecalculateSnapping();
        };
        shapeFactory = new MeasurementShapeFactory(markupsShapeDrawer, markups);
        
        ctrlTipNotification.Init("Measurement_ctrltipSaveKey",
            () => string.Format(aux.UserText.Measurements_CtrlTipCaption,
                UIHelperShared.LocalizeModifier(KeyCode.LeftControl)), true);
        
        lastCreationModeGetter = CreateRulerModeGetter;
        scrollOnBorderHelper = new ScrollOnBorderHelper(0,0,49,33,50);
        // The toolbar variants that TurnOffAllToolbarModes hides before one of them is shown.
        toolbarModesArray = new IToolbarMode []{toolbarDefaultMode, toolbarCreateViewportMode};

        // The lambda reads the sheetDoc field each time it runs, so it follows the document set by
        // each later Show.
        canEditCurrentDoc = new CanEditCurrentDocument(() => sheetDoc);
        
        // While these dialogs' canvases are up, gestures over them are blocked from reaching the
        // sheet.
        SubscribeToDynamicUIBlocker<Properties.InputWindow>((x) => x.Canvas);
        SubscribeToDynamicUIBlocker<Measurements2D.CalibrationDialog>((x) => x.Canvas);
    }
    
    /// <summary>
    /// Registers the dialog's canvas as a gesture blocker at once if the singleton already exists.
    /// Otherwise it waits for the singleton's OnInstantiated event.
    /// </summary>
    void SubscribeToDynamicUIBlocker<T>(Func<T,Canvas> blockCanvasGetter) where T: MonoBehaviour
    {
        if (Singleton<T>.IsInstantiated())
        {
            BlockCanvas();
        }
        else
        {
            Singleton<T>.OnInstantiated += BlockCanvas;
        }

        void BlockCanvas()
        {
            // Unsubscribes itself first, so the canvas is added only once even if OnInstantiated
            // fires again.
            Singleton<T>.OnInstantiated -= BlockCanvas;
            Canvas canvas = blockCanvasGetter(Singleton<T>.Instance);
            gestureHandler.AddCanvasBlocker(canvas);
        }
        
    }
    
    /// <summary>
    /// Draws the selection and serves throttled render requests, but only while the tool is
    /// visible.
    /// </summary>
    void LateUpdate()
    {
        if (isActive)
        {
            markupsShapeDrawer.DrawSelection();
            RefreshRenderTimer();
        }
    }

    /// <summary>
    /// Throttles rendering. A request at t=10 with lastRefreshRenderTime 0 renders at once and sets
    /// the next allowed time to 11.5. A request at t=11 then waits for the first frame after 11.5.
    /// </summary>
    void RefreshRenderTimer()
    {
        if (needRefreshRender && lastRefreshRenderTime < Time.time)
        {
            lastRefreshRenderTime = Time.time + 1.5f;
            needRefreshRender = false;
            pdfView?.RefreshRender();
        }
    }

    /// <summary>
    /// Rebuilds the user viewports from sheetDoc.sheet.userViewports and redraws them. Show must
    /// already have set sheetDoc, because it is dereferenced without a check.
    /// </summary>
    void RefreshCustomViewports()
    {
        ClearCustomViewportMarkups();
        customViewports.Clear();
        if (sheetDoc.sheet != null && sheetDoc.sheet.userViewports != null)
        {
            sheetDoc.sheet.userViewports.ForEach((port) => customViewports.Add(new CustomViewport(port)));
        }
        customViewports.ForEach((cp) => SpawnCustomViewport(cp));
    }

    /// <summary>
    /// Removes any rectangle already held for this key first, so one viewport never has two
    /// rectangles on screen.
    /// </summary>
    void SpawnCustomViewport(CustomViewport cp)
    {
        if (customViewportsMarkups.ContainsKey(cp))
        {
            markupsShapeDrawer.RemoveMarkup(customViewportsMarkups[cp]);
        }

        var shape = CreatePortByUV(cp.UV);
        SetColor(shape);
        markupsShapeDrawer.AddMarkup(shape);
        customViewportsMarkups[cp] = shape;
    }

    /// <summary>
    /// Removes only the user viewport rectangles from the drawer, then forgets them.
    /// </summary>
    void ClearCustomViewportMarkups()
    {
        foreach (var vm in customViewportsMarkups)
        {
            markupsShapeDrawer.RemoveMarkup(vm.Value);
        }
        customViewportsMarkups.Clear();
    }

    /// <summary>
    /// Stores the sheet state, redraws the document viewports and opens the tool. It then builds
    /// snapping and resets to default mode. Last come the user viewports, the distance calculator
    /// and the shape factory, in that order, because each step uses the one before.
    /// </summary>
    public void Show(Sheet sheetDoc, List<Rect> existingViewPorts, Vector2 sheetSize, float widthPoints, Rect rect, ISheetView sheetView, Action OnCancel, Action<List<markup.IRawData>> OnCreateIssue, Rect? customVectorDocumentViewportUIRect)
    {
        this.sheetDoc = sheetDoc;
        // Dividing by sheetSize.x sets the width to 1. For example, a 1200 x 900 sheet gives a
        // height of 0.75.
        this.sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
        this.sheetSize = sheetSize;
        this.widthPoints = widthPoints;
        this.OnCancel = OnCancel;
        this.OnCreateIssue = OnCreateIssue;
        // Null for any other kind of sheet view. Snapping, the precise calculator and render
        // refreshes are then skipped.
        this.pdfView = sheetView as PDVFSheetView5;
        
        // Only the count is kept. The rects themselves are drawn through the deferred action
        // below.
        this.countViewports = existingViewPorts.Count;

        // Clears the selection left over from the previous sheet.
        SelectMarkup(null);
        
        // Deferred so that the drawer's Refresh decides when the document viewport rectangles are
        // added.
        Action loadExistingViewPorts = () =>
        {
            foreach (var existingViewPort in existingViewPorts)
            {
                var shape = CreatePortByUV(existingViewPort);
                    
                SetColor(shape);

                markupsShapeDrawer.AddMarkup(shape);
            }
        };
        
        markupsShapeDrawer.Refresh(loadExistingViewPorts, pdfView, rect, customVectorDocumentViewportUIRect);
        
        Open();
            
        if (this.pdfView != null)
        {
            // Snapping exists only for PDF sheet views and stays null otherwise.
            snapping = new SheetRulerSnapping(sheetView);
            RecalculateSnapping();
        }
        
        // Rebuilds default mode now that snapping exists. A context reads Snapping only when it is
        // built, so the mode from Awake would keep a null snapping.
        EnterDefaultMode();
        lastModeSetupByApp = true;
        
        RefreshCustomViewports();
        
        // Runs after RefreshCustomViewports, so the calculator gets this sheet's user viewport
        // list.
        SetupDistanceCalculator(customViewports);
        
        shapeFactory.Refresh(distanceCalculator, widthPoints);
        
        // Re-evaluates edit rights for the new sheet, which feeds the viewport prompts.
        canEditCurrentDoc.OnDocumentChangeHandler();
    }

    /// <summary>
    /// Only raises the flag. LateUpdate renders later, subject to the 1.5-second throttle.
    /// </summary>
    public void TryToRefreshDocRender()
    {
        needRefreshRender = true;
    }

    /// <summary>
    /// Renders now and clears any pending request, so the throttle does not render a second time.
    /// </summary>
    public void ForceRefreshDocRender()
    {
        needRefreshRender = false;
        pdfView?.RefreshRender();
    }

    void Open()
    {
        SetIsVisible(true);
    }

    /// <summary>
    /// Scales the view's UV rect into sheet units, where the width is 1. For an image rect of 1000
    /// x 500, heightMult is 0.5, so a UV y of 0.4 becomes 0.2.
    /// </summary>
    void RecalculateSnapping()
    {
        if (snapping != null && pdfView != null)
        {
            var uvRect = pdfView.GetCurrentViewUV();
            var heightMult = markupsShapeDrawer.currentImageRect.height / markupsShapeDrawer.currentImageRect.width;
            uvRect.y *= heightMult;
            uvRect.height *= heightMult;
            snapping.Recalcualte(uvRect, markupsShapeDrawer.rectWidth);
        }
    }

    public void SetImageRect(Rect rect)
    {
        markupsShapeDrawer.SetImageRect(rect);
    }

    /// <summary>
    /// Stops and drops snapping, hides the tool, and forgets the cancel callback so a closed tool
    /// cannot trigger it.
    /// </summary>
    public void Close()
    {
        if (snapping != null)
        {
            snapping.StopAndClear();
            snapping = null;
        }
        SetIsVisible(false);
        OnCancel = null;
        
        Clear();
    }

    /// <summary>
    /// Empties the user viewport rectangles and the measurement list, and removes the snap marker.
    /// </summary>
    void Clear()
    {
        ClearCustomViewportMarkups();
        markups.Clear();
        ToggleSnappingShapeOff();
    }

    /// <summary>
    /// Always unsubscribes first, so repeated Show calls never register the sheet-change handler
    /// twice.
    /// </summary>
    void SetIsVisible(bool value)
    {
        canvas.enabled = value;
        isActive = value;
        markupsShapeDrawer.Visible = value;
        Unsubscribe();
        
        if (value)
        {
            Subscribe();
        }
    }

    void Subscribe()
    {
        SheetsEventDispatcher.Instance.OnChangedSheets += ChangeSheetsHandler;
    }

    void Unsubscribe()
    {
        SheetsEventDispatcher.Instance.OnChangedSheets -= ChangeSheetsHandler;
    }

    /// <summary>
    /// Reacts only when the sheet on display is among those changed. It reloads the user viewports,
    /// passes them to the calculator and rebuilds every measurement label.
    /// </summary>
    void ChangeSheetsHandler(PooledReadonlySheetCollection sheets)
    {
        if (sheets.list.Any(doc => doc.UUID == sheetDoc.UUID))
        {
            RefreshCustomViewports();
            customViewportDistanceCalculator.RefreshViewports(customViewports);
            RecalcAllMeasurements();
        }
    }

    #region Drawing Icons & texts

    public List<IGestureHandler2> GetGestureHandlers()
    {
        return new List<IGestureHandler2> {this, gestureHandler};
    }
    
    /// <summary>
    /// Adds a precise calculator only for a PDF view whose sheet has been evaluated for precise
    /// viewports. In other cases null is passed, and the common calculator works from the sheet and
    /// the user viewports.
    /// </summary>
    void SetupDistanceCalculator(List<CustomViewport> viewports)
    {
        PreciseSheetDistanceCalculator preciseCalculator = null;

        customViewportDistanceCalculator = new CustomViewportDistanceCalculator(sheetSize, viewports);
        
        if (pdfView != null && sheetDoc?.sheet?.IsSheetEvaluatedForPreciseViewports() == true)
        {
            preciseCalculator = new PreciseSheetDistanceCalculator(pdfView, pdfView.GetDocumentViewports());
        }
        distanceCalculator = new CommonSheetDistanceCalculator(sheetDoc, preciseCalculator, customViewportDistanceCalculator, sheetSize);
    }

    /// <summary>
    /// Scales the UV center and size by the sheet's height ratio. With a ratio of 0.75, center
    /// (0.5, 0.5) and size (0.2, 0.4) become (0.5, 0.375) and (0.2, 0.3). The rect is made
    /// non-movable.
    /// </summary>
    MPRect CreatePortByUV(Rect portUV)
    {
        var portSize = portUV.center;
        var sizeSize = portUV.size;

        portSize.y *= sheetRect.height;
        sizeSize.y *= sheetRect.height;
            
        var rectMarkupData = new markup.RectMarkupData(markup.eRectType.RECT, portSize, sizeSize);
        
        rectMarkupData.SetMovable(false);

        return new MPRect(rectMarkupData, markupsShapeDrawer.GetAuxData());
    }

    void SetColor(markup.create.MPRect shape)
    {
        shape.eOpacity = markup.OpacityTypeEnum.Opacity20;
        shape.eFillColor = vim.ColorTypeEnum.LightGreen;
        shape.eStrokeType = markup.LineTypeEnum.Type1;
        shape.eStrokeType = markup.LineTypeEnum.Type2;
        // Keeps strokes about one point wide whatever the sheet's width. With widthPoints 2000,
        // the thickness is 0.0005 of the sheet width.
        shape.strokeThickness = 1.0f / widthPoints; 
        shape.eStrokeColor = vim.ColorTypeEnum.Green;
    }

    void UnitsDropdowns_OnRebuildLabelsRequestedHandler()
    {
        RecalcAllMeasurements();
    }
    
    /// <summary>
    /// Rebuilds the text of every measurement, used when units change or when viewports and their
    /// scales are reloaded.
    /// </summary>
    void RecalcAllMeasurements()
    {
        if (markups != null)
        {
            foreach (var markup in markups)
            {
                markup.RebuildTexts();
            }
        }
    }

    #endregion

    #region Select markup

    /// <summary>
    /// Does nothing for the markup already selected. It hides the old handles and selection before
    /// showing the new ones, and passing null just deselects.
    /// </summary>
    void SelectMarkup(MPMeasurement mp)
    {
        if (selectedMarkup == mp)
            return;
        if (selectedMarkup != null)
        {
            selectedMarkup.ToggleHandlesVisible(false);
            selectedMarkup.ShowSelection = false;
        }
        selectedMarkup = mp;
        if (selectedMarkup != null)
        {
            selectedMarkup.ToggleHandlesVisible(true);
            selectedMarkup.ShowSelection = true;
        }
    }

    #endregion

    #region Event handlers

    void ButtonBack_ClickHandler()
    {
        OnCancel?.Invoke();
    }

    /// <summary>
    /// First checks whether an editor with no viewports must be sent to calibration. Otherwise it
    /// maps the toolbar mode to its entry method.
    /// </summary>
    void ModesToolbar_OnButtonClicked(eMeasurementsMode mode)
    {
        if (NeedToShowCreateViewportMessageBeforeEnteringMode(mode))
        {
            EnterCalibrationMode(CalibrationMode.eOpenType.SHOWNOVIEWPORTSMESSAGE);
            return;
        }
        
        switch (mode)
        {
            case eMeasurementsMode.DEFAULT:
                EnterDefaultMode();
                break;
            case eMeasurementsMode.RULER:
                EnterCreateRulerMode();
                break;
            case eMeasurementsMode.AREA:
                EnterCreateAreaMode();
                break;
            case eMeasurementsMode.POLYLINE:
                EnterCreatePolylineMode();
                break;
            case eMeasurementsMode.ANGLE:
                EnterCreateAngleMode();
                break;
            case eMeasurementsMode.CALIBRATION:
                CalibrationMode.eOpenType openType = CalibrationMode.eOpenType.DEFAULT;
                // An editor with no user viewports sees calibration open with a prompt to create
                // one.
                if (countCustomViewports == 0 && canEditCurrentDoc.Value)
                {
                    openType = CalibrationMode.eOpenType.SHOWCREATENEWVIEWPORTMESSAGE;
                }
                EnterCalibrationMode(openType);
                break;
        }
    }

    /// <summary>
    /// All four conditions must hold. An editor on a sheet with no viewports who picks RULER gets
    /// calibration with the no-viewports message. A user without the edit right enters the ruler as
    /// usual.
    /// </summary>
    bool NeedToShowCreateViewportMessageBeforeEnteringMode(eMeasurementsMode mode)
    {
        return canEditCurrentDoc.Value && countViewports == 0 && countCustomViewports == 0 && !CanEnterModeWithoutAViewports(mode);
    }
    
    bool CanEnterModeWithoutAViewports(eMeasurementsMode mode)
    {
        return mode == eMeasurementsMode.DEFAULT || mode == eMeasurementsMode.CALIBRATION;
    }

    void CreateViewportMode_ButtonCancelClickHandler()
    {
        EnterToToolbarDefaultMode();
    }

    void CreateViewportMode_ButtonDoneClickHandler()
    {
    }

    /// <summary>
    /// Hides every toolbar variant, so only the one shown next stays visible.
    /// </summary>
    void TurnOffAllToolbarModes()
    {
        foreach (var mode in toolbarModesArray)
        {
            mode.SetIsVisible(false);
        }
    }

    void EnterToToolbarDefaultMode()
    {
        TurnOffAllToolbarModes();
        toolbarDefaultMode.SetIsVisible(true);
    }
    
    void EnterToToolbarCreateViewportMode(bool inputFieldEnabled)
    {
        TurnOffAllToolbarModes();
        toolbarCreateViewportMode.SetIsVisible(true);
        toolbarCreateViewportMode.SetIsInputFieldVisible(inputFieldEnabled);
    }

    /// <summary>
    /// Spawns a single snap marker lazily and reuses it. ToggleSnappingShapeOff recycles it, and
    /// the next call spawns a fresh one.
    /// </summary>
    void DrawSnapping(Vector2 pos, bool isIntersectionType)
    {
        if (spawnedSnap == null)
        {
            spawnedSnap = markupsShapeDrawer.GetAuxData().SpawnRulerSnap();
        }

        spawnedSnap.SetPosition(pos, markupsShapeDrawer.currentImageRect.size);
        spawnedSnap.Toggle(isIntersectionType);
    }

    void ToggleSnappingShapeOff()
    {
        if (spawnedSnap != null)
        {
            spawnedSnap.Recycle(true);
            spawnedSnap = null;
        }
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return currentMode?.BlockMouseDown(mouse) ?? false;
    }

    /// <summary>
    /// Passes the click to the mode, but returns false whatever the mode does.
    /// </summary>
    public bool Click(Vector2 mouse)
    {
        currentMode?.Click(mouse);
        return false;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return currentMode?.DoubleClick(mouse) ?? false;
    }

    public bool PressPrimary(Vector2 mouse)
    {
        return currentMode.PressPrimary(mouse);
    }
    void IGestureHandler2.PressUpPrimary()
    {
    }
    
    public bool RightClick(Vector2 mouse)
    {
        return currentMode.RightClick(mouse);
    }
    
    /// <summary>
    /// Hover and DragStart report unhandled while the tool is hidden.
    /// </summary>
    public bool Hover(Vector2 mouse)
    {
        bool handled = false;
        if (isActive)
        {
            handled = currentMode.Hover(mouse);
        }

        return handled;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        bool handled = false;
        if (isActive)
        {
            handled = currentMode.DragStart(mouseFrom, delta);
        }
        return handled;
    }

    /// <summary>
    /// Does nothing without an issue callback. It collects text data from all measurements, then
    /// line data, so the list is grouped by kind rather than by markup.
    /// </summary>
    void ButtonCreateIssue_ClickHandler()
    {
        if (OnCreateIssue != null)
        {
            List<markup.IRawData> list = new List<markup.IRawData>();
            foreach (var markup in markups)
            {
                markup.AddTextsRawDataToList(list);
            }
            
            foreach (var markup in markups)
            {
                markup.AddLinesRawDataToList(list);
            }

            OnCreateIssue(list);
        }
    }

    /// <summary>
    /// Builds a measurement from the getter at pos and adds it only to the drawer. The markups list
    /// is not changed here.
    /// </summary>
    MPMeasurement SpawnMarkup(Vector2 pos, Func<Vector2, MeasurementShape> shapeGetter)
    {
        MPMeasurement mp = new MPMeasurement(shapeGetter(pos), markupsShapeDrawer.GetAuxData());
        markupsShapeDrawer.AddMarkup(mp);
        return mp;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        currentMode?.Drag(mouseFrom, delta);
    }

    public bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return false;
    }

    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return false;
    }

    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
    {
    }

    void IGestureHandler2.FinishPan()
    {
    }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        return false;
    }

    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        
    }

    void IGestureHandler2.FinishDragSecondary(bool canceled)
    {
    }
    #endregion

    /// <summary>
    /// The mode finishes its drag before the shared drag component does.
    /// </summary>
    void IGestureHandler2.FinishDrag(bool canceled)
    {
        currentMode.FinishDrag(canceled);
        dragComponent.FinishDrag(canceled);
    }

    /// <summary>
    /// Can preselect a shape. It is never stored as the last creation mode.
    /// </summary>
    void EnterDefaultMode(MPMeasurement selectShape = null)
    {
        ChangeCurrentMode(() => DefaultModeGetter(selectShape), canSaveAsLastCreationMode: false);
    }

    DefaultMode DefaultModeGetter(MPMeasurement selectShape)
    {
        return new DefaultMode(GetContext(), selectShape);
    }
    
    /// <summary>
    /// A new context for each mode. Its snap radius and edit helper are fixed when it is built.
    /// </summary>
    MeasurementContext GetContext()
    {
        return new MeasurementContext(this, markupsShapeDrawer, modesToolbar, inspector);
    }

    void EnterCreateRulerMode()
    {
        ChangeCurrentMode(CreateRulerModeGetter, canSaveAsLastCreationMode: true);
    }

    /// <summary>
    /// When creation ends, the tool returns to default mode. The angle, area and polyline getters
    /// below do the same.
    /// </summary>
    CreatingRulerMode CreateRulerModeGetter()
    {
        var mode = new CreatingRulerMode(GetContext());
        mode.OnEndCreating += () =>
        {
            EnterDefaultMode();
        };
        return mode;
    }

    void EnterCreateAngleMode()
    {
        ChangeCurrentMode(CreateAngleModeGetter, canSaveAsLastCreationMode: true);
    }

    CreatingAngleMeasurementMode CreateAngleModeGetter()
    {
        var mode = new CreatingAngleMeasurementMode(GetContext());
        mode.OnEndCreating += () =>
        {
            EnterDefaultMode();
        };
        return mode;
    }

    void EnterCreateAreaMode()
    {
        ChangeCurrentMode(CreateAreaModeGetter, canSaveAsLastCreationMode: true);
    }

    CreatingAreaMode CreateAreaModeGetter()
    {
        var mode = new CreatingAreaMode(GetContext());
        mode.OnEndCreating += () =>
        {
            EnterDefaultMode();
        };
        return mode;
    }

    void EnterCreatePolylineMode()
    {
        ChangeCurrentMode(CreatePolylineModeGetter, canSaveAsLastCreationMode: true);
    }

    CreatingPolylineMode CreatePolylineModeGetter()
    {
        var mode = new CreatingPolylineMode(GetContext());
        mode.OnEndCreating += () =>
        {
            EnterDefaultMode();
        };
        return mode;
    }

    void EnterCalibrationMode(CalibrationMode.eOpenType openType)
    {
        ChangeCurrentMode(() => CalibrationModeGetter(openType), canSaveAsLastCreationMode: false);
    }

    /// <summary>
    /// Closing returns to default mode, and saving goes through
    /// CalibrationMode_OnSaveUserViewportRequestHandler.
    /// </summary>
    CalibrationMode CalibrationModeGetter(CalibrationMode.eOpenType openType)
    {
        var mode = new CalibrationMode(customViewports, sheetSize, GetContext(), openType);
        mode.OnCloseClick += () => { EnterDefaultMode(); };
        mode.OnSaveUserViewportsToCurrentSheetRequested += CalibrationMode_OnSaveUserViewportRequestHandler;
        return mode;
    }

    /// <summary>
    /// Uses the sheet's stored SSheet, or creates one from its name and UUID. It replaces the whole
    /// userViewports list, then asks listeners to save it.
    /// </summary>
    void CalibrationMode_OnSaveUserViewportRequestHandler(List<SUserViewPort> viewports)
    {
        var ssheet = sheetDoc.sheet ?? SSheet.Create(sheetDoc.Name(), sheetDoc.UUID);
        ssheet.userViewports = viewports;
        OnSaveCurrentSheetRequested?.Invoke(ssheet);
    }

    /// <summary>
    /// Closes the old mode, builds the new one, may show the Ctrl tip, and then activates the new
    /// mode. Creation modes are remembered as the last creation mode.
    /// </summary>
    void ChangeCurrentMode(Func<IMode> modeGetter, bool canSaveAsLastCreationMode)
    {
        if (IsChangingState)
        {
            Debug.LogError("Change ISectionMode recursive");
        }
        
        IsChangingState = true;
        
        // Read before the old mode is closed and replaced.
        var wasDefaultMode = currentMode is DefaultMode;
        currentMode?.Close();
        currentMode = modeGetter();
        // Delegates built from the same method group on the same object compare equal. So a user
        // who goes from default mode back to the ruler after a ruler was last used, by their own
        // choice, triggers the hint.
        var demandHint = wasDefaultMode && modeGetter == lastCreationModeGetter && !lastModeSetupByApp && canSaveAsLastCreationMode;
        if (RuntimePropertiesShared.IsStandalone.Value && demandHint)
        {
            ctrlTipNotification.ShowIfNotRemembered();
        }
        // Cleared before Activate, so a mode that changes mode while activating is not logged as
        // nested.
        IsChangingState = false;
        currentMode.Activate();
        if (currentMode is MeasureCreationMode)
        {
            lastCreationModeGetter = modeGetter;
            lastModeSetupByApp = false;
        }
    }

    /// <summary>
    /// V or Space returns to default mode, and the same keys appear in the default button's
    /// tooltip.
    /// </summary>
    void InitHotkeys()
    {
        triggers = new List<input2.TriggerData>();
        var data = new input2.TriggerData(
            "Enter to default mode",
            () =>EnterDefaultMode(),
            new input2.HotKeyConfig(KeyCode.V),
            new input2.HotKeyConfig(KeyCode.Space));
        modesToolbar.AddHotKeyTooltip(eMeasurementsMode.DEFAULT, UIHelperShared.GetHotKeysTooltip(data.hotkeys));
        triggers.Add(data);
    }
    
    /// <summary>
    /// An open Ctrl tip takes the input alone. An active inspector sees it, but the mode and the
    /// hotkeys still get it afterwards.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        if (ctrlTipNotification.IsActive)
        {
            ctrlTipNotification.Consume(inputData);
            return;
        }
        if (inspector.IsActive)
        {
            inspector.Consume(inputData);
        }
        currentMode.Consume(inputData);
        input2.Strategy.Consume(inputData, triggers);
    }

    public void Fill(input2.Input2Log log)
    {
        log.Add("Measurements");
    }
    /// <summary>
    /// Gives modes access to this tool. Most members read the SheetMeasurement live, but
    /// PixelWidthSqr and EditMeasuremenHelper are fixed in the constructor.
    /// </summary>
    public class MeasurementContext
    {
        public SheetMeasurement SheetMeasurement;
        public IMeasurementInspector Inspector { get; set; }
        public IViewportListController ViewportList => LSingleton<ViewportListController>.Instance;
        public MeasurementMarkupShapeDrawer ShapeDrawer { get; set; }

        public MarkupDragComponent<MeasurementMarkupShapeDrawer, markup.IEditableMarkup> DragComponent
            => SheetMeasurement.dragComponent;

        public HoverCursorComponent<MeasurementMarkupShapeDrawer, markup.IEditableMarkup> HoverComponent
            => SheetMeasurement.hoverComponent;

        public ModesToolbar ModesToolbar;
        public MPMeasurement SelectedMarkup => SheetMeasurement.selectedMarkup;

        public SheetRulerSnapping Snapping => SheetMeasurement.snapping;
        public Sheet CurrentSheet => SheetMeasurement.sheetDoc;

        public bool IsPDFView => SheetMeasurement.pdfView != null;
        public IGetEventedProperty<bool> CanEditCurrentDocument => SheetMeasurement.canEditCurrentDoc;

        public IChooseSheetsPopup ChooseSheetPopup => ChooseSheetsPopup.Instance;
        
        public MeasurementShapeFactory ShapeFactory => SheetMeasurement.shapeFactory;
        public EditMeasurementShapeHelper EditMeasuremenHelper { get;private set; }

        public float WidthPoints => SheetMeasurement.widthPoints;
        
        public float PixelWidthSqr;//squared because it is easier to compare squared distances and it's also faster
        
        /// <summary>
        /// Shift snapping applies only off tablets.
        /// </summary>
        public bool IsShiftSnapping => RuntimePropertiesShared.IsTablet.Value == false && InputHelper.IsAnyShiftPressed;
        
        public MeasurementContext(SheetMeasurement sheetMeasurement, MeasurementMarkupShapeDrawer shapeDrawer,
            ModesToolbar modesToolbar, MeasurementInspector inspector)
        {
            Inspector = inspector;
            ShapeDrawer = shapeDrawer;
            ModesToolbar = modesToolbar;
            
            SheetMeasurement = sheetMeasurement;
            // Falls back to 1000 when there is no drawer. A rectWidth of 2 gives 4.
            PixelWidthSqr = shapeDrawer != null
                ? shapeDrawer.rectWidth * shapeDrawer.rectWidth
                : 1000f;

            // Snapping is read at this moment, so a context built before Show set snapping keeps
            // null.
            EditMeasuremenHelper =
                new EditMeasurementShapeHelper(PixelWidthSqr, Snapping, SheetMeasurement.toolbarDefaultMode.IsIPadSnappingEnabled);
            EditMeasuremenHelper.OnRequestedShowSnap += DrawSnap;
            EditMeasuremenHelper.OnRequestedHideSnap += HideSnap;
        }

        public IToolbarCreateViewportMode GetCreateViewportToolbar()
        {
            return SheetMeasurement.toolbarCreateViewportMode;
        }

        public void SetToolbarMode(eMeasurementsMode mode)
        {
            ModesToolbar.SetCurrentMode(mode);
        }

        public Vector2 GetShapeDrawerSize()
        {
            return ShapeDrawer.currentImageRect.size;
        }

        /// <summary>
        /// Returns the snapped point and shows the marker, or hides the marker and returns the
        /// input unchanged.
        /// </summary>
        public Vector2 SnapToLines(Vector2 targetPoint, Vector2 relativePoint, bool isShift)
        {
            var result = EditMeasuremenHelper.SnapToSheet(targetPoint, relativePoint, isShift);
            if (result.IsSnapped)
            {
                targetPoint = result.Position;
                DrawSnap(targetPoint, result.IsIntersection);
            }
            else
            {
                HideSnap();
            }
            return targetPoint;
        }
        
        public void SelectMarkup(MPMeasurement mp)
        {
            SheetMeasurement.SelectMarkup(mp);
        }

        /// <summary>
        /// Removes the measurement from both the drawer and the list, so text rebuilds and issue
        /// export skip it.
        /// </summary>
        public void RemoveMarkup(MPMeasurement mp)
        {
            ShapeDrawer.RemoveMarkup(mp);
            SheetMeasurement.markups.Remove(mp);
        }

        public void SelectMPAndEnterToDefaultMode(MPMeasurement mp)
        {
            SheetMeasurement.EnterDefaultMode(mp);
            HideSnap();
        }

        public void DrawSnap(Vector2 point, bool isIntersectionType)
        {
            SheetMeasurement.DrawSnapping(point, isIntersectionType);
        }

        public void HideSnap()
        {
            SheetMeasurement.ToggleSnappingShapeOff();
        }

        /// <summary>
        /// Passing false means no Ctrl tip. The cast is null if the last getter did not build a
        /// creation mode.
        /// </summary>
        public void EnterToLastCreatingModeByDrag(Vector2 mouse, Vector2 delta)
        {
            SheetMeasurement.ChangeCurrentMode(SheetMeasurement.lastCreationModeGetter, false);
            (SheetMeasurement.currentMode as MeasureCreationMode)?.EnterToCreationSubmodeByDragStart(mouse, delta);
        }
        
        public void EnterToLastCreatingModeByClick(Vector2 mouse)
        {
            SheetMeasurement.ChangeCurrentMode(SheetMeasurement.lastCreationModeGetter, false);
            (SheetMeasurement.currentMode as MeasureCreationMode)?.EnterToCreationSubmodeByClick(mouse);
        }

        public void EnterToDefaultMode()
        {
            SheetMeasurement.EnterDefaultMode();
        }
        
        public Vector2 UIMousePosToLocal(Vector2 mouse)
        {
            return ShapeDrawer.TransformPointToLocal(mouse);
        }
        
        public void AddDeltaPosToDocView(Vector2 delta)
        {
            if (SheetMeasurement.pdfView != null)
            {
                SheetMeasurement.pdfView.AddDeltaPosition(delta);
            }
        }

        public void TryToRefreshDocRender() => SheetMeasurement.TryToRefreshDocRender();

        public void ForceRefreshDocRender() => SheetMeasurement.ForceRefreshDocRender();
        
        /// <summary>
        /// Scrolls the view when the pointer is near a screen edge. The x direction is flipped and
        /// scaled by Time.deltaTime * 150, so at 60 fps a unit direction moves about 2.5 per frame.
        /// It returns zero when there is no scroll.
        /// </summary>
        public Vector2 TryScrollOnBorder(Vector2 mouseUIPos)
        {
            var dir = SheetMeasurement.scrollOnBorderHelper.GetDir(mouseUIPos.AdoptUIToScreen());
            if (dir != Vector2.zero)
            {
                dir.x = -dir.x;
                var movType = Time.deltaTime * 150;
                dir = dir * movType;
                AddDeltaPosToDocView(dir);
                TryToRefreshDocRender();
            }
            return dir;
        }
        
        public void HideInspector()
        {
            SheetMeasurement.inspector.SetIsVisible(false);
        }
        
        public void ShowInspector()
        {
            SheetMeasurement.inspector.SetIsVisible(true);
        }

        public void EnterToToolbarCreateViewportMode(bool inputFieldEnabled)
        {
            SheetMeasurement.EnterToToolbarCreateViewportMode(inputFieldEnabled);
        }
        
        public void EnterToToolbarDefaultMode()
        {
            SheetMeasurement.EnterToToolbarDefaultMode();
        }
        
        public void HideAllMarkups()
        {
            ShapeDrawer.HideAllMarkups();
        }
        
        public void ShowAllHiddenMarkups()
        {
            ShapeDrawer.ShowHiddenMarkups();
        }

        /// <summary>
        /// Shows a selected viewport at full opacity and returns it to 20 percent when deselected.
        /// </summary>
        public void SetIsViewportSelected(CustomViewport vp, bool value)
        {
            if (SheetMeasurement.customViewportsMarkups.ContainsKey(vp))
            {
                SheetMeasurement.customViewportsMarkups[vp].eOpacity = value ? markup.OpacityTypeEnum.Opacity100 : markup.OpacityTypeEnum.Opacity20;
            }
        }
    }

    /// <summary>
    /// The single reusable snap marker, or null when hidden.
    /// </summary>
    SnappingSheetHandle5 spawnedSnap;

    MeasurementShapeFactory shapeFactory;
    /// <summary>
    /// Replaced on each Show and refreshed when the sheet's viewports change.
    /// </summary>
    CustomViewportDistanceCalculator customViewportDistanceCalculator;

    /// <summary>
    /// An evented boolean that is true only when a sheet is set and the user may edit its
    /// viewports.
    /// </summary>
    public class CanEditCurrentDocument : EventedProperty<bool>
    {
        Func<Sheet> currentDocGetter;
        public CanEditCurrentDocument(Func<Sheet> currentDocGetter)
        {
            Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
            this.currentDocGetter = currentDocGetter;
        }

        /// <summary>
        /// Show calls this after setting the new document, so the value matches that sheet.
        /// </summary>
        public void OnDocumentChangeHandler()
        {
            Refresh();
        }
        
        void Refresh()
        {
            // No sheet means editing is denied; otherwise the EDIT_VIEWPORTS right decides, and the
            // value updates again whenever permissions change.
            var doc = currentDocGetter?.Invoke() ?? null;
            if (doc == null)
            {
                Value = false;
                return;
            }

            Value = SheetsHelper.HasActionRights(doc, SheetsHelper.eSheetActions.EDIT_VIEWPORTS);
        }
    }
}
