/*
 * Drives a sheet viewer panel: it opens a sheet revision into the view's presenter, switches
 * between a minimized mode and a split mode, and can load a second revision for side-by-side
 * comparison. The constructor combines evented properties with AllTrueProps so that pins, viewport
 * shields, links, user position and compare controls show only when content is loaded, the current
 * mode permits them and no compare load is pending. On every mode change, the mode's flags are
 * copied into the currentModeAllows* properties. Open validates its input, swaps the sheet when
 * the document or its body differs, sets the mode, then loads or focuses the sheet, and finishes
 * in one callback that refreshes links, shields, offline info and compare state. Sheet, compare
 * and viewport state live in SharedData, which is also handed to each mode; input goes through a
 * consumer queue to the current mode and to Alt+Arrow history hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using UnityEngine.UI;
using UnityEngine.Events;
using ralveto;
using vim;
using ralveto.db;
using cde.messageBox;
using input2;
using input2.tools;
using Color = UnityEngine.Color;
using Rect = UnityEngine.Rect;
using KeyCode = UnityEngine.KeyCode;
using SheetStatSource = SheetStatistics.SheetStatSource;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Plane = UnityEngine.Plane;

namespace Split.SheetViewer
{
    public class SheetViewerComponentLogic : ISheetPositionReciever, IToggleConsumer, IConsumer
    {
        #region Fields

        private const bool UseMulipagedViewer = false;

        /// <summary>
        /// The one SharedData instance, built in the constructor and passed to every MinimizedMode
        /// and SplitMode created here, so the modes and this logic read and write the same sheet,
        /// compare and viewport properties.
        /// </summary>
        private readonly SheetViewerComponentLogic.SharedData shared;

        /// <summary>
        /// True only while SetMode is swapping modes. It feeds shouldUseLinks through PropertyNot,
        /// so links are switched off during a swap, and a SetMode call made while it is already
        /// true logs an error.
        /// </summary>
        private readonly EventedProperty<bool> isChangingMode;

        /// <summary>
        /// Mirrors of the active mode's visibility flags, written by the CurrentMode_* and Mode_*
        /// handlers and read by the AllTrueProps combinations built in the constructor; all start
        /// false until the first mode is applied.
        /// </summary>
        private readonly IEventedProperty<bool> currentModeAllowsIssuesShields;
        private readonly IEventedProperty<bool> currentModeAllowsViewports;
        private readonly IEventedProperty<bool> currentModeAllowsUserPosition;
        private readonly IEventedProperty<bool> currentModeAllowsLinks;
        /// <summary>
        /// Starts false and is recomputed on every Open from the shared sheet document; false
        /// whenever no sheet is open.
        /// </summary>
        private readonly EventedProperty<bool> hasEditRights;
        /// <summary>
        /// Created with no source; ApplyCurrentModeVisuals calls ChangeSource with the new mode's
        /// IsCompareControlsCouldBeVisible, and the compareControlsCouldBeVisible property given
        /// here feeds ShowCompareSheetControls.
        /// </summary>
        private readonly LinkedProps<bool> currentModeAllowsCompareControlsLink;
        private readonly IEventedProperty<bool> currentModeAllowsHalftone;
        private readonly IEventedProperty<bool> currentModeAllowsIssuesId;
        private readonly IEventedProperty<bool> currentModeAllowsPyre2dMode;

        /// <summary>
        /// Assigned by SetMinimizedMode in the constructor before any handler that reads it is
        /// attached; ConsumeByCurrentMode, RefreshMarkups and HandleModeChanged dereference it
        /// without a null check.
        /// </summary>
        private IMode currentMode;

        /// <summary>
        /// Set when a viewport size arrives while the panel is hidden; HandleModeChanged replays
        /// the stored size once a visible mode becomes current, and OnViewportChanged clears it
        /// when it applies a size.
        /// </summary>
        private bool isViewportDirty = false;

        /// <summary>
        /// Zero on every side, with a fresh instance on each read; used for focus commands and as
        /// the margin callback of the reload success handler.
        /// </summary>
        private static RectOffset ViewportMargins => new RectOffset(0, 0, 0, 0);

        /// <summary>
        /// Both are created in InitHotkeys, which the constructor calls; Consume and Fill use them
        /// without checks.
        /// </summary>
        private ConsumersQueueAll queue;
        private List<TriggerData> triggers;

        #endregion

        #region Props

        /// <summary>
        /// Holds the full name of the open sheet, or an empty string when none is open; updated by
        /// Open and when the sheet's path changes.
        /// </summary>
        private readonly EventedProperty<string> currentSheetName = new EventedProperty<string>();
        public IGetEventedProperty<string> CurrentSheetName => currentSheetName;

        /// <summary>
        /// Copied from currentMode.IsVisible at the end of ApplyCurrentModeVisuals; its handler
        /// pushes the value into View.IsVisible, and many event handlers return early while it is
        /// false.
        /// </summary>
        private readonly EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();
        /// <summary>
        /// True only when content is loaded, the current mode allows halftone and no comparison is
        /// active.
        /// </summary>
        public IGetEventedProperty<bool> AllowHalftoneControl { get; }
        
        /// <summary>
        /// Follows the current mode's IsShowIssuesIdAllowed flag.
        /// </summary>
        public IGetEventedProperty<bool> AllowIssueIdsControl { get; }
        
        /// <summary>
        /// Follows the current mode's Is3WayToggleVisible flag.
        /// </summary>
        public IGetEventedProperty<bool> AllowPyre2dModeControl { get; }

        /// <summary>
        /// True when content is loaded, the mode allows links and the pyre2d mode is Mode_3D or
        /// Mode_MarkupTransparent_VectorOpaque.
        /// </summary>
        public IGetEventedProperty<bool> AllowLinksVisibilityControl { get; }

        public bool IsVisible => isVisibleProp.Value;
        #endregion
        
        private static SheetsNavigationHistoryLogic NavigationHistory =>
            CurrentSheetGlobalContext.Instance.NavigationHistory;

        /// <summary>
        /// Size last stored by SetViewportSize; Load passes it to the presenter or cde loader.
        /// </summary>
        private Vector2 VectorDocumentViewportUiSize => shared.vectorDocumentViewportUiSizeProp.Value;

        private static Markers2 Markers2 => Markers2.Instance;
        private static issue.filter.IssueFilteringHost IssueFilteringHost => issue.filter.IssueFilteringHost.Instance;
        private static GUIMarkersList6 MarkersList => IssueTrackerScreen.markersList;

        /// <summary>
        /// Its argument is null when no issue is selected, no sheet is open, or the selected
        /// issue's marker is not on this sheet in opaque-markup mode; see RequestOpenIssueTracker.
        /// </summary>
        public event Action<eToggleIssueMode?> OnOpenIssueTrackerRequested;
        public event Action OnOpenSheetCompareAlignRequested;
        /// <summary>
        /// Raised after content load changes and after every mode change, so listeners can query
        /// GetGestureHandlers again and pick up the new mode's handlers.
        /// </summary>
        public event Action OnGestureHandlersRefreshed;

        private SheetViewerComponent View => shared.view;

        public Project.Sheet SheetDocument => shared.SheetDoc;

        private EventedProperty<bool> IsOffline => shared.isOffline;

        private EventedProperty<DateTime?> OfflineSyncDate => shared.offlineSyncDate;

        private IGetEventedProperty<SheetRevision> ComparingSheetProp => shared.ComparingSheetProp;

        private IGetEventedProperty<SheetCompare.ModeSettings> CompareSettingsProp => shared.CompareSettingsProp;
        private IGetEventedProperty<bool> IsComparing => shared.isComparing;
        private IGetEventedProperty<bool> HasContentProp => shared.hasContentProp;
        private IGetEventedProperty<bool> CompareSheetLoadNotFinished => shared.CompareSheetLoadNotFinished;
        private IGetEventedProperty<Vector2> CompareOffsetPoints => shared.CompareOffsetPoints;
        private IGetEventedProperty<SViewPort> FixedViewportProp => shared.fixedViewportProp;

        public SheetViewerComponentLogic(SheetViewerComponent viewerComponent,
            IGetEventedProperty<MarkupsFilterMode> settingsPyre2dModeProp,
            IGetEventedProperty<bool> settingsHalftone2dModeProp,
            IGetEventedProperty<bool> settingsOverlaysVisibleProp,
            IGetEventedProperty<bool> settingsShowIssueIdsProp,
            IGetEventedProperty<bool> settingsShowLinksProp)
        {
            // The view is initialized before SharedData is built, because the SharedData
            // constructor subscribes to the view's bind-movement toggle button.
            viewerComponent.Init();
            shared = new SheetViewerComponentLogic.SharedData(viewerComponent, settingsPyre2dModeProp,
                settingsHalftone2dModeProp, settingsOverlaysVisibleProp, settingsShowLinksProp);

            isChangingMode = new EventedProperty<bool>();
            currentModeAllowsIssuesShields = new EventedProperty<bool>();
            currentModeAllowsViewports = new EventedProperty<bool>();
            currentModeAllowsUserPosition = new EventedProperty<bool>();
            currentModeAllowsLinks = new EventedProperty<bool>();
            var compareControlsCouldBeVisible = new EventedProperty<bool>();
            // The link starts without a source and a false default, so compare controls stay
            // hidden until a mode supplies its flag.
            currentModeAllowsCompareControlsLink = new LinkedProps<bool>(null, compareControlsCouldBeVisible, false);
            currentModeAllowsHalftone = new EventedProperty<bool>();
            currentModeAllowsIssuesId = new EventedProperty<bool>();
            currentModeAllowsPyre2dMode = new EventedProperty<bool>();

            // User position needs loaded content, mode permission, a loaded 3D scene and no
            // unfinished compare load; all four must hold at once.
            var ShowUserPasition = new AllTrueProps(HasContentProp,
                currentModeAllowsUserPosition,
                RuntimePropertiesShared.Instance.IsLoaded3dScene,
                new PropertyNot(CompareSheetLoadNotFinished));
            var ShowViewports = new AllTrueProps(HasContentProp,
                currentModeAllowsViewports,
                new PropertyNot(CompareSheetLoadNotFinished));
            var ShowIssueShields = new AllTrueProps(HasContentProp, currentModeAllowsIssuesShields,
                new PropertyNot(CompareSheetLoadNotFinished));
            hasEditRights = new EventedProperty<bool>(false);
            // The compare overlay is linked only while comparing and while both the main presenter
            // and the compare presenter report content.
            var ShowCompareSheetView = new AllTrueProps(IsComparing,
                HasContentProp, shared.СompareHasContentProp);
            var ShowCompareSheetControls = new AllTrueProps(IsComparing, compareControlsCouldBeVisible);
            // Halftone control is withheld during comparison. For example, with the user halftone
            // setting on but a comparison running, allowHalftoneControl is false, so
            // shouldUseHalftone is false and the presenter's halftone is switched off.
            var allowHalftoneControl = new AllTrueProps(HasContentProp,
                currentModeAllowsHalftone,
                new PropertyNot(IsComparing));
            var shouldUseHalftone = new AllTrueProps(allowHalftoneControl,
                settingsHalftone2dModeProp);
            // Links also stay off while isChangingMode is true, so they do not toggle on and off
            // for the old mode's and new mode's flags in the middle of a swap.
            var shouldUseLinks = new AllTrueProps(HasContentProp,
                settingsShowLinksProp,
                currentModeAllowsLinks,
                new PropertyNot(CompareSheetLoadNotFinished),
                new PropertyNot(isChangingMode));
            
            // Only the two listed pyre2d modes allow the links control; any other mode makes this
            // false, even with content and mode permission.
            var allowLinksVisibilityControl = new AllTrueProps(HasContentProp, currentModeAllowsLinks,
                settingsPyre2dModeProp.Map(mode => mode is MarkupsFilterMode.Mode_3D or MarkupsFilterMode.Mode_MarkupTransparent_VectorOpaque));

            isVisibleProp.SetHandlerAndCall(visible => View.IsVisible = visible);

            var clashSheetView = View.IssuePins;
            clashSheetView.Init(settingsShowIssueIdsProp, settingsPyre2dModeProp);
            clashSheetView.OnClusterClicked += View_issuesSheilds_OnClusterClicked;
            clashSheetView.OnClusterDoubleClicked += View_issuesSheilds_OnClusterDoubleClicked;

            // The offline toolbar shows only when the sheet was loaded offline and the panel is
            // visible.
            var showOfflinePanel = new AllTrueProps(IsOffline, isVisibleProp);
            View.InitOfflineToolbar(showOfflinePanel, OfflineSyncDate);
            View.SetMarkupsControlForSheetView(this);
            
            // The compare presenter's extra button leaves compare mode and also clears the global
            // compare state.
            View.ComparePresenter.SetExtraAction(new ButtonConfig("Exit compare", () =>
            {
                ExitCompare(true);
            }));

            // A mode must exist before the handlers below are attached, since HandleLoadedChanged
            // reaches RefreshMarkups, which reads currentMode.markupsData.
            SetMinimizedMode();

            FixedViewportProp.SetHandlerAndCall(val => View.FixUserPositionViewport(val));
            ShowUserPasition.SetHandlerAndCall(val => View.ToggleUserPosition(SheetDocument, val));
            ShowIssueShields.SetHandlerAndCall(val => View.ToggleIssuesShields(val));
            ShowViewports.SetHandlerAndCall(val => View.ToggleViewports(val));
            shouldUseLinks.SetHandlerAndCall(View.ToggleLinks);
            // Content load changes refresh markups, gesture handlers and positions; see
            // HandleLoadedChanged.
            HasContentProp.SetHandlerAndCall(HandleLoadedChanged);
            // A change in compare load order reorders the views and refreshes markups, which stay
            // hidden while the compare load is unfinished.
            CompareSheetLoadNotFinished.SetHandlerAndCall(HandleCompareOrderChange);
            ShowCompareSheetView.SetHandlerAndCall(HandleLinkCompareSheetsChange);
            ShowCompareSheetControls.SetHandlerAndCall(HandleCompareControlsStateChanged);

            // The public control flags are exposed only after their combinations are built.
            AllowHalftoneControl = allowHalftoneControl;
            AllowIssueIdsControl = currentModeAllowsIssuesId;
            AllowPyre2dModeControl = currentModeAllowsPyre2dMode;
            AllowLinksVisibilityControl = allowLinksVisibilityControl;

            shouldUseHalftone.SetHandlerAndCall(HandleShouldUseHalftoneChange);

            // Global marker, project and sheet events drive the reactions in the handlers further
            // down; View.OnUpdate drives the per-frame viewport check.
            Markers2.OnLoadedProjectChanged += Markers2_OnLoadedProjectChanged;

            Markers2.OnMarkersChanged += Markers2_OnMarkerChanged;

            SheetsEventDispatcher.Instance.OnRemovedSheets += HandleRemovedSheets;
            SheetsEventDispatcher.Instance.OnChangedSheetsBody += HandleChangedSheetsBody;
            SheetsEventDispatcher.Instance.OnChangedSheetsPath += HandleChangedSheetsPath;
            View.OnUpdate += HandleUpdate;

            // Compare-control actions are forwarded to SharedData; settings and offset changes
            // then flow back through the two SetHandlerAndCall handlers below.
            SheetCompareControlsUI compareControlsUI = View.SheetCompareControlsUI;
            compareControlsUI.InitStatistics(SheetStatSource.Split);
            compareControlsUI.OnSetColorsMode += CompareControlsUI_OnSetColorsMode;
            compareControlsUI.OnSetSingleMode += CompareControlsUI_OnSetSingleMode;
            compareControlsUI.OnColorsChange += CompareControlsUI_OnColorsChange;
            compareControlsUI.OnSwitchColors += CompareControlsUI_OnSwitchColors;
            compareControlsUI.OnSheetCurrentClick += CompareControlsUI_OnSheetCurrentClick;
            compareControlsUI.OnSheetCompareClick += CompareControlsUI_OnSheetCompareClick;
            compareControlsUI.OnSwitchSingle += CompareControlsUI_OnSwitchSingle;
            compareControlsUI.OnAlign += CompareControlsUI_OnAlignClick;
            compareControlsUI.OnClose += CompareControlsUI_OnClose;
            IsComparing.OnChanged += IsComparing_OnChanged;
            CompareSettingsProp.SetHandlerAndCall(HandleCompareSettingsChanged);
            CompareOffsetPoints.SetHandlerAndCall(HandleCompareOffsetChanged);

            View.Sheet2SheetLinks.OnOpenLink += OpenSheetFrom2DLink;
            View.MarkupsClickHandler.OnMarkerMarkupClicked += MarkupsClickHandler_OnMarkerMarkupClicked;

            View.SheetViewportButtons.OnClick += View_Sheet3dViewportButton_OnClick;

            InitHotkeys();
            
            // The initial button labels come from the navigation history right after the listeners
            // are attached.
            View.BackButton.onClick.AddListener(HistoryBack);
            View.ForwardButton.onClick.AddListener(HistoryForward);
            RefreshHistoryBackForwardButtons();
        }

        public SheetViewerComponentLogic(EventedProperty<bool> currentModeAllowsIssuesId)
        {
            this.currentModeAllowsIssuesId = currentModeAllowsIssuesId;
        }

        /// <summary>
        /// Appends nothing while the panel is hidden. Otherwise the sheet's own handler comes
        /// first, followed by the handlers of the current mode in the order the mode returns them.
        /// A null list is logged and ignored.
        /// </summary>
        public void GetGestureHandlers(IList<IGestureHandler2> outList)
        {
            if (outList == null) {
                Debug.LogError("Passed no outList");
                return;
            }
            
            if (!IsVisible)
                return;

            if (View != null && View.SheetHandler != null)
                outList.Add(View.SheetHandler);

            if (currentMode != null)
            {
                var modeGestureHandlers = currentMode.GetGestureHandlers();
                foreach (var modeGestureHandler in modeGestureHandlers)
                {
                    outList.Add(modeGestureHandler);
                }
            }
        }

        /// <summary>
        /// Adds both GUI blockers whatever the visibility; a null list is logged and ignored.
        /// </summary>
        public void GetGestureBlockers(IList<IGestureHandler2> outList)
        {
            if (outList == null) {
                Debug.LogError("Passed no outList");
                return;
            }
            outList.Add(View.GuiBlockers);
            outList.Add(View.GuiBlockers5);
        }

        private void DispatchGesturesRefreshed()
        {
            OnGestureHandlersRefreshed?.Invoke();
        }

        /// <summary>
        /// Steps run in this order: optional global "sheet gone" notice, minimized mode, compare
        /// exit without clearing the global compare state, cleared overlays, a reset cluster
        /// filter, an aborted main load, no current sheet, and refreshed history buttons.
        /// </summary>
        public void Close(bool resetLastSheet)
        {
            if (resetLastSheet) {
                CurrentSheetGlobalContext.Instance.HandleCurrentSheetNotFoundOrRemoved();
            }
            SetMinimizedMode();
            ExitCompare(false);
            View.ClearViewportShields();
            View.Sheet2SheetLinks.Clear();
            View.IssuePins.Clear();
            IssueFilteringHost.ResetCustomClusterFilter(true);
            View.Presenter.AbortLoadingAndClear(false);
            SetCurrentSheet(null);
            RefreshHistoryBackForwardButtons();
        }


        /// <summary>
        /// Called every frame from HandleUpdate. The UI rect is recomputed from the screen position
        /// and the stored size, and positions are pushed only when it differs from
        /// View.ViewportUiRect, for example after a layout moves the panel.
        /// </summary>
        private void UpdateViewportUiRectIfNeeded()
        {
            if (IsVisible)
            {
                var newViewportUiRect = GetVectorDocumentViewportUiRect();
                if (!newViewportUiRect.Equals(View.ViewportUiRect)) {
                    OnSheetPositionUpdated();
                }
            }
        }

        /// <summary>
        /// Combines the panel's screen-derived position with the stored viewport size into one
        /// UI-space rect.
        /// </summary>
        private Rect GetVectorDocumentViewportUiRect()
        {
            aux.TypeHelperShared.LogTask("REV-24639");
            Vector2 pos = GetVectorDocumentViewportUiPosition();
            return new Rect(pos.x, pos.y,
                shared.vectorDocumentViewportUiSizeProp.Value.x,
                shared.vectorDocumentViewportUiSizeProp.Value.y);
        }

        /// <summary>
        /// The rect's local position is turned into world space with the transform's matrix, then
        /// into a screen point through the UI camera, and then into UI coordinates.
        /// </summary>
        private Vector2 GetVectorDocumentViewportUiPosition()
        {
            var twoDPosition = View.rt.rect.position;
            Vector3 threeDPosition = View.rt.localToWorldMatrix.MultiplyPoint(twoDPosition);
            return UnityHelpersShared.AdoptScreenToUI(RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, threeDPosition));
        }

        /// <summary>
        /// The size is stored even while hidden, so a later load or mode change can use it.
        /// </summary>
        public void SetViewportSize(Vector2 viewportUiSize)
        {
            shared.vectorDocumentViewportUiSizeProp.Value = viewportUiSize;
            OnViewportChanged(viewportUiSize);
        }

        /// <summary>
        /// While hidden the size is not applied; the dirty flag lets HandleModeChanged apply it
        /// when a visible mode takes over.
        /// </summary>
        private void OnViewportChanged(Vector2 viewportUiSize)
        {
            if (IsVisible) {
                isViewportDirty = false;
                View.ChangeViewport(viewportUiSize);
                OnSheetPositionUpdated();
            }
            else
                isViewportDirty = true;
        }

        private void HandleShouldUseHalftoneChange(bool active)
        {
            View.Presenter.ToggleHalftone(active);
        }

        /// <summary>
        /// Hotkey consumption is active only while the panel is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;

        /// <summary>
        /// The queue holds one consumer that forwards to whichever mode is current. The two
        /// triggers bind Left Alt with the Left and Right arrows to history back and forward.
        /// </summary>
        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("SheetViewerComponentLogic");
            queue.Register(GenerateCurrentModeConsumer());

            triggers = new List<TriggerData>();
            triggers.Add(new TriggerData("Back-AltLeft", HistoryBack,
                new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.PartialMatch_Blocker_Letter, new[] { KeyCode.LeftAlt })));
            triggers.Add(new TriggerData("Forward-AltRight", HistoryForward,
                new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.PartialMatch_Blocker_Letter, new[] { KeyCode.LeftAlt })));
        }

        /// <summary>
        /// The current mode sees the input first, through the queue, and the history hotkey
        /// triggers after it.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            queue.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("SheetViewerComponentLogic");
            queue.Fill(log);
            UIHelperShared.Fill(log, triggers, true);
        }

        /// <summary>
        /// Resolving currentMode at consume time lets a new mode receive input without
        /// re-registering anything in the queue.
        /// </summary>
        private IToggleConsumer GenerateCurrentModeConsumer()
        {
            return new CustomConsumer(null, ConsumeByCurrentMode, null);
        }

        private void ConsumeByCurrentMode(IReusableData inputData)
        {
            currentMode.Consume(inputData);
        }

        private void View_issuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
        {
            View.SheetClusterClickHandler.IssuesSheilds_OnClusterDoubleClicked(cluster, pos);
        }

        /// <summary>
        /// A single click first asks for the issue tracker and then lets the cluster handler act on
        /// the cluster.
        /// </summary>
        private void View_issuesSheilds_OnClusterClicked(IssueCluster cluster, Vector2 pos)
        {
            RequestOpenIssueTracker();
            View.SheetClusterClickHandler.IssuesSheilds_OnClusterClicked(cluster);
        }

        /// <summary>
        /// A null marker is ignored. The view's moveSheetOnMarkerSelect flag is cleared before the
        /// click is dispatched through MarkersHelper, and the tracker is requested after it.
        /// </summary>
        private void MarkupsClickHandler_OnMarkerMarkupClicked(MarkerComponent issue, Vector2 mouse)
        {
            if (issue != null) {
                View.moveSheetOnMarkerSelect = false;
                MarkersHelper.MarkerClicked(new global::issue.IssueClick(issue, false, null), null);
                RequestOpenIssueTracker();
            }
        }

        /// <summary>
        /// Records a statistic, derives a section plane and its up vector from the sheet and the
        /// clicked viewport, applies the plane, and then places the sheet in the 3D scene.
        /// </summary>
        private static void View_Sheet3dViewportButton_OnClick(Project.Sheet sheetDoc, SViewPort port)
        {
            Statistics.AddStat(new SheetStatistics.SectionCutOverSheetStatisticEvent(SheetStatistics.SectionCutOverSheetStatisticEvent.Source.Split));
            Plane plane = default;
            Vector3 up = default;
            SheetsHelper.GetSheetPlaneExtended(sheetDoc, port, out plane, out up);
            SectionPlaneModel.Instance.SetSectionPlane(plane, up);
            SceneSheet.Instance.SetSheet(sheetDoc, port);
        }

        /// <summary>
        /// The loaded flag's value is not used; every change triggers the same three refreshes.
        /// </summary>
        private void HandleLoadedChanged(bool obj)
        {
            RefreshMarkups();
            DispatchGesturesRefreshed();
            OnSheetPositionUpdated();
        }

        /// <summary>
        /// Does nothing while hidden or while the view has no sheet view. Otherwise it pushes the
        /// viewport rect to subsystems and the document rect to the image, then reports the
        /// margin-adjusted UV position and relative zoom to the global context.
        /// </summary>
        public void OnSheetPositionUpdated()
        {
            ISheetView view = View.GetView();
            if (IsVisible && view != null) {
                Rect docViewportUiRect = GetVectorDocumentViewportUiRect();
                View.ActualizeDocumentViewportInSubsystems(docViewportUiRect);
                Rect docRect = view.GetDocumentRect();
                View.SetImageRect(in docRect);

                Vector2 newPosition = view.GetCurrentUVPositionAdjustedByMargins();
                float newZoom = view.GetCurrentRelativeZoomAdjustedByMargins();
                CurrentSheetGlobalContext.Instance.HandleSheetZoomOrPositionUpdated(newPosition, newZoom);
            }
        }

        /// <summary>
        /// For example, opening the same sheet without forceReload and with the same body skips
        /// ProcessSheetChange and only focuses. A different sheet, or forceReload, reloads it. If
        /// the same document has a different body, the sheet data is replaced but focused without a
        /// load. If the sheet remains null afterwards, HandleMissingSheet closes the panel. History
        /// is recorded in every case that passes validation.
        /// </summary>
        public void Open(SheetViewerOpenData openData)
        {
            if (!ValidateOpenData(openData)) return;

            CurrentSheetGlobalContext.Instance.HandleSheetOpeningInComponent(openData);
            string newSheetUUID = openData.sheetUUID;
            var newSheetDoc = LoadedProject.Instance.GetSheet(newSheetUUID);

            bool sheetChanged = newSheetDoc != SheetDocument;
            bool reloadSheet = sheetChanged || openData.forceReload;

            if (reloadSheet || !SheetsHelper.IsSameBody(newSheetDoc, SheetDocument)) {
                ProcessSheetChange(newSheetDoc);
            }

            UpdateSheetState(sheetChanged, reloadSheet);

            if (SheetDocument != null) {
                ProcessSheetOpen(openData, reloadSheet);
            }
            else {
                HandleMissingSheet(newSheetUUID);
            }

            NavigationHistory.ProcessSheetOpenedInComponent(openData);
            RefreshHistoryBackForwardButtons();
        }

        /// <summary>
        /// Rejects null open data and a missing loaded project, logging an error for each.
        /// </summary>
        private static bool ValidateOpenData(SheetViewerOpenData openData)
        {
            if (openData == null) {
                Debug.LogError("not supported");
                return false;
            }

            if (LoadedProject.Instance == null) {
                Debug.LogError("project not loaded");
                return false;
            }

            return true;
        }

        /// <summary>
        /// When no sheet data can be made from the document, the current sheet is cleared; the
        /// global context gets the new data, or null when the document itself is null.
        /// </summary>
        private void ProcessSheetChange(Project.Sheet newSheetDoc)
        {
            SheetRevision newSheetData = null;
            var newSheetNN = GeneralHelper.CreateNN(newSheetDoc);
            if (newSheetNN != null) {
                newSheetData = SheetRevision.GenerateLastVersion(newSheetNN.Value).nn;
            }
            SetCurrentSheet(newSheetData);
            CurrentSheetGlobalContext.Instance.HandleCurrentSheetFoundToOpen(newSheetDoc != null ? newSheetData : null);
        }

        /// <summary>
        /// Edit rights and pins are refreshed on every open. Only a real sheet change exits
        /// compare, without touching global compare state, and rebinds the filter host. Only a
        /// reload resets the custom cluster filter.
        /// </summary>
        private void UpdateSheetState(bool sheetChanged, bool reloadSheet)
        {
            hasEditRights.Value = shared.SheetDoc != null && SheetsHelper.HasEditRights(shared.SheetDoc);
            View.IssuePins.Refresh(SheetDocument, reloadSheet, false);
            if (sheetChanged) {
                ExitCompare(false);
                IssueFilteringHost.SetCurrentSheet(SheetDocument);
            }

            currentSheetName.Value = (SheetDocument != null) ? SheetDocument.GetFullName() : "";
            if (reloadSheet) {
                IssueFilteringHost.ResetCustomClusterFilter(true);
            }
        }

        private void ProcessSheetOpen(SheetViewerOpenData openData, bool reloadSheet)
        {
            // SetMode with no splitOpenData switches to minimized mode, keeping the current sheet
            // for the load below.
            SetMode(openData);
            // Runs after the load succeeds on the reload path, or immediately with null on the
            // focus-only path. Offline info is therefore updated only after an actual load, and
            // compare settings are applied last, so open data without compare data ends any
            // comparison.
            Action<loader.SheetFileLoadResult?> handleSheetReady = res => {
                if (reloadSheet) {
                    currentMode.HandleSheetReload();
                }

                Rect viewportUiRect = GetVectorDocumentViewportUiRect();
                View.Sheet2SheetLinks.Open(SheetDocument, View.GetView(), viewportUiRect);
                View.RefreshViewportShields(SheetDocument, View.GetView());
                OnViewportChanged(viewportUiRect.size);
                if (res != null) {
                    var fileRes = res.Value.file;
                    IsOffline.Value = fileRes.isOffline;
                    OfflineSyncDate.Value = fileRes.syncDate;
                }

                ApplyCompareSettings(openData);
            };

            if (reloadSheet) {
                ReloadSheetAndFocus(openData.focusCommand, handleSheetReady);
            }
            else {
                ProcessFocusCommand(openData.focusCommand, openData.animatePositionWithCurrentZoom,
                    handleSheetReady);
            }
        }

        /// <summary>
        /// With animation, the sheet moves to the centre of the command's Rect when one is set,
        /// otherwise to its position; the zoom is kept. The ready callback is always called
        /// synchronously with null, even without a focus command.
        /// </summary>
        private void ProcessFocusCommand(AnySheetPresenter.FocusCommand focusCommand, bool animatePositionWithCurrentZoom,
            Action<loader.SheetFileLoadResult?> handleSheetReady)
        {
            if (focusCommand != null) {
                if (animatePositionWithCurrentZoom) {
                    Vector2 moveToPosition = focusCommand.Rect?.center ?? focusCommand.position;
                    View.MoveSheetToMarkerPos(moveToPosition);
                }
                else {
                    View.ApplyFocusCommand(focusCommand, ViewportMargins);
                }
            }

            handleSheetReady(null);
        }

        /// <summary>
        /// The focus command and the zero-margin callback go to the success handler, which forwards
        /// the load result to handleSheetReady once loading succeeds.
        /// </summary>
        private void ReloadSheetAndFocus(AnySheetPresenter.FocusCommand focusCommand,
            Action<loader.SheetFileLoadResult?> handleSheetReady)
        {
            loader.ISheetSuccessHandler successHandler =
                new loader.SheetSuccessHandler(focusCommand, () => ViewportMargins);
            successHandler.AddSuccessHandler(fileRes => handleSheetReady(fileRes));

            Load(shared.SheetData, View.Presenter, successHandler);
        }

        private void HandleMissingSheet(string sheetUuid)
        {
            Debug.LogWarning("Can't find sheet with guid: " + sheetUuid);
            Close(true);
        }

        /// <summary>
        /// Revisions with a cde object load through it. The others build a load input from the same
        /// data fields, and the multipaged flag is passed as false. Both paths use the last stored
        /// viewport size.
        /// </summary>
        private void Load(SheetRevision sheetRevision, AnySheetPresenter presenter, loader.ISheetSuccessHandler successHandler)
        {
            Page page = SheetsHelper.GetPage(sheetRevision.evvirelRevSheet.nn);
            var data = new SheetLoadInPresenterData2(presenter, false, page, false, false, true, successHandler,
                SheetViewType.PositionResolution, shared.Pyre2dModeProp.Value,
                shared.SettingsHalftone2dModeProp.Value);
            Vector2 viewportSize = VectorDocumentViewportUiSize;
            
            if (sheetRevision.cde != null) {
                sheetRevision.cde.Load(data, viewportSize);
            }
            else {
                data.presenter.Load(new loader.SheetLoadInputG<Project.Sheet>(sheetRevision.evvirelRevSheet.nn,
                    data.useMulipagedViewer, data.page, data.tryLoadFirstPage, data.handler, data.viewType,
                    data.pyre2dMode, data.isHalftone), viewportSize);
            }
        }

        private void SetMode(SheetViewerOpenData openData)
        {
            if (openData.splitOpenData != null) {
                SetSplitMode(openData.splitOpenData.Value);
            }
            else {
                SetMinimizedMode();
            }
        }

        /// <summary>
        /// Order matters: the flag is raised, the old mode exits, the getter builds and subscribes
        /// the new mode, and visuals are applied while the flag is still true. The flag is then
        /// lowered and the new mode activated last. A recursive call is only logged and then
        /// carries on.
        /// </summary>
        private void SetMode(Func<IMode> modeGetter)
        {
            if (isChangingMode.Value)
                Debug.LogError("Exception: ChangeCurrentMode recursive");

            isChangingMode.Value = true;

            if (currentMode != null)
                currentMode.Exit();

            currentMode = modeGetter();

            HandleModeChanged();
            isChangingMode.Value = false;

            currentMode.Activate();
        }

        /// <summary>
        /// After visuals and gestures are refreshed, a viewport size stored while hidden is applied
        /// if the new mode is visible.
        /// </summary>
        private void HandleModeChanged()
        {
            ApplyCurrentModeVisuals();
            OnSheetPositionUpdated();
            DispatchGesturesRefreshed();
            if (currentMode.IsVisible && isViewportDirty) {
                OnViewportChanged(shared.vectorDocumentViewportUiSizeProp.Value);
            }
        }

        /// <summary>
        /// The current values are copied explicitly because the mode subscriptions fire only on
        /// later changes. Visibility is set last, after every mirror property holds the new mode's
        /// values.
        /// </summary>
        private void ApplyCurrentModeVisuals()
        {
            CurrentMode_IsIssuesVisible_OnChanged(currentMode.IsIssuesVisible.Value);
            CurrentMode_ShowUserPosition_OnChanged(currentMode.ShowUserPosition.Value);
            currentModeAllowsCompareControlsLink.ChangeSource(currentMode.IsCompareControlsCouldBeVisible);
            CurrentMode_RefreshViewPortShieldsVisibility(currentMode.IsViewportsVisible.Value);
            CurrentMode_IsLinksVisible_OnChanged(currentMode.IsLinksVisible.Value);
            Mode_Is3wayToggleVisible_OnChanged(currentMode.Is3WayToggleVisible.Value);
            Mode_IsHalftoneAllowed_OnChanged(currentMode.IsHalftoneAllowed.Value);
            RefreshMarkups();
            RefreshHistoryBackForwardButtons();
            
            isVisibleProp.Value = currentMode.IsVisible;
        }

        /// <summary>
        /// IsShowIssuesIdAllowed uses SetHandlerAndCall because ApplyCurrentModeVisuals does not
        /// copy that flag; the other flags are copied there.
        /// </summary>
        private void SubscribeForMode(IMode mode)
        {
            mode.IsViewportsVisible.OnChanged += CurrentMode_RefreshViewPortShieldsVisibility;
            mode.IsLinksVisible.OnChanged += CurrentMode_IsLinksVisible_OnChanged;
            mode.IsIssuesVisible.OnChanged += CurrentMode_IsIssuesVisible_OnChanged;
            mode.ShowUserPosition.OnChanged += CurrentMode_ShowUserPosition_OnChanged;
            mode.Is3WayToggleVisible.OnChanged += Mode_Is3wayToggleVisible_OnChanged;
            mode.IsHalftoneAllowed.OnChanged += Mode_IsHalftoneAllowed_OnChanged;
            mode.IsShowIssuesIdAllowed.SetHandlerAndCall(Mode_IsShowIssuesIdAllowed_OnChanged);
            mode.OnMarkupsChanged += RefreshMarkups;
        }

        /// <summary>
        /// Markups are shown only with no pending compare load, visible markup data and loaded
        /// content; otherwise they are cleared. Clicks are enabled for opaque-only sets or for two
        /// or more markups: 1 opaque and 0 transparent gives true, 0 and 1 gives false, 0 and 2
        /// gives true.
        /// </summary>
        private void RefreshMarkups()
        {
            var clearEmptyMarkups = true;
            var isClickable = false;
            var markupsData = currentMode.markupsData;
            if (!CompareSheetLoadNotFinished.Value && markupsData.IsVisible && View.Presenter.HasContent.Value)
            {
                View.ShowMarkupsOnSheet(markupsData.opaqueMarkups, markupsData.transparentMarkups, 
                    markupsData.animateTransparentMarkups, markupsData.focusOnMarkups);
                clearEmptyMarkups = false;
                isClickable = ((markupsData.transparentMarkups.Count == 0 && markupsData.opaqueMarkups.Count > 0) || 
                               (markupsData.opaqueMarkups.Count + markupsData.transparentMarkups.Count > 1));
            }
            if (clearEmptyMarkups)
            {
                View.ClearMarkups();
            }

            View.MarkupsClickHandler.IsActive = isClickable;
        }

        /// <summary>
        /// These handlers copy one current-mode flag each into its matching mirror property.
        /// </summary>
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

        private void Mode_Is3wayToggleVisible_OnChanged(bool val)
        {
            currentModeAllowsPyre2dMode.Value = val;
        }

        private void Mode_IsHalftoneAllowed_OnChanged(bool val)
        {
            currentModeAllowsHalftone.Value = val;
        }

        private void Mode_IsShowIssuesIdAllowed_OnChanged(bool val)
        {
            currentModeAllowsIssuesId.Value = val;
        }

        private void SetMinimizedMode()
        {
            SetMode(MinimizedMode_Getter);
        }

        /// <summary>
        /// The mode is subscribed before it is returned, so SetMode receives a fully wired mode.
        /// </summary>
        private MinimizedMode MinimizedMode_Getter()
        {
            var mode = new MinimizedMode(shared);
            SubscribeForMinimizedMode(mode);
            return mode;
        }

        private void SubscribeForMinimizedMode(MinimizedMode mode)
        {
            SubscribeForMode(mode);
        }

        private void SetSplitMode(SplitMode.OpenData openData)
        {
            SetMode(() => SplitMode_Getter(openData));
        }

        /// <summary>
        /// The split mode gets the shared data and the open data, and is subscribed before SetMode
        /// activates it.
        /// </summary>
        private SplitMode SplitMode_Getter(SplitMode.OpenData openData)
        {
            var mode = new SplitMode(shared, openData);
            SubscribeForSplitMode(mode);
            return mode;
        }

        private void SubscribeForSplitMode(SplitMode mode)
        {
            SubscribeForMode(mode);
        }

        /// <summary>
        /// No selected issue or no open sheet gives null. In Mode_MarkupOpaque_VectorTransparent
        /// the result is currentSheet only when the issue's marker was created on this sheet, and
        /// null otherwise. Any other mode gives all.
        /// </summary>
        private void RequestOpenIssueTracker()
        {
            eToggleIssueMode? dataMode = null;
            var issue = MarkersList.selectedIssue;
            if (issue != null && SheetDocument != null) {
                if (shared.Pyre2dModeProp.Value == MarkupsFilterMode.Mode_MarkupOpaque_VectorTransparent) {
                    if (issue.selectedData.IsMarkerCreatedOnSheet(SheetDocument.UUID)) {
                        dataMode = eToggleIssueMode.currentSheet;
                    }
                }
                else {
                    dataMode = eToggleIssueMode.all;
                }
            }

            OnOpenIssueTrackerRequested?.Invoke(dataMode);
        }

        /// <summary>
        /// Runs on every view update: first the viewport rect check, then the mode's tick.
        /// </summary>
        private void HandleUpdate()
        {
            UpdateViewportUiRectIfNeeded();

            currentMode?.Tick();
        }

        /// <summary>
        /// The mode turns the link into open data; a null result leaves the current sheet as it is.
        /// </summary>
        private void OpenSheetFrom2DLink(Sheet2SheetLinks.SheetLinkOpenData linkOpenData)
        {
            var openData = currentMode?.GetSheetLinkOpenData(linkOpenData);
            if (openData != null) {
                Open(openData);
            }
        }

        /// <summary>
        /// Only an unloaded project, passed as null, has an effect: the filter host's current sheet
        /// is cleared.
        /// </summary>
        private static void Markers2_OnLoadedProjectChanged(ralveto.Project proj)
        {
            if (proj == null)
                issue.filter.IssueFilteringHost.Instance.SetCurrentSheet(null);
        }

        /// <summary>
        /// Pins are updated on every change while visible with a sheet. Markups refresh only when a
        /// changed issue's GUID matches a visible markup, or when all positions changed. For
        /// example, a markup edit on an issue that is not shown leaves markups alone.
        /// </summary>
        private void Markers2_OnMarkerChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
        {
            if (IsVisible && SheetDocument != null) {
                View.IssuePins.HandleMarkersChanged(changes, allIssuesPositionChanged);
                var isNeededRefreshMarkups = false;
                var issuesChangedMarkup =
                    new HashSet<string>(
                        changes.FindAll(IssueChange.IsMarkupsChanged).ConvertAll(ch => ch.issue.GuidString));
                SheetMarkupsData markupsData = currentMode.markupsData;
                if (markupsData.IsVisible) {
                    isNeededRefreshMarkups |=
                        markupsData.opaqueMarkups.Exists(mdata =>
                            issuesChangedMarkup.Contains(mdata.marker.GuidString));
                    isNeededRefreshMarkups |=
                        markupsData.transparentMarkups.Exists(mdata =>
                            issuesChangedMarkup.Contains(mdata.marker.GuidString));
                }

                if (isNeededRefreshMarkups || allIssuesPositionChanged) {
                    currentMode.RefreshMarkupsOnVisibleMarkersChanged();
                }
            }
        }

        /// <summary>
        /// When the open sheet's body changes, it is reopened with the mode's current open data and
        /// forceReload set, which takes the reload path in Open.
        /// </summary>
        private void HandleChangedSheetsBody(PooledReadonlySheetCollection sheets)
        {
            if (IsVisible == false || SheetDocument == null)
                return;

            var isAffected = sheets.list.Any(d => d.UUID == SheetDocument.UUID);
            if (isAffected) {
                var currentOpenData = currentMode?.GetCurrentOpenData();
                if (currentOpenData != null) {
                    currentOpenData.forceReload = true;
                    Open(currentOpenData);
                }
            }
        }

        /// <summary>
        /// A path change only renames; no reload happens.
        /// </summary>
        private void HandleChangedSheetsPath(PooledReadonlySheetCollection sheets)
        {
            if (IsVisible == false || SheetDocument == null)
                return;

            var isAffected = sheets.list.Any(d => d.UUID == SheetDocument.UUID);
            if (isAffected) {
                currentSheetName.Value = SheetDocument.GetFullName();
            }
        }

        /// <summary>
        /// Closing with true also tells the global context that the current sheet was removed.
        /// </summary>
        private void HandleRemovedSheets(PooledReadonlySheetCollection sheets)
        {
            if (IsVisible == false || SheetDocument == null)
                return;

            var isAffected = sheets.list.Any(d => d.UUID == SheetDocument.UUID);
            if (isAffected) {
                Close(true);
            }
        }

        /// <summary>
        /// The version-label subscription moves from the old revision to the new one, so only the
        /// current revision's label updates the UI.
        /// </summary>
        private void SetCurrentSheet(SheetRevision sheetRevision)
        {
            SheetRevision currRev = shared.SheetData;
            if (currRev != null) {
                currRev.cdeVersionLabelProp.OnChanged -= HandleCurrentVersionLabelChange;
            }

            shared.SetSheet(sheetRevision);
            currRev = shared.SheetData;
            if (currRev != null) {
                currRev.cdeVersionLabelProp.OnChanged += HandleCurrentVersionLabelChange;
            }

            RefreshCurrentSheetVersionUI();
        }

        /// <summary>
        /// A null revision is logged and ignored. The compare sheet, settings and offsets are set
        /// before the global notice, and the load goes into the compare presenter with a success
        /// handler that has no focus command.
        /// </summary>
        private void Compare(SheetRevision sheetRevisionToCompare, SheetCompare.Settings viewProps)
        {
            if (sheetRevisionToCompare == null) {
                Debug.LogError("Exception: sheetRevision == null");
                return;
            }

            SetCompareSheet(sheetRevisionToCompare);
            shared.SetCompareSettings(viewProps.modeSettings);
            shared.SetCompareOffsetPoints(viewProps.offsetPoints);
            CurrentSheetGlobalContext.Instance.HandleSheetCompareStarted(sheetRevisionToCompare, viewProps);
            loader.ISheetSuccessHandler successHandler = new loader.SheetSuccessHandler(null, null);
            Load(sheetRevisionToCompare, View.ComparePresenter, successHandler);
        }

        /// <summary>
        /// The same subscription hand-over as SetCurrentSheet, applied to the compare revision's
        /// label.
        /// </summary>
        private void SetCompareSheet(SheetRevision sheetRevision)
        {
            SheetRevision currentCompareRevision = ComparingSheetProp.Value;
            if (currentCompareRevision != null) {
                currentCompareRevision.cdeVersionLabelProp.OnChanged -= HandleCompareVersionLabelChange;
            }

            shared.SetCompareSheet(sheetRevision);

            currentCompareRevision = ComparingSheetProp.Value;
            if (currentCompareRevision != null) {
                currentCompareRevision.cdeVersionLabelProp.OnChanged += HandleCompareVersionLabelChange;
            }

            RefreshCompareSheetVersionUI();
        }

        /// <summary>
        /// Close and sheet changes pass false and keep the global compare state; user actions and
        /// open data without compare data pass true.
        /// </summary>
        private void ExitCompare(bool shouldClearGlobalState)
        {
            View.ComparePresenter.AbortLoadingAndClear(false);
            shared.SetCompareOffsetPoints(Vector2.zero);
            SetCompareSheet(null);
            View.Presenter.UnlinkCompareSheet();
            if (shouldClearGlobalState) {
                CurrentSheetGlobalContext.Instance.HandleSheetCompareExited();
            }
        }

        private void HandleCompareVersionLabelChange(string s)
        {
            RefreshCompareSheetVersionUI();
        }

        private void RefreshCompareSheetVersionUI()
        {
            RefreshVersionUI(ComparingSheetProp.Value, false);
        }

        private void HandleCurrentVersionLabelChange(string s)
        {
            RefreshCurrentSheetVersionUI();
        }

        private void RefreshCurrentSheetVersionUI()
        {
            RefreshVersionUI(shared.SheetData, true);
        }

        /// <summary>
        /// A null revision sends null name, version and cde, which empties that side of the compare
        /// controls. Revisions with a cde object show its label; the others show the label built
        /// from their database revision.
        /// </summary>
        private void RefreshVersionUI(SheetRevision data, bool isCurrent)
        {
            string name = null;
            string version = null;
            ICde cde = null;
            if (data != null) {
                name = data.sheetDoc.nn.GetFullName();
                cde = data.GetCdeObj();
                if (cde != null) {
                    version = data.cdeVersionLabelProp.Value;
                }
                else {
                    version = SheetsHelper.GetRevisionUILabel(data.dbRevision);
                }
            }

            View.SheetCompareControlsUI.SetNameAndVersion(isCurrent, name, version, cde);
        }

        private void HandleCompareControlsStateChanged(bool visible)
        {
            View.SheetCompareControlsUI.Visible = visible;
        }

        private void IsComparing_OnChanged(bool isComparing)
        {
            RefreshCompareControlsUI();
        }

        /// <summary>
        /// The offset is applied to the presenter before the global context hears of it.
        /// </summary>
        private void HandleCompareOffsetChanged(Vector2 compareOffsetPoints)
        {
            View.Presenter.SetCompareOffsetPoints(compareOffsetPoints);
            CurrentSheetGlobalContext.Instance.HandleCompareOffsetPointsChanged(compareOffsetPoints);
        }

        private void CompareControlsUI_OnClose()
        {
            ExitCompare(true);
        }

        private void CompareControlsUI_OnAlignClick()
        {
            OnOpenSheetCompareAlignRequested?.Invoke();
        }

        /// <summary>
        /// These handlers forward compare-control actions to SharedData and keep no state of their
        /// own.
        /// </summary>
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

        /// <summary>
        /// The controls UI and the presenter are both refreshed from the property's current value
        /// before the global context is notified.
        /// </summary>
        private void HandleCompareSettingsChanged(SheetCompare.ModeSettings settings)
        {
            RefreshCompareControlsUI();
            RefreshComparePresenterSettings();
            CurrentSheetGlobalContext.Instance.HandleSheetCompareSettingsChanged(settings);
        }

        private void RefreshCompareControlsUI()
        {
            View.SheetCompareControlsUI.RefreshCompareSettings(CompareSettingsProp.Value);
        }

        private void RefreshComparePresenterSettings()
        {
            View.Presenter.SetCompareSettings(CompareSettingsProp.Value);
        }

        /// <summary>
        /// For example, open data carrying a comparison with a revision starts Compare; missing
        /// compare data or a null revision exits compare and clears global compare state.
        /// </summary>
        private void ApplyCompareSettings(SheetViewerOpenData openData)
        {
            var success = false;
            if (openData.compareData != null) {
                SheetCompare.AllData compareData = openData.compareData.Value;
                SheetRevision sheetRevision = compareData.sheetRevision;
                if (sheetRevision != null) {
                    success = true;
                    Compare(sheetRevision, compareData.viewProps);
                }
            }

            if (!success) {
                ExitCompare(true);
            }
        }

        /// <summary>
        /// If the main presenter refuses to link, for image-based sheets, a warning is shown and
        /// its OK button exits compare.
        /// </summary>
        private void HandleLinkCompareSheetsChange(bool link)
        {
            if (link) {
                if (!View.Presenter.TryLinkCompareSheets(View.ComparePresenter, CompareSettingsProp.Value))
                {
                    Trace.Instance.Warning("Image based sheets don't support compare mode", UserText.OK,
                        () => { ExitCompare(true); }
                    );
                }
            }
            else {
                View.Presenter.UnlinkCompareSheet();
            }
        }

        private void HandleCompareOrderChange(bool compareToFront)
        {
            View.HandleCompareOrderChange(compareToFront);
            RefreshMarkups();
        }

        private void HistoryBack()
        {
            HistoryNavigate(false);
        }

        private void HistoryForward()
        {
            HistoryNavigate(true);
        }

        /// <summary>
        /// With no history entry, only the buttons are refreshed. Otherwise Open refreshes them
        /// itself, and the fixed viewport is then rebound to the 3D camera.
        /// </summary>
        private void HistoryNavigate(bool forward)
        {
            var openData = NavigationHistory.NavigateInComponent(forward, currentMode);
            if (openData != null) {
                Open(openData);
                TryBindToFixedViewport();
            }
            else {
                RefreshHistoryBackForwardButtons();
            }
        }

        /// <summary>
        /// The 3D camera position is mapped onto the sheet. Only when the mapping succeeds is the
        /// fixed viewport replaced; its handler passes it to View.FixUserPositionViewport, and a
        /// failed mapping keeps the previous value.
        /// </summary>
        private void TryBindToFixedViewport()
        {
            Vector3 _3dCameraPos = UnityHelpersShared.Camera3d.transform.position;
            if (SheetsHelper.TransformScenePosition2Sheet(SheetDocument, ref _3dCameraPos, out Vector2 sheetPosUV, out SheetsHelper.PortSort portSort, true))
            {
                shared.fixedViewportProp.Value = portSort.viewport;
            }
        }

        private void RefreshHistoryBackForwardButtons()
        {
            NavigationHistory.GetHistorySheetInfo(out string backSheetName, out string forwardSheetName);
            View.RefreshNavigationButtons(backSheetName, forwardSheetName);
        }
        
        /// <summary>
        /// Adds to the base shared data a fixed viewport, the links setting, and a bind-movement
        /// flag that is kept in step with the view's toggle button in both directions.
        /// </summary>
        public class SharedData : SheetBaseSharedData<SheetViewerComponent>
        {
            public readonly EventedProperty<SViewPort> fixedViewportProp = new EventedProperty<SViewPort>();
            public readonly EventedProperty<bool> bindSheetMovementTo3d = new EventedProperty<bool>(false);
            public readonly IGetEventedProperty<bool> settingsLinksVisibleProp;

            public SharedData(SheetViewerComponent view,
                IGetEventedProperty<MarkupsFilterMode> pyre2dModeProp,
                IGetEventedProperty<bool> settingsHalftone2dModeProp,
                IGetEventedProperty<bool> settingsOverlaysVisibleProp,
                IGetEventedProperty<bool> settingsShowLinksProp) :
                base(view, pyre2dModeProp, settingsHalftone2dModeProp, settingsOverlaysVisibleProp)
            {
                settingsLinksVisibleProp = settingsShowLinksProp;
                view.ToggleBindSheetMovementButton.OnIsToggledChanged += OnBindButtonClicked;
                bindSheetMovementTo3d.OnChanged += OnBindSheetMovementTo3dChanged;
            }

            private void OnBindSheetMovementTo3dChanged(bool isToggled)
            {
                view.ToggleBindSheetMovementButton.SetIsToggled(isToggled);
            }

            /// <summary>
            /// Button toggles write the flag, and flag changes set the button's toggled state, so
            /// either side can drive the other.
            /// </summary>
            private void OnBindButtonClicked(bool isToggled)
            {
                bindSheetMovementTo3d.Value = isToggled;
            }
        }
    }
}
