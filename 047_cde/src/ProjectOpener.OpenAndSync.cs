/*
 * Opens, prepares and syncs projects in the viewer and chooses the screen shown afterwards.
 * OpenProjectAsync asks whether to save pending work and starts a progress state. It then runs
 * InnerOpen, which may sync and close the current cloud project, resets it, and opens the new one
 * from cloud or local storage; LoadingHasFinishedAsync then picks the screen and raises AfterLoad.
 * New or uploaded projects go through SelectRevisonAndLock, which fixes read-only state and
 * revision, then PrepareNewOrUploadedProject opens scene and markers before marking the project
 * loaded. State is shared through static singletons such as LoadedProject, StartupSettings and
 * ResourceGuard.App.
 */
using aux;
using JetBrains.Annotations;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClashDetection;
using UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using amazon.lib;
using config;
using DorviLin;
using vim;
using vim.AppOp;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using static ralveto.Utils.LogStopwatch;
using Enum = System.Enum;
using AfterLoadingSceneModeEnum = config.StartupSettings.AfterLoadingSceneModeEnum;
using Environment = System.Environment;
using Exception = System.Exception;
using Path = System.IO.Path;
using ResultInfo = amazon.lib.ResultInfo;
using U = UnityEngine;
using project.settings;
using async;
using Debug = UnityEngine.Debug;
using Web = amazon.lib.Web;

public sealed partial class ProjectOpener : MonoBehaviour
{
    #region open project

    /// <summary>
    /// Silent callers skip the save question and are treated as Yes. Returns Cancel when the
    /// question is cancelled and Fail when the progress state cannot be started, in both cases
    /// before anything is reset.
    /// </summary>
    private async Task<Result> OpenProjectAsync(ProjectOpenerArgs projectOpenerArgs,
        SilentReporter silentReporter = null, CancellationToken? externalToken = null)
    {
        // Defaults the title to empty so the progress name and the log lines below always receive
        // a string.
        projectOpenerArgs.Title ??= string.Empty;
        // A null reporter means an interactive open, so the user is asked about unsynced changes
        // and clash tests first.
        var syncDecision = silentReporter == null
            ? await IsSaveProjectChanges()
            : UserDecisionEnum.Yes;

        if (syncDecision == UserDecisionEnum.Cancel)
            return Result.Cancel;

        var operationName = string.Format(UserText.OpeningProject, projectOpenerArgs.Title);
        var started = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName);
        if (!started)
            return Result.Fail;

        var result = Result.Ok;
        try
        {
            // The Ok initial value is never returned: it is replaced either by InnerOpen's result
            // or by Fail in the catch.
            result = await InnerOpen(projectOpenerArgs, syncDecision, silentReporter, externalToken);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            result = Result.Fail;
        }

        // An app-wide cancellation skips both the screen switch and the failure report. Exceptions
        // from InnerOpen are logged and set result to Fail.
        if (ResourceGuard.App.Token.IsCancellationRequested)
        {
            return Result.Cancel;
        }

        // With IsCloseAfterUpdate the project is reset even after a successful open.
        // LoadingHasFinishedAsync then finds no loaded project and shows the projects gallery,
        // unless the result was PasswordRequired or InvalidCredentials, which go to the login
        // screen.
        if (projectOpenerArgs.IsCloseAfterUpdate)
        {
            await LoadedProject.ResetIfLoaded();
        }

        // The value LoadingHasFinishedAsync returns is discarded; the caller gets the result of
        // the open itself.
        await LoadingHasFinishedAsync(ProjectHelperShared.ProjectOrAppCancellationToken, result, silentReporter);

        return result;
    }

    /// <summary>
    /// Sync of the current project, reset and open run in that order, so the old project is
    /// released before the new one loads. With No, the loaded project is reset without syncing.
    /// </summary>
    private async Task<Result> InnerOpen(ProjectOpenerArgs projectOpenerArgs, UserDecisionEnum syncDecision,
        SilentReporter silentReporter, CancellationToken? externalToken)
    {
        // Yes means the user chose the sync button, or is the silent default. A loaded cloud
        // project that the host database does not lock (the projects the question is asked for)
        // syncs with closing set and still releases pending work before it is reset.
        if (syncDecision == UserDecisionEnum.Yes && LoadedProject.Instance?.IsLocal == false && !ViewerMasterShared.Instance.IsLockHostDB)
        {
            // Item2 is the sync ResultInfo. A failed sync that is not a user cancel does not stop
            // the open.
            var resultSync = (await SyncLoadedOp(true, true, silentReporter, externalToken ?? CancellationToken.None)).Item2;
            if (ResourceGuard.App.Token.IsCancellationRequested || resultSync.IsUserCancel)
            {
                return Result.Cancel;
            }
        }

        await LoadedProject.ResetIfLoaded();

        Debug.Log("================================================================================");
        Debug.Log($"open title: {projectOpenerArgs.Title}, reference: {projectOpenerArgs.Reference}, revision: {projectOpenerArgs.Revision}");
        Debug.Log("================================================================================");

        // open from cloud
        if (projectOpenerArgs.Revision != -1 || projectOpenerArgs.Reference.IsCloudProject())
        {
            return (await OpenCloudAsync(projectOpenerArgs, silentReporter, externalToken)).Item2.res;
        }

        // open from local
        return (await OpenLocalAsync(projectOpenerArgs, silentReporter, externalToken)).Item2.res;
    }

    /// <summary>
    /// Credential failures send the user to the login screen and return that result unchanged. With
    /// no loaded project it shows the gallery and returns Fail; otherwise it returns the result of
    /// showing the chosen screen.
    /// </summary>
    public async Task<Result> LoadingHasFinishedAsync(CancellationToken token, Result loadingResult, SilentReporter silentReporter)
    {
        var visual = SingletonShared<IPlatformSpecific>.Instance;

        if (loadingResult == Result.PasswordRequired || loadingResult == Result.InvalidCredentials)
        {
            visual.ShowLoginScreenInSignInState();
            return loadingResult;
        }

        var prj = LoadedProject.Instance;
        if (prj == null)
        {
            visual.ShowProjectsGalleryScreen();
            return Result.Fail;
        }

        var startupScreen = DetermineOpenScreen(prj.IsExistScene(),
            (StartupMode)SettingsServiceBase.Instance.CurrentSettings.StartupMode,
            StartupSettings.AfterLoadingSceneMode);

        // The after-loading override is one-shot: it is cleared once used, so the next load
        // follows the startup setting.
        StartupSettings.AfterLoadingSceneMode = AfterLoadingSceneModeEnum.None;

        // Each arm returns a task that is awaited here; any mode other than 2D or 3D uses the
        // default screen.
        var result = await (startupScreen switch
        {
            StartupMode.Mode2d => visual.ShowSheetsGalleryAfterProjectLoadAsync(token, silentReporter),
            StartupMode.Mode3d => visual.OpenScene3DAsync(token, silentReporter),
            _ => visual.ShowDefaultScreenAfterProjectLoadAsync(token, silentReporter)
        });

        ProjectTeamManager.CreateInstanceIfProjectIsOpen();

        // The second argument is true only when the 3D scene was chosen.
        AfterLoad?.Invoke(prj, startupScreen == StartupMode.Mode3d);
        return result.res;
    }

    /// <summary>
    /// Raises AfterLoad with the 3D flag false, notifies the scene root when one exists, and posts
    /// the open statistic for the loaded project.
    /// </summary>
    public void FireAfterLoad()
    {
        var prj = LoadedProject.Instance;
        AfterLoad?.Invoke(prj, false);
        if (Scene.vimRoot != null)
            Scene.vimRoot.OnSceneWasLoaded();

        amazon.lib.RevisionControl.PostStatisticProjectOpen(prj);
    }

    /// <summary>
    /// Precedence runs override, then setting, then the cave/VR force, then the missing-scene
    /// fallback. Example: override None, setting Mode3d, no scene gives Default. Cave/VR with no
    /// scene also gives Default, because the scene check runs last. IssueTracker maps to Default.
    /// </summary>
    private static StartupMode DetermineOpenScreen(bool sceneExists, StartupMode setting, AfterLoadingSceneModeEnum overrideMode)
    {
        var mode = overrideMode switch
        {
            AfterLoadingSceneModeEnum.Mode3d       => StartupMode.Mode3d,
            AfterLoadingSceneModeEnum.Mode2d       => StartupMode.Mode2d,
            AfterLoadingSceneModeEnum.IssueTracker => StartupMode.Default,
            _                                      => setting
        };

        if (RuntimePropertiesShared.Instance.CaveOrVr.Value)
        {
            mode = StartupMode.Mode3d;
        }

        if (mode == StartupMode.Mode3d && !sceneExists)
        {
            mode = StartupMode.Default;
        }

        return mode;
    }

    #region OpProjectSelectRevisonAndLockLoadedProject

    /// <summary>
    /// A project is read-only when archived or suspended, or when a specific revision is requested.
    /// Only the latest revision of a project that is not binary-consolidated is locked; a failed
    /// lock or a missing viewer master also makes it read-only.
    /// </summary>
    private static async Task SelectRevisonAndLock(Context ctx, Project project, int revision = -1, bool isArchivedOrSuspended = false)
    {
        LoadedProject.LoadedProjectIsReadOnly = isArchivedOrSuspended || !(revision == -1);

        if (!StartupSettings.IsBinaryConsolidated && revision == -1)
        {
            var viewRevMaster = ViewerMasterShared.Instance;
            if (viewRevMaster != null)
            {
                var isOk = await viewRevMaster.LoadedProjectLockAsync(ctx, project.GetProjectReference());

                if (!isOk)
                {
                    LoadedProject.LoadedProjectIsReadOnly = true;
                }
            }
            else
            {
                LoadedProject.LoadedProjectIsReadOnly = true;
            }
        }

        selectRevison(project, revision);
    }

    /// <summary>
    /// With -1 the last viewer-branch revision is selected, and a result of 0 means none exists, so
    /// a viewer revision is created. An explicit revision is selected by number and reported to
    /// UserInfo. The read-only mark is applied before any selection.
    /// </summary>
    private static void selectRevison(Project project, int revision)
    {
        if (LoadedProject.AllChangeOperationsDisabled())
        {
            project.SetReadOnly();
        }

        if (revision != -1)
        {
            project.SelectRevisonByNumber(revision, true);

            UserInfo.ProjectOpen(project);
        }
        else
        {
            int rev = project.Prj4_QueryLastRevision(ProjectBranchType.Viewer);
            if (rev != 0)
            {
                project.Prj4_SelectRevisonById(rev, true);
            }
            else
            {
                project.Prj4_CreateViewerRevision();
            }
        }

        project.UpdateViewerBranchChanges();
    }

    #endregion

    #region openScene

    /// <summary>
    /// Returns SceneNotFound without building anything when the project has no scene; otherwise
    /// returns the SceneBuilder result.
    /// </summary>
    public ResultInfo openScene([NotNull] Project project)
    {
        if (!project.IsExistScene())
        {
            return new ResultInfo(Result.SceneNotFound);
        }

        var builder = new SceneBuilder();

        return builder.Open(project);
    }

    #endregion

    #region prepareNewProject

    /// <summary>
    /// Locks at the latest revision and turns the local project into a cloud project before the
    /// shared preparation. Unlike PrepareNewProject it does not reset the loaded project first.
    /// </summary>
    public async Task<ResultInfo> PrepareUploadedProject(Context ctx, IInteractableProgressReporter pr, Project project)
    {
        await SelectRevisonAndLock(ctx, project, -1, false);

        // cloud project
        await amazon.lib.RevisionControl.ProjectLocalToCloudAsync(ctx, project);

        return await PrepareNewOrUploadedProject(ctx, pr, project);
    }

    public async Task<ResultInfo> PrepareNewProject(Context ctx, IInteractableProgressReporter pr, Project project)
    {
        // The currently loaded project is released before the new one is locked and prepared.
        await LoadedProject.ResetIfLoaded();

        await SelectRevisonAndLock(ctx, project, -1, false);

        return await PrepareNewOrUploadedProject(ctx, pr, project);
    }

    /// <summary>
    /// The scene is opened first, then markers, and only when both succeed is the project set as
    /// loaded. On either failure the last reference is stored with revision -1, the project is
    /// closed, and the failing ResultInfo is returned.
    /// </summary>
    private async Task<ResultInfo> PrepareNewOrUploadedProject(Context ctx, IInteractableProgressReporter pr, Project project)
    {
        // select scene
        if (project.IsExistScene())
        {
            var res = openScene(project);
            if (!res.IsOk)
            {
                updateLastReference(project.GetProjectReference(), -1, project.Title);
                LoadedProject.CloseIfErrOpenScene(project);
                return res;
            }
        }

        var resOpenMarkers = await OpenAndSyncMarkers(ctx, pr, project);
        if (!resOpenMarkers.IsOk)
        {
            // The scene may already be open by now, so a marker failure closes it and the marker
            // project too.
            SceneLoader.Instance.CloseLoadedScene();

            Marker.api.CloseProject();

            updateLastReference(project.GetProjectReference(), -1, project.Title);
            LoadedProject.CloseIfErrOpenScene(project);
            return resOpenMarkers;
        }

        LoadedProject.SetLoaded(project);

        project.UpdateViewerBranchChanges();

        amazon.lib.RevisionControl.OpProjectListProjectUploaded(project);

        // Reads LoadedProject.Instance, which SetLoaded has just set to this project.
        updateLastReference(LoadedProject.Instance.GetProjectReference(), -1, LoadedProject.Instance.Title);

        LoadedProject.OnProjectPropertiesWereChangedRequest();

        return ResultInfo.Ok;
    }

    #endregion

    /// <summary>
    /// Ok and Cancel show nothing; every other result shows an error dialog with an OK button. The
    /// given ResultInfo is always returned unchanged.
    /// </summary>
    public async Task<ResultInfo> showOperationResult(IInteractableProgressReporter pr, ResultInfo resInfo, string projectTitle = "", ProjectReference projectRef = null)
    {
        Debug.Log($"ProjectOpener.OperationResult: {resInfo}");

        switch (resInfo.res)
        {
            case Result.Fail:
            case Result.RestoreOk:
            case Result.ProjectNameEmpty:
                {
                    string info;

                    // user_info is shown directly only when it is set and differs from info;
                    // otherwise a message is built from the result code and info.
                    if (string.IsNullOrEmpty(resInfo.user_info) || string.Equals(resInfo.info, resInfo.user_info))
                    {
                        // Braces are doubled, the .NET composite-format escape, before the text
                        // goes into the message.
                        var err = resInfo.info.Replace("{", "{{").Replace("}", "}}");
                        info = NetworkHelper.ToMessage(resInfo.res, err);
                    }
                    else
                    {
                        info = resInfo.user_info;
                    }

                    await Error(pr, info, UserText.OK);
                    break;
                }
            case Result.LocalProjectSyncConflict:
                {
                    var err = resInfo.info.Replace("{", "{{").Replace("}", "}}");
                    // The conflict message also carries the project title and local storage path,
                    // the path empty when no reference is given.
                    var info = NetworkHelper.ToMessage(resInfo.res, projectTitle, projectRef?.LocalStoragePath ?? "", err);

                    await Error(pr, info, UserText.OK);
                    break;
                }
            case Result.Ok:
            case Result.Cancel:
                break;
            // These listed results produce the same code-only message as the default branch.
            case Result.RestoreFail:
            case Result.LoginExpiration:
            case Result.ForbiddenRequest:
            case Result.UploadViewerBranchFailureLockIntoProject:
            case Result.UploadViewerBranchFailure:
            case Result.MergingChangesFailed:
            case Result.BeckendError_MaxBackgroundJobsReached:
            case Result.NetworkFail:
                {
                    var info = NetworkHelper.ToMessage(resInfo.res);

                    await Error(pr, info, UserText.OK);
                    break;
                }
            default:
                {
                    var info = NetworkHelper.ToMessage(resInfo.res);

                    await Error(pr, info, UserText.OK);
                    break;
                }
        }

        return resInfo;
    }

    #endregion open project

    #region startup project

    /// <summary>
    /// ProjectToOpen wins over the bucket name. Its title is the file name without extension of the
    /// canonical path, and stays the raw value if that call throws. The reference includes the
    /// bucket when one is set. With only a bucket, the title is the bucket name and the path is its
    /// cache path. With neither, returns false with both outputs null.
    /// </summary>
    public static bool GetStartupProjectToOpen(out string title, out ProjectReference projectReference)
    {
        var head = StartupSettings.ProjectToOpen;
        var startupBucket = StartupSettings.BucketName;

        if (!string.IsNullOrEmpty(head))
        {
            title = head;

            var headCanonic = head.ToACanonicalForm();
            try
            {
                title = Path.GetFileNameWithoutExtension(headCanonic);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("Exception: {0}", e);
            }
            if (!string.IsNullOrEmpty(startupBucket))
            {
                projectReference = new ProjectReference(startupBucket, headCanonic);
            }
            else
            {
                projectReference = new ProjectReference(headCanonic);
            }

            return true;
        }

        if (!string.IsNullOrEmpty(startupBucket))
        {
            title = startupBucket;

            var cachePath = RevisionControl.ProjectCachePath(startupBucket);
            projectReference = new ProjectReference(startupBucket, cachePath);

            return true;
        }

        title = null;
        projectReference = null;

        return false;
    }

    #endregion startup project

    /// <summary>
    /// Returns the result, the synced project (null if unstable or not produced) and the
    /// login-failure flag. A null reference returns InvalidArgument without syncing.
    /// </summary>
    private async Task<(ResultInfo result, Project project, bool)> Sync(Context ctx, IProgressReporter pr, Project project, ProjectReference _reference, int revision, bool commit, bool fixRemovedViewpointsAndFolders = true)
    {
        using var sw = new LogStopwatch("Sync", null, true, true, 10);

        if (_reference == null)
        {
            return (new ResultInfo(Result.InvalidArgument, "ProjectReference == null"), null, false);
        }

        // Works on a new ProjectReference built from the argument and fills an empty FilePath with
        // the bucket's cache path.
        var reference = new ProjectReference(_reference);

        if (string.IsNullOrEmpty(reference.FilePath))
        {
            reference.FilePath = RevisionControl.ProjectCachePath(reference.BucketName);
        }

        // from_revision is the first revision newer than the one held before sync, and 0 when no
        // project was given. Example: current number 12 gives 13. If the synced project then
        // reaches 13 or later, cached documents apply changes from 13, excluding revision 12's
        // uuid.
        int from_revision = 0;
        String exclude = string.Empty;

        if (project != null)
        {
            from_revision = project.currentProjectRev.number + 1;
            exclude = project.currentProjectRev.uuid;
        }

        var (resInfo, prj2, isLoginFail) = await ViewerMasterShared.Instance.SyncAsync(ctx, pr, project, reference, revision, commit);
        if (prj2 != null)
        {
            // An unstable viewer branch is not used: the project is dropped from the result and a
            // close is scheduled.
            if (prj2.CurrentProjectRevIsStable())
            {
                prj2.UpdateViewerRevizionBranch(false, fixRemovedViewpointsAndFolders);
                prj2.Prj4_selectViewerRevisionReNew();

                prj2.GetRevisionParamsLocal();
                if (from_revision > 0)
                {
                    if (prj2.currentProjectRev.number >= from_revision)
                    {
                        prj2.DocumentsCacheApplyChangesAfterUpdate(from_revision, exclude);
                    }

                    // Permissions are refreshed only when a previously held project was passed in.
                    vim.Marker.api.SetPermissions(prj2.GetProjectReference(), prj2.Params.Permissions, false);
                }

                if (LoadedProject.Instance != null)
                {
                    LoadedProject.OnProjectPropertiesWereChangedRequest();
                }
            }
            else
            {
                Log.Write($"Viewer branch unstable !!! Force close current project.");
                prj2 = null;
                CloseUnstableProject();
            }
        }

        return (resInfo, prj2, isLoginFail);
    }

    /// <summary>
    /// Yields first, so the reset runs only after Sync has returned its null project to its caller.
    /// </summary>
    private async void CloseUnstableProject()
    {
        await Task.Yield();
        await LoadedProject.ResetIfLoaded();
    }

    /// <summary>
    /// Returns the question and the sync button label: combined when there are both changes and
    /// tests, otherwise for whichever exists. With neither it logs an error and falls back to the
    /// changes question.
    /// </summary>
    public static (string, string) GetQuestionSyncProjectRelinquishTests(string projectName,
        bool hasProjectChanges, int clashTestsCount)
    {
        // save changes
        if (hasProjectChanges && clashTestsCount > 0)
        {
            return (string.Format(UserText.QuestionSaveChangesRelinquishProjectTests, projectName, clashTestsCount),
                string.Format(UserText.SyncAndRelinquish, clashTestsCount));
        }
        if (hasProjectChanges)
        {
            return (string.Format(UserText.QuestionSaveProjetChanges, projectName),
                UserText.SyncLocalChanges);
        }

        if (clashTestsCount > 0)
        {
            return (string.Format(UserText.QuestionRelinquishProjectTests, projectName, clashTestsCount),
                string.Format(UserText.RelinquishNTests, clashTestsCount));
        }

        Debug.LogError("Exception:GetQuestionSyncProjectRelinquishTests  unexpected state");
        return (string.Format(UserText.QuestionSaveProjetChanges, projectName),
            UserText.SyncLocalChanges);
    }

    /// <summary>
    /// Проверка, есть ли изменения в проекте и запрос на сохранение, если есть
    /// </summary>
    /// <returns>Вернет, отменили ли действие пользователя</returns>
    public async Task<UserDecisionEnum> IsSaveProjectChanges()
    {
        // With nothing loaded there is nothing to save, so the open proceeds as Yes.
        if (LoadedProject.Instance == null)
        {
            return UserDecisionEnum.Yes;
        }

        // Changes count only for a cloud project while the connection is up.
        var hasProjectChanges = !LoadedProject.Instance.IsLocal
                                && Web.IsConnected == true
                                && LoadedProject.Instance.IsViewerBranchChanged();

        var tests = SingletonShared<IClashTestsManager>.Instance.GetAllTestsToRelinquish();
        var clashTestsExist = tests?.Count > 0;

        var askUser = hasProjectChanges || clashTestsExist;
        // While the host database is locked, the question is never asked and the answer is Yes.
        if (ViewerMasterShared.Instance.IsLockHostDB)
        {
            askUser = false;
        }

        if (!askUser)
        {
            return UserDecisionEnum.Yes;
        }

        // Cancellation is checked before and again after the dialog, since the app may shut down
        // while the user is answering.
        var ct = ResourceGuard.App.Token;
        if (ct.IsCancellationRequested)
        {
            return UserDecisionEnum.Cancel;
        }

        (string question, string btnSync) = GetQuestionSyncProjectRelinquishTests(LoadedProject.Instance.Title,
            hasProjectChanges,
            tests?.Count ?? 0);

        var decision = await SingletonShared<IMessageBoxAsync>.Instance.ShowConfirmation(
            question,
            btnSync,
            UserText.Skip);

        ct = ResourceGuard.App.Token;
        if (ct.IsCancellationRequested)
        {
            return UserDecisionEnum.Cancel;
        }

        // Any answer other than Yes or No, such as closing the dialog, becomes Cancel.
        return decision switch
        {
            UserDecisionEnum.Yes => UserDecisionEnum.Yes,
            UserDecisionEnum.No => UserDecisionEnum.No,
            _ => UserDecisionEnum.Cancel
        };
    }

    /// <summary>
    /// Runs the unload-and-reload-links process as a foreground project operation, then reverts the
    /// screen unless the app is being cancelled. Nothing happens when no project is loaded or the
    /// progress state cannot start.
    /// </summary>
    public async void UnloadAllLinksAndLoadBack()
    {
        if (LoadedProject.Instance == null)
        {
            return;
        }

        var started = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(UnloadAllLinksAndLoadBackProcess.OperationName);

        if (!started)
        {
            return;
        }

        await Exec.ProjectForeground(
            CreateMiddleProgress,
            UnloadAllLinksAndLoadBackProcess.OperationName,
            async (context, pr) =>
            {
                await UnloadAllLinksAndLoadBackProcess.Run(context, pr);
                return ResultInfo.Ok;
            },
            amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);

        if (ResourceGuard.App.Token.IsCancellationRequested)
        {
            return;
        }

        SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
    }

    /// <summary>
    /// The quit callback always runs, whether there is no project, the progress state cannot start,
    /// or the sync ends in any result. Sync runs with commit and closing set, and the reset is
    /// skipped during app-wide cancellation.
    /// </summary>
    public async void SyncProjectOnQuitAsync(Action quit)
    {
        if (LoadedProject.Instance == null)
        {
            quit?.Invoke();
            return;
        }
        var operationName = string.Format(UserText.UploadingChangesFor, LoadedProject.Instance.Title);

        var started = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName);
        if (started)
        {
            await SyncLoadedOp(true, true);

			if (!ResourceGuard.App.Token.IsCancellationRequested)
            {
				await LoadedProject.ResetIfLoaded(); // close
			}
        }

        quit?.Invoke();
    }

    /// <summary>
    /// Does nothing when no project is loaded or changes are disabled. A local project opens the
    /// upload screen instead of syncing; a cloud project starts SyncLoadedOp without awaiting it.
    /// </summary>
    public void SyncLoadedProject(bool commit)
    {
        if (LoadedProject.Instance == null || LoadedProject.AllChangeOperationsDisabled())
        {
            return;
        }

        if (LoadedProject.Instance.IsLocal)
        {
            uploadToTheCloud();
        }
        else
        {
            _ = SyncLoadedOp(commit, false);
        }
    }

    /// <summary>
    /// Hands the loaded project to the new-project screen as the project to upload, then shows that
    /// screen.
    /// </summary>
    private void uploadToTheCloud()
    {
        var visual = SingletonShared<IPlatformSpecific>.Instance;
        visual.NewProjectScreenProjectToUpload = LoadedProject.Instance;
        visual.ShowNewProjectScreen();
    }

    /// <summary>
    /// Runs UploadChangesAsync under the project guard, silently when a reporter is given and
    /// interactively otherwise. Returns whether the operation started together with its result.
    /// </summary>
    public async Task<(bool, ResultInfo)> SyncLoadedOp(bool commit, bool closing,
        SilentReporter silentReporter = null, CancellationToken? externalToken = null)
    {
        const string operationName = "SyncOnTheCloudAsync";
        var reporter = silentReporter != null
            ? await ProgressHelperShared.RunProjectOperationInSilentMode(
                UserInfo.Project.Guard,
                externalToken ?? CancellationToken.None,
                operationName,
                (context, progress) => UploadChangesAsync(context, progress, commit, closing),
                silentReporter)

            : await ProgressHelperShared.RunProjectOperationInteractable(
                 UserInfo.Project.Guard,
                 operationName,
                 (context, progress) => UploadChangesAsync(context, progress, commit, closing));
        var started = reporter.Item1;
        var resultInfo = reporter.Item2;

        Debug.Log($"SyncOnTheCloudAsync answer - started: {started} result: {resultInfo}");

        // After sync, a loaded project whose scene description is no longer valid is reset.
        if (LoadedProject.Instance?.IsExistScene() == true &&
            !ProjectHelperShared.IsSceneDescriptionValid)
        {
            await LoadedProject.ResetIfLoaded();
        }

        return (started, resultInfo);
    }

    /// <summary>
    /// Sets the progress title and zero progress, then delegates the actual upload to
    /// SyncLoadedImpl with the same commit and closing flags.
    /// </summary>
    private Task<ResultInfo> UploadChangesAsync(Context context, IInteractableProgressReporter progress, bool commit, bool closing)
    {
        Debug.Log($"SyncLoadedProject, title: '{LoadedProject.Instance.Title}', reference: {LoadedProject.Instance.GetProjectReference()}");

        (progress.ProgressMiddle as ProjectOpener.ProgressMiddle).ProjectTitle = LoadedProject.Instance.Title;

        progress.Report(new ProgressReporterCmd().OperationName(UserText.UploadingChangesFor)
            .Information(string.Empty).SetProgress(0));

        return SyncLoadedImpl(context, progress, commit, closing);
    }
}
