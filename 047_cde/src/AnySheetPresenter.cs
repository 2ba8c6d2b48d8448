/*
 * Hosts one sheet at a time in either a tile-based view or a vector view and runs the loading that
 * fills it. Each Load entry point builds a file loader with a callback, records an open-sheet
 * statistic and starts it. On success the callback either shows tiles directly or starts a second,
 * page-level loader for the vector file. The field lastLoader holds the newest loader, and
 * ExecuteIfCurrentLoader drops results from any loader that has since been replaced. SetView is
 * the single place that swaps the active view, toggles the sheet and loading containers and
 * updates HasContent. Failures and offline, login or access prompts arrive through the ILoadingUI
 * members, which drive loadingHandler and raise OnMessageShown.
 */
using aux;
using cde.messageBox;
using loader;
using System;
using tools;
using UnityEngine;
using ralveto;
using SheetCompare;

public class AnySheetPresenter :
    ILoadingUI,
    IVectorLoader
{
    /// <summary>
    /// Raised only for the view that is currently active, because SetView moves the
    /// HandleDoubleClick subscription to each new view.
    /// </summary>
    public event Action OnDoubleClick;
    /// <summary>
    /// Raised each time loadingHandler switches to an error, login, offline, no-access or body-null
    /// message, but not for the plain loading state.
    /// </summary>
    public event Action OnMessageShown;
    /// <summary>
    /// Relays the vector view's drag while aligning compared sheets, so outside code can listen
    /// without holding the view.
    /// </summary>
    public event Action<Vector2> OnDragDuringCompareAlign;



    private AnySheetPresenterUI ui;

    /// <summary>
    /// These properties read through ui on every access, so ui must be assigned before any of them
    /// is used, which the constructor does first.
    /// </summary>
    private GameObject sheetContainer => ui.sheetContainer;


    private LegacySheetView5 legacyView => ui.legacyView;


    private PDVFSheetView5 pdvfView => ui.pdvfView;
    private GameObject loadingContainer => ui.loadingContainer;
    private LoadingAndErrorsUIBase loadingHandler => ui.LoadingHandler;
    /// <summary>
    /// Either legacyView, pdvfView or null; only SetView assigns it, and HasContent mirrors whether
    /// it is non-null.
    /// </summary>
    private ISheetView currentSheetView;

    public ISheetView sheetView => currentSheetView;

    /// <summary>
    /// The newest started loader; a result reaches the view only while its loader is still this
    /// value.
    /// </summary>
    private loader.ILoaderProcess lastLoader;

    public IEventedProperty<bool> HasContent = new EventedProperty<bool>();

    /// <summary>
    /// Starts true and is pushed to every view that SetView activates, so a view switch keeps the
    /// setting.
    /// </summary>
    private bool wheelIsZoom = true;



    public AnySheetPresenter(
        AnySheetPresenterUI ui,
        bool canUseCompare,
        bool canUseHalftone)
    {
        this.ui = ui;
        // init
        legacyView.Init(canUseHalftone);
        pdvfView.Init(canUseCompare, canUseHalftone);
        pdvfView.OnDragDuringCompareAlignPoints += (v) =>
        {
            OnDragDuringCompareAlign?.Invoke(v);
        };

        // Both containers stay hidden until a load starts or a message is shown.
        ToggleContainers(Mode.None);
        ui.LoadingHandler.ShowLoadingState();
    }

    public void ChangeViewport(Vector2 viewportUiSize)
    {
        currentSheetView?.ChangeViewport(viewportUiSize);
    }

    public void SetWheelIsZoom(bool wheelIsZoom)
    {
        this.wheelIsZoom = wheelIsZoom;
        RefreshWheelIsZoom(currentSheetView);
    }

    /// <summary>
    /// Both views get the margins whichever one is showing, so a later switch of view keeps them.
    /// </summary>
    public void SetMargins(RectOffset margins)
    {
        legacyView.SetMargins(margins);
        pdvfView.SetMargins(margins);
    }

    public void AddPositionReciever(ISheetPositionReciever control)
    {
        pdvfView.AddPositionReciever(control);
        legacyView.AddPositionReciever(control);
    }


    public void AlignArrow(Vector2 dir)
    {
        pdvfView.AlignArrow(dir);
    }

    public void PopPositionReciever(ISheetPositionReciever control)
    {
        pdvfView.PopPositionReciever(control);
        legacyView.PopPositionReciever(control);
    }

    /// <summary>
    /// Loads the attachment file first; the callback then starts page loading with no sheet UUID
    /// and revision 0.
    /// </summary>
    public void LoadVector(
        SheetLoadInputG<MarkerAttach> input,
        ICde cdeObj,
        Vector2 viewportUiSize)
    {
        AttachmentFileLoader fileLoadable = new AttachmentFileLoader(input.data);

        Action<FileLoadResult> refreshSheet = (fileRes) =>
            {
                LoadVectorPage(GetVectorPageLoadInput(fileRes, input), viewportUiSize, null, 0);
            };

        ILoaderProcess fileLoader = GetSheetFileLoader(refreshSheet, fileLoadable, null);
        SendOpenSheetStatistics(input.viewType, isVector: true, cdeObj, input.pyre2dMode, input.isHalftone);
        StartLoadingProcessOrShowError(fileLoader);
    }

    /// <summary>
    /// Skips the file loader entirely: the cached path is wrapped as a last-version result and page
    /// loading starts at once, with tryLoadFirstPage forced to false.
    /// </summary>
    public void LoadVectorFromCachedFilePath(
        SheetLoadInputG<NN<string>> input,
        ICde cdeObj,
        Vector2 viewportUiSize)
    {
        FileLoadResult fileLoadResult = FileLoadResult.CreateLastVersion(input.data);
        SendOpenSheetStatistics(input.viewType, isVector: true, cdeObj, input.pyre2dMode, input.isHalftone);
        LoadVectorPage(new SheetLoadInputG<FileLoadResult>(
            fileLoadResult,
            input.useMulipagedViewer, input.page, tryLoadFirstPage: false,
            input.successHandler, input.viewType, input.pyre2dMode, input.isHalftone), viewportUiSize, null, 0);
    }

    /// <summary>
    /// A missing project or an unknown uuid leaves sheet null. The overload below then creates no
    /// loader, so StartLoadingProcessOrShowError clears the view and shows an unexpected error
    /// instead of loading.
    /// </summary>
    public void Load(
        SheetUUID input,
        bool useMulipagedViewer, bool tryLoadFirstPage,
        SheetSuccessHandler successHandler, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone,
        Vector2 viewportUiSize)
    {
        Project.Sheet sheet = null;
        Project prj = LoadedProject.Instance;
        if (null != prj)
        {
            sheet = prj.GetSheet(input.uuid, null);
            if (null == sheet)
            {
                Debug.LogWarning("Exception: sheet not found by uuid: " + (input.uuid ?? "null"));
            }
        }
        else
        {
            Debug.LogWarning("Exception: project is not loaded");
        }
        Load(new SheetLoadInputG<Project.Sheet>(sheet, useMulipagedViewer, SheetsHelper.GetPage(sheet), tryLoadFirstPage, successHandler, viewType, pyre2dMode, isHalftone),
            viewportUiSize);
    }

    public void Load(
        SheetLoadInputG<Project.Sheet> input,
        Vector2 viewportUISize)
    {
        ILoaderProcess fileLoader = null;
        Project.Sheet sheet = input.data;
        if (null != sheet)
        {
            ILoader<ICdeFileResult> fileLoadable = new SheetDocFileLoader(sheet, null);
            ICde cdeType = sheet.GetCdeType();
            bool isVector = sheet.IsVector();
            Action<FileLoadResult> refreshSheet = null;
            // The sheet's kind decides the success path: vector files go on to page loading, while
            // tile sheets are shown as soon as the file arrives.
            if (isVector)
            {
                refreshSheet = (fileRes) => HandleSuccessVectorFile(fileRes, input, viewportUISize);
            }
            else
            {
                refreshSheet = (fileRes) => HandleSuccessTiles(fileRes, input, viewportUISize);
            }
            fileLoader = GetSheetFileLoader(refreshSheet, fileLoadable, cdeType);
            SendOpenSheetStatistics(input.viewType, isVector, cdeType, input.pyre2dMode, input.isHalftone);
        }

        StartLoadingProcessOrShowError(fileLoader);
    }

    public void LoadCdeVector(
            ILoader<ICdeFileWithVersionResult> loadable,
            bool useMulipagedViewer, Page page, bool tryLoadFirstPage,
            ISheetVersionSuccessHandler successHandler,
            NN<ICde> cdeType, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone,
            Vector2 viewportUiSize)
    {
        // The callback builds the page input from the captured arguments, not from a
        // SheetLoadInputG.
        Action<FileLoadResult> refreshSheet = (fileRes) =>
        {
            LoadVectorPage(new SheetLoadInputG<FileLoadResult>(
            fileRes,
            useMulipagedViewer, page, tryLoadFirstPage,
            successHandler, viewType, pyre2dMode, isHalftone), viewportUiSize, null, 0);
        };
        // Adapts the versioned loader to the plain file-loader interface that GetSheetFileLoader
        // expects.
        ILoader<ICdeFileResult> loader = new LoaderAdapter2Simple(loadable, successHandler);
        ILoaderProcess fileLoader = GetSheetFileLoader(refreshSheet, loader, cdeType.nn);
        SendOpenSheetStatistics(viewType, isVector: true, cdeType.nn, pyre2dMode, isHalftone);
        StartLoadingProcessOrShowError(fileLoader);
    }

    /// <summary>
    /// A null cdeObj sends a null provider rather than failing.
    /// </summary>
    private void SendOpenSheetStatistics(
        SheetViewType viewType,
        bool isVector, ICde cdeObj, MarkupsFilterMode pyre2dMode, bool isHalftone)
    {
        SheetStatistics.OpenSheetStatisticEvent statistics = new SheetStatistics.OpenSheetStatisticEvent
        {
            viewType = viewType,
            isVector = isVector,
            cdeProvider = cdeObj?.Provider(),
            pyre2dMode = pyre2dMode,
            isHalftone = isHalftone,
        };
        statistics.Send();
    }

    /// <summary>
    /// Clearing lastLoader first means any result still in flight fails the check in
    /// ExecuteIfCurrentLoader and is dropped.
    /// </summary>
    public void AbortLoadingAndClear(bool showUI)
    {
        lastLoader = null;
        SetView<ISheetView>(null, null, showUI);
        loadingHandler.ShowLoadingState();
    }

    public void ShowUnexpectedError(
        string text)
    {
        AbortLoadingAndClear(true);
        loadingHandler.ShowUnexpectedError(text);
        OnMessageShown?.Invoke();
    }

    public void SetExtraAction(ButtonConfig extraAction)
    {
        loadingHandler.SetExtraAction(extraAction);
    }

    /// <summary>
    /// Succeeds only when both presenters currently show their vector views; the &amp;&amp; chain
    /// stops before touching pdvfView otherwise.
    /// </summary>
    public bool TryLinkCompareSheets(AnySheetPresenter otherPresenter, ModeSettings settings)
    {
        return (null != currentSheetView) && (currentSheetView == pdvfView)
            && (null != otherPresenter.currentSheetView) && (otherPresenter.currentSheetView == otherPresenter.pdvfView)
            && pdvfView.TryLinkCompareSheets(otherPresenter.pdvfView, settings);
    }

    public void UnlinkCompareSheet()
    {
        pdvfView.UnlinkCompareSheet();
    }

    public void SetCompareSettings(ModeSettings settings)
    {
        pdvfView.SetCompareSettings(settings);
    }

    public void SetCompareOffsetPoints(
        Vector2 compareOffsetPoints)
    {
        pdvfView.SetCompareOffsetPoints(compareOffsetPoints);
    }

    public void ToggleAlignModeForLinkedDocumment(bool alignMode)
    {
        pdvfView.ToggleAlignModeForLinkedDocumment(alignMode);
    }

    public void ToggleHalftone(bool active)
    {
        pdvfView.ToggleHalftone(active);
        legacyView.ToggleHalftone(active);
    }


    /// <summary>
    /// A null loader means the input could not be turned into a load, and it ends in the same
    /// cleared state with an error message.
    /// </summary>
    private void StartLoadingProcessOrShowError(
        ILoaderProcess loader)
    {
        if (null != loader)
        {
            loadingHandler.ShowLoadingState();
            ClearViewAndStartLoader(loader);
        }
        else
        {
            Debug.LogWarning("Exception: could not start sheet loading");
            AbortLoadingAndClear(true);
            loadingHandler.ShowUnexpectedError(null);
            OnMessageShown?.Invoke();
        }
    }

    private ILoaderProcess GetSheetFileLoader(
        Action<FileLoadResult> setSheet,
        ILoader<ICdeFileResult> loadable,
        ICde cdeType)
    {
        // Passes this presenter as the loading UI, and a lambda that reads lastLoader when it is
        // called, so the helper always sees the current value rather than the one at creation.
        return CdeHelper.GetFileLoader(setSheet, loadable, cdeType, this, () => lastLoader);
    }


    /// <summary>
    /// The old view is cleared before the new loader starts, so stale content never shows while the
    /// loading UI is up.
    /// </summary>
    private void ClearViewAndStartLoader(
        ILoaderProcess loader)
    {
        SetView<ISheetView>(null, null, showUIifNoSheet: true);
        StartLoader(loader);
    }

    private void StartLoader(
        ILoaderProcess loader)
    {
        // Assigned before Load so that a loader finishing synchronously still passes the
        // current-loader check.
        lastLoader = loader;
        lastLoader?.Load();
    }

    /// <summary>
    /// Runs act only if loader is still the newest one; otherwise the optional disposeAct runs
    /// instead. A null act on the current loader is logged and skipped.
    /// </summary>
    private void ExecuteIfCurrentLoader(
        ILoaderProcess loader,
        Action act,
        Action disposeAct=null)
    {
        if (lastLoader == loader)
        {
            if (null != act)
            {
                act();
            }
            else
            {
                Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
            }
        }
        else
        {
            if (null != disposeAct) { disposeAct(); }
        }
    }


    /// <summary>
    /// None hides both containers; LoadingOrMessage shows only the loading container; Sheet shows
    /// only the sheet container.
    /// </summary>
    private enum Mode
    {
        None,
        LoadingOrMessage,
        Sheet,
    }

    private void ToggleContainers(Mode mode)
    {
        sheetContainer.SetActive(mode == Mode.Sheet);
        loadingContainer.SetActive(mode == Mode.LoadingOrMessage);
    }

    /// <summary>
    /// Returns null unless the tile view is the active one; the two getters below do the same for
    /// the vector view.
    /// </summary>
    public string GetCurrentTilesData()
    {
        if (legacyView == currentSheetView)
        {
            return legacyView.SheetPath;
        }
        return null;
    }

    public int? GetCurrentVectorPage()
    {
        if (pdvfView == currentSheetView)
        {
            return pdvfView.GetPage();
        }
        return null;
    }

    public VectorSheetData? GetCurrentVectorData()
    {
        if (pdvfView == currentSheetView)
        {
            return pdvfView.GetData();
        }
        return null;
    }



    /// <summary>
    /// This is the one vector path that passes the sheet's UUID and revision to the page loader;
    /// the others pass null and 0.
    /// </summary>
    private void HandleSuccessVectorFile(
        FileLoadResult fileRes,
        SheetLoadInputG<Project.Sheet> fileInput,
        Vector2 viewportUiSize)
    {
        SheetLoadInputG<FileLoadResult> input = GetVectorPageLoadInput(fileRes, fileInput);
        LoadVectorPage(input, viewportUiSize, fileInput.data.UUID, fileInput.data.Body.revision_id);
    }

    private SheetLoadInputG<FileLoadResult> GetVectorPageLoadInput<T>(
        FileLoadResult fileRes,
        SheetLoadInputG<T> fileInput)
    {
        return new SheetLoadInputG<FileLoadResult>(
            fileRes,
            fileInput.useMulipagedViewer, fileInput.page, fileInput.tryLoadFirstPage,
            fileInput.successHandler, fileInput.viewType, fileInput.pyre2dMode, fileInput.isHalftone);
    }

    /// <summary>
    /// Second stage of vector loading: a page loader that targets pdvfView with the file path from
    /// the first stage. Starting it makes it lastLoader, which replaces the file loader.
    /// </summary>
    private void LoadVectorPage(
        SheetLoadInputG<FileLoadResult> input,
        Vector2 viewportUiSize,
        string sheetUuid = null,
        int sheetRevisionId = 0)
    {
        PdfPageLoader pageLoadable = new PdfPageLoader(
            pdvfView, input.data.path.nn,
            sheetUuid, sheetRevisionId,
            input.useMulipagedViewer, input.page, input.tryLoadFirstPage,
            viewportUiSize);
        LoaderAdaper<PageResult> pageLoader = new LoaderAdaper<PageResult>(pageLoadable);
        // If another load starts before this page result arrives, lastLoader has changed and the
        // result is ignored.
        pageLoader.OnResult += (pageSuccess) =>
        {
            ExecuteIfCurrentLoader(pageLoader, () =>
            {
                HandleLoadPdfPage(pageSuccess, input.data, input.successHandler);
            });
        };

        loadingHandler.ShowLoadingState();
        ClearViewAndStartLoader(pageLoader);
    }

    private void HandleLoadPdfPage(
        PageResult pageResult,
        FileLoadResult fileRes,
        ISheetSuccessHandler successHandler)
    {
        if (pageResult.page.HasValue)
        {
            // Without a success handler the command stays null and the margins empty, which makes
            // ApplyFocusCommand fit the whole sheet.
            RectOffset margins = new RectOffset();
            FocusCommand focusCommand = null;
            if (null != successHandler)
            {
                focusCommand = successHandler.FocusCommand;
                margins = successHandler.GetMargins();
            }
            SetVectorView(focusCommand, margins);
            successHandler?.FireReady(new SheetFileLoadResult(fileRes, pageResult.page.Value));
        }
        else
        {
            // One result code is reported as a fixed string; every other failure is reported by
            // its enum name.
            string reason = (VectorDocumentProcessor.OpenResultCode.ErrorWhileProcessing == pageResult.res) ? "x50982" : pageResult.res.ToString();
            loadingHandler.ShowUnexpectedError(reason);
            OnMessageShown?.Invoke();
        }
    }

    /// <summary>
    /// The focus is applied inside the refresh callback, after SetView has made the vector view
    /// current and visible.
    /// </summary>
    private void SetVectorView(
        FocusCommand focusCommand,
        RectOffset margins)
    {
        Action<PDVFSheetView5> refresh = (view) =>
        {
            ApplyFocusCommand(view, focusCommand, margins);
        };
        SetView<PDVFSheetView5>(pdvfView, refresh, showUIifNoSheet: true);
    }

    /// <summary>
    /// Tile sheets have no page stage, so the view is built right away and page 0 is reported to
    /// the handler.
    /// </summary>
    private void HandleSuccessTiles(
        FileLoadResult res,
        SheetLoadInputG<Project.Sheet> input,
        Vector2 viewportUiSize)
    {
        ISheetSuccessHandler successhandler = input.successHandler;
        SetLegacyView(res.path.nn, new MySheetTiles(input.data), successhandler.FocusCommand, successhandler.GetMargins(), viewportUiSize);
        successhandler.FireReady(new SheetFileLoadResult(res, 0));
    }

    private void SetLegacyView(
        string sheetName,
        MySheetTiles sheetDoc,
        FocusCommand focusCommand,
        RectOffset margins,
        Vector2 viewportUiSize)
    {
        // This runs after SetView has assigned currentSheetView, so sheetView here is the legacy
        // view being refreshed.
        Action<LegacySheetView5> refresh = (view) =>
        {
            view.Refresh(sheetName, sheetDoc, viewportUiSize, margins);
            ApplyFocusCommand(sheetView, focusCommand, margins);
        };

        SetView<LegacySheetView5>(legacyView, refresh, showUIifNoSheet: true);
    }

    /// <summary>
    /// Swaps the active view. A different previous view is unsubscribed, cleared and hidden; the
    /// same view passed again is kept without being cleared. A null view only clears it and shows
    /// the loading container, or nothing when showUIifNoSheet is false.
    /// </summary>
    private void SetView<T>(
        T view,
        Action<T> refresh,
        bool showUIifNoSheet) where T : class, ISheetView
    {
        if (null != currentSheetView)
        {
            if (currentSheetView != view)
            {
                currentSheetView.OnDoubleClick -= HandleDoubleClick;
                currentSheetView.Clear();
                currentSheetView.Visible = false;
                currentSheetView = null;
            }
        }
        currentSheetView = view;

        if (null != currentSheetView)
        {
            RefreshWheelIsZoom(currentSheetView);
            // Removing before adding keeps a single subscription when the same view is set again.
            currentSheetView.OnDoubleClick -= HandleDoubleClick;
            currentSheetView.OnDoubleClick += HandleDoubleClick;
            currentSheetView.Visible = true;
            if (null != refresh)
            {
                refresh(view);
            }
        }

        if (null != currentSheetView)
        {
            ToggleContainers(Mode.Sheet);
        }
        else
        {
            ToggleContainers(showUIifNoSheet ? Mode.LoadingOrMessage : Mode.None);
        }
        HasContent.Value = (null != currentSheetView);
    }

    private void RefreshWheelIsZoom(ISheetView sheetView)
    {
        if (null != sheetView)
        {
            sheetView.SetWheelIsZoom(wheelIsZoom);
        }
    }

    private void HandleDoubleClick()
    {
        OnDoubleClick?.Invoke();
    }

    /// <summary>
    /// An immutable focus request. A null instance means fit the whole sheet; otherwise it holds
    /// either a rect or a point with a relative zoom.
    /// </summary>
    public class FocusCommand
    {
        public Rect? Rect { get; }
        public Vector2 position { get; }
        public float zoom { get; }

        private FocusCommand(
            Rect? rect, Vector2 position, float zoom)
        {
            Rect = rect;
            this.position = position;
            this.zoom = zoom;
        }

        /// <summary>
        /// Picks the point-and-zoom form. A position of exactly (0,0) or a zoom near 0 selects the
        /// rect branch instead; for a point-only command that branch finds Rect null and fits.
        /// </summary>
        public bool UseFocusWithRelativeZoomAdjustedByMargins()
        {
            return ((position != default) && !Mathf.Approximately(zoom, 0.0f));
        }

        /// <summary>
        /// The nullable Rect equality makes two commands with no rect compare equal on that field.
        /// </summary>
        public bool IsSame(FocusCommand other)
        {
            return ((Rect == other.Rect) &&
                (position == other.position) &&
                Mathf.Approximately(zoom, other.zoom));
        }

        /// <summary>
        /// Two nulls count as the same, since both mean Fit; one null and one non-null do not.
        /// </summary>
        public static bool IsSame(FocusCommand a, FocusCommand b)
        {
            if (null == a && null == b) { return true; }
            if (null != a && null != b) { return a.IsSame(b); }
            return false;
        }

        public static FocusCommand FocusOnRect(Rect rect)
        {
            return new FocusCommand(rect, default, 0.0f);
        }

        public static FocusCommand FocusOnRect(Vector2 center, Vector2 size)
        {
            return FocusOnRect(SheetsHelper.CreateRect(center, size));
        }
        /// <summary>
        /// Builds a rect of size zero, which FocusOnRect then treats as a point. For example, point
        /// (5,8) gives Rect(5,8,0,0), and that calls FocusOnPosition((5,8), 600).
        /// </summary>
        public static FocusCommand FocusOnPointWithDefaultZoom(Vector2 point)
        {
            float defaultZoom = 0.0f;
            return new FocusCommand(new Rect(point, Vector2.zero), default, defaultZoom);
        }

        public static FocusCommand FocusOnPointWithRelativeZoomAdjustedByMargins(
            Vector2 point, float zoom)
        {
            return new FocusCommand(default, point, zoom);
        }

        public static FocusCommand Fit()
        {
            return null;
        }

    }

    /// <summary>
    /// The order of the checks sets the meaning: a null command fits, the point-and-zoom form comes
    /// next, and anything else focuses on Rect or fits when Rect is null.
    /// </summary>
    public static void ApplyFocusCommand(ISheetView sheetView,
        FocusCommand focusCommand,
        RectOffset margins)
    {
        if (null == focusCommand)
        {
            FitWithMargins(sheetView, margins);
            return;
        }
        if (focusCommand.UseFocusWithRelativeZoomAdjustedByMargins())
        {
            ApplyFocusWithRelativeZoomAdjustedByMarginsCommand(sheetView, focusCommand.position, focusCommand.zoom, margins);
        }
        else
        {
            FocusOnRectWithMarginsOrFit(sheetView, margins, focusCommand.Rect);
        }
    }

    private static void ApplyFocusWithRelativeZoomAdjustedByMarginsCommand(
        ISheetView sheetView,
        Vector2 position, float zoom,
        RectOffset margins)
    {
        sheetView.SetMargins(margins);
        sheetView.FocusOnPositionWithRelativeZoomAdjustedByMargins(position, zoom);
    }

    private static void FitWithMargins(
        ISheetView sheetView, RectOffset margins)
    {
        if (null != sheetView)
        {
            sheetView.SetMargins(margins);
            sheetView.Fit();
        }
    }

    private static void FocusOnRectWithMarginsOrFit(
        ISheetView sheetView, RectOffset margins,
        Rect? rect)
    {
        if (null != sheetView)
        {
            sheetView.SetMargins(margins);
        }
        FocusOnRectOrFit(sheetView, rect);
    }

    /// <summary>
    /// A rect with any positive side is framed with a fixed factor of 0.9. A rect with both sides
    /// at zero or below is treated as a point and centred with a fixed value of 600.
    /// </summary>
    private static void FocusOnRect(
        ISheetView sheetView, Rect rect)
    {
        Vector2 size = rect.size;
        if ((size.x > 0) || (size.y > 0))
        {
            if (null != sheetView)
            {
                sheetView.FocusOnRect(rect, 0.9f);
            }
        }
        else
        {
            if (null != sheetView)
            {
                sheetView.FocusOnPosition(rect.position, 600);
            }
        }
    }
    private static void FocusOnRectOrFit(
        ISheetView sheetView, Rect? rect)
    {
        if (null != sheetView)
        {
            if (rect.HasValue)
            {
                FocusOnRect(sheetView, rect.Value);
            }
            else
            {
                sheetView.Fit();
            }
        }
    }

    /// <summary>
    /// Returns the document's visible part, inset by the margins, as fractions of the document
    /// rect. The y value is taken from the bottom offset. Example with zero margins:
    /// docR=(-100,-50,2000,1000) on an 800x600 screen gives x0=100, y0=50, y1=350, x1=1100, so
    /// rr=(100,350,800,600) and the result is (0.05,0.35,0.4,0.6). With a null view the result is
    /// the full unit rect.
    /// </summary>
    public static Rect GetCurrentUVRect(ISheetView sheetView)
    {
        if (null == sheetView)
        {
            return new Rect(0.0f, 0.0f, 1.0f, 1.0f);
        }
        RectOffset margins = sheetView.GetMargins();
        Rect docR = sheetView.GetDocumentRect();
        float x0 = -docR.x;
        float y0 = -docR.y;

        float y1 = docR.height - UnityHelpersShared.ui3ScreenHeight - y0;
        float x1 = docR.width - UnityHelpersShared.ui3ScreenWidth - x0;

        x0 += margins.left;
        y0 += margins.top;
        y1 += margins.bottom;
        x1 += margins.right;

        Rect rr = new Rect(
            x0, y1,
            docR.width - x0 - x1,
            docR.height - y1 - y0);
        return new Rect(
            rr.x / docR.width,
            rr.y / docR.height,
            rr.width / docR.width,
            rr.height / docR.height);
    }

    /// <summary>
    /// A cached copy, when one is available, is loaded silently; the offline prompt appears only
    /// when no cache action exists.
    /// </summary>
    void ILoadingUI.HandleOffline(
        Action retry,
        FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        Action tryLoadFromCache = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
        if (null != tryLoadFromCache)
        {
            tryLoadFromCache();
        }
        else
        {
            loadingHandler.ShowOffline(retry, null);
            OnMessageShown?.Invoke();
        }
    }

    void ILoadingUI.ShowLoadingState()
    {
        loadingHandler.ShowLoadingState();
        // we don't need to set OnMessageShown here because 
        // - loader will be canceled if sheet is changed
        // - in case the process is ended, but the sheet haven't been loaded - an error message will be shown
    }

    /// <summary>
    /// The prompt gets both a login action and a possibly null cache fallback, and the same pattern
    /// holds for no-access and server errors below.
    /// </summary>
    void ILoadingUI.HandleNoLogin(
        NN<ICde> value, Action login, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        Action tryLoadFromCache = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
        loadingHandler.ShowLogin(value, login, tryLoadFromCache);
        OnMessageShown?.Invoke();
    }

    void ILoadingUI.HandleNoAccess(
        Action retry,
        FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        Action tryLoadFromCache = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
        loadingHandler.ShowNoAccess(retry, tryLoadFromCache);
        OnMessageShown?.Invoke();
    }

    void ILoadingUI.HandleServerError(
        Action retry,
        FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        Action tryLoadFromCache = CdeHelper.LoadFromCacheAction(loadResP, successHandler);
        loadingHandler.ShowServerError(retry, tryLoadFromCache);
        OnMessageShown?.Invoke();
    }

    /// <summary>
    /// No cache fallback is offered here, unlike the offline, login, no-access and server-error
    /// cases.
    /// </summary>
    void ILoadingUI.HandleBodyNull()
    {
        loadingHandler.ShowBodyNull();
        OnMessageShown?.Invoke();
    }

    void ILoadingUI.HandleUnexpectedError(string extraReason)
    {
        loadingHandler.ShowUnexpectedError(extraReason);
        OnMessageShown?.Invoke();
    }
}
