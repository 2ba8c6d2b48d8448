using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using amazon.lib;
using aux;
using ralveto;
using vim;
using vim.AppOp;
using Project = ralveto.Project;

public sealed partial class ProjectOpener : MonoBehaviour
{
    public delegate void AfterProjectLoadDelegate(Project project, bool willLoad3D);
    public enum StartupMode { Default, Mode2d, Mode3d }

    public struct ProjectDescriptor
    {
        public ProjectReference reference;
        public string title;
        public int revision;
        public bool IsArchived;
        public bool IsSuspended;
    }

    public async Task<ResultInfo> OpenLocalProcess(vim.AppOp.Context ctx, IInteractableProgressReporter pr, string projectTitle,
        ProjectReference reference)
    {
        using var projectStopwatch = Utils.LogStopwatch.New("project.OpenLocal");

        ((pr.ProgressMiddle as ProgressMiddle)!).ProjectTitle = projectTitle;
        pr.Report(new ProgressReporterCmd().OperationName(UserText.OpeningProject)
            .Information(string.Empty).SetProgress(0));

        Project project = null;
        try
        {
            // The service connection is awaited only when the binary is not consolidated. Any
            // exception from the wait or from opening the project is reported as a network error.
            if (!config.StartupSettings.IsBinaryConsolidated && !await DorviLin.ServiceClient.Singleton.WaitConnectAsync(ctx))
            {
                var message = UserText.DorviLinUnavailable;
                Debug.LogError(message);
                await Error(pr, message);
                // The error is shown to the user first; the caller then gets UserCancel, not a
                // failure code.
                return ResultInfo.UserCancel;
            }

            project = RevisionControl.OpenProject(reference);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            await Error(pr, NetworkHelper.ToMessage(Result.NetError, ex.Message));
            return new ResultInfo(Result.NetError);
        }

        await SelectRevisonAndLock(ctx, project);
        // True when change operations are disabled; the markers are then opened read-only.
        var shouldRunAll3DOperations = LoadedProject.AllChangeOperationsDisabled();

        #region Opening scene

        if (project.IsExistScene())
        {
            var openResult = openScene(project);
            if (!openResult.IsOk)
            {
                Debug.Log($"Open 3D Scene. Error: {openResult}");
                // Every failure after the project is opened closes it again before the error is
                // reported.
                LoadedProject.CloseIfErrOpenScene(project);
                await Error(pr, string.Format(UserText.ProjectError, openResult.info));
                return openResult;
            }
        }

        #endregion

        #region OpenMarkers

        var projectOpenCmd = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
        projectOpenCmd.is_read_only = shouldRunAll3DOperations;
        var openRes = Marker.api.OpenProject(projectOpenCmd);
        // NeedUpdateOperation means the marker data must be upgraded first. A read-only project
        // cannot be upgraded, so opening it fails. Otherwise the result of the upgrade falls
        // through to the IsOk check below.
        if (openRes.res == Result.NeedsUpdate)
        {
            if (projectOpenCmd.is_read_only)
            {
                Debug.Log($"Open Markers. Error: {openRes}");
                LoadedProject.CloseIfErrOpenScene(project);
                await Error(pr, "MarkersOperation.Errors.CantUpgradeStatusesForReadonlyProject".LocalizeString());
                return openRes;
            }
            openRes = await Marker.api.UpdateAndOpenProject(ctx, projectOpenCmd);
        }

        if (!openRes.IsOk)
        {
            Debug.Log($"Open Markers. Error: {openRes}");
            LoadedProject.CloseIfErrOpenScene(project);
            await Error(pr, string.Format(UserText.ProjectError, openRes.info));
            return openRes;
        }

        #endregion

        // Reached only after the scene, if any, and the markers both opened.
        LoadedProject.SetLoaded(project);
        return ResultInfo.Ok;
    }

#if REPEAT_OF_SYNCLOADEDPROJECT // repeat of ProjectOpener.OpenAndSync.cs SyncLoadedProject (the fuller copy: local projects go to upload)
    /// <summary>
    /// Returns void, so callers cannot await the sync or observe its result.
    /// </summary>
    public async void SyncLoadedProject(bool commit)
    {
        var message = string.Format(UserText.UploadingChangesFor, LoadedProject.Instance.Title);
        // If the progress state cannot be shown, the sync does not start.
        bool sceneSyncStarted = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(message, "");
        if (!sceneSyncStarted)
            return;

        Statistics.AddStat(StatActionType.SYNC_SCENE);

        bool isScene = SceneBuilder.Instance != null;
        SViewPoint5 vp = null;
        // The current view is saved before syncing so the scene can be reloaded at the same
        // viewpoint. If saving fails, the sync is skipped.
        if (isScene)
        {
            var syncViewContext = new vim.AppOp.Context("SaveCurrentView") { CancellationToken = UserInfo.Project.Guard.Token };
            var (viewRes, _vp) = await Scene.vimRoot.ViewpointsManager.SaveCurrentView(syncViewContext);
            if (!viewRes.IsOk)
            {
                SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
                return;
            }
            vp = _vp;
        }

        (bool success, ResultInfo res) = await SyncLoadedOp(commit);
        // On app shutdown, return without touching the screen.
        if (ResourceGuard.App.Token.IsCancellationRequested)
            return;

        if (!success || res.IsUserCancel)
        {
            SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
        }
        else if (!res.IsOk)
        {
            await LoadedProject.ResetIfLoaded();
            await LoadingHasFinishedAsync(
                ProjectHelperShared.ProjectOrAppCancellationToken,
                res.res);
        }
        else
        {
            // The scene existed before the sync, but its builder is gone while a handle remains.
            // Reload it at the saved viewpoint.
            if (isScene && SceneBuilder.Instance == null && SceneBuilder.Handle != null)
            {
                SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
                SingletonShared<IPlatformSpecific>.Instance.LoadTheSceneIfNotLoaded(vp);
            }
            else
            {
                SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
            }
        }
    }

#endif

    public async Task<Result> ReopenSceneAndMarkersAsync(string projectTitle, ProjectReference projectReference,
        SilentReporter silentReporter = null, CancellationToken? externalToken = null)
    {
        var loadedProject = LoadedProject.Instance?.GetProjectReference();
        // The same project is already loaded, so it is synced without a commit instead of
        // reopened. OK is returned before the sync finishes.
        if (loadedProject != null && loadedProject.Equals(projectReference))
        {
            SyncLoadedProject(false);
            return Result.OK;
        }

        return await OpenAsync(new ProjectOpenerArgs()
            {
                Title = projectTitle,
                Reference = projectReference,
                Revision = -1,
                IsArchived = false,
                IsSuspended = false,
                IsSilenceUpdate = true,
                IsCloseAfterUpdate = true
            },
            silentReporter, externalToken);
    }
}

public static class UnloadAllLinksAndLoadBackProcess
{
    public static string OperationName => UserText.GetLocalizedString("Reloading");

    /// <summary>
    /// Runs two scene loads, each with half of the progress. The first unloads every head. The
    /// second loads back the links recorded before unloading.
    /// </summary>
    public static async Task<ResultInfo> Run(vim.AppOp.Context ctx, IInteractableProgressReporter pr)
    {
        ProgressHelperShared.ReportProgress(pr, 0);
        ProgressHelperShared.ReportOperation(pr, OperationName);

        // Filled before the heads are marked for unloading, so it still holds the links that were
        // loaded.
        var loadedLinks = new HashSet<Project.Props5.EntityID>();
        HelperV5.SaveLoadedLinks(loadedLinks);
        HelperV5.PrepareAllHeadsToBeUnloaded();
        var result = await Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, false, pr.CreateInteractableChild(0.5f), false);
        if (ResourceGuard.App.Token.IsCancellationRequested)
            return ResultInfo.UserCancel;

        // Listeners are notified even when this first pass failed.
        Scene3DHelperShared.DispatchReloadedLinks();

        if (result.res != Result.OK)
            return result;

        HelperV5.SetHeadsToLoad(loadedLinks);
        result = await Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, false, pr.CreateInteractableChild(0.5f), false);
        if (ResourceGuard.App.Token.IsCancellationRequested)
            return ResultInfo.UserCancel;

        Scene3DHelperShared.DispatchReloadedLinks();
        ProgressHelperShared.ReportProgress(pr, 1);
        return result;
    }
}
