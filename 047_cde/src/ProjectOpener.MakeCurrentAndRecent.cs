using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using UnityEngine.SceneManagement;

using vim;
using vim.AppOp;

using ralveto;
using static ralveto.Utils;

using documents;

using amazon.lib;

using aux;
using SQLite;

using Result = amazon.lib.Result;
using async;
using IconTypeEnum = async.IconTypeEnum;
using InterruptionViewParams = async.InterruptionViewParams;
using Debug = UnityEngine.Debug;
using Web = amazon.lib.Web;


public sealed partial class ProjectOpener : MonoBehaviour
{
    public static ProjectOpener Instance
	{get { return Singleton<ProjectOpener>.Instance; }}
    
    public event AfterProjectLoadDelegate AfterLoad;
    
// PlayerPrefs save
#region PlayerPrefs save

    private static LinkedList<RecentProjectInfo> RecentProjectsCache
    {
        get
        {
            if (_recentProjectsCache == null)
            {
                _recentProjectsCache = new LinkedList<RecentProjectInfo>();
            }

            return _recentProjectsCache;
        }
    }

    static RecentProjectInfo FindInRecent(ProjectReference projectReference)
    {
        var projKey = projectKey(projectReference);
        foreach (var projInfo in RecentProjectsCache)
        {
            if (projInfo.projectId.Equals(projKey))
            {
                return projInfo;
            }
        }

        return null;
    }

    /// <summary>
    /// Cloud projects are keyed by bucket name and local ones by the URI of their file path. Two
    /// references with the same bucket therefore share one recent-list entry whatever their file
    /// paths are.
    /// </summary>
    static string projectKey(ProjectReference projectReference)
    {
        if (string.IsNullOrEmpty(projectReference.BucketName))
        {
            return (ProjectHelperShared.ToUri(projectReference.FilePath));
        }

        return projectReference.BucketName;
    }

    /// <summary>
    /// Get datetime of last opened project.
    /// </summary>
    /// <param name="projectReference"></param>
    /// <returns>datetime or null</returns>
    public static DateTime? GetRecentDateForProject(ProjectReference projectReference)
    {
        // Returns null when the project has never been recorded in the recent list.
        return FindInRecent(projectReference)?.recentDate;
    }

    public static void AddToRecentProjectCollection(ProjectReference projectReference)
    {
        // Remove redundant records
        while (RecentProjectsCache.Count >= MAX_RECENT_COUNT)
        {
            RecentProjectsCache.RemoveLast();
        }

        RecentProjectInfo recentProjectInfo = FindInRecent(projectReference);

        // If existing item - remove it, it is added again at the first position
        if (recentProjectInfo != null)
        {
            // The existing entry is removed and a fresh one is created, so the project moves to
            // the front with a new UTC timestamp instead of keeping its old date.
            RecentProjectsCache.Remove(recentProjectInfo);
        }

        // Create a new item
        var info = new RecentProjectInfo
        {
            projectId = projectKey(projectReference),
            recentDate = DateTime.UtcNow
        };
        RecentProjectsCache.AddFirst(info);
    }

    #endregion


    async Task<ResultInfo> loadSceneImplAsync(
        Context ctx,
        bool            isSilentMode,
        IInteractableProgressReporter pr,
        bool saveHeadsLoadStateForProject,
        SViewPoint5 savedView = null,
		Action manyModelsErrorHandler = null)
    {
		using var stopWatch = new LogStopwatch("LoadScene");

		float progressLoad = 1f;
		float progressSetHomeViewPoint = 0f;
		float progressSetDelay = 0f;		

        // A SceneBuilder that already exists means the scene is reused. Only a fresh scene load
        // splits progress across loading, home view and delay steps. For example, loading ends at
        // 0.8, the home view at 0.9, the first delay at 0.95 and the second at 1.0.
        bool sceneLoaded = SceneBuilder.Instance != null;
        if (!sceneLoaded)
        {
            SceneLoader.Instance.SceneState = SceneLoader.StateEnum.Loading;
            
            progressLoad = 0.8f;
			progressSetHomeViewPoint = 0.9f;
			progressSetDelay = 0.95f;
        }
        
        SceneBuilder builder = SceneBuilder.Handle;
        if (builder == null)
        {
            await Error(pr, UserText.noSceneInProject2, UserText.OK);
            return new ResultInfo(Result.Cancel);
        }
        
        if (!sceneLoaded)
        {
            // Unused assets are released and the GC is run twice, yielding between runs, before a
            // fresh scene is built. This frees memory held by the previous project ahead of the
            // load.
            var unloadAsyncOp = Resources.UnloadUnusedAssets();
            while (!unloadAsyncOp.isDone)
            {
                await Task.Yield();
            }

            GC.Collect();
            await Task.Yield();
            GC.Collect();
            await Task.Yield();
        }

        SceneBuilder.AproximateUseResources resources = default(SceneBuilder.AproximateUseResources);

        ResultInfo resInfo;
        try
        {
            (resInfo, resources) = await builder.LoadAsync(ctx, pr?.CreateChild(progressLoad), saveHeadsLoadStateForProject);
        }
        catch (Exception exc)
        {
            Log.Write(exc.ToString());
            resInfo = new ResultInfo(Result.UnexpectedError, exc.Message, exc);
        }

        if (!resInfo.IsOk)
        {
            var resState = resources.State;
            // The many-models message is shown only when the builder also reports that its
            // resource estimate is not ok. A plain TooManyItems result goes through the generic
            // result dialog instead.
            if (resInfo.res == Result.TooManyItems && resState != SceneBuilder.AproximateUseResources.StateEnum.Ok)
            {
                await Error(pr, UserText.reduceNumberSelectedLinks, UserText.OK); //Many-models-in-silent-ui
                manyModelsErrorHandler?.Invoke();
            }
            else
            {
                await showOperationResult(pr, resInfo, LoadedProject.Instance?.Title ?? string.Empty, LoadedProject.Instance?.GetProjectReference());
            }


            Debug.LogErrorFormat("Load scene. Error: {0}, Resources: {1}", resInfo.ToString(), resState);
            return resInfo;
        }

        if (!sceneLoaded)
        {
            // Camera checks stay off while viewpoints and appearance are applied, and are turned
            // back on even when the load was cancelled.
            builder.CheckCameraEnable = false;

            Scene.vimRoot.ViewpointsManager.LoadViewpointDescriptors();

            // waiting 100% load appear sets and search sets
            while (Marker.api.AppearSets.IsSyncListExecuting || Marker.api.SearchSets.IsSyncListExecuting)
            {
                if (ctx.CancellationToken.IsCancellationRequested)
                    break;
                await Task.Yield(); // wait until the titles are loaded
            }

            if (!ctx.CancellationToken.IsCancellationRequested)
            {
                // load Home Viewpont
                if (savedView != null)
                {
                    resInfo = await Scene.vimRoot.ViewpointsManager.RestoreView(ctx, savedView);
                    pr?.Report(new ProgressReporterCmd().SetProgress(progressSetHomeViewPoint));

                    SetOrbitPointToTheCenter();
                }
                else
                {
                    AppearSet homeAT = Marker.api.AppearSets.GetLoaded(Marker.api.AppearSets.GetHomeGuid());
                    // The second argument is true when no home appearance set is loaded, which
                    // lets the home viewpoint carry the appearance itself in that case.
                    resInfo = await Scene.vimRoot.ViewpointsManager.ApplyHomeViewPointAsync(ctx, new ViewpointsManager.ApplyViewParams(true, homeAT == null));
                    pr?.Report(new ProgressReporterCmd().SetProgress(progressSetHomeViewPoint));

                    SetOrbitPointToTheCenter();

                    await ApplyHomeTemplateWithFallback(ctx, homeAT, resInfo.IsOk);
                }


                // The two one-second pauses exist only to advance progress through the last
                // ranges. They do not observe the cancellation token.
                await Task.Delay(1000);
                pr?.Report(new ProgressReporterCmd().SetProgress(progressSetDelay));
                await Task.Delay(1000);
                pr?.Report(new ProgressReporterCmd().SetProgress(1f));
            }

            builder.CheckCameraEnable = true;
        }

        // The state is set to Loaded even after cancellation, but never on the error return above.
        SceneLoader.Instance.SceneState = SceneLoader.StateEnum.Loaded;

        return resInfo;
    }

    /// <summary>
    /// Falls back to the model's own visual operations only when neither the home viewpoint nor the
    /// home appearance set could be applied.
    /// </summary>
    static async Task ApplyHomeTemplateWithFallback(Context ctx, AppearSet homeAT, bool homeViewApplied)
	{
		async Task executeVisualOps(List<SceneBuilder.VisualOperation> visual_operations)
		{
			foreach (var op in visual_operations)
				await Scene.vimRoot.ViewpointsManager.ExecuteVisualOperation(ctx, op);
		}            
		if (ctx.CancellationToken.IsCancellationRequested)
			return;

		bool homeATApplied = false;
		if (homeAT != null)
		{
			var r = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(ctx.CancellationToken, homeAT);
			if (r.resInfo.IsOk)
			{
				await executeVisualOps(r.visual_operations);
				homeATApplied = true;
			}
		}
		if (!homeViewApplied && !homeATApplied)
		{
			var model_visual_operations = SceneBuilder.Instance.TreeModel.GetVisualOperations();
			await executeVisualOps(model_visual_operations);
		}            
	}

    void SetOrbitPointToTheCenter()
	{
		Vector3 p = Vector3.zero;
		
		// When no visible bounding box is found, the orbit point falls back to the world origin.
		if (CameraHelper.GetVisibleObjectsAABB(out var aabbMin, out var aabbMax))
			p = (aabbMax + aabbMin) / 2;

		Scene3DHelperShared.SetOrbitPoint(p);
	}    
    
    #region Make Current

    /// <summary>
    /// Returns false without opening anything when there is no reference or the host database lock
    /// applies to it. Otherwise the switch runs as fire-and-forget.
    /// </summary>
    public bool MakeCurrent(ProjectReference reference, string title, int revision)
    {
        if (reference == null)
            return false;

        var viewerMaster = DorviLin.ViewerMasterShared.Instance;
        if (viewerMaster.IsLockHostDBProject(reference))
            return false;

        makeCurrent(reference, title, revision);
        return true;
    }

    /// <summary>
    /// This method is async void, so any exception outside the try block cannot be observed by the
    /// caller.
    /// </summary>
    async void makeCurrent(ProjectReference reference, string title, int revision)
    {
        var disc = await IsSaveProjectChanges();
        if (disc == UserDecisionEnum.Cancel)
        {
            return;
        }

        if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(
                UserText.MakeCurrent + " " + title, 
            "", 
            0, 
            true))
        {
            return;
        }

        var result = Result.Ok;
        try
        {
            if (disc == UserDecisionEnum.Save)
            {
                await SyncLoadedOp(true, true);
                // An app-wide cancellation during the save ends the switch. The return skips the
                // finishing step, because the cancellation check after the try returns anyway.
                if (ResourceGuard.App.Token.IsCancellationRequested)
                {
                    result = Result.UserCancel;
                    return;
                }
            }

            await LoadedProject.ResetIfLoaded();
            var resInfo = await makeCurrentOp(reference, title, revision);
            result = resInfo.res;
        }
        catch
        {
        }
        
        if (ResourceGuard.App.Token.IsCancellationRequested)
            return;
        
        await LoadingHasFinishedAsync(ProjectHelperShared.ProjectOrAppCancellationToken, result, null);
    }

    async Task<ResultInfo> makeCurrentOp(ProjectReference reference, string title, int revision)
    {
#if REPEAT_OF_MAKECURRENTASYNC // older copy of makeCurrentAsync in ProjectOpener.MakeCurrentAsync.cs (the one built)
        async Task<ResultInfo> makeCurrentOpImpl(Context ctx, IInteractableProgressReporter pr)
        {
            var pi = SingletonShared<IPlatformSpecific>.Instance;

            // A missing loaded project means no visual state exists yet, so the class cache is not
            // saved in that case.
            bool needVisualSynchronization = LoadedProject.Instance == null;

            ResultInfo resInfo;

            // 2.a
            pr.Report(new ProgressReporterCmd().Information(UserText.Load));

            string fileName = ProjectHelperShared.GetProjectFileName(ProjectHelperShared.GetProjectPath(reference));

            bool isVizStateUserPath;
            resInfo = await LoadedProject.CachePrepareStateLoadAsync(ctx, pr, fileName, reference, isVizStateUserPath: out isVizStateUserPath, saveVisClassCache: !needVisualSynchronization); 

            if (resInfo.IsAnyError)
                return resInfo;

            // 3.a
            await pi.HideAppStatus();

            // 3.b
            pr.Report(new ProgressReporterCmd().Information(UserText.loadingScene));


            #region OPERATIONS WITH UNITY SCENE
            {
                var lastRef = ProjectHelperShared.ToUri(lastDescriptor.reference.FilePath);
                var currRef = ProjectHelperShared.ToUri(reference.FilePath);
                var isSameProject = lastRef == currRef;

                var loadedProject = LoadedProject.Instance;
                if (loadedProject != null)
                {
                    loadedProject.SetNew(reference, revision, title);
                    // если файл уже открыт
                    if (isSameProject
                        && revision + 1 != loadedProject.Timestamp)
                    {
                        resInfo = await loadSceneImplAsync(
                            ctx,
                            false, 
                            pr.CreateChild(1.0f - 0.3f),
                            false // saveHeadsLoadStateForProject
                        );
                    }
                }
                else
                {
                    LoadedProject.CreateLoadedProjectOrphan(reference, revision, title);
                    resInfo = await loadSceneImplAsync(
                        ctx,
                        false, 
                        pr.CreateChild(1.0f - 0.3f),
                        false // saveHeadsLoadStateForProject
                    );
                }
            } 
            #endregion

            if (resInfo.IsAnyError)
                return resInfo;

            // 3.a, 3.b
            ((_3D.Scene3DActiveTooltipsMonitor)Scene.vimRoot.GetAppearSetsModeNotify()).CloseAllForSure(); //NOTE: clear active tooltips

            AfterLoad?.Invoke(LoadedProject.Instance, false);

            AddToRecentProjectCollection(reference);
            updateLastReference(reference, revision, title);

            return resInfo;
        }
#endif

        var (_, result) = await ProgressHelperShared.RunProjectOperationInteractable(ResourceGuard.App, "MakeCurrent", (ctx, pr) => makeCurrentAsync(title, reference, revision, ctx, pr));
        return result;
    } 

    async Task<(bool, ResultInfo)> OpenCloudAsync(ProjectOpenerArgs projectOpenerArgs, SilentReporter silentReporter, CancellationToken? externalToken)
    {
        string funcTitle = "OpenCloud";
        
        var result = silentReporter != null
            ? await ProgressHelperShared.RunProjectOperationInSilentMode(
                ResourceGuard.App, 
                externalToken ?? CancellationToken.None,
                funcTitle, 
                (ctx, pr) => Open(ctx, pr, projectOpenerArgs), 
                silentReporter)
            : await ProgressHelperShared.RunProjectOperationInteractable(
                ResourceGuard.App, funcTitle, (ctx, pr) => Open(ctx, pr, projectOpenerArgs));

        UnityEngine.Debug.Log($"OpenCloud answer - started: {result.Item1} result: {result.Item2}");

        return result;
    }

#if REPEAT_OF_OPENCLOUD // older copy of Open in ProjectOpener.OpenCloud.cs (the one built, same arguments)
    async Task<ResultInfo> OpenCloudAsyncImpl(Context ctx, IInteractableProgressReporter pr, ProjectOpenerArgs args)
    {
        // Free cache space is checked first, so a full device stops the open before anything is
        // downloaded.
        var resInfo = await CachedItemsHelper.GetAvailableSpaceAsync(ct: ctx.CancellationToken);
        if (!resInfo.IsOk)
            return resInfo;

        pr.Report(new ProgressReporterCmd().Information(args.Title));
        updateLastReference(args);

        // 2.b
        pr.Report(new ProgressReporterCmd().Information(UserText.InvokingJob));

        var pi = SingletonShared<IPlatformSpecific>.Instance;
        await pi.CheckProjectUploadAvailability(ctx.CancellationToken);

        var reference = args.Reference;
        var title = args.Title;
        var revision = args.Revision;

        (resInfo, _) = await SynchronizationChecker(ctx, pr, reference, title);
        if (!resInfo.IsOk)
            return resInfo;

        // 2b.2b
        GlobalConfig.NumberOpens.Value++;
        bool done = await pi.IsProjectPurchasedAndUploading(reference);

        string path_no_ext = ProjectHelperShared.GetProjectPath_NoExt(reference, true);
        if (string.IsNullOrEmpty(path_no_ext))
        {
            Debug.LogError(@"No project path");
            return new ResultInfo(Result.UnexpectedError, @"No project path");
        }

        // A path without extension longer than 256 characters clears the reference's file path.
        // The project is then treated as having no local file.
        if (path_no_ext.Length > 256)
        {
            reference.FilePath = null;
        }

        bool saveHeadsLoadStateForProject = reference.IsCloudProject();

        resInfo = await LoadedProject.CachePrepareStateLoadAsync(ctx, reference, pr, saveHeadsLoadStateForProject: saveHeadsLoadStateForProject);
        if (!resInfo.IsOk)
            return resInfo;

        // 3.a
        await pi.HideAppStatus();

        // 3.b
        pr.Report(new ProgressReporterCmd().Information(UserText.loadingScene));

        bool loadedSuccessfully = true;

        // With no loaded project, an orphan is created first; the scene is then loaded, as the
        // local-open branch does.
        if (LoadedProject.Instance == null)
        {
            LoadedProject.CreateLoadedProjectOrphan(reference, revision, title);
        }
        resInfo = await loadSceneImplAsync(
            ctx: ctx,
            isSilentMode: false, 
            pr: pr.CreateChild(1.0f - 0.3f),
            saveHeadsLoadStateForProject: saveHeadsLoadStateForProject
        );
        loadedSuccessfully = resInfo.IsOk;
        if (!loadedSuccessfully)
            return resInfo;

        // 3.a, 3.b
        var loadedProject = LoadedProject.Instance;
        LoadedProject.Instance.SetNew(reference, title);
        ((_3D.Scene3DActiveTooltipsMonitor)Scene.vimRoot.GetAppearSetsModeNotify()).CloseAllForSure(); //NOTE: clear active tooltips

        if (reference.IsCached)
        {
            LoadedProject.Instance.WebLoaded.Value = WebLoadedEnum.CACHE;
        }
        else if (!string.IsNullOrEmpty(LoadedProject.Instance.FilePath))
        {
            var webLoadedValue = reference.IsFromQR ? WebLoadedEnum.QRCODE : (IsFileFromClouder(path_no_ext) ? WebLoadedEnum.CLOUDER : WebLoadedEnum.USER_PATH);
            LoadedProject.Instance.FilePath = reference.FilePath;
            LoadedProject.Instance.WebLoaded.Value = webLoadedValue;
        }
        else
        {
            LoadedProject.Instance.FilePath = string.Empty;
            LoadedProject.Instance.WebLoaded.Value = WebLoadedEnum.NOWEB;
        }

        AfterLoad?.Invoke(loadedProject, false);

        GlobalConfig.NumberOpens.Value = Math.Max(GlobalConfig.NumberOpens.Value - 1, 0);

        return resInfo;
    }
#endif
    
    /// <summary>
    /// Returns -1 when nothing needs choosing. It returns the cached revision number only when the
    /// user picks the cached version over a newer cloud revision. It skips the check for paths with
    /// no file, when auto-update is on, when there is no usable cache, or for iPhone local storage.
    /// </summary>
    async Task<(ResultInfo, int)> SynchronizationChecker(Context ctx, IInteractableProgressReporter pr, ProjectReference reference, string title)
    {
        if (string.IsNullOrEmpty(reference.FilePath))
        {
            return (ResultInfo.Ok, -1);
        }
        if (SettingsServiceBase.Instance.CurrentSettings.IsAutoUpdateProjectOnOpen.Value)
        {
            return (ResultInfo.Ok, -1);
        }

        pr.Report(new ProgressReporterCmd().Information(UserText.GetLocalizedString("Checking for updates")));
        
        // get cached version
        var cachedProject = amazon.lib.RevisionControl.TryOpenProject(reference, true, true);
        if (cachedProject == null)
        {
            return (ResultInfo.Ok, -1);
        }
        
        if (cachedProject.IsCleared)
        {
            cachedProject.Dispose();
            return (ResultInfo.Ok, -1);
        }
        
        // The viewer revision must be selected before its number is read. The project is disposed
        // right after, so only plain values are kept.
        cachedProject.Prj4_selectViewerRevision();
        cachedProject.UserProps.Open(cachedProject, null, false);
        int revision_number = cachedProject.currentProjectRev.number;
        bool isLocalStorage = cachedProject.IsLocalStorage;
        cachedProject.Dispose();
        
        if (Application.platform == RuntimePlatform.IPhonePlayer && isLocalStorage)
        {
            return (ResultInfo.Ok, -1);
        }

        // get cloud version
        var (res, clInf) = await amazon.lib.RevisionControl.CloudProjectClient.GetProjectInfoAsync(ctx, reference, true);
        if (!res.IsOk)
        {
            return (res, -1);
        }

        if (revision_number < clInf.revision.number)
        {
            var (size_res, downloadMb) = await RevisionControl.GetRevisionDiffSizeMBAsync(ctx, clInf.uuid, revision_number);
            if (size_res.IsUserCancel)
            {
                return (size_res, -1);
            }
            
            var sizeMbString = ProjectHelperShared.GetDownloadMBString(size_res.res, downloadMb);
            var text = string.Format(UserText.GetLocalizedString("Project.Open.DownloadOnly"), sizeMbString);
            var decision = await Confirmation(pr, text,
                UserText.GetLocalizedString("Download.Project.Updates"),
                UserText.GetLocalizedString("Open.Cached.Version"), new SilentModeParameters { Decision = UserDecisionEnum.Save });
            switch (decision)
            {
                case UserDecisionEnum.Save:
                    return (ResultInfo.Ok, -1);
                case UserDecisionEnum.DontSave:
                    return (ResultInfo.Ok, revision_number);
                default:
                    return (ResultInfo.UserCancel, -1);
            }
        }

        return (ResultInfo.Ok, -1);
    }

    async Task<string> SelectLocalStoragePathAsync(Context ctx, IInteractableProgressReporter pr)
    {
        var (res, folder) = await NativeDialogs.ShowSelectFolderDialogAsync(String.Empty);
        if (!res || String.IsNullOrEmpty(folder))
        {
            return null;
        }

        string validateValidateUNCAsync =
            await SingletonShared<IPlatformSpecific>.Instance.ValidateUNCAsync(folder);

        // Unless local drives are allowed, a resolved path that is not UNC is rejected. An empty
        // validation result passes the check and is stored as is.
        if (!GlobalConfig.IsEnableLocalDriveAsSharedLocation() &&
            !String.IsNullOrEmpty(validateValidateUNCAsync) &&
            !validateValidateUNCAsync.StartsWith(@"\\"))
        {
            var msg = string.Format(UserText.DirectoryIsNotANetworkPath, folder);
            await Error(pr, msg, UserText.OK);
            return null;
        }

        SingletonShared<IPlatformSpecific>.Instance.StoreInPreferencesSharedLocationPath(validateValidateUNCAsync);
        return validateValidateUNCAsync;
    }

    Task<string> IpadSelectLocalStoragePathAsync(Context ctx, string projectTitle, string path)
    {
        var progressAsync = new ProgressAsync(progress => { }, false);
        // Cancelling the context marks the request cancelled, and the callback then completes with
        // null. The registration is disposed inside the callback, so it stays active until the
        // dialog answers.
        var registered = ctx.CancellationToken.Register(() => { progressAsync.CancelRequest(); });
        var tcs = new TaskCompletionSource<string>();
        Ipad2WindowsLink.RequestSelectFolderDialog(projectTitle, path, progressAsync, (approved, unc) =>
        {
            registered.Dispose();
            if (progressAsync.isCancelRequest())
            {
                tcs.SetResult(null);
                return;
            }

            if (approved && !String.IsNullOrEmpty(unc))
            {
                SingletonShared<IPlatformSpecific>.Instance.StoreInPreferencesSharedLocationPath(unc);
            }
            else
            {
                unc = null;
            }
            tcs.SetResult(unc);
        });
        return tcs.Task;
    }

    async Task<(bool, ResultInfo)> OpenLocalAsync(ProjectOpenerArgs args, SilentReporter reporter, CancellationToken? externalToken)
    {
        var funcTitle = "OpenLocal";
        var result = reporter != null
            ? await ProgressHelperShared.RunProjectOperationInSilentMode(ResourceGuard.App, externalToken ?? CancellationToken.None, funcTitle,
                (ctx, pr) => OpenLocalProcess(ctx, pr, args.Title, args.Reference), reporter)
            : await ProgressHelperShared.RunProjectOperationInteractable(ResourceGuard.App, funcTitle, (ctx, pr) =>
                OpenLocalProcess(ctx, pr, args.Title, args.Reference));

        UnityEngine.Debug.Log($"OpenLocal answeer - started: {result.Item1} result: {result.Item2}");

        return result;
    }

#if REPEAT_OF_PROJECTCONTROL // older copy of OpenLocalProcess in ProjectControl.cs (the one built: it opens through OpenProject, SelectRevisonAndLock and openScene as the rest of the open flow does)
    public async Task<ResultInfo> OpenLocalProcess(Context ctx, IInteractableProgressReporter pr, string projectTitle, ProjectReference reference)
    {
        ResultInfo resInfo;

        var resource = projectTitle;
        if (reference != null && !String.IsNullOrEmpty(reference.FilePath))
            resource = projectTitle + "; path: " + reference.FilePath;
        pr.Report(new ProgressReporterCmd().Information(resource));

        // 2.b
        pr.Report(new ProgressReporterCmd().Information(UserText.InvokingJob));

        // 2.a
        pr.Report(new ProgressReporterCmd().Information(UserText.Load));

        string fileName = ProjectHelperShared.GetProjectFileName(ProjectHelperShared.GetProjectPath(reference));
        bool isVizStateUserPath;
        var saveHeadsLoadStateForProject = true;
        resInfo = await LoadedProject.CachePrepareStateLoadAsync(ctx, pr, fileName, reference, saveHeadsLoadStateForProject, out isVizStateUserPath); 

        if (resInfo.IsAnyError)
            return resInfo;


        // 3.b
        pr.Report(new ProgressReporterCmd().Information(UserText.loadingScene));


        #region OPERATIONS WITH UNITY SCENE
        bool loadedSuccessfully = true;
        {
            var lastRef = ProjectHelperShared.ToUri(lastDescriptor.reference.FilePath);
            var currRef = ProjectHelperShared.ToUri(reference.FilePath);
            var isSameProject = (lastRef == currRef);

            var loadedProject = LoadedProject.Instance;
            if (loadedProject != null)
            {
                loadedProject.SetNew(reference, projectTitle);
                // если файл уже открыт
                if (isSameProject) 
                {
                    resInfo = await loadSceneImplAsync(
                        ctx,
                        false, 
                        pr.CreateChild(1.0f - 0.3f),
                        saveHeadsLoadStateForProject: !((LoadedProject.ViewClassCacheReports.EventReport & (LoadedProject.EventReportResultsEnum.FromCached | LoadedProject.EventReportResultsEnum.FromCachedOld)) != 0)
                    );
                    loadedSuccessfully = resInfo.IsOk;
                }
            }
            else
            {
                LoadedProject.CreateLoadedProjectOrphan(reference, projectTitle);
                resInfo = await loadSceneImplAsync(
                    ctx,
                    false,
                    pr.CreateChild(1.0f - 0.3f),
                    saveHeadsLoadStateForProject: !((LoadedProject.ViewClassCacheReports.EventReport & (LoadedProject.EventReportResultsEnum.FromCached | LoadedProject.EventReportResultsEnum.FromCachedOld)) != 0)
                );
                loadedSuccessfully = resInfo.IsOk;
            }


            if (!loadedSuccessfully)
                return resInfo;
        }
        #endregion

        // 3.a, 3.b
        LoadedProject.Instance.SetNew(reference, loadedProjectTitle: projectTitle);

        ((_3D.Scene3DActiveTooltipsMonitor)Scene.vimRoot.GetAppearSetsModeNotify()).CloseAllForSure(); //NOTE: clear active tooltips

        AfterLoad?.Invoke(LoadedProject.Instance, false);

        updateLastReference(reference, 0, projectTitle);
        AddToRecentProjectCollection(reference);

        return resInfo;
    }
#endif

    
    #endregion

    void Awake()
    {
        // PlayerPrefs returns an empty string when the key is absent, and deserialization then
        // yields null. The cache getter replaces that null with an empty list on first access.
        _recentProjectsCache = DeserializeRecentProjects(PlayerPrefs.GetString(LastOpenProjectsKey, string.Empty));
    }
	
    void Start()
    {
        Project.OnViewerBranchChanged += LoadedProject.onViewerBranchChanged;

        if (!config.StartupSettings.IsBinaryConsolidated)
            EventsShared.ViewerMaster_OnLockHostDB += LoadedProject.onLockHostDB;
    }

	#region Open Project

    public bool Open(amazon.lib.RevisionControl.ProjectItem item)
    {
        if (item == null)
            return false;

        var res = false;

        if (item.IsV5Project())
        {
            res = Open(item.Title, item.Reference, -1, item.CloudArchived, item.CloudSuspended);
        }

        return res;
    }

	public bool Open(string title, 
                     ProjectReference reference, 
                     int revision = -1,
	                 bool isArchived = false,
	                 bool isSuspended = false)
    {
	    if (reference == null)
		    return false;
	    
        return Open(new ProjectOpenerArgs
        {
            Reference = reference,
            Revision = revision,
            Title = title,
            IsArchived = isArchived,
            IsSuspended = isSuspended
        });
    }
    
    public Task<Result> OpenAsync(string title, 
        ProjectReference reference, 
        int revision = -1,
        bool isArchived = false,
        bool isSuspended = false,
        bool checkExistence = false,
        SilentReporter silentReporter = null,
        CancellationToken? externalToken = null,
        bool silent = false) // silent: written from DeepLinksManager's call, an update without asking
    {
        if (reference != null)
        {
            return OpenAsync(new ProjectOpenerArgs
            {
                Reference = reference,
                Revision = revision,
                Title = title,
                IsArchived = isArchived,
                IsSuspended = isSuspended,
                CheckExistence = checkExistence,
                IsSilenceUpdate = silent
            }, silentReporter, externalToken);
        }

        return Task.FromResult(Result.UnexpectedError);
    }

	void TryOpenAgain()
    {
        UnityEngine.Debug.Log(string.Format("Try open again: {0}", lastDescriptor.reference));
        Open(new ProjectOpenerArgs
        {
            Reference = lastDescriptor.reference,
            Revision = lastDescriptor.revision,
            Title = lastDescriptor.title,
            IsArchived = lastDescriptor.IsArchived,
            IsSuspended = lastDescriptor.IsSuspended
        });
    }

	static void updateLastReference(ProjectReference reference, int revision, string title = null,
        bool isArchived = false, bool isSuspended = false)
    {
        if (reference == null)
            return;

        lastDescriptor.reference = reference;
        lastDescriptor.revision = revision;
        lastDescriptor.title = title;
		lastDescriptor.IsArchived = isArchived;
		lastDescriptor.IsSuspended = isSuspended;

		updateLastReference();
    }
    
    static void updateLastReference(ProjectOpenerArgs projectOpenerArgs)
    {
        updateLastReference(projectOpenerArgs.Reference, projectOpenerArgs.Revision, projectOpenerArgs.Title,
            projectOpenerArgs.IsArchived, projectOpenerArgs.IsSuspended);
    }

    /// <summary>
    /// The whole recent list is re-serialized and saved on every call. Any exception is logged and
    /// swallowed, so a failed save never interrupts opening a project.
    /// </summary>
    static void updateLastReference()
    {
        try
        {
            AddToRecentProjectCollection(lastDescriptor.reference);

            string serializedValue = SerializeRecentProjects(RecentProjectsCache);
            PlayerPrefs.SetString(LastOpenProjectsKey, serializedValue);
            PlayerPrefs.Save();
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Returns an empty string on failure, which is written to PlayerPrefs and erases the stored
    /// list on the next save.
    /// </summary>
    static string SerializeRecentProjects(LinkedList<RecentProjectInfo> collection)
    {
        try
        {
            return collection != null ? JsonSerializer.Serialize(collection, jsonSerializationOptions) : string.Empty;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Any JSON failure is logged and turned into null, so a corrupt stored value resets the recent
    /// list instead of stopping startup.
    /// </summary>
    static LinkedList<RecentProjectInfo> DeserializeRecentProjects(string serializedValue)
    {
        try
        {
            return !string.IsNullOrEmpty(serializedValue)
                ? JsonSerializer.Deserialize<LinkedList<RecentProjectInfo>>(serializedValue, jsonSerializationOptions)
                : null;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
            return null;
        }
    }

    bool Open(ProjectOpenerArgs projectOpenerArgs)
    {
        var (canOpen, title) = PreProjectOpening(projectOpenerArgs);
        projectOpenerArgs.Title = title;
        if (canOpen)
        {
            // Open reports only whether the open was started, and the async result is left to
            // HandleExceptions.
            OpenProjectAsync(projectOpenerArgs, null, null).HandleExceptions();
        }

        return canOpen;
    }

    (bool, string) PreProjectOpening(ProjectOpenerArgs projectOpenerArgs)
    {
        if (projectOpenerArgs.Reference == null)
            return (false, string.Empty);

        // Offline, a cloud project with no local file cannot be opened.
        if (!Web.LastConnected
            && projectOpenerArgs.Reference.IsCloudProject()
            && string.IsNullOrEmpty(projectOpenerArgs.Reference.FilePath))
            return (false, string.Empty);

        // Reopening the same reference at the same revision while a project is loaded is refused.
        // This check runs before updateLastReference, so the refused attempt does not touch the
        // recent list.
        bool alreadyOpened = LoadedProject.Instance != null
            && (lastDescriptor.reference?.Equals(projectOpenerArgs.Reference) ?? false)
            && lastDescriptor.revision == projectOpenerArgs.Revision;
        if (alreadyOpened)
            return (false, string.Empty);

        updateLastReference(projectOpenerArgs);

        // Revision -1 means latest, and the title is left unchanged. Otherwise the shown version
        // is the revision plus one.
        string title = projectOpenerArgs.Revision == -1
            ? projectOpenerArgs.Title
            : string.Format(UserText.ProjectTitleAndVersion, projectOpenerArgs.Title, projectOpenerArgs.Revision + 1);
        return (true, title);
    }

    Task<Result> OpenAsync(ProjectOpenerArgs projectOpenerArgs, SilentReporter silentReporter, CancellationToken? externalToken)
    {
        var (canOpen, title) = PreProjectOpening(projectOpenerArgs);
        projectOpenerArgs.Title = title;
        if (!canOpen)
            return Task.FromResult(Result.UnexpectedError);

        return OpenProjectAsync(projectOpenerArgs, silentReporter, externalToken);
    }
    #endregion
    










	#region Dialogs





    public static Task<UserDecisionEnum> Error(IInteractableProgressReporter pr, string message, string title1 = null, SilentModeParameters silentParameters = default)
    {
        // A null button title falls back to OK, and Return activates it.
        var dialogParam = new InterruptionViewParams
        {
            iconType = IconTypeEnum.Exclamation,
            DecisionTitle1 = title1 ?? UserText.OK,
            DecisionHotkey1 = KeyCode.Return
        };
        return pr.RequestUserDecision(message, dialogParam, silentParameters);
    }
    
    public static Task<UserDecisionEnum> Warning(IInteractableProgressReporter pr, string message, SilentModeParameters silentParameters = default)
    {
        var dialogParam = new InterruptionViewParams
        {
            iconType = IconTypeEnum.Warning,
            DecisionTitle1 = UserText.OK,
            DecisionHotkey1 = KeyCode.Return
        };
        return pr.RequestUserDecision(message, dialogParam, silentParameters);
    }
    
    public static Task<UserDecisionEnum> Confirmation(IInteractableProgressReporter pr, 
        string message, string title1, string title2, SilentModeParameters silentParameters)
    {
        var dialogParam = new InterruptionViewParams
        {
            iconType = IconTypeEnum.Confirmation,
            DecisionTitle1 = title1,
            DecisionTitle2 = title2
        };
        return pr.RequestUserDecision(message, dialogParam, silentParameters);
    }

    #endregion

    public async Task<(CancellationToken, IProgressMiddle)> CreateMiddleProgress(Context ctx)
    {
        return await SingletonShared<IPlatformSpecific>.Instance.CreateMiddleProgress(
            ctx, 
        presenter => new ProgressMiddle(presenter, true));
    }
}
