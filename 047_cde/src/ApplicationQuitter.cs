/*
 * Intercepts Unity's quit request and, for a logged-in user on the Windows, macOS or Android
 * player, can hold it back with a confirmation dialog about pending issue uploads or unsynced
 * project changes and tests. HandleApplicationWantsToQuit makes the decision. The dialog buttons
 * call CallAppQuit, which requests the quit again, or ResetState, which re-arms the dialog. Once
 * the quit goes ahead, the handler unsubscribes itself and Quitting raises the quit event,
 * releases the temporary user session and deinitializes modules. On those three players, Unity's
 * quit is cancelled first and finished later by Application.Quit and a process kill.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using aux;
using static aux.Trace;
using static aux.UserText;
using async;

public sealed class ApplicationQuitter : MonoBehaviour
{
    public static ApplicationQuitter Instance => Singleton<ApplicationQuitter>.Instance;
    public static bool IsQuitting { get; private set; }

    /// <summary>
    /// Set once a dialog has been shown, so the next quit request after CallAppQuit passes straight
    /// through; ResetState clears it.
    /// </summary>
    private bool confirmationWasShown;
    private bool waitingForAnAnswer;

    public bool silentQuit;

    void Start() => Application.wantsToQuit += HandleApplicationWantsToQuit;

    bool HandleApplicationWantsToQuit()
    {
        // A repeated quit request while the dialog is still open is cancelled without a second
        // dialog, and the flag is cleared.
        if(waitingForAnAnswer)
        {
            waitingForAnAnswer = false;
            return false;
        }

        // Only on these players is the quit cancelled and completed asynchronously; elsewhere it
        // proceeds at once.
        bool exitCanBeCanceled = (Application.platform == RuntimePlatform.WindowsPlayer ||
                                Application.platform == RuntimePlatform.OSXPlayer ||
                                Application.platform == RuntimePlatform.Android);
        if(exitCanBeCanceled && !silentQuit && !confirmationWasShown)
        {
            if(UserInfo.IsLogin)
            {
                var platform = SingletonShared<IPlatformSpecific>.Instance;
                if (!platform.IsMessageBoxVisible())
                {
                    // Pending issue uploads take precedence over project sync, so one request
                    // shows at most one dialog.
                    if (Singleton<IssuesUploadMonitor>.Instance.HasIssuesToUpload && ConnectionStatusMonitor.sAreAllServicesAvailable)
                    {
                        // uploading issues wont be completed, but that's ok.
                        ShowIssuesConfirmation(CallAppQuit, ResetState); return false;
                    }

                    int testsToRelinquish = SingletonShared<IPlatformSpecific>.Instance.GetCountTestsToRelinquish();
                    bool hasProjectChanges = LoadedProject.IsSyncProjectOnApplicationQuit;
                    if (hasProjectChanges || testsToRelinquish > 0)
                    {
                        ShowSyncConfirmation(CallAppQuit, ResetState, hasProjectChanges, testsToRelinquish); return false;
                    }
                }
            }
        }

        // Unsubscribing first means the Application.Quit inside Quitting is not intercepted by
        // this handler again.
        Application.wantsToQuit -= HandleApplicationWantsToQuit;
        
        Quitting(exitCanBeCanceled);

        // Returns false on the cancellable players, which stops Unity's quit here and leaves
        // Quitting to end the app after its async cleanup.
        return !exitCanBeCanceled;
    }

    async void Quitting(bool exitCanBeCanceled)
    {
        IsQuitting = true;

        UnityEngine.Debug.Log("ApplicationQuit: Start");

        EventsShared.Call_OnQuit(silentQuit);

        UnityEngine.Debug.Log("ApplicationQuit: Platform");

        await AppEntryPointBase.CheckTempUserSessionAndRelease();

        if (exitCanBeCanceled)
        {
            await AppEntryPointBase.Instance.DeinitializeModulesAsync();
            await Task.Yield();

            Application.Quit();

            // Kill ends the process without Unity's normal shutdown, so OnApplicationQuit is sent
            // to every MonoBehaviour first; any exception here is swallowed.
            try
            {
                var monoBehaviours = UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour));
                foreach (var mb in monoBehaviours)
                    (mb as MonoBehaviour).SendMessage("OnApplicationQuit", SendMessageOptions.DontRequireReceiver);

                Process.GetCurrentProcess().Kill();
            }
            catch { }
        }
        else
        {
            AppEntryPointBase.Instance.DeinitializeModules();
        }
    }

    void ResetState()
    {
        waitingForAnAnswer = false;
        confirmationWasShown = false;
    }

    void ShowConfirmation(string message, InterruptionViewParams paramerters)
    {
        // Both flags are set before the dialog opens, so a quit request arriving meanwhile is
        // caught by the first check in HandleApplicationWantsToQuit.
        waitingForAnAnswer = true;
        confirmationWasShown = true;
        aux.Trace.Instance.Confirmation(message, paramerters);
    }

    void ShowSyncConfirmation(Action continueAction, Action cancelAction, bool hasProjectChanges, int testsToRelinquish)
    {
        var result = ProjectOpener.GetQuestionSyncProjectRelinquishTests(LoadedProject.Instance.Title, hasProjectChanges, testsToRelinquish);
        string message = result.Item1;
        string title = result.Item2;
        // The first button syncs the project and then quits through continueAction, Skip quits
        // without syncing, and Cancel, Escape and the native back action re-arm the dialog.
        var param = new async.InterruptionViewParams
        {
            iconType = IconTypeEnum.Confirmation,
            DecisionTitle1 = title,
            DecisionReaction1 = () => { Singleton<ProjectOpener>.Instance.SyncProjectOnQuitAsync(continueAction); },
            DecisionTitle2 = Skip,
            DecisionReaction2 = continueAction,
            DecisionTitle3 = Cancel,
            DecisionReaction3 = cancelAction,
            DecisionHotkey3 = KeyCode.Escape,
            NativeBackAction = cancelAction
        };

        ShowConfirmation(message, param);
    }

    void ShowIssuesConfirmation(Action continueAction, Action cancelAction)
    {
        var param = new async.InterruptionViewParams
        {
            iconType = IconTypeEnum.Confirmation,
            DecisionTitle1 = QuitAnyway,
            DecisionReaction1 = continueAction,
            DecisionTitle2 = Cancel,
            DecisionReaction2 = cancelAction,
            DecisionHotkey2 = KeyCode.Escape,
            NativeBackAction = cancelAction
        };
        string message = IssuesAreUploading;
        ShowConfirmation(message, param);
    }

    void CallAppQuit()
    {
        // Cleared so the quit request raised next is not taken for a repeat, while
        // confirmationWasShown stays set so no dialog appears again.
        waitingForAnAnswer = false;

        Application.Quit();
    }
}
