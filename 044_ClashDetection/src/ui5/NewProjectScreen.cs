/*
 * Runs the screen that creates a new project or uploads the open local project to the cloud or a
 * shared location. The nested Controller listens to FeaturesController state changes and shows,
 * minimizes or resets the singleton view. The view keeps a small model: name, publish target,
 * integrations and the project to upload. Its setters raise OnModelWasChanged, which only sets a
 * flag that Update turns into one repaint per frame. A publish target set through its property is
 * checked against the licence and saved in PlayerPrefs. Create either opens the shared location
 * panel, whose accept event leads back to ProcessProjectAsync, or calls ProcessProjectAsync
 * directly, which creates or uploads the project, can transfer settings from another project, and
 * then picks the next screen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using aux;
using application.logic;
using CanvasGroup = UnityEngine.CanvasGroup;
using input2;
using ui6;
using ui.screens;
using ralveto;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using Debug = UnityEngine.Debug;
using Web = amazon.lib.Web;

namespace ui5
{
    /// <summary>
    /// Implements IToggleConsumer and IConsumer so the input system can send hotkeys here while the
    /// screen or its shared location panel is visible.
    /// </summary>
    public class NewProjectScreen : Screen5, IToggleConsumer, IConsumer
    {
        /// <summary>
        /// Decides when the singleton view is shown, minimized or reset. It subscribes to
        /// FeaturesController in its constructor. The finalizer unsubscribes only if
        /// FeaturesController still has an instance.
        /// </summary>
        public sealed class Controller
        {
            public NewProjectScreen View => Singleton<NewProjectScreen>.Instance;
            public bool IsViewInstantiated => Singleton<NewProjectScreen>.IsInstantiated();

            public Controller()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            }

            ~Controller()
            {
                if (Singleton<FeaturesController>.Instance != null)
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
            }

            void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                // Message and modal boxes sit on top of the current screen, so switching to them
                // leaves this screen as it is.
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                    return;
                
                if (to == ScreensEnum.NEW_PROJECT_SCREEN)
                {
                    // Coming back from a progress state or the modal screen skips the entry
                    // animation, so the screen reappears without replaying it.
                    View.AnimationType = from.IsProgressState() || from == ScreensEnum.MODAL_SCREEN
                        ? AnimationEnum.None
                        : View.InitialAnimationType;

                    // When authorization is needed, the restore is handed to
                    // LoginScreen.ShowNextFrame as an action. When the action runs and this screen
                    // is still current, it restores the view in place. Otherwise it sets this
                    // state again, which calls this handler a second time.
                    if (RevisionControl.NeedAuthorization)
                    {
                        Action action = () =>
                        {
                            if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN)
                            {
                                View.StopAllCoroutines();
                                View.IsMinimized = false;
                                return;
                            }
                            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                        };
                        Singleton<LoginScreen>.Instance.ShowNextFrame(action);
                    }
                    else
                    {
                        // StopAllCoroutines cancels a pending MinimizeWithDelay started when the
                        // user left for a progress or modal screen. Without it, a late minimize
                        // could hide the screen that has just reopened.
                        View.StopAllCoroutines();
                        View.IsMinimized = false;
                    }
                }
                else
                {
                    if (IsViewInstantiated)
                    {
                        // For progress and modal screens the minimize waits 0.3 s and the model is
                        // kept, so a failed operation can come back here with the user's input
                        // intact. Any other target minimizes at once and clears the model.
                        if (to.IsProgressState() || to == ScreensEnum.MODAL_SCREEN)
                        {
                            var co = View.MinimizeWithDelay(0.3f);
                            View.StartCoroutine(co);
                        }
                        else
                        {
                            View.IsMinimized = true;
                            View.ResetModel();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The integer values serve as radio group item ids, cast both ways in Awake and
        /// RepaintLayout, and are stored in PlayerPrefs. Renumbering them changes both the saved
        /// choice and the radio item each value maps to.
        /// </summary>
        private enum PublishToEnum
        {
            None = -1,
            Cloud = 0,
            SharedLocation = 1,
            Local = 2,
        }

        /// <summary>
        /// Every model setter raises this event. Awake attaches FireRepaintRequest to it, so
        /// changes are batched into the next Update.
        /// </summary>
        private event Action OnModelWasChanged;
        void FireOnModelWasChanged()
        {
            if (OnModelWasChanged != null)
            {
                OnModelWasChanged();
            }
        }

        #region Serialized Fields

        /// <summary>
        /// These references are assigned in the scene or prefab. Awake and Start use them directly,
        /// so each one must be set.
        /// </summary>
        [HeaderAttribute("Common")]
        [SerializeField] private Button close;
        [SerializeField] private RawImageAnimation indicator;
        [SerializeField] private Button createProjectButton;
        [SerializeField] Text createProjectButtonTitle;
        [SerializeField] Text titleElement;

        /// <summary>
        /// Setting its interactable to false disables the whole form while the shared location
        /// panel is open or a project operation is running.
        /// </summary>
        [SerializeField] CanvasGroup allBlocker;

        [HeaderAttribute("New project")]
        [SerializeField] InputField projectNameElement;
        [SerializeField] RadioGroup5 publishToGroup;
        [SerializeField] GameObject localRadioItem;

        [HeaderAttribute("Cloud")]
        [SerializeField] CanvasGroup cloudUploadBlocker;
        [SerializeField] CanvasGroup shareUploadBlocker;
        [SerializeField] GameObject cloudUploadBlockerInfo;
        [SerializeField] GameObject shareRadioItem;
        [SerializeField] CanvasGroup licenseListBlocker;

        [SerializeField] licenses.LicensesController licensesController;

        [HeaderAttribute("Shared settings")]
        [SerializeField] SharedLocationSettings sharedLocationSettings;

        [HeaderAttribute("Project settings")]
        [SerializeField] CanvasGroup projectSettingsBlocker;
        [SerializeField] settings.transfer.import.ImportSettingsController importProjectSettingsController;

        [HeaderAttribute("Integrations")]
        [SerializeField] CanvasGroup integrationsBlocker;
        [SerializeField] ToggleButton6 procoreElement;
        [SerializeField] ToggleButton6 boxElement;
        [SerializeField] ToggleButton6 a360Element;
        [SerializeField] ToggleButton6 sharepointElement;
        [SerializeField] ToggleButton6 asiteElement;

        #endregion

        #region Fields

        /// <summary>
        /// The setter ignores repeated values, so the indicator's Play or Stop is called once for
        /// each real transition.
        /// </summary>
        bool _isBackgroundTaskInProgress;
        public bool IsBackgroundTaskInProgress
        {
            get
            {
                return _isBackgroundTaskInProgress;
            }
            set
            {
                if (_isBackgroundTaskInProgress == value)
                    return;

                _isBackgroundTaskInProgress = value;

                if (_isBackgroundTaskInProgress)
                {
                    indicator.Play();
                }
                else
                {
                    indicator.Stop();
                }
            }
        }

        /// <summary>
        /// Null means a new project is being created; a value means that existing local project is
        /// uploaded.
        /// </summary>
        Project _projectToUpload = null;
        public Project ProjectToUpload
        {
            get => _projectToUpload;
            set
            {
                if (_projectToUpload == value)
                    return;
                
                _projectToUpload = value;
                // Replaces the typed name with the project's title, or with empty text when the
                // project is cleared. No separate name-change event is raised for this.
                _projectName = _projectToUpload != null ? _projectToUpload.Title : string.Empty;
                
                // Local cannot be used for an upload, so a stored Local or None becomes Cloud once
                // a project is set. The licence check inside the setter can still change that to
                // SharedLocation or None.
                if (PublishToSelectedByUser == PublishToEnum.Local || PublishToSelectedByUser == PublishToEnum.None)
                {
                    if (_projectToUpload != null)
                        PublishToSelectedByUser = PublishToEnum.Cloud;
                }

                FireOnModelWasChanged();
            }
        }

        const string NewProjectScreenPublishToKey = "NewProjectScreenPublishToKey";
        PublishToEnum _publishToSelectedByUser = PublishToEnum.None;
        /// <summary>
        /// The notifying variant. It compares the value before and after the silent setter, so a
        /// request that validation maps to the current value raises no change event.
        /// </summary>
        PublishToEnum PublishToSelectedByUser
        {
            get => PublishToSelectedByUserSilent;
            set
            {
                var oldValue = PublishToSelectedByUserSilent;
                PublishToSelectedByUserSilent = value;

                if (oldValue != PublishToSelectedByUser)
                    FireOnModelWasChanged();
            }
        }
        /// <summary>
        /// Sets the value without raising OnModelWasChanged. Start's licence-change handler assigns
        /// this property to itself to re-run validation against the new licence.
        /// </summary>
        PublishToEnum PublishToSelectedByUserSilent
        {
            get => _publishToSelectedByUser;
            set
            {
                var valueByLicence = ValidatePublishToByLicence(value);
                if (_publishToSelectedByUser == valueByLicence)
                    return;

                _publishToSelectedByUser = valueByLicence;
                // Tells the import settings controller whether the effective target is a shared
                // location.
                importProjectSettingsController.IsPublishToSharedLocation = valueByLicence == PublishToEnum.SharedLocation;
                // None is never saved, so a target that is impossible for now does not overwrite
                // the last real choice in PlayerPrefs.
                if (_publishToSelectedByUser != PublishToEnum.None)
                {
                    int val = (int)_publishToSelectedByUser;
                    PlayerPrefs.SetInt(NewProjectScreenPublishToKey, val);
                }
            }
        }

        /// <summary>
        /// Maps a requested target to one the licence allows. Example: Cloud requested under a
        /// licence that disallows both cloud and shared becomes SharedLocation, then Local for a
        /// new project or None for an upload. Without a valid licence model, only the None-to-Cloud
        /// and Local-upload-to-Cloud steps apply.
        /// </summary>
        PublishToEnum ValidatePublishToByLicence(PublishToEnum value)
        {
            if (value == PublishToEnum.None)
                value = PublishToEnum.Cloud;

            if (value == PublishToEnum.Local && ProjectToUpload != null)
                value = PublishToEnum.Cloud;

            if (licensesController.Model == null || !licensesController.Model.IsValid)
                return value;
            
            if (licensesController.Model.CurrentLicense.disallowCloud && value == PublishToEnum.Cloud)
                value = PublishToEnum.SharedLocation;
            
            if (licensesController.Model.CurrentLicense.disallowShared && value == PublishToEnum.SharedLocation)
            {
                if (ProjectToUpload == null)
                    return PublishToEnum.Local;
                return PublishToEnum.None;
            }

            return value;
        }

        /// <summary>
        /// The effective target used by the UI and by the operation. When offline or without a
        /// valid licence, a new project can only be Local and an upload becomes None, which blocks
        /// creation. Example: user chose Cloud, Web.IsConnected is false, no upload, so the result
        /// is Local.
        /// </summary>
        PublishToEnum PublishTo
        {
            get
            {
                var result = Web.IsConnected == true && licensesController.Model != null && licensesController.Model.IsValid
                    ? PublishToSelectedByUser
                    : PublishToEnum.Local;
                if (ProjectToUpload != null && result == PublishToEnum.Local)
                    return PublishToEnum.None;
                return result;
            }
        }
        /// <summary>
        /// True when no remote target is in effect. The licence list, project settings import and
        /// integrations are disabled in that case.
        /// </summary>
        bool IsCloudSettingsBlocked => PublishTo == PublishToEnum.Local || PublishTo == PublishToEnum.None;

        string _projectName = string.Empty;
        string ProjectName
        {
            get => _projectName;
            set
            {
                if (_projectName == value)
                    return;
                // Null is stored as empty text, so IsNullOrWhiteSpace in CanCreateProject and
                // string.Format in ProcessProjectAsync always receive a string.
                _projectName = value == null ? string.Empty : value;
                FireOnModelWasChanged();
            }
        }

        /// <summary>
        /// Bit set of integrations to link after a remote project succeeds. Each toggle button XORs
        /// its own flag.
        /// </summary>
        integration.IntegrationFlags _integrations = integration.IntegrationFlags.None;
        integration.IntegrationFlags Integrations
        {
            get => _integrations;
            set
            {
                if (_integrations == value)
                    return;

                _integrations = value;
                FireOnModelWasChanged();
            }
        }

        #endregion

        #region Screen routine

        protected override void Awake()
        {
            base.Awake();

            close.onClick.AddListener(() => {
                // Close only reverts the state while this screen is the current one. A click at
                // any other time does nothing.
                if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN)
                    Singleton<FeaturesController>.Instance.RevertState();
            });
            createProjectButton.onClick.AddListener(HandleCreateProject);
            // Accepting a path in the shared location panel starts the same operation as the
            // create button.
            sharedLocationSettings.OnSharedLocationPathAccepted += ProcessProjectAsync;
            sharedLocationSettings.OnVisibleWasChanged += (visible)=>{
                // The form stays disabled while the shared location panel is shown, so only the
                // panel takes input.
                allBlocker.interactable = !visible;
            };
            publishToGroup.OnItemWasClicked += (id) => {
                // Radio ids map directly to PublishToEnum values. The setter may substitute a
                // licence-allowed value, and the next repaint selects that value instead.
                PublishToSelectedByUser = (PublishToEnum)id;
            };
            projectNameElement.onValueChanged.AddListener(HandleProjectNameWasChanged);
            projectNameElement.onEndEdit.AddListener(HandleProjectNameEditingWasEnded);
            procoreElement.OnClick.AddListener(() =>
            {
                // XOR toggles the flag, so a second click removes it again.
                Integrations = Integrations ^ integration.IntegrationFlags.Procore;
            });
            boxElement.OnClick.AddListener(() =>
            {
                Integrations = Integrations ^ integration.IntegrationFlags.Box;
            });
            a360Element.OnClick.AddListener(() =>
            {
                Integrations = Integrations ^ integration.IntegrationFlags.Forge;
            });
            sharepointElement.OnClick.AddListener(() =>
            {
                Integrations = Integrations ^ integration.IntegrationFlags.Sharepoint;
            });
            asiteElement.OnClick.AddListener(() =>
            {
                Integrations = Integrations ^ integration.IntegrationFlags.Asite;
            });
            OnModelWasChanged += FireRepaintRequest;

            forceHideOnStart = false;
        }

        /// <summary>
        /// Wired to both the create button path and the shared location accept event. The stopwatch
        /// is disposed in finally on every exit, including the early returns.
        /// </summary>
        private async void ProcessProjectAsync()
        {
            var sw = new LogStopwatch("New cloud project", skip_log_name_and_parent_group_name: true, min_total_time_ms_to_log: 10);
            try
            {
                // Inputs are captured before the first await, so later UI changes or ResetModel
                // cannot alter what this run processes.
                var integrationsToProcess = Integrations;
                var options = importProjectSettingsController.Options;
                var optionsRights = importProjectSettingsController.OptionsRights;
                var isNewProject = ProjectToUpload == null;
                var isCloud = !IsCloudSettingsBlocked;
                // Settings transfer only happens for remote targets, and only when the import
                // controller supplies both options and rights.
                var isTransferSettings = isCloud && options != null && optionsRights != null;

                IsBackgroundTaskInProgress = true;
                allBlocker.interactable = false;

                // shared_location_path is filled only for SharedLocation. Whether it is empty
                // later decides between cloud and shared location wording and the statistics
                // label.
                var projectParams = new amazon.lib.RevisionControl.CreateProjectParams
                {
                    name = ProjectName,
                    is_cloud = isCloud,
                    license = licensesController.Model.CurrentLicense,
                    shared_location_path = PublishTo == PublishToEnum.SharedLocation ? sharedLocationSettings.SharedLocationPath : string.Empty
                };

                var operationName = aux.UserText.CreateProject;
                if (isCloud)
                    operationName = string.IsNullOrEmpty(projectParams.shared_location_path)
                                ? UserText.UploadProjectOnTheCloud
                                : UserText.UploadProjectOnTheSharedLocation;
                operationName = string.Format(operationName, ProjectName);
                // If the progress state cannot be opened, no project is created or uploaded.
                if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName, string.Empty))
                    return;

                // Runs the lambda under Exec.AppForeground. The returned flag, started, is
                // combined with the lambda's (result, projectCreated) pair to choose the next
                // screen below. The last argument turns an exception into the ResultInfo from
                // ProcessAsyncExceptionInfo with projectCreated false.
                var (started, (resInfo, projectCreated)) = await Exec.AppForeground<(ResultInfo, bool)>(
                    Singleton<ProjectOpener>.Instance.CreateMiddleProgress,
                    isNewProject ? "CreateProject" : "UploadProject",
                    async (ctx, pr) =>
                {
                    pr.Report(default(ProgressReporterCmd).OperationName(operationName).Information(string.Format(UserText.progressBarPrepare, string.Empty)));
                    global::Statistics.AddStat(StatActionType.CloudBegin, new Dictionary<string, string> { { "project_type", projectParams.is_cloud ? (string.IsNullOrEmpty(projectParams.shared_location_path) ? "cloud" : "shared_location") : "local" } }, default, default);
            
                    var ri = ResultInfo.Ok;
                    Project createdProject = null;
            
                    // Local target: create, then prepare. A prepare failure closes the marker
                    // project and any scene opened for it. A creation failure is shown through
                    // ProcessProject. projectCreated is true only when both steps succeed.
                    if (!isCloud)
                    {
                        (ri, createdProject) = await amazon.lib.RevisionControl.CreateProjectAsync(ctx, projectParams);
                        if (ri.IsOk)
                        {
                            ri = await global::ProjectOpener.Instance.PrepareNewProject(ctx, pr, createdProject);
                            if (!ri.IsOk)
                            {
                                Marker.api.CloseProject();
                                LoadedProject.CloseIfErrOpenScene(createdProject);
                            }
                        }
                        else
                        {
                            await ProcessProject(pr, ri, isNewProject);
                        }
                        return (ri, ri.IsOk);
                    }

                    // progress is the share of the bar given to creating or uploading. With
                    // settings transfer it is 0.5, and the other half (bufferProgress) is used for
                    // the transfer.
                    var progress = 1f;
                    if (isTransferSettings)
                        progress = 0.5f;
        
                    if (isNewProject)
                    {
                        (ri, createdProject) = await amazon.lib.RevisionControl.CreateProjectAsync(ctx, projectParams);
                        if (ri.IsOk)
                        {
                            // A failed prepare closes what was opened and reports projectCreated
                            // false, so the caller routes as if nothing was created.
                            ri = await global::ProjectOpener.Instance.PrepareNewProject(ctx, pr.CreateInteractableChild(progress), createdProject);
                            if (!ri.IsOk)
                            {
                                Marker.api.CloseProject();
                                LoadedProject.CloseIfErrOpenScene(createdProject);
                                return (ri, false);
                            }
                        }
                        else
                        {
                            await ProcessProject(pr, ri, isNewProject);
                            return (ri, false);
                        }
                    }
                    else
                    {
                        // Upload path: the loaded project is reset and reopened from its file
                        // path, so the upload works on a fresh Project instance.
                        pr.Report(default(ProgressReporterCmd).Information(UserText.OperationUploading));

                        var projectName = ProjectToUpload.Title;
                        var projectReference = new ProjectReference(ProjectToUpload.GetProjectReference().FilePath);

                        await LoadedProject.ResetIfLoaded();

                        var projRes = OpenProject(projectReference);
                        ri = projRes.Item1;
                        // Assigning through the setter also replaces _projectName with the
                        // reopened title, or with empty text when opening failed.
                        ProjectToUpload = projRes.Item2;

                        if (!ri.IsOk)
                        {
                            await ProcessProject(pr, ri, isNewProject);
                            return (ri, false);
                        }

                        (ri, createdProject) = await DorviLin.ViewerMaster.Instance.UploadProjectAsync(ctx, pr.CreateChild(progress * 0.5f), projectParams, ProjectToUpload);
                        if (!ri.IsOk)
                        {
                            // On a failed upload the reopened instance is disposed and the
                            // original local project is opened again from the same reference, so
                            // the user goes back to it.
                            await ProcessProject(pr, ri, isNewProject);
                            ProjectToUpload.Dispose();
    
                            await global::ProjectOpener.Instance.OpenLocalProcess(ctx, pr, projectName, projectReference);
                            ProjectToUpload = LoadedProject.Instance;
                            return (ri, false);
                        }

                        ProjectToUpload = createdProject;
            
                        pr.Report(default(ProgressReporterCmd).CustomOperation(ProgressCustomOperation.Cloud));
                        var innerCtx = ctx;
                        // innerCtx carries ResourceGuard.App.Token as the cancellation token for
                        // the conversion call.
                        innerCtx.CancellationToken = ResourceGuard.App.Token;
                        ri = await Marker.api.ConvertLocalToCloudAsync(innerCtx, pr.CreateChild(progress * 0.2f), createdProject);
                        // The cloud project exists from here on, so every failure returns
                        // projectCreated true together with the result shown by
                        // showOperationResult.
                        if (!ri.IsOk)
                        {
                            return (await global::ProjectOpener.Instance.showOperationResult(pr, ri, String.Empty, null), true);
                        }
                        pr.Report(default(ProgressReporterCmd).SetProgress(progress * 0.7f));
                        ri = await global::ProjectOpener.Instance.PrepareUploadedProject(ctx, pr.CreateInteractableChild(progress * 0.1f), createdProject);
                        if (!ri.IsOk)
                        {
                            return (await global::ProjectOpener.Instance.showOperationResult(pr, ri, String.Empty, null), true);
                        }
            
                        // Blocks until the marker data has finished uploading.
                        ri = await WaitConvertLocalToCloud(ctx, pr.CreateChild(progress * 0.19999999f));
                        if (!ri.IsOk)
                        {
                            return (await global::ProjectOpener.Instance.showOperationResult(pr, ri, String.Empty, null), true);
                        }
                    }

                    pr.Report(default(ProgressReporterCmd).SetProgress(progress));
        
                    //
                    // TransferSettings
                    //
                    if (isTransferSettings)
                    {
                        pr.Report(default(ProgressReporterCmd).CustomOperation(ProgressCustomOperation.None).Information(UserText.OperationUploading));

                        var request = (amazon.lib.TransferSettings.Request)null;
                        var rights = optionsRights;

                        // Up to 4 attempts. TransferSettings_NotFound that returns alternative
                        // rights retries with the first of them, except on the last attempt. User
                        // cancel stops silently. Network, server and any other errors show a
                        // message and stop.
                        const int tries = 4;
                        var markerApi = Marker.api;
                        // Counters are sampled before the request. The wait loop below treats a
                        // changed counter as proof that the data of that kind has arrived.
                        var teamChangedCounter = markerApi.TeamChangedCounter;
                        var tagsChangedCounter = markerApi.TagsChangedCounter;
                        var filterPresetChangedAddedCounter = markerApi.FilterPresets.AddedCounter;
                        var stampTemplateChangedAddedCounter = markerApi.Presets.AddedCounter;
                        var searchSetsChangedAddedCounter = markerApi.SearchSets.AddedCounter;
                        var favoriteAttribsChangedAddedCounter = markerApi.FavoriteAttribs.AddedCounter;
                        var appearPresetsChangedAddedCounter = markerApi.AppearSets.AddedCounter;
                        // The part of the bar left for settings transfer, 0.5 when progress is
                        // 0.5.
                        var bufferProgress = 1f - progress;
                        
                        for (int i = 0; i < tries; ++i)
                        {
                            var (tryRi, requests, rightsList) = await CreateRequestsAndTransferOptionsAsync(ctx, options, createdProject, rights);
                            ri = tryRi;

                            if (ri.IsUserCancel)
                            {
                                break;
                            }
                            
                            if (ri.IsOk)
                            {
                                // A successful reply without requests falls back to a new Request,
                                // so the checks below always have an object to read.
                                request = requests != null && requests.Count > 0 ? requests[0] : new amazon.lib.TransferSettings.Request();
                                break;
                            }

                            if (ri.res == Result.TransferSettings_NotFound && rightsList?.Count > 0 && i < tries - 1)
                            {
                                rights = rightsList[0]; // try again with new rights
                                continue;
                            }
                            
                            if (ri.res == Result._error_cant_open_HTTP_request || ri.res == Result.timeout)
                            {
                                await ProjectOpener.Error(pr, UserText.SettingsTransferFailedNetworkError, UserText.OK);
                                break;
                            }
                            
                            if (ri.res == Result.status_cannot_connect_to_SUPER || ri.res == Result._error_cant_connect_to_SUPER)
                            {
                                await ProjectOpener.Error(pr, UserText.SettingsTransferFailedServerError, UserText.OK);
                                break;
                            }
                            
                            var errorMsg = string.Format("{0}: {1}", UserText.UnknownError, ri.info);
                            Debug.LogError(errorMsg);
                            await ProjectOpener.Error(pr, errorMsg, UserText.OK);
                            break;
                        }

                        pr.Report(default(ProgressReporterCmd).SetProgress(progress + bufferProgress * 0.2f));
                        if (ri.IsOk)
                        {
                            // Waits up to 60 s of wall-clock time, yielding each frame, for the
                            // transferred data to arrive. On timeout it logs and continues without
                            // failing. Cancellation returns UserCancel with projectCreated true.
                            var watchdog = DateTime.Now + TimeSpan.FromSeconds(60);
                            while (true)
                            {
                                if (ctx.CancellationToken.IsCancellationRequested)
                                    return (ResultInfo.UserCancel, true);

                                if (DateTime.Now > watchdog)
                                {
                                    Debug.Log("Timeout wait TransferSettings");
                                    break;
                                }

                                // isApplied starts true. Each kind that was both allowed by rights
                                // and requested, but has not shown its change yet, sets it to
                                // false. Clash syncs, custom property sets and viewpoints have no
                                // counter; they wait for a project update to become available
                                // instead.
                                var isApplied = true;

                                // delay for dependencies
                                if (((rights.ClashSyncs != 0 && request.ClashSync != 0)
                                    || (rights.CustomPropertySet != 0 && request.CustomPropertySet != 0)
                                    || (rights.Viewpoints != 0 && request.Viewpoints != 0))
                                    && !LoadedProject.GetIsProjectUpdateAvaliable())
                                {
                                    isApplied = false;
                                }
                                if (rights.Members != 0 && request.Members != 0
                                    && teamChangedCounter == markerApi.TeamChangedCounter)
                                {
                                    isApplied = false;
                                }
                                if (rights.Tags != 0 && request.Tags != 0
                                    && tagsChangedCounter == markerApi.TagsChangedCounter)
                                {
                                    isApplied = false;
                                }
                                if (rights.FilterPresets != 0 && request.FilterPresets != 0
                                    && filterPresetChangedAddedCounter == markerApi.FilterPresets.AddedCounter)
                                {
                                    isApplied = false;
                                }
                                if (rights.StampsTemplates != 0 && request.StampsTemplates != 0
                                    && stampTemplateChangedAddedCounter == markerApi.Presets.AddedCounter)
                                {
                                    isApplied = false;
                                }
                                if (rights.SearchSets != 0 && request.SearchSets != 0
                                    && searchSetsChangedAddedCounter == markerApi.SearchSets.AddedCounter)
                                {
                                    isApplied = false;
                                }
                                if (rights.FavoritePropertySet != 0 && request.FavoritePropertySet != 0
                                    && favoriteAttribsChangedAddedCounter == markerApi.FavoriteAttribs.AddedCounter)
                                {
                                    isApplied = false;
                                }
                                if (rights.AppearSets != 0 && request.AppearSets != 0
                                    && appearPresetsChangedAddedCounter == markerApi.AppearSets.AddedCounter)
                                {
                                    isApplied = false;
                                }
                                
                                if (isApplied)
                                    break;
                                await Task.Yield();
                            }
                            
                            pr.Report(default(ProgressReporterCmd).SetProgress(progress + bufferProgress * 0.5f));

                            // A pending update produced by the transfer is synced into the loaded
                            // project without committing, using the remaining half of
                            // bufferProgress.
                            if (LoadedProject.GetIsProjectUpdateAvaliable())
                            {
                                ri = await ProjectOpener.Instance.SyncLoadedImpl(ctx, pr.CreateInteractableChild(bufferProgress * 0.5f), commit: false, closing: false);
                            }
                        }
                    }

                    pr.Report(default(ProgressReporterCmd).SetProgress(1f));
                    // Reaching the end reports projectCreated true even when the settings transfer
                    // failed. ri then carries that failure, which sends the caller into the
                    // created-but-failed branch.
                    return (ri, true);
                }, 
                ex => new ValueTuple<ResultInfo, bool>(amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), false));

                // When the application-wide token is cancelled, the method stops here without
                // touching the UI.
                if (ResourceGuard.App.Token.IsCancellationRequested)
                    return;

                IsBackgroundTaskInProgress = false;
                allBlocker.interactable = true;
        
                Debug.Log($"{(isNewProject ? "CreateProject" : "UploadProject")} started: {started}, result: {resInfo.ToString()}, created: {projectCreated}");
                // Success on a remote target links the chosen integrations and then opens share
                // settings; a local success finishes loading. A created project with a later
                // failure finishes loading if a project is loaded, otherwise it shows the gallery.
                // A failure with nothing created returns here when a project is loaded, otherwise
                // it shows the gallery.
                if (started && resInfo.IsOk)
                {
                    if (isCloud)
                    {
                        if (integrationsToProcess != integration.IntegrationFlags.None)
                            new integration.IntegrationLinker().LinkIntegrations(integrationsToProcess, GoToProjectSettingsScreen);
                        else
                            NewProjectScreen.GoToProjectSettingsScreen();
                    }
                    else
                    {
                        await global::ProjectOpener.Instance.LoadingHasFinishedAsync(ProjectHelperShared.ProjectOrAppCancellationToken, resInfo.res, null);
                    }
                }
                else if (started && projectCreated)
                {
                    if (LoadedProject.Instance != null)
                    {
                        await global::ProjectOpener.Instance.LoadingHasFinishedAsync(ProjectHelperShared.ProjectOrAppCancellationToken, resInfo.res, null);
                    }
                    else
                    {
                        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    }
                }
                else
                {
                    if (LoadedProject.Instance != null)
                    {
                        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                    }
                    else
                    {
                        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    }
                }
            }
            finally
            {
                sw?.Dispose();
            }
        }

        /// <summary>
        /// Points the options at the single new project with the given rights, which changes the
        /// options object passed in. It builds requests from those options and sends them against
        /// the source project's reference. The requests are returned so the caller can compare them
        /// with the rights it used.
        /// </summary>
        static async Task<(ResultInfo, List<amazon.lib.TransferSettings.Request>, List<amazon.lib.TransferSettings.Responce>)> CreateRequestsAndTransferOptionsAsync(
            vim.AppOp.Context ctx, settings.transfer.Options options, Project project, amazon.lib.TransferSettings.Responce newRights)
        {
            var target = new settings.transfer.ProjectWrapper(project, newRights);
            options.SetTargetProjects(new List<settings.transfer.ProjectWrapper> { target });
            var requests = settings.transfer.TransferRequestHandler.GetRequestsForTargets(options);
            var (ri, responses) = await amazon.lib.TransferSettings.RequestAsync(ctx, options.sourceProject.Reference, requests);
            return (ri, requests, responses);
        }

        #region ProcessProject related static methods

        /// <summary>
        /// Opens a project from a reference and selects the latest main-branch revision, or creates
        /// a viewer revision when the query returns 0. Any exception is logged, the partly opened
        /// project is disposed, and the error comes back as a ResultInfo with a null project.
        /// </summary>
        internal static (amazon.lib.ResultInfo, Project) OpenProject(ProjectReference reference)
        {
            Project project = null;
            try
            {
                project = amazon.lib.RevisionControl.OpenProject(reference);
                var revision = project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.main);
                if (revision != 0)
                {
                    project.Prj4_SelectRevisonById(revision);
                }
                else
                {
                    project.Prj4_CreateViewerRevision();
                }
                return (ResultInfo.Ok, project);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                project?.Dispose();
                return (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null);
            }
        }

        /// <summary>
        /// Polls once per frame until the marker API and each of its preset collections stop
        /// uploading. Cancellation returns UserCancel.
        /// </summary>
        internal static async Task<ResultInfo> WaitConvertLocalToCloud(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr)
        {
            // The starting log count is the reference for progress; maxCount keeps the largest
            // count seen, so the ratio stays between 0 and 1.
            int maxCount = Marker.api.GetAllLogsCount();

            var lastUpdate = DateTime.MinValue;
            var animationInterval = TimeSpan.FromSeconds(1);
                
            while (Marker.api.IsUploading() || 
                Marker.api.Presets.IsUploading() || Marker.api.FilterPresets.IsUploading() || Marker.api.SearchSets.IsUploading() || Marker.api.FavoriteAttribs.IsUploading() ||
                Marker.api.LinkPresets.IsUploading() || Marker.api.AppearSets.IsUploading())
            {
                if (ctx.CancellationToken.IsCancellationRequested)
                {
                    return ResultInfo.UserCancel;
                }
                var now = DateTime.Now;
                // Progress updates at most once per second. Example: maxCount 200 and currentCount
                // 50 give 1 - 50/200 = 0.75. No report is made while maxCount is 0, and pr may be
                // null.
                if (now - lastUpdate > animationInterval)
                {
                    lastUpdate = now;
                    int currentCount = Marker.api.GetAllLogsCount();

                    if (maxCount < currentCount)
                        maxCount = currentCount;
                    if (maxCount > 0)
                        pr?.Report(default(ProgressReporterCmd).SetProgress(1f - (float)currentCount / maxCount));
                }
                await Task.Yield();
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Shows an error dialog chosen by the result code and returns the same ResultInfo
        /// unchanged. Timeout, unavailable location and missing-project codes use NetworkHelper's
        /// message. Inaccessible-project codes add resInfo.info. Any other code shows info after a
        /// generic error prefix, or the cannot-create text when info is empty.
        /// </summary>
        internal static async Task<ResultInfo> ProcessProject(vim.AppOp.IInteractableProgressReporter pr, amazon.lib.ResultInfo resInfo, bool isNewProject)
        {
            Debug.LogWarning($"ProcessProject: {resInfo.res} isNewProject: {isNewProject}");

            switch (resInfo.res)
            {
                case Result.timeout:
                case Result.status_location_not_available: // deleted local or shared location path
                case Result.status_no_such_project_shared_service:
                case Result.status_no_such_project_offline:
                    var message = NetworkHelper.ToMessage(resInfo.res);
                    await ProjectOpener.Error(pr, message, UserText.OK);
                    break;
                case Result.status_project_not_accessible_offline:
                case Result.status_project_not_accessible:
                    var message1 = NetworkHelper.ToMessage(resInfo.res, resInfo.info);
                    await ProjectOpener.Error(pr, message1, UserText.OK);
                    break;
                default:
                    var errorMessage = (!string.IsNullOrEmpty(resInfo.info)) ? UserText.Error + " " + resInfo.info : UserText.CantCreateNewProject;
                    await ProjectOpener.Error(pr, errorMessage, UserText.OK);
                    break;
            }

            return resInfo;
        }

        /// <summary>
        /// Switches to the share settings screen and then fires the after-load event. It is also
        /// the callback given to IntegrationLinker.
        /// </summary>
        internal static void GoToProjectSettingsScreen()
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
            global::ProjectOpener.Instance.FireAfterLoad();
        }
        #endregion

        protected override void Start()
        {
            base.Start();

            // Reads the saved target straight into the field, skipping validation and saving;
            // Cloud is the default. Validation runs later, when the licence model changes and the
            // handler below assigns the silent property to itself.
            _publishToSelectedByUser = (PublishToEnum)PlayerPrefs.GetInt(NewProjectScreenPublishToKey, (int)PublishToEnum.Cloud);
            Web.OnConnectionChanged += (isConnected) => {
                FireRepaintRequest();
            };
            licensesController.Initialize();
            // The licence controller is initialized first because the import controller receives
            // it.
            importProjectSettingsController.Initialize(licensesController, _publishToSelectedByUser == PublishToEnum.SharedLocation);
            importProjectSettingsController.OnWasChanged += FireRepaintRequest;
            licensesController.Model.OnRequestWasSend += RepaintLicenseGroup;
            licensesController.Model.OnModelWasChanges += () =>
            {
                PublishToSelectedByUserSilent = PublishToSelectedByUserSilent;
                FireRepaintRequest();
            };
            InitializeHotkeys();
            FireRepaintRequest();
        }

        /// <summary>
        /// FireRepaintRequest sets this flag and Update clears it after Repaint, so any number of
        /// changes in one frame cost one repaint. While the screen is hidden the flag stays set
        /// until it becomes visible.
        /// </summary>
        bool doesNeedRepaint;
        private void Update()
        {
            // A hidden screen skips both the repaint and the child controllers' ticks.
            if (!IsVisible)
                return;

            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
            licensesController.Tick();
            importProjectSettingsController.Tick();
        }

        #region Screen logic

        /// <summary>
        /// Licences are refreshed only for a logged-in user, and the request is not awaited.
        /// </summary>
        void UpdateUserTeam()
        {
            if (!UserInfo.IsLogin)
                return;

            licensesController.Model.RequestToUpdateAsync();
        }

        /// <summary>
        /// _projectName and _integrations are written directly, so only the ProjectToUpload setter
        /// can raise a change event here, and only when a project was set.
        /// </summary>
        void ResetModel()
        {
            _projectName = string.Empty;
            ProjectToUpload = null;

            licensesController.ResetModel();
            importProjectSettingsController.ResetModel();
            _integrations = integration.IntegrationFlags.None;
        }

        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // Trace receivers are attached here and detached in ViewWillDisappear, so errors and
            // warnings reach this screen only while it is shown.
            Trace.ErrorReceiver += ReceiveMessage;
            Trace.WarningReceiver += ReceiveMessage;
            Trace.DecisionReceiver += ReceiveDecision;
            UpdateUserTeam();
            FireRepaintRequest();
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            SetFocus();
            // Copies the model's name into the input field each time the screen appears.
            projectNameElement.text = ProjectName;
        }

        protected override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            Trace.ErrorReceiver -= ReceiveMessage;
            Trace.WarningReceiver -= ReceiveMessage;
            Trace.DecisionReceiver -= ReceiveDecision;
        }

        protected override void ResetView()
        {
            base.ResetView();

            // Resetting the view hides the shared location panel and clears the import settings
            // model as well as its view.
            sharedLocationSettings.IsVisible = false;

            licensesController.ResetView();
            importProjectSettingsController.ResetModel();
            importProjectSettingsController.ResetView();
        }

        #endregion
        #region repaint layout

        /// <summary>
        /// Pushes the model into every widget. The radio selection shows the effective PublishTo,
        /// not the user's stored choice, so it shows Local while offline.
        /// </summary>
        void RepaintLayout()
        {
            titleElement.text = ProjectToUpload == null ? UserText.CreateProjectWindowTitle : UserText.UploadToCloudWindowTitle;
            publishToGroup.SelectedItem = (ulong)PublishTo;
            localRadioItem.SetActive(ProjectToUpload == null);
            // The shared location option is offered only on the Windows player or editor.
            shareRadioItem.SetActive(Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor);

            var isConnected = Web.IsConnected == true;
            var license = licensesController.Model.CurrentLicense;

            bool cloudAllowed = licensesController.Model.IsValid && !license.disallowCloud;
            bool shareAllowed = licensesController.Model.IsValid && !license.disallowShared;
            cloudUploadBlocker.interactable = isConnected && cloudAllowed;
            if (shareRadioItem.activeInHierarchy)
                shareUploadBlocker.interactable = isConnected && shareAllowed;

            bool shouldShowCloudLicenseLimitInfo = licensesController.Model.IsValid && licensesController.Model.CurrentLicense.disallowCloud;
            cloudUploadBlockerInfo.SetActive(shouldShowCloudLicenseLimitInfo);

            RepaintLicenseGroup();

            RepaintProjectSettingsGroup();

            integrationsBlocker.interactable = !IsCloudSettingsBlocked;
            // Toggles show as off whenever cloud settings are blocked. Integrations keeps its
            // bits, so the toggles come back on when a remote target returns.
            procoreElement.SetState(Integrations.HasFlag(integration.IntegrationFlags.Procore) && !IsCloudSettingsBlocked);
            boxElement.SetState(Integrations.HasFlag(integration.IntegrationFlags.Box) && !IsCloudSettingsBlocked);
            a360Element.SetState(Integrations.HasFlag(integration.IntegrationFlags.Forge) && !IsCloudSettingsBlocked);
            sharepointElement.SetState(Integrations.HasFlag(integration.IntegrationFlags.Sharepoint) && !IsCloudSettingsBlocked);
            asiteElement.SetState(Integrations.HasFlag(integration.IntegrationFlags.Asite) && !IsCloudSettingsBlocked);

            createProjectButtonTitle.text = ProjectToUpload == null ? UserText.CreateTitle : UserText.UploadOnTheCloudTitle;
            createProjectButton.interactable = CanCreateProject();
        }

        /// <summary>
        /// Requires a non-blank name. It then needs either Local or a licence with valid auth, and
        /// then either a blocked new project or a valid licence with a real target. For remote
        /// targets or uploads with settings import on, a source project must also be chosen.
        /// Example: name set, offline, no upload gives Local and blocked with no upload, so it
        /// returns true and skips the import check.
        /// </summary>
        bool CanCreateProject()
        {
            if (string.IsNullOrWhiteSpace(ProjectName))
                return false;
        
            if (PublishTo == PublishToEnum.Local || licensesController.Model.CurrentLicense.isValidAuth)
            {
                if ((IsCloudSettingsBlocked && ProjectToUpload == null) || (licensesController.Model.IsValid && PublishTo != PublishToEnum.None))
                {
                    if ((!IsCloudSettingsBlocked) || (ProjectToUpload != null))
                    {
                        if (importProjectSettingsController.DoesImportProjectSettings)
                            return importProjectSettingsController.Options.sourceProject != null;
                    }
                    return true;
                }
            }
        
            return false;
        }

        void RepaintLicenseGroup()
        {
            // The licence list is interactive only with a remote target, a valid licence and a
            // connection.
            licenseListBlocker.interactable = !IsCloudSettingsBlocked && licensesController.Model.IsValid && Web.IsConnected == true;
            licensesController.FireRepaintRequest();
        }

        void RepaintProjectSettingsGroup()
        {
            // Importing project settings needs a remote target and a connection.
            projectSettingsBlocker.interactable = !IsCloudSettingsBlocked && Web.IsConnected == true;
            importProjectSettingsController.FireRepaintRequest();
        }
        #endregion
        #region repaint logic

        void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        void Repaint()
        {
            // While the shared location panel is open, only the panel is refreshed and the licence
            // view reset. The main layout is not repainted until the panel closes.
            if (sharedLocationSettings.IsVisible)
            {
                sharedLocationSettings.Refresh();
                licensesController.ResetView();
                return;
            }
            RepaintLayout();
        }
        #endregion

        void SetFocus()
        {
            projectNameElement.ActivateInputField();
        }
        #endregion
        #region Handlers
        void HandleProjectNameWasChanged(string value)
        {
            // The raw input is normalized by FormatStringFromInputField before it reaches the
            // model.
            ProjectName = value.FormatStringFromInputField();
        }

        void HandleProjectNameEditingWasEnded(string value)
        {
            projectNameElement.DeactivateInputField();
        }

        void HandleCreateProject()
        {
            // Shared location needs a path first, so the panel opens and its accept event starts
            // the operation later.
            if (PublishTo == PublishToEnum.SharedLocation)
            {
                ShowSharedLocationSettings();
                return;
            }

            ProcessProjectAsync();
        }

        void ShowSharedLocationSettings()
        {
            sharedLocationSettings.Message = string.Empty;
            sharedLocationSettings.IsVisible = true;
            FireRepaintRequest();
        }

        void ReceiveMessage(string message, string title)
        {
            // Messages go to the shared location panel while it is open, otherwise to an error
            // message box.
            if (sharedLocationSettings.IsVisible)
            {
                sharedLocationSettings.Message = message;
            }
            else
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(message, title);
            }
        }

        /// <summary>
        /// Decisions are not handled here; they are only logged as errors.
        /// </summary>
        static void ReceiveDecision(@async.UserDecisionEnum decision)
        {
            Debug.LogError($"receive decision is not supported");
        }
        #endregion

        /// <summary>
        /// Does nothing here; the nested Controller handles state changes for this screen.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        #region Toggle consumer

        /// <summary>
        /// Input stays routed here while either the screen or its shared location panel is visible.
        /// </summary>
        bool IToggleConsumer.IsActive =>
            IsVisible || sharedLocationSettings.IsVisible;

        #endregion

        #region IConsumer

        /// <summary>
        /// Runs the hotkeys and then consumes all remaining input, so nothing behind this screen
        /// receives it while it is active.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(this.FullName());
            global::UIHelperShared.Fill(log, hotkeys, true);
        }
        #endregion

        #region Hotkeys

        List<TriggerData> hotkeys = new List<TriggerData>();

        /// <summary>
        /// Called once from Start. The child controllers' hotkeys are copied first, then Escape
        /// maps to close and Return to create. Hotkeys added to the children after this call are
        /// not included.
        /// </summary>
        void InitializeHotkeys()
        {
            hotkeys.AddRange(importProjectSettingsController.Hotkeys);
            hotkeys.AddRange(sharedLocationSettings.Hotkeys);
            
            hotkeys.Add(close.Generate(new HotKeyConfig(UnityEngine.KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            hotkeys.Add(createProjectButton.Generate(new HotKeyConfig(UnityEngine.KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }
        #endregion
    }
}
