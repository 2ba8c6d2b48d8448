/*
 * Runs the issue-tracker screen as a singleton component that shows or hides its canvas, keeps one
 * active handler at a time, and forwards marker, chat, toolbar and mode events to that handler.
 * Open makes the screen visible and then links a handler. ActualClose acts only for the handler
 * that is current: it unlinks that handler and then hides the screen. Selection, mode and
 * marker-position changes lead to RefreshModesToolbar, which sets the visibility and enabled state
 * of the mode buttons from the selected issue. Hotkey input goes to a queue built in Awake over
 * the marker GUI, the toolbar and the mode toggles.
 */
using System;
using System.Collections.Generic;
using aux;
using ui.screens;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;
using vim;
using input2;
using input2.tools;
using System.Threading.Tasks;
using issue;
using issue.filter;

public class IssueTrackerScreen : MonoBehaviour, IToggleConsumer, IConsumer
{
    public static IssueTrackerScreen Instance => Singleton<IssueTrackerScreen>.Instance;

    public ITHandler currentHandler { get; private set; }

    [SerializeField] private IssueTrackerToolbar6 toolbar;
    
    [SerializeField] private Canvas canvas;
    /// <summary>
    /// Reads canvas.enabled. The setter does nothing when the value is unchanged, so repeated opens
    /// or closes don't restore canvases or clean markers twice. It writes flag 0 of
    /// falgsIsVisibleAndFullscreen, so that object must already exist from Awake.
    /// </summary>
    public bool Visible
    {
        get { return canvas.enabled; }
        private set
        {
            if (Visible != value)
            {
                canvas.enabled = value;
                if (value)
                {
                    // Setting pixelPerfect to false and then true while overridePixelPerfect is on
                    // makes the re-enabled canvas apply the setting anew; the override is cleared
                    // again afterwards.
                    canvas.overridePixelPerfect = true;
                    canvas.pixelPerfect = false;
                    canvas.pixelPerfect = true;
                    canvas.overridePixelPerfect = false;
                }
                // The gesture blocker follows visibility, so it intercepts gestures only while the
                // screen is shown.
                guiGestureBlocker5.IsEnabled = value;
                if (value)
                {
                    issueTrackerLayout.RestoreAllCanvases();
                    HelperV5.HackRefreshCanvasPixelPerfect(selectedIssueToolbarContainer);
                }
                else
                {
                    // Hiding resets the cursor to an arrow, disables every layout canvas and
                    // cleans the GUI markers.
                    CursorManager.SetCursor(CursorManager.CURSOR.ARROW);

                    issueTrackerLayout.DisableAllCanvases();
                    guiMarkers.Clean();
                }
                // Flag 0 is visibility and flag 1 is fullscreen (set in ToggleFullScreen); the
                // combined state reaches SuperTopToolbar through the OnChanged handler wired in
                // Awake.
                falgsIsVisibleAndFullscreen.Set(0, value, false);
            }
        }
    }

    /// <summary>
    /// Handlers attach to _VisibleProp, which is updated only in Open and ActualClose, after
    /// Visible has already changed.
    /// </summary>
    public event Action<bool> OnVisibilityChanged
    {
        add { _VisibleProp.OnChanged += value; }
        remove { _VisibleProp.OnChanged -= value; }
    }

    public IGetEventedProperty<bool> VisibleProp
    {
        get { return _VisibleProp; }
    }

    /// <summary>
    /// Starts false to match the hidden start state; it is also the first chat-visibility source
    /// given to guiMarkers in Awake.
    /// </summary>
    private readonly EventedProperty<bool> _VisibleProp = new EventedProperty<bool>(false);

    [SerializeField]
    private GameObject mainContainer;
    [SerializeField]
    public GUIGesturesHandler5 guiGestureBlocker5;

    [SerializeField]
    private IssueTracker6Layout issueTrackerLayout;

    [SerializeField]
    private GameObject selectedIssueToolbarContainer;
    
    /// <summary>
    /// Fetched from Singleton on first use and cached in a static field; once set, the cache is
    /// never refreshed.
    /// </summary>
    private static Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
                _markers2 = Singleton<Markers2>.Instance;

            return _markers2;
        }
    }

    public static GUIMarkers guiMarkers
    {
        get
        {
            if (_guiMarkers == null)
                _guiMarkers = Singleton<GUIMarkers>.Instance;

            return _guiMarkers;
        }
    }

    public static GUIMarkersList6 markersList
    {
        get
        {
            if (_markersList == null)
                _markersList = Singleton<GUIMarkersList6>.Instance;

            return _markersList;
        }
    }

    public static ToggleIssueModes issueModes
    {
        get
        {
            if (_issueModes == null)
                _issueModes = Singleton<ToggleIssueModes>.Instance;

            return _issueModes;
        }
    }

    private static Markers2 _markers2;
    private static GUIMarkers _guiMarkers;
    private static GUIMarkersList6 _markersList;
    private static ToggleIssueModes _issueModes;

    public IssueTrackerSelectDocumentPanel6 selectDocumentPanel;

    private IssueInHistory issueHistory
    {
        get { return LSingleton<IssueInHistory>.Instance; }
    }

    private FlagsAllTrue falgsIsVisibleAndFullscreen;
    
    public void ToggleFullScreen(bool fullscreen)
    {
        // Fullscreen hides the main container; the mode toolbar is re-evaluated and flag 1 is
        // updated to match.
        mainContainer.SetActive(!fullscreen);
        RefreshModesToolbar();
        falgsIsVisibleAndFullscreen.Set(1, fullscreen, false);
    }

    /// <summary>
    /// The opened-panel count feeds the width check in RefreshModesToolbar, so a change in it can
    /// show or hide the mode buttons.
    /// </summary>
    private void HandleOpenedPanelsCountChanged(int count)
    {
        RefreshModesToolbar();
    }


    private void Awake()
    {
        toolbar.Init();

        markers2.OnCurrentMarkerCommentsAdded += HandleCurrentMarkerCommentsAdded;
        markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
        markers2.OnMarkersChanged += Markers2_OnMarkerChanged;

        guiMarkers.Init();
        guiMarkers.chatIsVisibleOnScreen.SetFirst(_VisibleProp);
        guiMarkers.SetCurrentToolBar(toolbar);
        guiMarkers.markerChat.OnTexturePasted += OnTexturePastedInChat;
        guiMarkers.markerChat.OnTextureEdit += OnTextureEdit;
        guiMarkers.OnOpenedPanelsCountChanged += HandleOpenedPanelsCountChanged;

        guiMarkers.OnListStateChanged += guiMarkers_OnListStateChanged;
        guiMarkers.OnCommentClicked += SelectCommentInHistory;
        guiMarkers.OnMarkupsImageCommentClicked +=
            guiMarkers_OnMarkupsImageCommentClicked;
        toolbar.OnCreateIssue += HandleOnCreateMarker;
        toolbar.OnCreateStamp+=HandleOnCreateStamp;
        LoadedProject.OnProjectDidUnloaded += LoadedProject_OnProjectDidUnloaded;

        selectDocumentPanel.OnVisibilityChanged += SelectDocumentPanel_OnVisibilityChanged;
        issueModes.OnModeClicked += IssueModes_OnModeClicked;
        issueModes.OnMapClicked += IssueModes_OnMapClicked;
        issueModes.OnAdd3dClicked += IssueModes_OnAdd3dClicked;
        
        // Must be created before Visible is first set, because the setter writes flag 0.
        falgsIsVisibleAndFullscreen = new FlagsAllTrue(2);
        falgsIsVisibleAndFullscreen
            .OnChanged += (state) =>
        {
            Singleton<SuperTopToolbar>.Instance.forceHideOnFullScreen = state;
        };

        InitHotkeys();
        
        issueTrackerLayout.Init(guiMarkers);
        RectTransform main = (mainContainer.transform as RectTransform);
        // Raises the bottom edge of the main container by the bottom toolbar height so the content
        // sits above that toolbar.
        main.offsetMin = new UnityEngine.Vector2(main.offsetMin.x, MainBottomToolbarExpanderer.Instance.BottomToolbarHeight);
        // Starts disabled to match the hidden initial state of the screen.
        guiGestureBlocker5.IsEnabled = false;
    }

    public IGestureHandler2 GetGestureBlocker()
    {
        return guiGestureBlocker5;
    }

    public void Open(ITHandler handler)
    {
        // Visible is set before linking, so the RefreshModesToolbar call below sees the screen as
        // visible and a non-null handler.
        Visible = true;

        LinkHandler(handler);
        RefreshModesToolbar();

        _VisibleProp.Value = Visible;
    }

    /// <summary>
    /// Delegates closing to the current handler and does nothing when none is linked.
    /// </summary>
    public void CallCloseOnHandler()
    {
        currentHandler?.CloseIssueTracker();
    }

    public void ActualClose(ITHandler handler)
    {
        // Requests from any handler other than the current one are ignored. After unlinking,
        // RefreshModesToolbar returns early because currentHandler is null.
        if (currentHandler != handler) return;

        UnlinkHandler();
        RefreshModesToolbar();

        Visible = false;

        _VisibleProp.Value = Visible;
    }

    /// <summary>
    /// With a selected issue, its markup opens only when showCurrentIssue is true. Without one, the
    /// screen switches to ticket-list mode and the scene screen opens with the tracker.
    /// </summary>
    public void OpenOnSelectedIssueOrEmptyView(bool showCurrentIssue = true)
    {
        if (markersList.selectedIssueElem != null)
        {
            if (showCurrentIssue)
            {
                MarkersHelper.OpenSelectedIssueMarkup();
            }
        }
        else
        {
            Singleton<ToggleIssueModes>.Instance.ToggleOn(eToggleIssueMode.List_Tickets);
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
        }
    }

    public void FireSelectedIssueChanged()
    {
        // Sends the current selection straight to the handler, bypassing
        // guiMarkers_OnListStateChanged; only the first flag in ChangeData is true.
        currentHandler?.HandleIssueListSelectionChanged(new GUIMarkersList6.ChangeData(markersList.selectedIssueElem, markersList.selectedClashId, true, false, false, false, false, false));
    }

    /// <summary>
    /// Resets the sheet filter only when the sheet view is visible, has a document, and the filter
    /// is narrowed to exactly that sheet.
    /// </summary>
    public static void ResetSheetFilterIfComingFromSheetView()
    {
        SheetFullscreenLogic sheetLogic = LSingleton<SheetFullscreenLogic>.Instance;
        if (sheetLogic.IsVisible)
        {
            Sheet sheet = sheetLogic.SheetDocument;
            IssueFilteringHost filteringHost = LSingleton<IssueFilteringHost>.Instance;
            if (sheet != null)
            {
                if (filteringHost.IsSelectedOnlyThisSheetFilter(sheet, null))
                {
                    filteringHost.ResetSheetFilter();
                }
            }
        }
    }

    private void LinkHandler(ITHandler handler)
    {
        ChangeHandler(handler);
    }

    private void UnlinkHandler()
    {
        ChangeHandler(null);
    }

    /// <summary>
    /// The old handler is detached from the tracker and from its events before the swap; the new
    /// one then gets its visuals, subscriptions and attachment. Passing null leaves the screen with
    /// no handler.
    /// </summary>
    private void ChangeHandler(ITHandler handler)
    {
        if (currentHandler != null)
        {
            currentHandler.UnsubscribeFromIssueTracker();
            UnsubscribeFromHandler(currentHandler);
        }

        currentHandler = handler;

        ApplyCurrentHandlerVisuals();

        SubscribeForHandler(currentHandler);

        currentHandler?.SubscribeForIssueTracker();
    }

    /// <summary>
    /// With no handler, the export and stamp interactable states keep their last values, while the
    /// PDF and ruler buttons receive null connections.
    /// </summary>
    private void ApplyCurrentHandlerVisuals()
    {
        if (currentHandler != null)
        {
            RefreshExportButtonInteractable(currentHandler.IsExportButtonInteractable.Value);
            RefreshStampButtonInteractable(currentHandler.IsStampButtonInteractable.Value);
        }

        RefreshExportToPdfButton(currentHandler?.ExportToPdfButtonConnection);
        RefreshRulerButton(currentHandler?.RulerButtonConnection);
    }

    private void SubscribeForHandler(ITHandler handler)
    {
        // Removing first means a handler that is subscribed again does not get duplicate event
        // handlers.
        UnsubscribeFromHandler(handler);

        if (handler != null)
        {
            handler.IsExportButtonInteractable.OnChanged += RefreshExportButtonInteractable;
            handler.IsStampButtonInteractable.OnChanged += RefreshStampButtonInteractable;
        }
    }

    private void UnsubscribeFromHandler(ITHandler handler)
    {
        if (handler != null)
        {
            handler.IsExportButtonInteractable.OnChanged -= RefreshExportButtonInteractable;
            handler.IsStampButtonInteractable.OnChanged -= RefreshStampButtonInteractable;
        }
    }

    private void RefreshExportToPdfButton(IconButtonConnection connection)
    {
        toolbar.RefreshExportToPdfButton(connection);
    }

    private void RefreshRulerButton(IconButtonConnection connection)
    {
        toolbar.RefreshRulerButton(connection);
    }

    private void RefreshExportButtonInteractable(bool val)
    {
        toolbar.ToggleExportPDFButtonInteractable(val);
    }

    private void RefreshStampButtonInteractable(bool val)
    {
        toolbar.RefreshStampButtonInteractable(val);
    }

    /// <summary>
    /// Refreshes only when every position changed, or when the selected issue's own change moved
    /// its position or its Position3d field. For example, changes that touch only other issues,
    /// with allIssuesPositionChanged false, leave the toolbar as it is.
    /// </summary>
    private void Markers2_OnMarkerChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
    {
        bool needsUpdate = allIssuesPositionChanged;
        if (!needsUpdate)
        {
            var curissue = markersList.selectedIssue;
            if (curissue != null)
            {
                var issueChange = changes.Find(ch => ch.issue == curissue);
                if (issueChange != null)
                {
                    if (issueChange.positionChanged || issueChange.fields.HasFlag(Marker.Field.Position3d))
                        needsUpdate = true;
                }
            }
        }

        if (needsUpdate)
        {
            RefreshModesToolbar();
        }
    }
    
    /// <summary>
    /// Mode clicks are ignored while no handler is linked.
    /// </summary>
    private void IssueModes_OnModeClicked(eToggleIssueMode mode)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(mode);
            RefreshModesToolbar();
        }
    }

    private void IssueModes_OnMapClicked()
    {
        if(markersList.selectedIssue != null)
            MarkersHelper.OpenCurrentIssueInMap();
    }

    private void IssueModes_OnAdd3dClicked()
    {        
        // Starts the async 3D adjustment without awaiting it; exceptions go to
        // TaskExtensions.HandleExceptions, and the project-or-app token can cancel it.
        TaskExtensions.HandleExceptions(MarkersHelper.Adjust3dPositionFor2dIssueAsync(markersList.selectedIssue, ProjectHelperShared.ProjectOrAppCancellationToken));
    }

    private void SelectDocumentPanel_OnVisibilityChanged(bool visible)
    {
        // The arrow and the lines indicator always show opposite states.
        issueModes.sheetsIndicatorArrow.SetActive(visible);
        issueModes.sheetsIndicatorLines.SetActive(!visible);
    }

    private void LoadedProject_OnProjectDidUnloaded()
    {
        // After a project unloads, the mode toggles return to the ticket list.
        if (issueModes != null)
            issueModes.ToggleOn(eToggleIssueMode.List_Tickets);
    }

    private void OnTexturePastedInChat(ChatPastedTextureData data, ChatData inputData)
    {
        currentHandler?.HandleTexturePastedInChat(data, inputData);
    }

    private void OnTextureEdit(ChatPastedTextureData data, ChatData inputData)
    {
        currentHandler?.HandleTextureEdit(data, inputData);

    }

    private void guiMarkers_OnListStateChanged(GUIMarkersList6.ChangeData change)
    {
        // Any list change first hides the document panel. History then returns to the newly
        // selected issue, or to the clicked issue's marker when the same issue is clicked again.
        if (selectDocumentPanel.IsVisible)
        {
            selectDocumentPanel.Hide();
        }

        if (change.selectedIssueChanged)
        {
            issueHistory.ReturnToCurrentState(markersList.selectedIssue);
        }
        else if (change.sameIssueClicked && change.issue != null)
        {
            issueHistory.ReturnToCurrentState(change.issue.markerComponent);
        }

        if (currentHandler != null)
        {
            currentHandler.HandleIssueListSelectionChanged(change);

            if (change.SelectedChanged)
            {
                RefreshModesToolbar();
            }
        }
    }

    private void guiMarkers_OnMarkupsImageCommentClicked(Marker.MarkupsComment cmnt)
    {
        // Outside list mode, with a handler linked, the handler is switched to list mode before
        // the comment is selected, so the history shows it.
        if (issueModes.current != eToggleIssueMode.List_Tickets && currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(eToggleIssueMode.List_Tickets);
            SelectCommentInHistory(cmnt);
            RefreshModesToolbar();
        }
        else
        {
            SelectCommentInHistory(cmnt);
        }
    }

    private void SelectCommentInHistory(Marker.Comment cmnt)
    {
        issueHistory.SelectComment(markersList.selectedIssue, cmnt);
    }

    /// <summary>
    /// The current marker's new comments update both the GUI and the history; comments added to
    /// other markers update only the GUI.
    /// </summary>
    private void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, List<Marker.Comment> newComments)
    {
        guiMarkers.HandleCurrentMarkerCommentsAdded(marker, newComments);
        issueHistory.HandleMarkerCommentsAdded(marker);
    }

    private void HandleMarkerCommentsAdded(MarkerComponent marker)
    {
        guiMarkers.HandleMarkerCommentsAdded(marker);
    }

    #region Hotkeys

    private input2.tools.ConsumersQueueAll queue;
    
    private void HandleOnCreateMarker()
    {
        currentHandler?.HandleCreateNewIssue();
    }

    private void HandleOnCreateStamp()
    {
        currentHandler?.HandleEnterStampMode();
    }

    /// <summary>
    /// Hotkeys count as active only while the screen is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => Visible;

    private void InitHotkeys()
    {
        // Registers consumers in this order: guiMarkers, toolbar, issueModes; Consume and Fill
        // both pass through this queue.
        queue = new ConsumersQueueAll("Issue Tracker", true);
        queue.Register(guiMarkers);
        queue.Register(toolbar);
        queue.Register(issueModes);
    }
    
    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }
    
    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    #endregion Hotkeys
    
    public void RefreshModesToolbar()
    {
        // Returns early without a handler. With no selected issue, it only hides the mode buttons,
        // and the sheet, camera and 3D state stay unchanged.
        if (currentHandler == null)
            return;
        MarkerComponent mc = markersList.selectedIssue;
        if (mc == null)
        {
            issueModes.Visible = false;
            return;
        }
        // Each visible panel reserves 256 units. For example, at a width of 1920, seven panels
        // leave 128, which is more than 60, so the modes show; eight panels leave -128, so they
        // hide.
        bool hasSpaceForModes = UnityHelpersShared.ui3ScreenWidth - guiMarkers.VisiblePanelsCount() * 256f > 60f;//select document button mustn't be hidden
        issueModes.Visible = Visible && hasSpaceForModes;

        // Document mode is enabled when the issue appears on at least one sheet; the sheets
        // indicator shows only for two or more sheets.
        int sheetsCount = MarkersHelperShared.GetSheetsCountForIssue(mc, markersList.selectedClashId);
        bool isMarkerInSheets = sheetsCount > 0;
        issueModes.ToggleActive(eToggleIssueMode.Document, isMarkerInSheets);
        issueModes.sheetsIndicator.gameObject.SetActive(sheetsCount > 1);

        bool sceneLoaded = LoadedProject.HasScene();
        // A 3D position requires both a loaded scene and a camera on the selected data. Add-3D
        // appears only for sheet-created issues that may change their camera and have no 3D
        // position yet, while camera mode and the map follow has3dPosition.
        bool has3dPosition = sceneLoaded && mc.selectedData.Camera != null;
        bool isCreatedOnSheet = MarkersHelperShared.IsMarkerCreatedOnSheet(mc.selectedData);
        bool canUse3dMode = MarkersHelperShared.IsEnabled(Marker.OP.ChangeCamera, mc.selectedData);
        issueModes.ActivateAdd3dButton(sceneLoaded && canUse3dMode && isCreatedOnSheet && !has3dPosition);
        issueModes.ToggleActive(eToggleIssueMode.Camera, has3dPosition);
        issueModes.ToggleMapInteractable(has3dPosition);
    }
}
