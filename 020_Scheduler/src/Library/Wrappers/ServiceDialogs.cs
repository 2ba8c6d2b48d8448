/*
 * Opens scheduler GUI windows for running tasks. It can bring an existing GUI process to the
 * front, or ask the connector's share app to start a new GUI and then send it a timed popup or a
 * progress view over RPC. StartNewServiceGuiAsync is the shared step that turns the start reply
 * into a SchedulerGui app. For popups, a background poller and the run's own cancellation both
 * cancel one token source, and its token is attached to the popup request.
 */
using amazon.lib;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;
using vim;
using vim.AppOp;
using vim.Rpc;
using vim.ViewerRpc;
using static DorviLin.RPC;
using PopupWithTimeoutResponse = vim.Rpc.ServiceDialogs.PopupWithTimeoutResponse;
using OpenPopupWithTimeoutArgs = vim.Rpc.ServiceDialogs.OpenPopupWithTimeoutArgs;
using Result = DorviLin.RPC.Result;

namespace Scheduler.Library.Wrappers;

public static class ServiceDialogs
{
    public static async Task<bool> FocusAnySchedulerGui(bool exceptSelf = false)
    {
        // Picks the first process with that name that the current user owns and that has not
        // exited, skipping this process when exceptSelf is true.
        var schedulerProcess = System.Diagnostics.Process.GetProcessesByName("Evvirel.Scheduler")
            .Where(ralveto.Utility.ProcessHelper.IsOwnedByCurrentUser)
            .FirstOrDefault(p =>
            {
                var isRunning = p?.HasExited == false;
                if (exceptSelf)
                {
                    isRunning = isRunning && p?.Id != Environment.ProcessId;
                }
                return isRunning;
            });
            
        if (schedulerProcess != null)
        {
            var delayStep = TimeSpan.FromSeconds(1);
            var delaySize = 5;
            
            // The window handle is checked up to 5 times, 1 s apart, so a window that appears
            // within about 4 s gets focused. Refresh is needed because Process caches
            // MainWindowHandle.
            for (var i = 0; i < delaySize; i++) {
                if (schedulerProcess.MainWindowHandle != IntPtr.Zero) {
                    AppCommon.Windows_SetForegroundWindow((ulong)schedulerProcess.MainWindowHandle);
                    return true;
                }
                await Task.Delay(delayStep);
                schedulerProcess.Refresh();
            }
        }
        return false;
    }
    
    public static async Task<(Result result, PopupWithTimeoutResponse response)> ShowPopupAsync(
        ITaskRunContext context,
        IViewerRuntime runtime,
        string taskName,
        string popupMessage,
        bool proceedOnViewerDisconnected)
    {
        // With no GUI peer there is nowhere to show the dialog, so the run fails with a localized
        // error instead of returning a result.
        var scheduler = await StartNewServiceGuiAsync(context.Evvirel);
        if (scheduler == null) {
            throw new ralveto.TaskRunException(PellaTia.Resources.Scheduler_RunError_ErrorWhenShowingPopup);
        }
        
        var dialogRpc = GetClient<IServiceDialogs>();

        // A timeout of 1800 seconds keeps the popup open for at most 30 minutes.
        var data = new OpenPopupWithTimeoutArgs
        {
            Title = PellaTia.Resources.Scheduler_PopupWithTimeout_Title,
            Message = popupMessage,
            // format the text in the dialog
            ConfirmMessage = string.Format(
                PellaTia.Resources.Scheduler_PopupWithTimeout_ConfirmCancelMessage,
                taskName,
                runtime.ProjectItem.Title
            ),
            // during automatic execution, a dialog is displayed to select a viewer process, if the user terminates the application, no other action occurs, so the dialog needs to be closed after confirming the tasks
            TimeoutInSeconds = 1800
        };

        var cts = new CancellationTokenSource();
        // Cancelling the task run also cancels the local source, which the popup request and the
        // poller both observe.
        context.Context.CancellationToken.Register(() =>
        {
            cts.Cancel();
        });

        // This is not awaited: the poller runs alongside the popup request and can cancel it from
        // outside.
        Task.Run(
            async () => await CheckViewerIsLoadedAsync(context.Context, runtime, cts, proceedOnViewerDisconnected),
            cts.Token
        );
        
        vim.AppOp.Context userContext = new("SchedulerPopup", cts.Token);
        var response = await dialogRpc.RequestPopupWithTimeout(scheduler, scheduler, userContext, data);
        try
        {
            // Cancelling here stops the background poller once the popup has returned.
            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
            }
        }
        catch (Exception){} //already disposed

        return response;
    }

    private static async Task<AppCommon?> StartNewServiceGuiAsync(IEvvirelConnector evvirel)
    {
        // The reply's data is read as a MsgArgInt peer id. A status other than Ok, or missing
        // data, yields null.
        var responseOnStartNewService = await evvirel.Rpc.requestAsync(evvirel.AppShare, "rpcRequestStartShareGui", null);
        if(responseOnStartNewService.status != Result.Ok || responseOnStartNewService.data is null)
        {
            return null;
        }
        
        var deserialized = MsgArgInt.Deserialize(responseOnStartNewService.data);
        // A negative value counts as failure. Otherwise the id must match a SchedulerGui app's
        // PeerID, or FindApp's null passes through.
        if (deserialized.val < 0) {
            return null;
        }

        var scheduler = ServiceClient.Singleton.FindApp(app =>
            app.PeerID == deserialized.val && app.config.type == AppType.SchedulerGui);
        return scheduler;
    }
    
    /// <summary>
    /// Polls every 5 seconds. It cancels cts when the viewer is connected and reports being in the
    /// white list, or, if cancelOnViewerDisconnected is true, when the viewer is not connected. A
    /// failed white-list request just keeps the loop polling.
    /// </summary>
    private static async Task CheckViewerIsLoadedAsync(
        Context context,
        IViewerRuntime runtime,
        CancellationTokenSource cts,
        bool cancelOnViewerDisconnected)
    {

        while (!cts.Token.IsCancellationRequested)
        {
            if (runtime.Viewer?.IsConnected == true)
            {
                var (result, inWhiteList) = await runtime.RpcClient.RequestIsViewerInWhiteList(runtime.Viewer, runtime.Viewer, context);
                if (result == Result.Ok && inWhiteList.State == IsInWhiteListState.InWhiteList)
                {
                    cts.Cancel();
                    return;
                }
            }
            else
            {
                if (cancelOnViewerDisconnected)
                {
                    cts.Cancel();
                    return;
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
        }
    }

    /// <summary>
    /// Returns silently if no GUI could be started. The progress request is sent without awaiting
    /// it, and a null taskRunInfo is sent as its default value.
    /// </summary>
    public static async Task ShowProgressPresenterAsync(
        IEvvirelConnector evvirel,
        IProgressReporter progress,
        CancellationToken token,
        TaskRunInfo? taskRunInfo)
    {
        var resultWrapper = await StartNewServiceGuiAsync(evvirel);
        if (resultWrapper is null)
        {
            return;
        }

        GetClient<IServiceDialogs>().RequestSchedulerTaskProgress(
            resultWrapper,
            resultWrapper,
            new("ShowProgressPresenter", token),
            progress,
            taskRunInfo ?? default
        );
    }
}
