/*
 * Implements IPlatformSpecific by forwarding each call to the application's singleton screens,
 * controllers and static helpers, so that shared code reaches platform features through one
 * interface. Most members are one-line delegations to Singleton<T>.Instance,
 * LSingleton<T>.Instance or static classes. The few with logic guard their inputs, pick screen
 * states from FeaturesController.CurrentState, or compute values such as the camera pivot position
 * and the dropdown safe area. The only instance state is bottomToolbarWasActive. It carries the
 * bottom toolbar's visibility from the pre-screenshot call of ToggleViewOnScreenshot to the
 * post-screenshot call, so those calls are meant to come in pairs, false first.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using ClashDetection;
using application.logic;
using aux;
using @async;
using static ClashHelperShared;
using settings;
using ui.screens;
using ui;
using ui5;
using UnityEngine;
using ralveto;
using vim;
using V50;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;
using CyteMex;
using DorviLin;
using embedded_viewer;
using integration;
using integration.procore;
using issue.status;
using Chat;
using documents.v2;
using cde;
using cde.homefolder;
using cde.maingallery;
using Vector3 = UnityEngine.Vector3;
using Context = vim.AppOp.Context;
using com.evvirel.shared.Runtime;

/// <summary>
/// Platform-dependent part of some component.
/// </summary>
public class PlatformSpecific : IPlatformSpecific {

    #region ClashDetection
    /// <summary>
    /// Each member in this region reads through
    /// LSingleton&lt;RuntimeClashViewSettingsController&gt;.Instance on every access, and nothing
    /// is cached in this class, so callers always get what the controller holds at that moment.
    /// </summary>
    public Dictionary<string, Color32> stringMeta2color =>
      LSingleton<RuntimeClashViewSettingsController>.Instance.stringMeta2color;

    public Dictionary<SGrid, Color32> gridMeta2color =>
      LSingleton<RuntimeClashViewSettingsController>.Instance.gridMeta2color;

    public bool IsProprtyColorsCacheValid =>
      LSingleton<RuntimeClashViewSettingsController>.Instance.IsProprtyColorsCacheValid;

    public bool IsAppearanceColorsCacheValid =>
      LSingleton<RuntimeClashViewSettingsController>.Instance.IsAppearanceColorsCacheValid;

    public OtherClashesColor OtherClashesColor =>
      LSingleton<RuntimeClashViewSettingsController>.Instance.OtherClashesColor;

    /// <summary>
    /// These setters pair with the IsProprtyColorsCacheValid and IsAppearanceColorsCacheValid
    /// getters above, and they write to the same controller instance that the getters read from.
    /// </summary>
    public void SetIsProprtyColorsCacheValid(bool value) {
      LSingleton<RuntimeClashViewSettingsController>.Instance.SetIsProprtyColorsCacheValid(value);
    }

    public void SetIsAppearanceColorCacheValid(bool value) {
      LSingleton<RuntimeClashViewSettingsController>.Instance.SetIsAppearanceColorCacheValid(value);
    }

    public RuntimeClashViewSettings GetRuntimeClashViewSettings() {
      return LSingleton<RuntimeClashViewSettingsController>.Instance.GetRuntimeClashViewSettings();
    }
    #endregion

    /// <summary>
    /// Counts as in progress when the current screen state is a progress state or when the
    /// foreground AppOpQueue has at least one operation executing; either condition alone is
    /// enough.
    /// </summary>
    public bool IsInProgress() {
      return TypeHelper.IsProgressState(FeaturesController.Instance.CurrentState) ||
        AppOpQueue.Foreground.Executing > 0;
    }

    public bool CanSendStatistic() {
      // In navigation mode, statistics are refused before the screen state is even looked at.
      if (NavigationManager.IsThisNavigationMode)
        return false;
      // Only the two progress screens block sending; every other state, including MAP_SCREEN and
      // MEASSAGE_BOX, falls through to true.
      switch (Singleton<FeaturesController>.Instance.CurrentState) {
        case ScreensEnum.PROGRESS_SCREEN:
        case ScreensEnum.TASK_PROGRESS_SCREEN:
          return false;
      }
      return true;
    }

    /// <summary>
    /// Unity only stops a coroutine through the MonoBehaviour that started it, so this works for
    /// coroutines started on the AppEntryPointBase instance.
    /// </summary>
    public void StopCoroutine(Coroutine crt) {
      Singleton<AppEntryPointBase>.Instance.StopCoroutine(crt);
    }

    public void ChangeChildRaycastersToVR(GameObject gameObject) {
      Singleton<VR_UI5Transform>.Instance.ChangeChildRaycastersToVR(gameObject);
    }

    public void ChangeCanvasRaycastersToVr(Canvas canvas) {
      Singleton<VR_UI5Transform>.Instance.ChangeCanvasRaycasterToVR(canvas);
    }

    public void HandleTurnSheetTo2D(CdeFileLink cdeLink, string filePath, string filename) {
      // An empty path or file name returns silently: no statistic is recorded and no import
      // starts.
      if (string.IsNullOrEmpty(filePath) || 
        string.IsNullOrEmpty(filename))
        return;
      // The statistic is recorded before the import is requested, so it counts every request that
      // passes the empty-input guard.
      Statistics.AddStat(vim.StatActionType.btn_cde_gallery_turn_sheet_to_2d_evvirel);
      var data = new SheetsImportFileData(filePath, cdeLink, filename);
      // The single file is wrapped in a one-element list and passed with a null target sheet and a
      // null target path, unlike CDE_ImportOrLinkCdeSheets below, where the caller supplies both.
      Singleton<SheetsImport>.Instance.ImportOrLinkCdeSheets(new List<SheetsImportFileData> { data }, 
        null, null);
    }

    public void CDE_ImportOrLinkCdeSheets(List<SheetsImportFileData> filesData, Project.Sheet targetSheet, List<string> targetPath) {
      Singleton<SheetsImport>.Instance.ImportOrLinkCdeSheets(filesData, targetSheet, targetPath);
    }

    #region CameraShare
    public IEnumerable<IHasEmbeddedViewer> Convert2CallerHolder(Marker marker, Marker.Comment cmnt) {
      return IssueChatHelper.Convert2CallerHolder(marker, cmnt);
    }

    public void SetCameraTransformation(Vector3 position, Vector3 forward, Vector3 up) {
      // This overload passes recievedFromCameraShare as false, so the call always takes the
      // AdvancedCameraShared rotation branch and never the VR arrow update.
      SetCameraTransformation(position, forward, up, false);
    }

    public void SetCameraTransformation(
        Vector3 position, Vector3 forward, Vector3 up, bool recievedFromCameraShare, bool fromAR = false) {
      // A NaN or infinite x coordinate logs an error and returns at once, so neither the rotation
      // nor the pivot position is changed.
      if (float.IsNaN(position.x) || float.IsInfinity(position.x)) {
        Debug.LogError("Exception: camera position contains NAN");
        return;
      }

      // Camera-share data in an active VR session does not rotate the camera. Instead, the
      // normalized direction vectors place the share arrow on the slave canvas, and that arrow's
      // world-to-screen position drives the arrow overlay. In every other case, the rotation goes
      // to AdvancedCameraShared.
      if (recievedFromCameraShare && VRManagerShared.Active) {
        forward.Normalize();
        up.Normalize();
        var arrowPos = UnityHelpers.cameraShareSlaveCanvas.UpdatePos(position, forward);
        Vector3 convertedPosition = UnityHelpersShared.Camera3d.WorldToScreenPoint(arrowPos);
        UnityHelpers.arrowsShareSlaveCanvas.UpdatePosition(convertedPosition, forward);
      } else {
        Singleton<AdvancedCameraShared>.Instance.SetCameraRotation(forward, up);
      }


      //Move Camera Position
      Vector3 camhead = UnityHelpersShared.CameraHead.localPosition + UnityHelpersShared.Camera3d.transform.localPosition *
                           UnityHelpersShared.CameraHead.localScale.x;

      Transform pivot = Singleton<AdvancedCameraShared>.Instance.transform;
      
      // Moves the pivot so that the rotated and scaled camera offset lands on the requested
      // position. Example with identity rotation, pivot scale (2,2,2), camhead (0,1.5,0) and
      // position (10,3,0): the offset becomes (0,3,0), so the pivot goes to (10,0,0).
      // pivot.localRotation is read after the rotation branch above has run.
      pivot.position = position - Vector3.Scale(pivot.localRotation * camhead, pivot.localScale);
    }
    #endregion

    public void SwitchbackIssue(Marker marker, ClashPair? clashId, bool focusCADWindow, bool moveCamera, Marker.CameraTransform camera = null) {
      SwitchbackHelper.SwitchbackIssue(marker, clashId, focusCADWindow, moveCamera, camera);
    }

    public MarkerComponent MarkersList_GetSelectedIssue() {
      return Singleton<GUIMarkersList6>.Instance.selectedIssue;
    }

    public ClashPair? MarkersList_GetSelectedClashID() {
      return Singleton<GUIMarkersList6>.Instance.selectedClashId;
    }

    public void ObjectsTree_ExpandToCurrentSelection() {
      LSingleton<ObjectsTree>.Instance.ExpandToCurrentSelection();
    }

    public void ObjectsTree_HandleUserSelectedElementInScene(List<ralveto.Project.Props5.EntityID> path) {
      LSingleton<ObjectsTree>.Instance.HandleUserSelectedElementInScene(path);
    }

    public bool IsIglooBridgeActiveAndStateIsViewerControler() {
      return ViewerIglooControllerBridge.IsActiveAndIgooControlsNavigation();
    }

    public bool IsAnyElementHovered => UIHelper.IsAnyElementHovered;

    public bool IsMouseOutsideWindow => InputHelper.IsMouseOutsideWindow;

    /// <summary>
    /// Sheets-to-2D and multi-export share RunProgressInternal1, so both hand their process to
    /// ProgressScreenController.QueueProcess with no extra setup.
    /// </summary>
    public void CDE_RunProgressSheetsTo2D(IEnumerableProcess process) {
      RunProgressInternal1(process);
    }

    public void CDE_RunProgressMultiExport(IEnumerableProcess process) {
      RunProgressInternal1(process);
    }

    void RunProgressInternal1(IEnumerableProcess process) {
      ProgressScreenController.Instance.QueueProcess(process);
    }

    /// <summary>
    /// Sets the static operation name and information on ProgressScreen before passing the
    /// float-yielding process to ProgressScreen.Run. RunProgress_ExportAttachmentAsImage below has
    /// the same body, so the two differ only by name.
    /// </summary>
    public void RunProgress_GenerateFtsDataForAllEvvirelSheets(
        string operationName, string information, IEnumerable<float> process,
        Action<UserDecisionEnum> errorHandler, Action<IEnumerableProcess> finishAction, bool isCloseButtonEnabled) {
      ProgressScreen.OperationName = operationName;
      ProgressScreen.Information = information;
      RunProgressInternal2(process, errorHandler, finishAction, isCloseButtonEnabled);
    }


    public void RunProgress_ExportAttachmentAsImage(
        string operationName, string information, IEnumerable<float> process,
        Action<UserDecisionEnum> errorHandler, Action<IEnumerableProcess> finishAction, bool isCloseButtonEnabled) {
      ProgressScreen.OperationName = operationName;
      ProgressScreen.Information = information;
      RunProgressInternal2(process, errorHandler, finishAction, isCloseButtonEnabled);
    }

    /// <summary>
    /// Leaves the current screen through FeaturesController.RevertState(true), the same call that
    /// RevertScreen makes, but this one ignores the bool result.
    /// </summary>
    public void OnImageExportFinished() {
      Singleton<FeaturesController>.Instance.RevertState(true);
    }

    void RunProgressInternal2(
        IEnumerable<float> process,
        Action<UserDecisionEnum> errorHandler, Action<IEnumerableProcess> finishAction,
        bool isCloseButtonEnabled) {
      ProgressScreen.Run(process, errorHandler, finishAction, isCloseButtonEnabled);
    }

    /// <summary>
    /// Delegates unchanged to ui3TaskProgressController. The defaults are an empty information
    /// text, zero progress and an abortable operation.
    /// </summary>
    public Task<bool> OpenProgressStateAsync(
        string localizedOperationName, string localizedInformation = "", float progress = 0, bool isAbortable = true) {
      return ui3TaskProgressController.OpenProgressStateAsync(
                               localizedOperationName, localizedInformation, progress, isAbortable);
    }

    public Task<(CancellationToken, IProgressMiddle)> CreateMiddleProgress(
        Context context, Func<IInteractablePresenter, IProgressMiddle> progressMiddleCreator) 
      => ui3TaskProgressController.CreateMiddleProgress(context, progressMiddleCreator);

    public void ChangeStateAfterReload3dSceneIsDone() {
      // When SceneLoader.Instance is null, the null-conditional gives null, which is not Loaded. A
      // missing loader is therefore handled like an unfinished load, and the previous state is
      // restored.
      if (SceneLoader.Instance?.SceneState != SceneLoader.StateEnum.Loaded) {
        Singleton<FeaturesController>.Instance.RevertState(true);
        return;
      }

      // With a loaded scene, the target screen depends on the connection role: a connected slave
      // user gets OBSERVER_SCREEN, and everyone else gets SCENE_SCREEN.
      if (Scene3DHelper.IsUserConnectedAndUserIsSlave())
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.OBSERVER_SCREEN;
      else
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
    }

    public void AppearanceProfiler_AddVisualOperations_WithBlockerUI(
        List<SceneBuilder.VisualOperation> vops, bool preserveCurrentSelection) {
      AppearanceProfilerController.Instance.AddVisualOperations_WithBlockerUI(vops, preserveCurrentSelection);
    }

    public bool CanShowOribitUIOnStandalone() {
      // True only in navigation mode with the Rotate sub-mode; any other sub-mode, or not being in
      // navigation mode, gives false.
      return NavigationManager.IsThisNavigationMode &&
          NavigationManager.SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
    }

    public bool IsInMapState() {
      return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
    }

    public bool IsIssuesAppearanceLocked() {
      return LSingleton<IssueAppearanceLockedState>.Instance.Value;
    }


    #region SheetScreen
    public void OpenSheet(string UUID) {
      // Both overloads take the mode from the static SheetFullscreenLogic.lastModeType; the second
      // one also sets a focus command aimed at the given rect.
      var args = new SheetOpenData(UUID, SheetFullscreenLogic.lastModeType);
      LSingleton<SheetFullscreenLogic>.Instance.Open(args);
    }

    public void OpenSheet(string UUID, Rect rect) {
      var args = new SheetOpenData(UUID, SheetFullscreenLogic.lastModeType);
      args.focusCommand = AnySheetPresenter.FocusCommand.FocusOnRect(rect);
      LSingleton<SheetFullscreenLogic>.Instance.Open(args);
    }
    #endregion


    public void ExportSheetToPdf(Project.Sheet sheet) {
      var sheetToExport = new SheetExport.Handler();
      // The export options are fixed: every issue is included and the page format is A0, and the
      // caller cannot change either.
      var options = new ExportToPdfOptions() {
          issuesIncluded = ExportToPdfOptions.IssuesIncluded.ALL,
          pdfFormat = ExportToPdfOptions.PDFFormat.A0
      };

      sheetToExport.Export(sheet, options);
    }

    public void OpenSheetFromEmbeddedViewer(string sheetDocUuid) {
      // Unlike OpenSheet, this always opens in NORMAL mode and ignores lastModeType.
      LSingleton<SheetFullscreenLogic>.Instance.Open(new SheetOpenData(sheetDocUuid, SheetOpenData.Mode.NORMAL));
    }

    public FtsData GetFtsData() {
      // The search string is passed on only when search-by-content is enabled; otherwise the
      // result has IsFilterEnabled false and String left at its default.
      if (Singleton<DocumentsGallery2>.Instance.FilterCore.SearchByContentEnabled.Value) {
        return new FtsData() {
            IsFilterEnabled = true,
            String = Singleton<DocumentsGallery2>.Instance.FilterCore.SearchString
        };
      }

      return new FtsData() { IsFilterEnabled = false };
    }

    public IClusterRadiusLogic GetIssueClusterRadiusLogic() {
      return Singleton<BottomToolbar_ui7>.Instance.GetClusterRadiusLogic();
    }

    /// <summary>
    /// Remembers whether the bottom toolbar was visible when a capture began. It is written only by
    /// the false call of ToggleViewOnScreenshot and read by the next true call, so an unpaired true
    /// call uses the last stored value, which is false before any capture.
    /// </summary>
    private bool bottomToolbarWasActive;

    /// <summary>
    /// Called with false before the capture and with true after it. Overlays (crosshair, markers,
    /// toasts, toolbars) are hidden for the capture. Markers, the top toolbar and a bottom toolbar
    /// that was shown are restored afterwards, but the hidden toast is not turned back on here.
    /// </summary>
    public void ToggleViewOnScreenshot(bool finishedScreenshot) {
      ViewerIglooControllerBridge igloo = Singleton<ViewerIglooControllerBridge>.Instance;
      // The crosshair and VR handlers receive finishedScreenshot as it is, while the markers
      // receive its negation, which is true while capturing.
      if (ViewerIglooControllerBridge.IsActive)
        igloo.ToggleCrosshair(finishedScreenshot);
      if (VRManagerShared.Active)
        VRManagerShared.Instance.HandleScreenshot(finishedScreenshot);
            
      Singleton<Markers2>.Instance.ToggleMarkersForScreenShot(!finishedScreenshot);
      if (!finishedScreenshot) {
        Notifications.ToastNotificationManager.Instance.HideCurrent();
        // The toolbar's visibility is saved before it is switched off. The true call then restores
        // the toolbar only if it was visible, so a toolbar that was already hidden stays hidden.
        bottomToolbarWasActive = BottomToolbar_ui7.Instance.IsActive;
        BottomToolbar_ui7.Instance.IsActive = false;
      } else if (bottomToolbarWasActive) {
        BottomToolbar_ui7.Instance.IsActive = true;
      }

      // forceHideOnScreenShot is true during the capture and false afterwards, on both calls.
      Singleton<SuperTopToolbar>.Instance.forceHideOnScreenShot = !finishedScreenshot;
    }

    public bool IsWin7TouchExist() {
      return Win7TouchInput.IsExist;
    }

    public void RebuildProjectScreenIfVisible() {
      ProjectGalleryScreenLogic.Instance.RebuildGalleryIfVisible();
    }

    public Project NewProjectScreenProjectToUpload {
      get => Singleton<NewProjectScreen>.Instance.ProjectToUpload;
      set => Singleton<NewProjectScreen>.Instance.ProjectToUpload = value;
    }

    public ApplicationOptionsBase.VideoResolutionEnum String2VideoResolutionEnum(string str) {
      return DropDownList.ResolutionListBuilder.string2videoResolutionEnum(str);
    }

    public string VideoResolutionEnum2String(ApplicationOptionsBase.VideoResolutionEnum resolution) {
      return DropDownList.ResolutionListBuilder.videoResolutionEnum2string(resolution);
    }

    public void CDEGallery_ShowHistoryOrDefault() {
      LSingleton<Gallery>.Instance.ShowHistoryOrDefault();
    }

    public void CDEGallery_ShowHomeFolder(HomeOpenData openData) {
      LSingleton<Gallery>.Instance.ShowHomeFolder(openData);
    }

    public void CDEGallery_ShowMainGallery(BaseOpenData openData) {
      LSingleton<Gallery>.Instance.ShowMainGallery(openData);
    }

    public void CDE_DetachBoxCDEShortcut(ProjectExternalLinks.Shortcut shortcut) {
      Singleton<IntegrationListScreen>.Instance.DetachBoxCDEShortcut(shortcut);
    }

    public void CDE_DisableProcoreCDEIntegration() {
      Singleton<ProcoreIntegrationScreen>.Instance.DisableProcoreCDEIntegration();
    }

    public void CDE_DisableForgeCDEIntegration() {
      Singleton<IntegrationListScreen>.Instance.DisableForgeCDEIntegration();
    }
    public void CDE_DisableAsiteCDEIntegration() {
      Singleton<IntegrationListScreen>.Instance.DisableAsiteCDEIntegration();
    }

    public void CDE_DisableSharepointCDEIntegration() {
      Singleton<IntegrationListScreen>.Instance.DisableSharepointCDEIntegration();
    }

    public void CDE_ShowIntegrationsList() {
      Singleton<IntegrationListScreen>.Instance.Show();
    }
    public void CDE_ShowSimpleWaitingUI<DATA>(loader.ILoader<DATA> process, Action<DATA> handler, Action onCanceled) {
      LSingleton<SimpleWaitingWindowLogic>.Instance.Load(process, handler, onCanceled);
    }

    public void CDE_LoadingPopup_Load(ICdeFile cdeFile) {
      LoadingPopupController.Instance.Load(cdeFile);
    }
    
    public void CDE_ShowSceneWithIssueTracker() {
      LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
    }

    public void ShowEmbeddedViewer(IItemsContainer items, IGoState exitToState) {
      LSingleton<Controller>.Instance.Show(items, exitToState);
    }
    public void NotifyManageCustomPropertiesUserAttribsChanged(List<ralveto.db.UserAttrib> userAttribs) {
      LSingleton<ManageCustomProperties>.Instance.OnUserAttribsChanged(userAttribs);
    }

    public void ShowTooltip(string text, Vector3 position) {
      Singleton<TooltipManager>.Instance.Show(text, position);
    }

    public void HideTooltip() {
      Singleton<TooltipManager>.Instance.Hide();
    }

    public RectTransform GetDropdownMainArea() {
      // The transform is cast with as, so a drag handler transform that is not a RectTransform
      // gives null.
      return Singleton<Panels3D_UI>.Instance.windowsDragHandler.transform as RectTransform;
    }

    /// <summary>
    /// Starts from the full screen and trims toolbar bands scaled by ui3Scale. Example at 1920x1080
    /// with scale 2 and both toolbars shown: each 33-unit height becomes 66, bottom is 66, and
    /// height is 1080 - 66 - 66 = 948, giving (0, 66, 1920, 948). Left and width never change.
    /// </summary>
    public RectInt GetDropdownSafeArea() {
      const float TOP_TOOLBAR_HEIGHT = 33;
      const float BOTTOM_TOOLBAR_ITEM_HEIGHT = 33;
      const float BOTTOM_TOOLBAR_BUTTON_HEIGHT = 33;

      int left = 0;
      int bottom = 0;
      int width = Screen.width;
      int height = Screen.height;

      // The top toolbar shrinks only the height, because the rect's origin is at the bottom and
      // its top edge is bottom plus height.
      if (SuperTopToolbar.Instance.IsVisible)
        height -= DropdownHelper.Float2Int(TOP_TOOLBAR_HEIGHT *
                                            UnityHelpersShared.ui3Scale);

      // The bottom toolbar both raises the bottom edge and reduces the height; the two constants
      // are equal, so the top edge stays where it was.
      if (BottomToolbar_ui7.Instance.IsActive) {
        bottom += DropdownHelper.Float2Int(BOTTOM_TOOLBAR_BUTTON_HEIGHT *
              UnityHelpersShared.ui3Scale);

        height -= DropdownHelper.Float2Int(BOTTOM_TOOLBAR_ITEM_HEIGHT *
                                            UnityHelpersShared.ui3Scale);
      }

      return new RectInt(left, bottom, width, height);
    }

    public bool IgnoreInput {
      // A proxy for the static UIHelper.IgnoreInput flag, so a write here affects every reader of
      // that flag.
      get => UIHelper.IgnoreInput;
      set => UIHelper.IgnoreInput = value;
    }

    public (bool, string) IsCurrentStateSuitableForNewIssueOrIssueTracker() {
      return SceneScreenLogic.IsWhiteListStateWithReason();
    }

    public Task<string> ShowReplacementCustomStatusPopupAsync(
      Marker.CustomType? issueType,          
      Marker.CustomStatus? currentStatus,            
      IReadOnlyCollection<string> statuses) {
      return SelectReplacementCustomStatusPopup.Instance.ShowAsync(issueType, currentStatus, statuses);
    }

    public Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>>
      ShowCustomStatusMappingPopupForChangingIssueTypeAsync(
        string                                              newIssueTypeId,
        int                                                 mappedIssueCount,
        int                                                 totalIssueCount,
        IEnumerable<IPlatformSpecific.CustomStatusMapping>  mappingCollection,
        Context?                                            context) {
      return CustomStatusMappingPopup.Instance.ShowForChangingIssueTypeAsync(
        newIssueTypeId, mappedIssueCount, totalIssueCount, mappingCollection, context);
    }

    public Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>>
      ShowCustomStatusMappingPopupForImportSpecifyingAsync(
          IEnumerable<IPlatformSpecific.CustomStatusMapping>  mappingCollection,
          Context?                                            context) {
      return CustomStatusMappingPopup.Instance.ShowForImportSpecifyingAsync(mappingCollection, context);
    }

    public Task<IReadOnlyList<IPlatformSpecific.MappedIssueType>> ShowIssueTypeMappingPopup(
        IEnumerable<IPlatformSpecific.IssueTypeMapping> mappingCollection, Context? context) {
      return IssueTypeMappingPopup.Instance.ShowAsync(mappingCollection, context);
    }

    public bool OpenIssue(int issueId) {
      return SceneScreenLogic.OpenIssue(issueId);
    }

    public void LoadTheSceneIfNotLoaded(vim.SViewPoint5 savedView) {
      Scene3DHelper.LoadTheSceneIfNotLoaded(null, savedView: savedView);
    }

    public async Task<ResultInfo> OpenScene3DAsync(CancellationToken externalToken, SilentReporter silentReporter) {
      // Awaits the helper's tuple and returns only its second element; the first element is
      // discarded.
      return (await Scene3DHelper.Load3dAsync(externalToken, silentReporter)).Item2;
    }

    public void OpenProperties(ralveto.Project.Props5.EntityID entity) {
      // Selection is replaced only when a tree model exists, the entity is not empty and it is not
      // yet selected. Opening properties for an element that is already selected therefore keeps
      // any other selected elements. The properties panel opens in every case, even without a
      // scene builder.
      var treemodel = SceneBuilder.Instance?.TreeModel;
      if (treemodel != null && 
          !entity.IsEmpty &&
          !treemodel.GetIsSelected(entity)) {
        treemodel.UnSelectedAll();
        treemodel.SetIsSelected(entity, true);
      }
      LSingleton<Panels3D>.Instance.Open_Properties();
    }

    public void ShowLoginScreenIfWeAreNotInProgress() {
      // Checks only the screen state; unlike IsInProgress, foreground AppOp operations that are
      // executing do not stop the login screen from showing.
      if (!TypeHelper.IsProgressState(FeaturesController.Instance.CurrentState))
        LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
    }

    public void ShowProjectsGalleryScreen() {
      Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
    }

    public void ShowNewProjectScreen() {
      Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
    }

    public void ShowProjectInfo(ProjectItem item) {
      ProjectInfoScreenLogic.Instance.ShowPopup(item);
    }

    public bool IsMessageBoxVisible() {
      return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX;
    }

    public int GetCountTestsToRelinquish() {
      // A null list of tests to relinquish counts as zero.
      return ClashTestsManager.Instance.GetAllTestsToRelinquish()?.Count ?? 0;
    }

    void IPlatformSpecific.LightVibration() {
    }

    public bool IsViewerMasterBlockerLaunched(ProjectReference projectReference) {
      // With no ViewerMaster instance, the null-coalescing default makes this return true.
      return ViewerMaster.Instance?.IsBlockerLaunched(projectReference) ?? true;
    }

    public void Load3dAfterProjectLoad() {
      Scene3DHelper.Load3d();
    }

    public Task<ResultInfo> ShowSheetsGalleryAfterProjectLoadAsync(
        CancellationToken externalToken, SilentReporter _) {
      // Completes synchronously: the token is checked once, and if no cancellation was requested,
      // the state switches to SHEETS_GALLERY_SCREEN and Ok is returned.
      if (externalToken.IsCancellationRequested)
        return Task.FromResult<ResultInfo>(ResultInfo.UserCancel);
      FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
      return Task.FromResult<ResultInfo>(ResultInfo.Ok);
    }

    public Task<ResultInfo> ShowDefaultScreenAfterProjectLoadAsync(
        CancellationToken externalToken, SilentReporter silentReporter) {
      if (externalToken.IsCancellationRequested)
        return Task.FromResult<ResultInfo>(ResultInfo.UserCancel);

      // When markers are not enabled for the view, control goes to the sheets-gallery path, which
      // checks the token again. Otherwise, a selected issue opens its markup, and with none
      // selected the scene screen is shown.
      if (!Singleton<Markers2>.Instance.IsMarkersEnabledForView())
        return ShowSheetsGalleryAfterProjectLoadAsync(externalToken, silentReporter);

      if (Singleton<GUIMarkersList6>.Instance.selectedIssue != null)
        MarkersHelper.OpenSelectedIssueMarkup();
      else
        FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
      return Task.FromResult<ResultInfo>(ResultInfo.Ok);
    }

    public void ShowLoginScreenInSignInState() {
      LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
    }

    public bool RevertScreen() {
      // Returns the result of RevertState, unlike the other RevertState calls in this class, which
      // ignore it.
      return Singleton<FeaturesController>.Instance.RevertState(true);
    }

    public void ValidateUNC(string value, Action<string> answer) {
      // With no callback there is nothing to report to, so the method returns without validating.
      // Empty input is passed back to answer unchanged.
      if (answer == null)
        return;

      if (string.IsNullOrEmpty(value)) {
        answer(value);
        return;
      }

      // Only a connected ServiceClient leads to validation by ViewerMaster; a missing or
      // disconnected client answers at once with the original value.
      if (ServiceClient.Singleton != null && ServiceClient.Singleton.IsConnected)
        ViewerMaster.Instance.ValidateUNC(value, answer);
      else
        answer(value);
    }

    public async Task<string> ValidateUNCAsync(string value) {
      if (string.IsNullOrEmpty(value))
        return value;

      // The async variant uses null-conditional access, so a missing ServiceClient counts as
      // disconnected and the value is returned as it is.
      if (ServiceClient.Singleton?.IsConnected ?? false)
        return await ViewerMaster.Instance.ValidateUNCAsync(value);
      else
        return value;
    }

    public void StoreInPreferencesSharedLocationPath(string path) {
      SharedLocationSettings.WriteSharedLocationPath(path);
    }

    /// <summary>
    /// Each factory here builds a new wrapper around the current ViewerMaster.Instance on every
    /// call.
    /// </summary>
    public ralveto.IWebRequestSimpleWrap CreateRequestSimpleWrapUploader() {
      return new WebRequestSimpleWrapUploader(ViewerMaster.Instance);
    }

    public IWebRequestWrap CreateRequestWrapUploader() {
      return new WebRequestWrapUploader(ViewerMaster.Instance);
    }

    public amazon.lib.WebSocketWrap.IWebSocketWrap CreateWebSocketWrapUploader(string url) {
      return new WebSocketWrapUploader(ViewerMaster.Instance, url);
    }

    public void DisableiGUI() {
      iGUI.iGUIRoot.instance.setEnabled(false);
    }

    public void HandleDynamicUIInstantiated(UnityEngine.Transform instance) {
      // The iGUIElement is looked up on the parent of the new instance, not on the instance
      // itself. Only when one exists is its rect refreshed and are the labels below the instance
      // localized.
      var iGUIelement = instance.parent.GetComponent<iGUI.iGUIElement>();
      if (iGUIelement != null) {
        iGUIelement.refreshRect();
        Singleton<AllLabelsLocalizier>.Instance.AddLabelsBelowTransform(instance);
      }

    }

    public void ApplyDPIScaleForIGUI(float dpiScale) {
      // Returns early when no iGUI root exists or the new scale is approximately equal to the
      // current one, so repeated calls with the same DPI neither log nor reassign.
      if (iGUI.iGUIRoot.instance == null ||
          Mathf.Approximately(iGUI.iGUIRoot.instance.dpiScale, dpiScale))
        return;

      Debug.Log($"change ui3 dpi: {iGUI.iGUIRoot.instance.dpiScale} => {dpiScale}");
      iGUI.iGUIRoot.instance.dpiScale = dpiScale;
    }

    public void OpenWebCameraPhotoTaker(Action<bool, Texture2D> onFinish) {
      Singleton<WebCameraPhotoTaker>.Instance.Open(onFinish);
    }
}
