/*
 * Drives the issue tracker while the 3D scene screen is active, and switches between the 3D view
 * and a large snapshot preview of the selected issue's markups. The constructor connects the
 * screen buttons, opens the issue tracker with this object as its handler, gives the preview its
 * gesture blockers, runs the refresh methods and builds the hotkey input queue. Selection changes,
 * mode clicks and marker updates flow into RefreshMarkups and RefreshView, which choose the
 * preview or the 3D view and show or hide the edit buttons. Edit requests are raised as events for
 * an outside owner. Close undoes the setup in a fixed order.
 */
using aux;
using input2;
using input2.tools;
using System.Collections.Generic;
using System;
using UnityEngine.Events;
using markup;
using vim;
using iGUI;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace ui.screens
{
    /// <summary>
    /// Serves as the active screen mode, an input consumer, the tracker's handler and the snapshot
    /// viewer that MarkersHelperShared draws into.
    /// </summary>
    public class SceneIssueTrackerMode : IMode, IConsumer, ITHandler, MarkersHelperShared.ISnapshotViewer
    {

        /// <summary>
        /// Each request event is raised with a null-conditional call, so having no subscriber is
        /// allowed and the request is then simply dropped.
        /// </summary>
        public event Action OnCloseIssueTracker;
        public event Action<MarkerComponent> OnEditIssue3D;
        public event Action<MarkerComponent> OnEditIssuePinPosition;
        public event Action<MarkerComponent> OnEditIssueSection;
        public event Action<MarkerComponent, ImgProps> OnEditIssueMarkup;
        public event Action<ChatPastedTextureData, issue.ChatData> OnTexturePastedInChat;
        public event Action<ChatPastedTextureData, issue.ChatData> OnAttachTextureEdit;
        public event Action OnCreateIssue;
        public event Action OnCreateStamp;
        public event Action OnRequestOpenProperties;
        public event Action OnRequestOpenMultiselectMode;

        /// <summary>
        /// Recomputed only by RefreshAllows3dToolbar: it is true when the large preview is hidden
        /// and a SceneBuilder instance exists.
        /// </summary>
        readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>();
        /// <summary>
        /// Starts false and is never changed in this class, so this mode never reports 3D walk as
        /// allowed.
        /// </summary>
        readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(false);
        IssueAppearanceLockedToggle issueAppearanceToggle = new IssueAppearanceLockedToggle();
        /// <summary>
        /// Set to false by Close before RefreshView runs, which hides the edit markup button and
        /// both toolbars whatever the issue mode is.
        /// </summary>
        private bool IsCurrentMode = true;
        Context context;
        /// <summary>
        /// Resolved through the context on every access, so the mode always works on the screen the
        /// context currently holds.
        /// </summary>
        private SceneIssueTrackerScreen view => context.sceneScreen;
        public bool IsVisible => true;

        /// <summary>
        /// Holds the margins around the 3D camera area; only RefreshCameraArea writes it.
        /// </summary>
        readonly EventedProperty<RectOffsetStruct> cameraConnection;
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;

        IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
        IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;
        public IClicks3DConnection clicks3DHandler { get; private set; }

        /// <summary>
        /// Created in InitHotkeys at the end of the constructor; both IConsumer members forward to
        /// it.
        /// </summary>
        ConsumersQueueAll queue;

        /// <summary>
        /// The export button is always reported as not interactable, and no PDF export connection
        /// is given.
        /// </summary>
        IGetEventedProperty<bool> ITHandler.IsExportButtonInteractable => aux.TypeHelperShared.FALSE_PROP;
        /// <summary>
        /// The stamp button follows whether the loaded project has a scene.
        /// </summary>
        IGetEventedProperty<bool> ITHandler.IsStampButtonInteractable => RuntimeProperties.Instance.IsLoadedProjectHasScene;
        IconButtonConnection ITHandler.ExportToPdfButtonConnection => null;
        public IconButtonConnection RulerButtonConnection { get; private set; }


        public SceneIssueTrackerMode(Context context)
        {
            this.context = context;
            cameraConnection = new EventedProperty<RectOffsetStruct>();
            RulerButtonConnection = new IconButtonConnection(TypeHelperShared.TRUE_PROP, RuntimeProperties.Instance.IsLoadedProjectHasScene, IssueTrackerToolbar6.OpenRulerIn3D);
            // The clicks handler is built before anything else so that clicks3DHandler is set
            // before the tracker is opened.
            InitClicksHandler();

            // Subscribe needs the view's buttons to exist; after it, the tracker is opened with
            // this mode as its handler.
            Subscribe();
            issueTracker.Open(this);
            // Gives the large preview the gesture handlers of the tracker, the screen's two
            // blockers, the message blocker and three popup proxies.
            view.markerLargePreview.SetGuiBlockers(new System.Collections.Generic.List<IGestureHandler2>
            { issueTracker.GetGestureBlocker(),
                view.guiGestureBlocker,
                view.guiGestureBlockerIGUI,
                IGUIMessageGestureBlocker.Instance,
                new DynamicUiGestureHandlerProxy<issue.status.SelectReplacementCustomStatusPopup>(),
                new DynamicUiGestureHandlerProxy<issue.status.CustomStatusMappingPopup>(),
                new DynamicUiGestureHandlerProxy<QR.LinkToIssuePopup>()
            });

            // Order matters: button access is set first, Refresh may switch the issue mode to
            // image, RefreshContent then lays out for the final mode, and the hotkey queue is
            // built last, before any input can reach Consume.
            RefreshEditIssueAccessability();
            Refresh();
            RefreshContent();
            InitHotkeys();
        }


        public bool IsAllowsNavigation()
        {
            return true;
        }

        public void Tick()
        {
        }

        /// <summary>
        /// If the tracker is visible in scene mode but the selected marker has no camera, or no
        /// scene is built, it falls back to image mode. For example, a selected sheet issue whose
        /// Camera is null in scene mode makes issueModes switch to image, and RefreshMarkups then
        /// opens its snapshot.
        /// </summary>
        public void Refresh()
        {
            Marker selectedMarker = null;
            if (markersList.selectedIssue != null)
            {
                selectedMarker = markersList.selectedIssue.selectedData;
            }

            if (issueTracker.Visible && issueModes.current == eToggleIssueMode.scene)
            {
                bool isIssueSheetMode = false;
                if (selectedMarker != null && selectedMarker.Camera == null)
                {
                    Debug.LogWarning("issue doesn't have 3d, switching to markup mode");
                    isIssueSheetMode = true;
                }
                if (SceneBuilder.Instance == null)
                {
                    Debug.LogWarning("scene not loaded");
                    isIssueSheetMode = true;
                }
                if (isIssueSheetMode)
                {
                    issueModes.ToggleOn(eToggleIssueMode.image);
                }
            }
            // Runs after any mode switch so that the preview, layout and 3D toolbar flag match the
            // final mode.
            RefreshMarkups();
            RefreshLayout();
            RefreshAllows3dToolbar();

            // Refits the preview to the current free area; this does nothing when the preview is
            // hidden.
            FitToScreenHandler();
        }

        public void FinishInit()
        {
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to)
        {
            return false;
        }

        /// <summary>
        /// IsCurrentMode is cleared first so RefreshView hides the mode's buttons; after
        /// unsubscribing, RefreshContent recomputes layout and camera margins with the buttons
        /// hidden, and only then is the tracker closed and the snapshot cleared.
        /// </summary>
        public void Close()
        {
            IsCurrentMode = false;
            RefreshView();
            Unsubscribe();
            RefreshContent();
            issueTracker.ActualClose(this);
            CloseSnapshotMarkups();
        }

        /// <summary>
        /// Each += here has a matching -= in UnsubscribeFromIssueTracker; adding a handler to one
        /// method without the other leaves a handler attached after close or attaches it twice.
        /// </summary>
        public void SubscribeForIssueTracker()
        {
            guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;
            guiMarkers.OnOpenedPanelsCountChanged += HandleIssueTrackerPanelsOpened;
            issueTracker.OnVisibilityChanged += RefreshLayout;
            markers2.OnMarkersChanged += markers2_OnMarkerChanged;
            markers2.OnPermissionsChanged += RefreshEditIssueAccessability;
        }

        public void UnsubscribeFromIssueTracker()
        {
            guiMarkers.OnSelectedMarkerPropsChanged -= OnSelectedMarkerPropsChanged;
            guiMarkers.OnOpenedPanelsCountChanged -= HandleIssueTrackerPanelsOpened;
            issueTracker.OnVisibilityChanged -= RefreshLayout;
            markers2.OnMarkersChanged -= markers2_OnMarkerChanged;
            markers2.OnPermissionsChanged -= RefreshEditIssueAccessability;
        }

        /// <summary>
        /// Does nothing unless the selection changed or the same issue was clicked again. A
        /// selected issue with a camera in scene mode only refreshes the buttons; any other
        /// selected issue opens its markup; a cleared selection runs RefreshMarkups, which closes
        /// the snapshot.
        /// </summary>
        public void HandleIssueListSelectionChanged(GUIMarkersList6.ChangeData change)
        {
            if (!change.SelectedChanged && !change.sameIssueClicked)
            {
                return;
            }

            RefreshEditIssueAccessability();
            if (change.issue != null)
            {
                MarkerComponent selectedIssue = change.issue.markerComponent;
                if (issueModes.current == eToggleIssueMode.scene && selectedIssue.selectedData.Camera != null)
                {
                    RefreshView();
                }
                else
                {
                    MarkersHelper.OpenSelectedIssueMarkup();
                }

            }
            else
            {
                RefreshMarkups();
            }
        }

        /// <summary>
        /// Acts only when an issue element is selected and the clicked mode differs from the
        /// current one. Each mode is opened through MarkersHelper, and the scene and sheet paths
        /// also pass the selected clash id. With no selection, the click changes nothing here.
        /// </summary>
        public void HandleIssueModeClicked(eToggleIssueMode mode)
        {
            MarkerElement6 selectedElement = markersList.selectedIssueElem;
            if (selectedElement != null && mode != issueModes.current)
            {
                MarkerComponent selectedIssue = selectedElement.markerComponent;
                if (mode == eToggleIssueMode.scene)
                {
                    MarkersHelper.OpenIn3D(selectedIssue, markersList.selectedClashId);
                }
                else if (mode == eToggleIssueMode.sheet)
                {
                    MarkersHelper.OpenMarkerSheet(selectedIssue, markersList.selectedClashId, true);
                }
                else if (mode == eToggleIssueMode.image)
                {
                    MarkersHelper.OpenSelectedIssueMarkup();
                }
            }
        }

        public void HandleTexturePastedInChat(ChatPastedTextureData data, issue.ChatData inputData)
        {
            OnTexturePastedInChat?.Invoke(data, inputData);
        }

        public void HandleTextureEdit(ChatPastedTextureData data, issue.ChatData inputData)
        {
            OnAttachTextureEdit?.Invoke(data, inputData);
        }

        public void CloseIssueTracker()
        {
            OnCloseIssueTracker?.Invoke();
        }

        public void HandleCreateNewIssue()
        {
            OnCreateIssue?.Invoke();
        }
        public void HandleEnterStampMode()
        {
            OnCreateStamp?.Invoke();
        }

        /// <summary>
        /// The preview's current props are passed only while the preview is visible; otherwise the
        /// event receives null props for the selected issue.
        /// </summary>
        public void HandleOnEditMarkup()
        {
            MarkerComponent selectedIssue = markersList.selectedIssue;
            if (selectedIssue != null)
            {
                ImgProps selectedMarkup = null;
                if (view.markerLargePreview.Visible)
                {
                    selectedMarkup = view.markerLargePreview.GetProps();
                }
                OnEditIssueMarkup?.Invoke(selectedIssue, selectedMarkup);
            }
        }

        #region contextMenu init
        /// <summary>
        /// The default clicks connection is kept in clicks3DHandler; a second click and a
        /// context-menu click both come back to this mode.
        /// </summary>
        void InitClicksHandler()
        {
            var handler = new Clicks3DConnectionDefault();
            handler.OnSecondClick += Clicks3DHandler_OnSecondClick;
            handler.OnContextMenu += Clicks3DHandler_OnContextMenu;
            clicks3DHandler = handler;
        }

        void Clicks3DHandler_OnContextMenu(Vector2 positionUI)
        {
            ContextMenuHelper.ClickAndShowContextMenu(positionUI, ContextMenuActionsGetter);
        }

        /// <summary>
        /// The two lambdas delay raising the events until a menu action is chosen, so a subscriber
        /// added later is still reached.
        /// </summary>
        List<ContextMenu_3D.DropdownActon> ContextMenuActionsGetter(Hit3D hit)
        {
            return ContextMenuHelper.Get3DMenuActions(hit, () => OnRequestOpenProperties?.Invoke(), () => OnRequestOpenMultiselectMode?.Invoke(), true);
        }

        void Clicks3DHandler_OnSecondClick()
        {
            // The strategy receives a callback that raises OnRequestOpenProperties.
            Clicks3DHelper.SecondClickStrategy(() => OnRequestOpenProperties?.Invoke());
        }
        #endregion


        #region UI callbacks
        /// <summary>
        /// The picker calls back with the chosen set. With an issue element selected, the set is
        /// stored as last used and the locked state applies the appearance change. With none
        /// selected, the locked state is entered without a change and the set is applied in
        /// blocking UI instead.
        /// </summary>
        private void ChooseAppearanceTemplate_clickCallback()
        {
            Action<AppearSet> callback = (AppearanceSet) => {
                // tree item was selected
                if (GUIMarkersList6.Instance.selectedIssueElem != null)
                {
                    AppearanceTemplatesManager.Instance.SetAppearSetAsLastUsed(AppearanceSet);
                    LSingleton<IssueAppearanceLockedState>.Instance.GoToLockedStateWithAppearanceChange();
                }
                // no tree item selected
                else
                {
                    LSingleton<IssueAppearanceLockedState>.Instance.GoToLockedStateWithNoAppearanceChange();
                    AppearanceTemplatesManager.Instance.ApplyAT_InBlokingUI(AppearanceSet, true); // select an appearance template but do not select issue in tree
                }
            };
            AppearanceSetPickerIGUI.Instance.Open(true, callback);
        }

        /// <summary>
        /// The section, 3D and pin edit callbacks all raise their event only when an issue is
        /// selected.
        /// </summary>
        private void EditSectionCube_clickCallback()
        {
            MarkerComponent selectedIssue = markersList.selectedIssue;
            if (selectedIssue != null)
            {
                OnEditIssueSection?.Invoke(selectedIssue);
            }

        }

        private void Edit3D_clickCallback()
        {
            MarkerComponent selectedIssue = markersList.selectedIssue;
            if (selectedIssue != null)
            {
                OnEditIssue3D?.Invoke(selectedIssue);
            }
        }

        private void EditPinPosition_clickCallback()
        {
            MarkerComponent selectedIssue = markersList.selectedIssue;
            if (selectedIssue != null)
            {
                OnEditIssuePinPosition?.Invoke(selectedIssue);
            }
        }
        #endregion

        #region main

        /// <summary>
        /// Every listener added here must be removed in Unsubscribe, because Close relies on that
        /// to detach the mode from the view.
        /// </summary>
        void Subscribe()
        {
            view.zoomIn.onClick.AddListener(ZoomInHandler);
            view.zoomOut.onClick.AddListener(ZoomOutHandler);
            view.fitToScreen.onClick.AddListener(FitToScreenHandler);

            view.chooseAppearanceTemplate.onClick.AddListener(ChooseAppearanceTemplate_clickCallback);
            // The toggle keeps the two appearance buttons connected until Disconnect is called in
            // Unsubscribe.
            issueAppearanceToggle.Connect( view.useCurrentAppearance, view.useIssueAppearance);


            view.editMarkup.onClick.AddListener(HandleOnEditMarkup);
            view.edit3D.onClick.AddListener(Edit3D_clickCallback);
            view.editSectionCube.onClick.AddListener(EditSectionCube_clickCallback);
            view.editPinPositionBtn.onClick.AddListener(EditPinPosition_clickCallback);
            collaborationPanel.onVisibilityChanged += CollaborationAdminPanelViewChanged;
        }

        void Unsubscribe()
        {
            view.zoomIn.onClick.RemoveListener(ZoomInHandler);
            view.zoomOut.onClick.RemoveListener(ZoomOutHandler);
            view.fitToScreen.onClick.RemoveListener(FitToScreenHandler);
            view.chooseAppearanceTemplate.onClick.RemoveListener(ChooseAppearanceTemplate_clickCallback);
            issueAppearanceToggle.Disconnect();
            view.editMarkup.onClick.RemoveListener(HandleOnEditMarkup);
            view.edit3D.onClick.RemoveListener(Edit3D_clickCallback);
            view.editSectionCube.onClick.RemoveListener(EditSectionCube_clickCallback);
            view.editPinPositionBtn.onClick.RemoveListener(EditPinPosition_clickCallback);
            collaborationPanel.onVisibilityChanged -= CollaborationAdminPanelViewChanged;
        }

        /// <summary>
        /// RefreshView runs first so that layout and camera margins are computed after the button
        /// states are settled.
        /// </summary>
        void RefreshContent()
        {
            RefreshView();
            RefreshLayout();
            RefreshCameraArea();
        }

        /// <summary>
        /// Shows the issue snapshot only when the tracker is visible, an issue is selected and the
        /// mode is image, passing this object as the viewer; in every other case the preview is
        /// closed. RefreshView always runs afterwards so the buttons follow the new preview state.
        /// </summary>
        void RefreshMarkups(bool allowSyncCommentsRequest = true)
        {
            MarkerComponent selectedIssue = markersList.selectedIssue;
            if (issueTracker.Visible && selectedIssue != null && issueModes.current == eToggleIssueMode.image)
            {
                MarkersHelperShared.ShowIssueSnapshotStrategy(selectedIssue, this, allowSyncCommentsRequest);
            }
            else
            {
                CloseSnapshotMarkups();
            }
            RefreshView();
        }

        /// <summary>
        /// Comments that loaded for an issue that is no longer selected, or loaded while not in
        /// image mode, are ignored, so a late result cannot replace the current preview.
        /// </summary>
        public void HandleCommentsLoadedForSheetIssue(MarkerComponent wasIssue, bool allowSyncCommentsRequest)
        {
            MarkerComponent selectedIssue = markersList.selectedIssue;
            if (selectedIssue != null && wasIssue == selectedIssue && issueModes.current == eToggleIssueMode.image)
            {
                RefreshMarkups(allowSyncCommentsRequest);
            }
        }

        /// <summary>
        /// Reads selectedIssue without a null check, so it may only be called while an issue is
        /// selected.
        /// </summary>
        public void ShowMarkupOnSnapshot()
        {
            ToggleMarkerPreviewVisible(true);
            MarkerComponent selectedIssue = markersList.selectedIssue;
            var pack = selectedIssue.selectedMarkups.markupsOverTexture;
            var comment = selectedIssue.selectedComment;
            view.markerLargePreview.Refresh(selectedIssue, pack, comment, GetFitRect());
        }
        public void ShowOnlySnapshot(MarkerComponent issue, vim.Marker.MarkupsComment comment)
        {
            ToggleMarkerPreviewVisible(true);
            view.markerLargePreview.ShowOnlySnapshot(issue, comment);
        }
        public void ShowNoIssueSnapshot()
        {
            ToggleMarkerPreviewVisible(true);
            view.markerLargePreview.ShowNoIssueSnapshot();
        }

        /// <summary>
        /// Hiding the preview also hides the zoom buttons and lets the 3D toolbar come back.
        /// </summary>
        public void CloseSnapshotMarkups()
        {
            ToggleMarkerPreviewVisible(false);
            view.markerLargePreview.Clear();
        }

        /// <summary>
        /// The panel count changes the right margin, so both the toolbar layout and the camera area
        /// are recomputed.
        /// </summary>
        void HandleIssueTrackerPanelsOpened(int obj)
        {
            RefreshLayout();
            RefreshCameraArea();
        }

        /// <summary>
        /// The top margin is 48 + 33 = 81 and the bottom margin is 33, plus 48 while the
        /// collaboration panel is visible. For example, with the tracker visible, two panels open
        /// and the collaboration panel shown, the offsets are left 0, right 512, top 81 and bottom
        /// 81.
        /// </summary>
        void RefreshCameraArea()
        {
            int leftMargin = 0;
            int topMargin = 48;
            int rightMargin = 0;
            int bottomMargin = 0;
            topMargin += 33;
            bottomMargin = 33;
            if (collaborationPanel.Visible)
            {
                bottomMargin += 48;
            }
            rightMargin = GetIssueTrackerRightMargin();
            cameraConnection.Value = new RectOffsetStruct(leftMargin, rightMargin, topMargin, bottomMargin);
        }

        /// <summary>
        /// Takes a bool only to match the signature of the tracker's visibility event; the value
        /// itself is ignored.
        /// </summary>
        public void RefreshLayout(bool vis)
        {
            RefreshLayout();
        }

        /// <summary>
        /// Sets which buttons are shown, while RefreshEditIssueAccessability sets whether they can
        /// be clicked. Edit markup needs the current mode, an over-texture marker and markers
        /// enabled. 3D and section editing need an over-texture marker not created on a sheet. Pin
        /// editing needs a sheet-created marker that has a camera.
        /// </summary>
        void RefreshView()
        {
            Marker markerData = markersList.GetSelectedNotHistoryIssueData();
            view.editMarkup.gameObject.SetActive(IsCurrentMode && markerData != null && MarkersHelperShared.IsOverTexture(markerData) && markers2.IsMarkersEnabled());
            view.markupIssueTrackerToolbar.gameObject.SetActive(IsCurrentMode && issueModes.current == eToggleIssueMode.image);
            view.sceneIssueTrackerToolbar.gameObject.SetActive(IsCurrentMode && issueModes.current == eToggleIssueMode.scene && SceneLoader.IsLoaded);
            bool is3dApperatureAvailable = markerData != null && !MarkersHelperShared.IsMarkerCreatedOnSheet(markerData) && MarkersHelperShared.IsOverTexture(markerData);
            view.edit3D.gameObject.SetActive(is3dApperatureAvailable);
            view.editSectionCube.gameObject.SetActive(is3dApperatureAvailable);
            bool isEditPosButtonAvailable = (markerData?.Camera != null && MarkersHelperShared.IsMarkerCreatedOnSheet(markerData));
            view.editPinPositionBtn.gameObject.SetActive(isEditPosButtonAvailable);

            RefreshAllows3dToolbar();
        }

        /// <summary>
        /// Only the right side is padded, so both toolbars and the preview stay clear of the
        /// tracker panels.
        /// </summary>
        void RefreshLayout()
        {
            var rightMargin = GetIssueTrackerRightMargin();
            RectOffset layoutPadding = new RectOffset(0, rightMargin, 0, 0);
            view.markupIssueTrackerToolbar.padding = layoutPadding;
            view.sceneIssueTrackerToolbar.padding = layoutPadding;
            view.markerLargePreview.SetMarginFromRight(rightMargin);
        }

        /// <summary>
        /// Gives 256 per visible tracker panel, and 0 while the tracker is hidden; for example,
        /// three visible panels give 768.
        /// </summary>
        int GetIssueTrackerRightMargin()
        {
            int rightMargin = 0;
            if (issueTracker.Visible)
            {
                rightMargin = guiMarkers.VisiblePanelsCount() * 256;
            }

            return rightMargin;
        }

        /// <summary>
        /// Every edit button first needs the EditMarkup permission on the selected non-history
        /// issue. The 3D and section buttons also need a loaded scene and a marker not created on a
        /// sheet, while the pin button needs a loaded scene and a sheet-created marker, so the two
        /// groups are never enabled together.
        /// </summary>
        void RefreshEditIssueAccessability()
        {
            Marker authorMarker = markersList.GetSelectedNotHistoryIssueData();
            bool isMarkupEditAvailable = authorMarker != null && MarkersHelperShared.IsEnabled(vim.Marker.OP.EditMarkup, authorMarker);
            view.editMarkup.interactable = isMarkupEditAvailable;

            bool isSceneIndependent = isMarkupEditAvailable && SceneLoader.IsLoaded && authorMarker != null && !MarkersHelperShared.IsMarkerCreatedOnSheet(authorMarker);
            view.edit3D.interactable = isSceneIndependent;
            view.editSectionCube.interactable = isSceneIndependent;

            bool isEditPosButtonAvailable = isMarkupEditAvailable && SceneLoader.IsLoaded && authorMarker != null && MarkersHelperShared.IsMarkerCreatedOnSheet(authorMarker);
            view.editPinPositionBtn.interactable = isEditPosButtonAvailable;
        }

        /// <summary>
        /// Acts only with an issue selected. A change to all issue positions always refreshes the
        /// markups; otherwise a markup change refreshes them and a scene-view change reapplies the
        /// view with lock and camera fly, and both can happen for one update.
        /// </summary>
        void markers2_OnMarkerChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
        {
            if (markersList.selectedIssue != null)
            {
                if (allIssuesPositionChanged)
                {
                    RefreshMarkups();
                }
                else
                {
                    if (MarkersHelperShared.HasMarkupChange(changes, markersList.selectedIssue))
                    {
                        RefreshMarkups();
                    }
                    if (MarkersHelperShared.IsChangedSceneView(markersList.selectedIssue, changes))
                    {
                        MarkersHelper.SetCurrentMarkerView_WithBlockerUI(issue.ApplyIssueView.ViewByLockAndCameraFly(), null);
                    }
                }
            }
        }
        #endregion

        #region snapshot viewer

        /// <summary>
        /// The zoom buttons are shown and hidden together with the preview, so they never appear
        /// without something to zoom.
        /// </summary>
        void ToggleZoomPanels(bool enabled)
        {
            view.zoomIn.gameObject.SetActive(enabled);
            view.zoomOut.gameObject.SetActive(enabled);
            view.fitToScreen.gameObject.SetActive(enabled);
        }

        /// <summary>
        /// The preview's visibility feeds Allows3dToolbar, so the flag is recomputed every time the
        /// preview is shown or hidden.
        /// </summary>
        void ToggleMarkerPreviewVisible(bool enabled)
        {
            ToggleZoomPanels(enabled);
            view.markerLargePreview.Visible = enabled;
            RefreshAllows3dToolbar();
        }

        #endregion
        void RefreshAllows3dToolbar()
        {
            Allows3dToolbar.Value = !view.markerLargePreview.Visible && (SceneBuilder.Instance != null);
        }

        /// <summary>
        /// The zoom and fit handlers do nothing while the preview is hidden.
        /// </summary>
        void ZoomInHandler()
        {
            if (view.markerLargePreview.Visible)
            {
                view.markerLargePreview.ZoomIn();
            }
        }
        void ZoomOutHandler()
        {
            if (view.markerLargePreview.Visible)
            {
                view.markerLargePreview.ZoomOut();
            }
        }
        void FitToScreenHandler()
        {
            if (view.markerLargePreview.Visible)
            {
                view.markerLargePreview.Fit(GetFitRect());
            }
        }

        /// <summary>
        /// Leaves 33 at the top, 130 at the bottom and 256 per visible panel at the right. For
        /// example, on a 1920 by 1080 screen with one panel visible, the rect is x 0, y 33, width
        /// 1664 and height 917.
        /// </summary>
        Rect GetFitRect()
        {
            int bottomMargin = 130;
            int topMargin = 33;
            int rightMargin = 0;
            if (issueTracker.Visible)
            {
                rightMargin = guiMarkers.VisiblePanelsCount() * 256;
            }

            return new Rect(0, topMargin, UnityHelpersShared.ui3ScreenWidth - rightMargin, UnityHelpersShared.ui3ScreenHeight - bottomMargin - topMargin);
        }

        /// <summary>
        /// Any change to the selected marker's props can change permissions, so button access is
        /// recomputed.
        /// </summary>
        void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
        {
            RefreshEditIssueAccessability();
        }

        /// <summary>
        /// The collaboration panel adds 48 to the bottom margin while it is visible, so the camera
        /// area is recomputed when it opens or closes.
        /// </summary>
        void CollaborationAdminPanelViewChanged(bool value)
        {
            RefreshCameraArea();
        }

        /// <summary>
        /// Input first goes to a consumer that forwards it to the issue tracker, then to the hotkey
        /// triggers for ESC unselect and hide/unhide. The switchback trigger is added only on
        /// platforms that support it.
        /// </summary>
        void InitHotkeys()
        {
            CustomConsumer toIssueTracker = new CustomConsumer(null,
                (IReusableData data) =>
                {
                    Input2.Consume(data, issueTracker);
                },
                (Input2Log log) =>
                {
                    Input2.Fill(log, issueTracker);
                });
            List<TriggerData> triggers = new List<TriggerData> { Input2.GetTrigger_ESC_UnselectAll(), Input2.GetTrigger_HideUnhideSelected() };
            if (Input2.IsSwitchbackPlatform)
            {
                triggers.Add(Input2.GetTrigger_Switchback());
            }
            TriggersContainer consumeHotkeys = new TriggersContainer("", triggers);

            queue = new ConsumersQueueAll(nameof(SceneIssueTrackerMode), true);
            queue.Register(toIssueTracker);
            queue.Register(consumeHotkeys);
        }

        /// <summary>
        /// Both IConsumer members forward to the queue built in InitHotkeys.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }
        /// <summary>
        /// These are looked up at every access, so each call uses the current singleton and static
        /// instances.
        /// </summary>
        Markers2 markers2 => Markers2.Instance;
        IssueTrackerScreen issueTracker => IssueTrackerScreen.Instance;
        GUIMarkers guiMarkers => IssueTrackerScreen.guiMarkers;
        GUIMarkersList6 markersList => IssueTrackerScreen.markersList;
        ToggleIssueModes issueModes => IssueTrackerScreen.issueModes;
        collaboration.iGUICollaborationAdminPanelWindow collaborationPanel => aux.Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance;
    }
}
