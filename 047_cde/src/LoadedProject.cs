/*
 * Holds the one currently loaded Project in a static field and reports its lifecycle through
 * static events. SetLoaded installs a project only when none is loaded. ResetIfLoaded tears it
 * down: it waits on the marker API lock and the project's Guard, runs the synchronous Close
 * cleanup, and then clears the field. Cloud metadata cached by refreshProjectInfoAsync drives the
 * suspended/archived check, update detection by revision number and the revision diff-size query.
 * Operation permission combines global modes (do-not-disturb, binary consolidation, read-only,
 * login) with the project's own IsEnable, and sync state is a flag whose event fires only on a
 * real change.
 */
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ClashDetection;
using Evvirel.Clashes;
using messagesqueue;
using DorviLin;
using UnityEngine;
using static ralveto.Utils;
using ralveto;
using vim;
using Debug = UnityEngine.Debug;

/// <summary>
/// Удерживает ссылку на объект загруженного проекта.
/// </summary>
public static class LoadedProject
{
    /// <summary>
    /// Written only by setLoadedProject and by Close when the application is quitting; otherwise a
    /// closed project stays here until ResetIfLoaded clears it.
    /// </summary>
    static Project _loadedPrject;
    public static Project Instance => _loadedPrject;

    /// <summary>
    /// One-shot switch: when true, Close skips CacheGC, and Close always sets it back to false
    /// afterwards.
    /// </summary>
    public static bool disableGC;

    /// <summary>
    /// Raised from Close after the scene is closed, with the project being closed and whether the
    /// application is quitting.
    /// </summary>
    public static event System.Action<Project, bool>   OnProjectWillUnloaded;
    public static event System.Action                  OnProjectDidUnloaded;
    public static event System.Action                  OnBeforeMainChangeEvent;
    public static event System.Action<Project, Project>OnProjectWasChanged;
    public static event System.Action<Project>         OnProjectPropertiesWereChanged;
    
    /// <summary>
    /// Событие, которое генерируется, когда в проекте меняется состояние синхронизации isProjectSyncActive 
    /// </summary>
    public static event System.Action OnProjectSyncActiveWasChanged;
    
    public static event System.Action OnProjectUpdateActiveWasChanged;

    public static event System.Action OnUserPropertiesChanged;
    
    
    /// <summary>
    /// Cloud-side project info; null for a null or non-cloud reference and after any close, in
    /// which case the checks below report false or skip.
    /// </summary>
    private static ClouderProjectInfo ClouderProjectInfo { get; set; } = null;
    
    
    /// <summary>
    /// Starts true and is set back to true on every close, so change operations stay disabled until
    /// something sets it false.
    /// </summary>
    public static bool LoadedProjectIsReadOnly { get; set; } = true;
    
    public static bool HasScene()
    {
        if (Instance == null)
            return false;

        return Instance.IsExistScene();
    }

    /// <summary>
    /// Suspended или Archived проект
    /// </summary>
    public static bool LoadedProjectIsSuspendedOrArchived()
    {
        if (ClouderProjectInfo == null)
            return false;

        return ClouderProjectInfo.suspended || ClouderProjectInfo.archived;
    }
    
    /// <summary>
    /// Включено Clash Automation в настройках проекта или проект является локальным.
    /// </summary>
    public static bool IsClashAutomationEnabledOrLocalProject()
    {
        // When the project parameter is set the result is true; otherwise it falls back to
        // IsLocal, and no loaded project gives false.
        if (!(Instance?.Params.clashAutomation ?? false))
            return Instance?.IsLocal ?? false;
        
        return true;
    }
    
    /// <summary>
    /// Включено Настроенные статусы Issues для проекта или проект является локальным.
    /// </summary>
    public static bool IsCustomStatusesEnabledOrLocalProject()
    {
        if (!(Instance?.Params.isWorkflowEnabled ?? false))
            return Instance?.IsLocal ?? false;
        
        return true;
    }
    
    /// <summary>
    /// Включено Разделение статусов на Procore project side и Viewer side для проекта или проект является локальным.
    /// </summary>
    public static bool IsSeparatedProcoreStatusesOrLocalProject()
    {
        if (!(Instance?.Params.isSeparatedProcoreStatuses ?? false))
            return Instance?.IsLocal ?? false;

        return true;
    }

    
    /// <summary>
    /// В режиме реконсилиации запрещены любые операции, которые вносят изменнения в проект, все комментарии, черновики, выделения, стартап вью и тд.
    /// </summary>
    public static bool AllChangeOperationsDisabled()
    {
        // Do-not-disturb mode disables changes before any other condition is checked.
        if (GlobalConfig.IsDoNotDisturbMode)
            return true;

        // Any single condition is enough: binary consolidation, a suspended or archived cloud
        // project, read-only mode, or no logged-in user.
        return config.StartupSettings.IsBinaryConsolidated ||
               LoadedProjectIsSuspendedOrArchived()        ||
               LoadedProjectIsReadOnly                     ||
               vim.UserInfo.IsLogin == false;
    }

    /// <summary>
    /// В режиме неподключения к интернету (docs dir) и нелогинена разрешены только операции, ктоторые не меняют состояние проекта (file - changed) и операции comment read
    /// </summary>
    public static bool IsProjectOperationEnabled(vim.Marker.OP operation)
    {
        // Only comment_read counts as non-changing, so it passes through even when all change
        // operations are disabled.
        var isChangeOperation = IsChangeOperation(operation);

        if (isChangeOperation && AllChangeOperationsDisabled())
            return false;

        // The project still has the final say through IsEnable, and with no loaded project every
        // operation is refused.
        return Instance?.IsEnable(operation, isChangeOperation) ?? false;
    }

    static bool IsChangeOperation(vim.Marker.OP operation)
    {
       switch (operation)
       {
           case vim.Marker.OP.comment_read:
               return false;
           default:
               return true;
       }
    }
    
    /// <summary>
    /// Event being trigerred when project was opened in read-only mode/full mode
    /// </summary>
    public static async void OnProjectPropertiesWereChangedRequest()
    {
        // The project is captured before yielding, so the event fires only if the same non-null
        // project is still loaded when execution resumes.
        var wasProject = Instance;
        //let missing OnViewerBranchesChanged happen
        await Task.Yield();
        if (wasProject == Instance && Instance != null)
            OnProjectPropertiesWereChanged?.Invoke(Instance);
    }
    
    static bool _isProjectSyncActive;
    /// <summary>
    /// активность запросов <EventSync/> и <GetEventsTimeout/>
    /// </summary>
    public static bool IsProjectSyncActive
    {
        get
        {
            // Offline always reads false; a local project reads true while connected, and only
            // cloud projects use the stored flag.
            if (!amazon.lib.Web.LastConnected)
                return false;
            
            if (Instance?.IsLocal ?? false)
                return true;
            
            return _isProjectSyncActive;
        }
        set
        {
            // The event is raised only on an actual change, so repeated assignments of the same
            // value are silent.
            if (_isProjectSyncActive == value)
                return;

            _isProjectSyncActive = value;
            OnProjectSyncActiveWasChanged?.Invoke();
        }
    }

    /// <summary>
    /// можно ли еще запросить Synchronize для проекта, при закрытии приложения
    /// </summary>
    public static bool IsSyncProjectOnApplicationQuit
    {
        get
        {
            // Unlike IsProjectSyncActive, local projects and no project give false here, and only
            // a connected cloud project returns the stored flag.
            if (!amazon.lib.Web.LastConnected)
                return false;
            
            if (Instance == null || Instance.IsLocal)
                return false;

            return _isProjectSyncActive;
        }
    }

    /// <summary>
    /// Вызывается пр изменении состояния netService.ViewerPageInfo.IsChanged
    /// </summary>
    public static void onViewerBranchChanged(bool changed)
    {
        //works only in reconcile mode
        if (config.StartupSettings.IsBinaryConsolidated)
            return;
        
        //если бд захостена, то обновления не приходят
        if (DorviLin.ViewerMasterShared.Instance.IsLockHostDB)
            IsProjectSyncActive = false;
        else
            IsProjectSyncActive = changed;
    }
    /// <summary>
    /// Locking turns sync off directly; unlocking does not set the flag itself but asks the project
    /// to call UpdateViewerBranchChanges.
    /// </summary>
    public static void onLockHostDB(bool locked)
    {
        if (Instance != null)
        {
            if (locked)
                IsProjectSyncActive = false;
            else
                Instance.UpdateViewerBranchChanges();
        }
    }
    
    /// <summary>
    /// есть ли обновления на сервере
    /// </summary>
    public static bool GetIsProjectUpdateAvaliable()
    {
        // Each early exit means no update: offline, no project or a local one, binary
        // consolidation, or a locked host DB.
        if (!amazon.lib.Web.LastConnected)
            return false;
        
        if (Instance == null || Instance.IsLocal)
            return false;

        //works only in reconcile mode
        if (config.StartupSettings.IsBinaryConsolidated)
            return false;
        
        //если бд захостена, то обновления не приходят
        if (DorviLin.ViewerMasterShared.Instance != null && DorviLin.ViewerMasterShared.Instance.IsLockHostDB)
            return false;

        // For example, local revision 5 and cloud revision 7 give true; 7 and 7, or a missing
        // ClouderProjectInfo, give false.
        int locRevisionNumber = Instance.currentProjectRev.number;
        if (ClouderProjectInfo == null)
            return false;

        return locRevisionNumber < ClouderProjectInfo.revision.number;
    }

    /// <summary>
    /// The event fires on every call, and a sync message is queued only when an update exists, the
    /// platform is not iPhone and the project is not in local storage.
    /// </summary>
    public static void NotifyAboutProjectUpdate()
    {
        OnProjectUpdateActiveWasChanged?.Invoke();
        
        // Instance is non-null past this point because GetIsProjectUpdateAvaliable returns false
        // without a project.
        if (GetIsProjectUpdateAvaliable() && 
            Application.platform != RuntimePlatform.IPhonePlayer &&
            !Instance.GetProjectReference().IsLocalStorage)
        {
            var syncMessage = new SyncMessage();
            // The handler is attached before queueing, so the message can show the sync dialog
            // when its command runs.
            syncMessage.OnSyncCommand += ProjectHelperShared.ShowSyncMessageBox;
            LSingleton<MessagesQueue>.Instance.AddSyncMessage(syncMessage);
        }
    }
        
    
    /// <summary>
    /// загруженный размер следующей ревизии в MB сервер -> локально. может занять продолжительное времяы
    /// </summary>
    public static async Task<(ResultInfo,float)> GetRevisionDiffSizeMBAsync(System.Threading.CancellationToken cancellationToken)
    {
        // No project is an error, and a local project reports zero megabytes with Ok.
        if (Instance == null)
            return (new ResultInfo(Result.ERR_INVALID_STATE, "Project not open"), 0);
        
        if (Instance.IsLocal)
        {
            return (ResultInfo.Ok, 0);
        }

        if (ClouderProjectInfo == null)
            return (new ResultInfo(Result.ERR_INVALID_ARGUMENT,"ClouderProjectInfo == null"), 0);
        
        var locRevisionNumber = Instance.currentProjectRev.number;
        // Equal revision numbers mean nothing to download; any other difference goes to the
        // server.
        if (locRevisionNumber == ClouderProjectInfo.revision.number)
            return (ResultInfo.Ok, 0);
        
        // The linked source cancels the request when either the project guard's context or the
        // caller's token is cancelled, and using disposes it after the awaited call finishes.
        var ctx = Instance.Guard.NewContext(nameof(GetRevisionDiffSizeMBAsync));
        using var combined = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken, cancellationToken);
        ctx.CancellationToken = combined.Token;
        
        return await RevisionControl.GetRevisionDiffSizeMBAsync(ctx, Instance.Params.uuid, locRevisionNumber);
    }
    
    
    /// <summary>
    /// Throws if a project is already loaded or the argument is null, so callers must reset first.
    /// </summary>
    public static void SetLoaded(Project project)
    {
        if (_loadedPrject != null)
            throw new System.InvalidOperationException("LoaderProject != null");
        
        if (project == null)
            throw new System.ArgumentNullException("Project");
        
        Debug.Log("current project set: " + project.Title);

        setLoadedProject(project);
    }
    
    /// <summary>
    /// Если нету локально загруженного проекта, то ничего не делает
    /// </summary>
    public static async Task ResetIfLoaded()
    {
        // CloseAsync does not clear the field unless quitting, so setLoadedProject(null) below is
        // what clears it and raises the change events.
        if (_loadedPrject == null)
            return;
        
        await CloseAsync();
        
        Debug.Log("current project is reset");
        setLoadedProject(null);
    }
    
    /// <summary>
    /// The field is assigned before any event, so handlers already see the new Instance; the editor
    /// settings step runs even when the new value is null.
    /// </summary>
    static void setLoadedProject(Project value)
    {
        using (LogStopwatch.New("setLoadedProject", true))
        {
            var wasProject = _loadedPrject;
            _loadedPrject = value;

            OnBeforeMainChangeEvent?.Invoke();

            if (_loadedPrject != null && vim.Marker.api.IsOpen())
                Singleton<Markers2>.Instance.OpenedProject();

            OnProjectWasChanged?.Invoke(wasProject, _loadedPrject);

            // Branch changes are requested only for a non-null project while change operations are
            // allowed.
            if (_loadedPrject != null && !AllChangeOperationsDisabled())
                _loadedPrject.UpdateViewerBranchChanges();

            ProjectManager.Instance.DownloadedEditorSettings();
        }
    }

    public static async Task CloseAsync(bool isApplicationQuiting = false)
    {
        if (Instance == null)
            return;

        // Polls once per yield until the viewer master releases its marker API close lock; a
        // missing viewer master ends the wait.
        while (DorviLin.ViewerMasterShared.Instance?.IsMarkerApiCloseLocked == true)
            await Task.Yield();

        // The guard is closed and one more yield passes before the synchronous cleanup runs.
        await Instance.Guard.Close();
        await Task.Yield();
        
        Close(isApplicationQuiting);
    }

    public static void Close(bool isApplicationQuiting = false)
    {
        if (Instance == null)
            return;

        using (LogStopwatch.New("closing project", true))
        {
            try
            {
                // The steps run in a fixed order: document cache, log flags, clash tests, clashes
                // API, scene, unload event, user info, cache GC, marker API and DB unlock.
                Instance.Prj4_DocumentCacheBeforeCloseProject();

                GlobalConfig.ResetLogFlags();
                
                SingletonShared<IClashTestsManager>.Instance.ProjectClosedHandler();
                
                ClashesAPI.Instance?.CloseProject();
                
                SceneLoader.Instance.CloseLoadedScene();
                
                OnProjectWillUnloaded?.Invoke(Instance, isApplicationQuiting);
                
                vim.UserInfo.ProjectClose();

                // Cache GC needs all of these: not disabled, change operations allowed, a viewer
                // master present and GC enabled there.
                if (!disableGC && !AllChangeOperationsDisabled() && ViewerMasterShared.Instance != null && ViewerMasterShared.Instance.IsEnableGC())
                    Instance.CacheGC();
                disableGC = false;
                
                if (vim.Marker.api.IsOpen())
                    vim.Marker.api.CloseProject();

                if (!config.StartupSettings.IsBinaryConsolidated)
                    ViewerMasterShared.Instance.LoadedProjectUnLock();
            }
            catch (System.Exception e)
            {
                // A failing step is logged and the rest of the try block is skipped, but the
                // finally block still disposes and resets state.
                Debug.LogException(e);
            }
            finally
            {
                // Dispose always runs, yet the field is nulled here only when quitting.
                Instance.Dispose();

                if (isApplicationQuiting)
                    _loadedPrject = null;
                ClouderProjectInfo = null;
                LoadedProjectIsReadOnly = true;
                OnProjectDidUnloaded?.Invoke();
            }

            // A full garbage collection is forced only when the application keeps running.
            if (!isApplicationQuiting)
                System.GC.Collect();
        }
    }

    /// <summary>
    /// Cleans up a project that failed to open its scene, without raising unload events and without
    /// touching the loaded-project field.
    /// </summary>
    public static void CloseIfErrOpenScene(Project project)
    {
        try
        {
            project.Prj4_DocumentCacheBeforeCloseProject();
            
            vim.UserInfo.ProjectClose();

            SceneLoader.Instance.CloseLoadedScene();
            
            if (!config.StartupSettings.IsBinaryConsolidated)
                ViewerMasterShared.Instance.LoadedProjectUnLock();
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }
        finally
        {
            project.Dispose();
            ClouderProjectInfo = null;
            LoadedProjectIsReadOnly = true;
        }
    }

    /// <summary>
    /// A null reference clears the cache and reports an error, and a non-cloud reference clears it
    /// and reports Ok.
    /// </summary>
    public static async Task<ResultInfo> refreshProjectInfoAsync(vim.AppOp.Context ctx, ProjectReference projectReference)
    {
        if (projectReference == null)
        {
            ClouderProjectInfo = null;
            return new ResultInfo(Result.ERR_INVALID_ARGUMENT);
        }
        
        if (!projectReference.IsCloudProject())
        {
            ClouderProjectInfo = null;
            return ResultInfo.Ok;
        }
            
        var result = await RevisionControl.CloudProjectClient.GetProjectInfoAsync(ctx, projectReference, true);
        // The returned info is stored whatever the result code is, so a failed call can leave the
        // cache empty.
        ClouderProjectInfo = result.Item2;
        return result.Item1;
    }

    /// <summary>
    /// The update state is read before refreshing, so a change caused by the new info can be
    /// detected afterwards.
    /// </summary>
    public static async void CheckProjectInfoAsync()
    {
        if (Instance == null || Instance.IsLocal)
            return;

        var updateActive = GetIsProjectUpdateAvaliable();

        //record allow login errors. no need to guard with worker
        var result = await vim.AppOp.Exec.Async(
            Instance.Guard,
            "CheckProjectInfo",
            ctx => refreshProjectInfoAsync(ctx, Instance.GetProjectReference()),
            RevisionControl.ProcessAsyncExceptionInfo);
        
        // On success the cached info's permissions are pushed to the marker API and the project
        // properties are updated from it.
        if (result.IsOk)
        {
            //should have been called by web response processing
            vim.Marker.api.SetPermissions(Instance.GetProjectReference(), ClouderProjectInfo.Permisions, true);

            RevisionControl.TryUpdateProjectProps(Instance, ClouderProjectInfo);
            
            //если появились обновления, то обновиться
            if (updateActive != GetIsProjectUpdateAvaliable())
                NotifyAboutProjectUpdate();
        }
        else if (result.res == Result.ERR_NO_PERMISSION || result.res == Result.ERR_RECORD_NOT_FOUND)
        {
            // Losing access or a missing record closes the project through the whitelist path
            // instead of immediately.
            Log.Write($"CheckProjectInfo is {result.res}, close current project");
            ResetIfLoadedViaWhitelist();
        }
    }
    
    /// <summary>
    /// Kept so a repeated call removes the earlier subscription before adding a new one.
    /// </summary>
    static WhitelistStateBase.Token _resetIfLoadedWhitelistToken;
    public static void ResetIfLoadedViaWhitelist()
    {
        if (_loadedPrject == null)
            return;
        
        WhitelistStateBase.Instance.Unsubscribe(_resetIfLoadedWhitelistToken);
        var project = Instance;
        // The closure keeps the current project, so the reset runs only while that project is
        // still loaded and the subscription is dropped once another project is current.
        _resetIfLoadedWhitelistToken = WhitelistStateBase.Instance.Subscribe(
            act: async () =>
            {
                await ResetIfLoaded();
                SingletonShared<IPlatformSpecific>.Instance.ShowProjectsGalleryScreen();
            },
            additionalStateCondition: () => IsCurrentProject(project),
            unsubscribeCondition: () => IsNotCurrentProject(project));
    }
    
    public static void UpdateUserProperties()
    {
        OnUserPropertiesChanged?.Invoke();
    }

    /// <summary>
    /// Reference comparison with the loaded project, used as the whitelist unsubscribe condition.
    /// </summary>
    internal static bool IsNotCurrentProject(Project instance)
    {
        return Instance != instance;
    }

    /// <summary>
    /// Reference comparison with the loaded project, used as the whitelist state condition.
    /// </summary>
    internal static bool IsCurrentProject(Project instance)
    {
        return Instance == instance;
    }
}
