/*
 * Declares one interface through which shared code reaches platform-dependent behavior: camera
 * placement, raycaster conversion, color caches, issue and sheet navigation, progress and popup
 * UI, CDE integration actions, and factories for web request and web socket wrappers. The color
 * caches are the shared state here. Both dictionaries come with validity flags that are read-only
 * properties and change only through their matching setter methods. The nested structs carry rows
 * into and out of the status and type mapping popups.
 */
using amazon.lib.WebSocketWrap;
using amazon.lib;
using cde.maingallery;
using static ClashHelperShared;
using settings;
using Shared;
using static State;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using vim.AppOp;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Sheet;
using static vim.AppOp.Exec;
using Vector3 = UnityEngine.Vector3;
using com.evvirel.shared.Runtime;

public interface IPlatformSpecific
{
    bool IsInProgress();

    bool CanSendStatistic();

    /// <summary>
    /// There are two overloads: the short form takes only the position and orientation vectors, and
    /// the long form adds flags for whether the transform came from camera sharing or from AR.
    /// </summary>
    void SetCameraTransformation(Vector3 position, Vector3 forward, Vector3 up);
    void SetCameraTransformation(Vector3 position, Vector3 forward, Vector3 up, bool recievedFromCameraShare, bool fromAR);

    void ChangeChildRaycastersToVR(GameObject instanceGameObject);

    void ChangeCanvasRaycastersToVr(Canvas canvas);

    void HandleTurnSheetTo2D(CdeFileLink cdeLink, string filePath, string filename);

    IEnumerable<Chat.IHasEmbeddedViewer> Convert2CallerHolder(Marker marker, Marker.Comment cmnt);

    /// <summary>
    /// Color lookups are keyed by string metadata and by grid; whether each is current is reported
    /// separately through the two cache flags below.
    /// </summary>
    Dictionary<string, Color32> stringMeta2color { get; }
    Dictionary<SGrid, Color32> gridMeta2color { get; }

    bool IsProprtyColorsCacheValid { get; }
    bool IsAppearanceColorsCacheValid { get; }

    OtherClashesColor OtherClashesColor { get; }

    /// <summary>
    /// The flags have getters only, so through this interface these setters are the one path to
    /// mark a cache valid or invalid.
    /// </summary>
    void SetIsProprtyColorsCacheValid(bool value);
    void SetIsAppearanceColorCacheValid(bool value);

    RuntimeClashViewSettings GetRuntimeClashViewSettings();

    /// <summary>
    /// Clash id and camera are optional; both booleans default to true, so callers opt out of
    /// focusing the CAD window or moving the camera.
    /// </summary>
    void SwitchbackIssue(Marker marker, ClashPair? clashId, bool focusCADWindow = true, bool moveCamera = true, Marker.CameraTransform camera = null);

    MarkerComponent MarkersList_GetSelectedIssue();
    ClashPair? MarkersList_GetSelectedClashID();

    void ObjectsTree_ExpandToCurrentSelection();
    void ObjectsTree_HandleUserSelectedElementInScene(List<EntityID> path);

    bool IsIglooBridgeActiveAndStateIsViewerControler();

    bool IsAnyElementHovered { get; }
    bool IsMouseOutsideWindow { get; }

    /// <summary>
    /// The process is a sequence of floats; the error handler receives a UserDecisionEnum and the
    /// finish action receives the IEnumerableProcess.
    /// </summary>
    void RunProgress_ExportAttachmentAsImage(string operationName, string information, IEnumerable<float> process,
                                                 Action<@async.UserDecisionEnum> errorHandler, Action<@async.IEnumerableProcess> finishAction, bool isCloseButtonEnabled);

    void RunProgress_GenerateFtsDataForAllEvvirelSheets(string operationName, string information, IEnumerable<float> process,
                                     Action<@async.UserDecisionEnum> errorHandler, Action<@async.IEnumerableProcess> finishAction, bool isCloseButtonEnabled);

    /// <summary>
    /// Only the operation name is required: information defaults to empty, progress to 0 and
    /// abortable to true; the task resolves to a bool.
    /// </summary>
    Task<bool> OpenProgressStateAsync(string localizedOperationName, string localizedInformation = "", float progress = 0.0f, bool isAbortable = true);

    /// <summary>
    /// Returns a cancellation token paired with the progress object built by the supplied factory,
    /// which receives an IInteractablePresenter.
    /// </summary>
    Task<(System.Threading.CancellationToken, vim.AppOp.IProgressMiddle)> CreateMiddleProgress(vim.AppOp.Context context,
                                                                                                                   Func<IInteractablePresenter, IProgressMiddle> progressMiddleCreator);

    void OnImageExportFinished();

    void AppearanceProfiler_AddVisualOperations_WithBlockerUI(List<SceneBuilder.VisualOperation> vops, bool preserveCurrentSelection);

    bool CanShowOribitUIOnStandalone();

    bool IsInMapState();

    bool IsIssuesAppearanceLocked();

    void OpenSheet(string UUID);

    /// <summary>
    /// This overload of OpenSheet also takes a Rect alongside the UUID.
    /// </summary>
    void OpenSheet(string UUID, Rect rect);
    void ExportSheetToPdf(Project.Sheet sheet);
    void OpenSheetFromEmbeddedViewer(string sheetDocUuid);
    FtsData GetFtsData();
    IClusterRadiusLogic GetIssueClusterRadiusLogic();

    void ToggleViewOnScreenshot(bool finishedScreenshot);

    bool IsWin7TouchExist();

    void RebuildProjectScreenIfVisible();

    Project NewProjectScreenProjectToUpload { get; set; }

    ApplicationOptionsBase.VideoResolutionEnum String2VideoResolutionEnum(string str);

    string VideoResolutionEnum2String(ApplicationOptionsBase.VideoResolutionEnum resolution);

    bool IgnoreInput { get; set; }

    void ShowEmbeddedViewer(embedded_viewer.IItemsContainer items, IGoState exitToState);
    /// <summary>
    /// Issue type and current status may be null; the task resolves to a single status string.
    /// </summary>
    Task<string> ShowReplacementCustomStatusPopupAsync(Marker.CustomType? issueType,
                                                       Marker.CustomStatus? currentStatus,
                                                       IReadOnlyCollection<string> statuses);
    /// <summary>
    /// Takes the target issue type id, the mapped and total issue counts, and the rows to map;
    /// context is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<IssueTypeWithMappedStatus>> ShowCustomStatusMappingPopupForChangingIssueTypeAsync(
        string newIssueTypeId,
        int mappedIssueCount,
        int totalIssueCount,
        IEnumerable<CustomStatusMapping> mappingCollection,
        Context? context = null);
    Task<IReadOnlyList<IssueTypeWithMappedStatus>> ShowCustomStatusMappingPopupForImportSpecifyingAsync(
        IEnumerable<CustomStatusMapping> mappingCollection,
        Context? context = null);
    /// <summary>
    /// Unlike the status popups, this returns MappedIssueType pairs of current and new type ids
    /// rather than IssueTypeWithMappedStatus rows.
    /// </summary>
    Task<IReadOnlyList<MappedIssueType>> ShowIssueTypeMappingPopup(
        IEnumerable<IssueTypeMapping> mappingCollection,
        Context? context = null);

    (bool, string) IsCurrentStateSuitableForNewIssueOrIssueTracker();

    bool OpenIssue(int issueId);
    void OpenProperties(EntityID entity);

    void ChangeStateAfterReload3dSceneIsDone();

    void LoadTheSceneIfNotLoaded(SViewPoint5 savedView);

    /// <summary>
    /// Each scene-opening call takes an external cancellation token and resolves to a ResultInfo;
    /// only here is the SilentReporter optional.
    /// </summary>
    Task<ResultInfo> OpenScene3DAsync(CancellationToken externalToken, SilentReporter silentReporter = null);

    Task<ResultInfo> ShowSheetsGalleryAfterProjectLoadAsync(CancellationToken externalToken, SilentReporter silentReporter);

    Task<ResultInfo> ShowDefaultScreenAfterProjectLoadAsync(CancellationToken externalToken, SilentReporter silentReporter);

    void ShowProjectsGalleryScreen();

    void ShowProjectInfo(amazon.lib.RevisionControl.ProjectItem item);

    void ShowNewProjectScreen();

    void ShowLoginScreenIfWeAreNotInProgress();

    void ShowLoginScreenInSignInState();

    bool RevertScreen();

    void StoreInPreferencesSharedLocationPath(string path);

    /// <summary>
    /// Callback and Task forms of the same check: the callback receives a string, and the async
    /// form resolves to one.
    /// </summary>
    void ValidateUNC(string value, Action<string> answer);

    Task<string> ValidateUNCAsync(string value);

    void NotifyManageCustomPropertiesUserAttribsChanged(List<ralveto.db.UserAttrib> userAttribs);

    void ShowTooltip(string getText, Vector3 position);
    void HideTooltip();

    RectInt GetDropdownSafeArea();
    RectTransform GetDropdownMainArea();

    void CDEGallery_ShowHistoryOrDefault();
    void CDEGallery_ShowHomeFolder(cde.homefolder.HomeOpenData openData);
    void CDEGallery_ShowMainGallery(BaseOpenData openData);

    /// <summary>
    /// Generic over the loaded data: any loader.ILoader&lt;DATA&gt;, such as PdfPageLoader or
    /// SheetDocFileLoader, can be passed, its result goes to handler, and onCanceled defaults to
    /// null.
    /// </summary>
    void CDE_ShowSimpleWaitingUI<DATA>(loader.ILoader<DATA> process,
                                 Action<DATA> handler,
                                 Action onCanceled = null);

    void CDE_DetachBoxCDEShortcut(ProjectExternalLinks.Shortcut shortcut);

    void CDE_DisableProcoreCDEIntegration();

    void CDE_DisableForgeCDEIntegration();

    void CDE_DisableAsiteCDEIntegration();

    void CDE_DisableSharepointCDEIntegration();

    void CDE_ShowIntegrationsList();

    void CDE_LoadingPopup_Load(ICdeFile file);

    void CDE_ImportOrLinkCdeSheets(List<SheetsImportFileData> filesData, Project.Sheet targetSheet, List<string> targetPath);

    void CDE_ShowSceneWithIssueTracker();

    void CDE_RunProgressSheetsTo2D(@async.IEnumerableProcess process);

    void CDE_RunProgressMultiExport(@async.IEnumerableProcess process);

    /// <summary>
    /// Three factories: two request wrappers from different namespaces and one web socket wrapper
    /// bound to the given URL.
    /// </summary>
    ralveto.IWebRequestSimpleWrap CreateRequestSimpleWrapUploader();
    amazon.lib.IWebRequestWrap CreateRequestWrapUploader();
    amazon.lib.WebSocketWrap.IWebSocketWrap CreateWebSocketWrapUploader(string url);

    void DisableiGUI();

    void HandleDynamicUIInstantiated(Transform transformParent);

    void ApplyDPIScaleForIGUI(float scale);

    void OpenWebCameraPhotoTaker(Action<bool, Texture2D> onFinish);

    bool IsMessageBoxVisible();

    int GetCountTestsToRelinquish();

    void LightVibration();

    bool IsViewerMasterBlockerLaunched(ProjectReference projectReference);

    /// <summary>
    /// Immutable row returned by the status mapping popups: issue type and current status may be
    /// null, and newStatusId holds the chosen status.
    /// </summary>
    public readonly struct IssueTypeWithMappedStatus
    {
        public readonly Marker.CustomType? issueType;
        public readonly Marker.CustomStatus? currentStatus;
        public readonly string newStatusId;

        public IssueTypeWithMappedStatus(Marker.CustomType? issueType, Marker.CustomStatus? currentStatus, string newStatusId)
        {
            this.issueType = issueType;
            this.currentStatus = currentStatus;
            this.newStatusId = newStatusId;
        }
    }

    /// <summary>
    /// Input row for the status mapping popups; only newStatusId is writable, while type, current
    /// status and the candidate statuses are readonly.
    /// </summary>
    public struct CustomStatusMapping
    {
        public readonly Marker.CustomType? currentIssueType;
        public readonly Marker.CustomStatus? currentStatus;
        public string newStatusId;
        public readonly IEnumerable<string> statuses;

        public CustomStatusMapping(Marker.CustomType? currentIssueType, Marker.CustomStatus? currentStatus, string newStatusId, IEnumerable<string> statuses)
        {
            this.currentIssueType = currentIssueType;
            this.currentStatus = currentStatus;
            this.newStatusId = newStatusId;
            this.statuses = statuses;
        }
    }

    /// <summary>
    /// Input row for the type mapping popup; newTypeId is the one writable field, and possibleTypes
    /// lists the candidates.
    /// </summary>
    public struct IssueTypeMapping
    {
        public readonly Marker.CustomType? currentType;
        public string newTypeId;
        public readonly IEnumerable<string> possibleTypes;

        public IssueTypeMapping(Marker.CustomType? currentType, string newTypeId, IEnumerable<string> possibleTypes)
        {
            this.currentType = currentType;
            this.newTypeId = newTypeId;
            this.possibleTypes = possibleTypes;
        }
    }

    /// <summary>
    /// Immutable result pair of current and new type ids.
    /// </summary>
    public readonly struct MappedIssueType
    {
        public readonly string currentTypeId;
        public readonly string newTypeId;

        public MappedIssueType(string currentTypeId, string newTypeId)
        {
            this.currentTypeId = currentTypeId;
            this.newTypeId = newTypeId;
        }
    }
}
