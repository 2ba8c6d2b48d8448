/*
 * Loads the 3D scene on demand and then sends the user to a 3D view, clash detection, stamps mode
 * or the issue tracker, depending on the loader state that results. Every loading entry point goes
 * through LoadTheSceneIfNotLoadedAsync, which runs SelectLinksAndRunSceneLoading (an optional link
 * picker, then a project operation wrapped in progress UI) and afterwards may offer navigation
 * mode. A null SilentReporter means interactive UI; a non-null one selects the silent progress
 * path and skips the link picker. The synchronous wrappers start the async work and attach
 * HandleExceptions to it. The class also builds transparency dropdown options.
 */
using amazon.lib;
using amazon.lib.Notifier;
using aux;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ui.screens.SceneAndScheduler;
using vim;
using vim.AppOp;
using ViewerData.GUI_5.NavigationMode;

public static class Scene3DHelper
{
    /// <summary>
    /// Fire-and-forget interactive load with no token, reporter or saved view; exceptions are
    /// routed to HandleExceptions.
    /// </summary>
    public static void Load3d()
    {
        Load3dAsync(CancellationToken.None, null, null).HandleExceptions();
    }

    /// <summary>
    /// The result is returned unchanged; screen routing happens only when resultInfo is Ok, and a
    /// Loading state opens nothing extra.
    /// </summary>
    public static async Task<(SceneLoader.StateEnum loaderState, ResultInfo resultInfo)> Load3dAsync(CancellationToken externalToken, SilentReporter silentReporter, SViewPoint5 savedView = null)
    {
        // Navigation mode is offered only in interactive mode, when silentReporter is null.
        var task = LoadTheSceneIfNotLoadedAsync(externalToken, silentReporter, silentReporter == null, savedView);
        var result = await task;
        // On a failed or cancelled load no screen is opened here.
        if (!result.resultInfo.IsOk) return result;

        var loaderState = result.loaderState;
        if (loaderState == SceneLoader.StateEnum.Loaded)
            LSingleton<ui.screens.SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
        else if (loaderState == SceneLoader.StateEnum.NotLoaded)
            Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView(true);

        return result;
    }

    public static void LoadSceneAndOpenClashDetectionWithTest(Guid testGuid, long clashNumber)
    {
        // Outside PC standalone builds the call does nothing at all, not even loading the scene.
        if (!RuntimePropertiesShared.IsPcStandalone.Value)
            return;

        // Any state other than Loaded, including Loading, falls through to the issue tracker.
        LoadTheSceneIfNotLoaded(state =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                LSingleton<ui.screens.SceneScreenLogic>.Instance.Open3DIfLoadedAndClashDetection_OrIssueTracker(testGuid, clashNumber);
                return;
            }
            Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView(true);
        }, true);
    }

    public static void LoadSceneAndOpenStamps3D(SelectStampsMode3DPresenter.SpecificOpenData specificData)
    {
        // This is read before loading because the load changes IsLoaded; it tells whether this
        // call is the one that loaded the scene.
        bool sceneWasLaoded = SceneLoader.IsLoaded;
        // If the load ends in any state other than Loaded, stamps mode is not entered and nothing
        // else is opened.
        LoadTheSceneIfNotLoaded(state =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                if (!sceneWasLaoded)
                    specificData.SetApplyViewToImmediately();

                LSingleton<StampsMode3DPresenter>.Instance.Enter(specificData);
            }
        });
    }

    public static void ShowBCFActionRequires3D(string operationLocalizedName, Action<bool> UserDecisionCallback)
    {
        // The operation name is formatted into the confirmation text, and the user's decision is
        // handed to UserDecisionCallback.
        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(string.Format(UserText.BCFOperationRequres3DFormat, operationLocalizedName),
            UserText.Proceed, UserText.Cancel, UserDecisionCallback);
    }



    static async Task<ResultInfo> SelectLinksAndRunSceneLoading(CancellationToken externalToken, SilentReporter silentReporter, SViewPoint5 savedView)
    {
        // Any state other than NotLoaded returns Ok without loading, so both an already Loaded
        // scene and one still Loading short-circuit here.
        if (SceneLoader.State != SceneLoader.StateEnum.NotLoaded)
            return ResultInfo.Ok;

        var project = LoadedProject.Instance;
        if (project == null)
            return new ResultInfo(Result.NoProjectLoaded, "Project is not loaded.");

        var userIsSlave = IsUserConnectedAndUserIsSlave();
        // The link picker is shown only when interactive, the user is not a camera-share slave,
        // and LoadUnloadComponent reports it is needed; otherwise the current heads state is used.
        var headsLoadState = silentReporter == null && !userIsSlave && LoadUnloadComponent.NeedToShowLoadUnload(project)
            ? await SelectLinksBeforeLoad3D.OpenAsync(externalToken)
            : LoadUnloadComponent.LoadHeadsIsLoadedState();
        // Any result other than OK from link selection aborts before the progress UI opens.
        if (headsLoadState != Result.OK)
            return new ResultInfo(headsLoadState);

        var task = ShowProgressAndRunSceneLoadingAsync(externalToken, silentReporter, savedView);
        var (progressClosedInteractively, progressResultInfo) = await task;
        // The flag is true whenever the progress state was opened, so the feature state is
        // reverted after every run that got that far.
        if (progressClosedInteractively)
            application.logic.FeaturesController.Instance.RevertState(true);

        return progressResultInfo;
    }

    /// <summary>
    /// The load result is discarded, so externalAction receives the loader state even when loading
    /// failed or was cancelled.
    /// </summary>
    public static void LoadTheSceneIfNotLoaded(Action<SceneLoader.StateEnum> externalAction, bool showNavigationIfNeeded = true, SViewPoint5 savedView = null)
    {
        async Task Logic()
        {
            var (loaderState, resultInfo) = await LoadTheSceneIfNotLoadedAsync(CancellationToken.None, null, showNavigationIfNeeded, savedView);
            externalAction?.Invoke(loaderState);
        }

        Logic().HandleExceptions();
    }

    public static async Task<(SceneLoader.StateEnum loaderState, ResultInfo resultInfo)> LoadTheSceneIfNotLoadedAsync(CancellationToken externalToken,
        SilentReporter silentReporter,
        bool showNavigationIfNeeded = true, SViewPoint5 savedView = null)
    {
        var resultInfo = await SelectLinksAndRunSceneLoading(externalToken, silentReporter, savedView);
        // On failure the current state is returned as is and navigation mode is not offered.
        if (!resultInfo.IsOk)
            return (SceneLoader.State, resultInfo);

        var state = SceneLoader.State;
        // After a successful load the scene must be Loaded or NotLoaded; Loading here is logged but
        // still returned.
        if (state == SceneLoader.StateEnum.Loading)
            UnityEngine.Debug.LogError($"Non consistent scene state: {state}");

        // Navigation mode is offered for both Loaded and Loading states when the flag is set.
        if (state != SceneLoader.StateEnum.NotLoaded && showNavigationIfNeeded)
            await LSingleton<NavigationModeScreenController>.Instance.ShowIfNeededAsync(externalToken);

        return (state, resultInfo);
    }

    private static async Task<(bool progressClosedInteractively, ResultInfo progressResultInfo)> ShowProgressAndRunSceneLoadingAsync(CancellationToken externalToken, SilentReporter silentReporter, SViewPoint5 savedView)
    {
        var operationName = UserText.OpeningScene;
        // If the progress state cannot be activated, no load runs and the call reports false with
        // NoProjectLoaded.
        var progressIsActivated = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName);
        if (!progressIsActivated)
            return (false, new ResultInfo(Result.NoProjectLoaded));

        var guard = vim.UserInfo.Project.Guard;
        // The silent branch passes true to LoadSceneAsync and forwards externalToken and
        // silentReporter; the interactive branch passes false and gets no external token. Both set
        // ForceOpenWindowOnNextSceneLoad through the callback.
        var (error, progressResultInfo) = silentReporter != null
            ? await ProgressHelperShared.RunProjectOperationInSilentMode(guard, externalToken, operationName, async (ctx, pr) =>
            {
                pr.Report(new ProgressReporterCmd().OperationName(operationName).Information(string.Format(UserText.progressBarProjectLoading, "...")));
                var loaded = await Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, true, pr, true, savedView, () => LoadUnloadComponent.ForceOpenWindowOnNextSceneLoad = true);
                return loaded;
            }, silentReporter)
            : await ProgressHelperShared.RunProjectOperationInteractable(guard, operationName, async (ctx, pr) =>
            {
                pr.Report(new ProgressReporterCmd().OperationName(operationName).Information(string.Format(UserText.progressBarProjectLoading, "...")));
                var loaded = await Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, false, pr, true, savedView, () => LoadUnloadComponent.ForceOpenWindowOnNextSceneLoad = true);
                return loaded;
            });
        // In interactive mode, a cancelled externalToken replaces the result with UserCancel even
        // though the operation itself never saw the token; silent mode keeps its own result.
        progressResultInfo = silentReporter == null && externalToken.IsCancellationRequested ? ResultInfo.UserCancel : progressResultInfo;

        return (true, progressResultInfo);
    }



    
    public static bool IsUserConnectedAndUserIsSlave()
    {
        // Any null client or local user, or a disconnected client, yields false, so only a
        // connected Slave camera-share user counts.
        return NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.IsConnected
                && NetworkBaseClient.Instance.LocalUser != null &&
                NetworkBaseClient.Instance.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave;
    }

    public static List<AppProfiler.DropdownOptions> CreateDropdownLocalizedOptions(Action<TransparencyV5.Level> handleTransparency, Action handleResetTransparency)
    {
        // Three fixed levels (25, 50, 75) followed by a reset entry, in that order.
        return new List<AppProfiler.DropdownOptions>(3)
        {
            CreateDropdownTransparencyOption(TransparencyV5.Level.T_25, handleTransparency),
            CreateDropdownTransparencyOption(TransparencyV5.Level.T_50, handleTransparency),
            CreateDropdownTransparencyOption(TransparencyV5.Level.T_75, handleTransparency),
            CreateResetDropdownTransparencyOption(handleResetTransparency)
        };
    }

    static AppProfiler.DropdownOptions CreateDropdownTransparencyOption(TransparencyV5.Level level, Action<TransparencyV5.Level> handleTransparency)
    {
        // The lambda captures level, so each option passes its own level to the shared handler.
        return new AppProfiler.DropdownOptions(TransparencyV5.GetLocalizedTransparencyCaption(level), null, null, () => handleTransparency(level));
    }

    static AppProfiler.DropdownOptions CreateResetDropdownTransparencyOption(Action handleResetTransparency)
    {
        return new AppProfiler.DropdownOptions(TransparencyV5.GetLocalizedResetTransparencyCaption(), null, null, handleResetTransparency);
    }
}
