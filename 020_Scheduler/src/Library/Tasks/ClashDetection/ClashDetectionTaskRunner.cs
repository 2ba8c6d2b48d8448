/*
 * Runs a scheduled clash detection task through a viewer process reached over RPC. It checks the
 * settings and the connection, finds the project, then gets or launches a viewer. A viewer it did
 * not launch is first asked to approve a silent run. It then requests the clash detection run and
 * maps the returned status to a task state. RuntimeResources holds the RPC client, the project
 * item and the current viewer, which Run, PrepareViewer and EnsureViewerIsRunning share; disposing
 * it force-closes the viewer only when this run launched it. PrepareViewer loops until it reaches
 * a decision and returns true to mean abort.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using amazon.lib;

using PellaTia;

using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;

using DorviLin;

using Scheduler.Proto;

using vim.AppOp;


using Context = vim.AppOp.Context;
using CdRunStatus = Evvirel.Clashes.ClashDetectionRunStatus;
using ClashDetectionRunArgs = Evvirel.Clashes.ClashDetectionRunArgs;
using Void = amazon.lib.Void;
using ApproveRunClashDetectionInSilentMode = Evvirel.Clashes.ApproveRunClashDetectionInSilentMode;
using StatActionType = vim.StatActionType;
using TaskRunException = ralveto.TaskRunException;

namespace Scheduler.Library.Tasks.ClashDetection;

public static class ClashDetectionTaskRunner
{
    public static async Task<TaskRunStateEnum> Run(
        TaskRun task,
        ITaskRunContext context)
    {
        // The start is recorded before validation, but the end statistic below is only reached
        // when nothing throws, so aborted or failed runs log a start with no matching end here.
        Statistics.ExecutedTaskStarted(task);

        // The pattern both checks the settings type and binds cdData, which becomes the RPC
        // arguments below.
        if (task.Settings is not ClashDetectionTaskData cdData)
            throw new InvalidOperationException(Resources.Scheduler_CannotRunClasDetectionWithoutProperSettings);

        // IsConnected is nullable, and GetValueOrDefault treats an unknown (null) state the same
        // as offline.
        if (!Web.IsConnected.GetValueOrDefault())
            throw new TaskRunException(Resources.Scheduler_RunError_CdIsOffline, Resources.Scheduler_RunError_CdIsOffline_Description);

        var client = RPC.GetClient<IViewer>();
        // A null project item means the reference's schema and value resolved to nothing, so the
        // run cannot continue.
        var projectItem = await RevisionControl.GetProjectItemBySchemaReferenceAsync(task.ProjectReference.Schema, task.ProjectReference.Value);
        if (projectItem is null)
            throw new TaskRunException(Resources.Scheduler_RunError_ProjectDataIsUnavailable, Resources.Scheduler_RunError_ProjectDataIsUnavailable_Description);

        // The using declaration makes Dispose run on every exit, including the exceptions thrown
        // below, so a viewer launched by this run is closed even on failure.
        using var runtime = new RuntimeResources(client, projectItem);

        // PrepareViewer returns true only when the user or popup chose to cancel, which is turned
        // into an abort.
        if (await PrepareViewer(context, runtime, task))
            throw new TaskAbortedException();

        var args = new ClashDetectionRunArgs
        {
            TaskRunUuid = task.Uuid,
            Settings = cdData.ToProto(),
        };

        // A non-Ok transport result is reported as a generic failure, and the response is only
        // read after an Ok result.
        var (result, response) = await runtime.RpcClient.RequestRunClashDetection(runtime.Viewer!, runtime.Viewer!, context.Context, context.ProgressReporter, args);
        if (result != RPC.Result.Ok)
        {
            throw new TaskRunException(Resources.Scheduler_SomethingWentWronOnClashDetection, "");
        }

        // Ok maps to Success and PartialError to PartialFailure, while Cancel throws an abort so
        // no end statistic is recorded; any other status counts as Failure.
        var taskResult = response.Status switch
        {
            CdRunStatus.Ok => TaskRunStateEnum.Success,
            CdRunStatus.PartialError => TaskRunStateEnum.PartialFailure,
            CdRunStatus.Cancel => throw new TaskAbortedException(),
            _ => TaskRunStateEnum.Failure,
        };

        Statistics.ExecuteTaskEnded(task, context, taskResult, null);

        return taskResult;
    }

    /// <summary>
    /// Fills runtime.Viewer and IsLaunchedByUs; isCreated is true when the helper started a new
    /// viewer, and that flag later both skips the approval prompt and enables force-close on
    /// dispose.
    /// </summary>
    private static async Task EnsureViewerIsRunning(ITaskRunContext context, RuntimeResources runtime, TaskRun task)
    {
        var (viewer, isCreated) = await ViewerHelper.GetViewerForClashDetectionOrLaunchNew(runtime, context, context.Evvirel, context.Context, context.ProgressReporter, task);
        if (viewer is null)
            throw new TaskRunException(Resources.Scheduler_CannotFindLaunchedViewerWithProject, "");

        runtime.Viewer = viewer;
        runtime.IsLaunchedByUs = isCreated;
    }

    private static async Task<bool> PrepareViewer(ITaskRunContext context, RuntimeResources runtime, TaskRun task)
    {
        while (true)
        {
            // A null viewer and a disconnected one both lead to reacquisition, including after a
            // popup timeout clears Viewer further down.
            if (runtime.Viewer?.IsConnected != true)
            {
                await EnsureViewerIsRunning(context, runtime, task);
            }
            // A viewer launched by this run has no user session to ask, so the run proceeds
            // without approval.
            if (runtime.IsLaunchedByUs)
                return false;

            var (result, approveResponse) = await runtime.RpcClient.RequestApproveRunClashDetectionInSilentMode(
                runtime.Viewer!, runtime.Viewer!, context.Context, new());

            // A timed-out approval request restarts the loop, which re-checks the connection and
            // asks again; there is no retry limit.
            if (result == RPC.Result.TimeoutError)
                continue;
            if (result != RPC.Result.Ok)
                throw new TaskRunException(Resources.Scheduler_RunError_FailedToRequestApproveClashDetection, "");

            // Only ClosePopup, Timeout and CancelTask add a userOption property; other statuses
            // record the event without it.
            Statistic.Add(StatActionType.TwProcessRunStart, builder =>
            {
                switch (approveResponse.Status)
                {
                    case ApproveRunClashDetectionInSilentMode.ClosePopup:
                        builder.WithProperty("userOption", "ClosePopup");
                        break;
                    case ApproveRunClashDetectionInSilentMode.Timeout:
                        builder.WithProperty("userOption", "Timeout");
                        break;
                    case ApproveRunClashDetectionInSilentMode.CancelTask:
                        builder.WithProperty("userOption", "CancelTask");
                        break;
                }
            });

            if (approveResponse.Status == ApproveRunClashDetectionInSilentMode.CancelTask)
            {
                Statistic.Add(StatActionType.TaskCanceledCode, builder =>
                {
                    builder.WithProperty("cancelSource", "EvvirelPopup")
                           .WithProperty("taskType", task.TaskType);
                });
            }


            // ClosePopup, Timeout and unlisted statuses let the run proceed, and CancelTask
            // aborts. WhiteStateTimeout means the viewer was not in its allowed state, so a popup
            // explains the reason and asks what to do.
            switch (approveResponse.Status)
            {
                case ApproveRunClashDetectionInSilentMode.ClosePopup: return false;
                case ApproveRunClashDetectionInSilentMode.Timeout: return false;
                case ApproveRunClashDetectionInSilentMode.CancelTask: return true;
                case ApproveRunClashDetectionInSilentMode.WhiteStateTimeout:
                    string whiteStateReason = approveResponse.NotWhiteStateReason;
                    var message2 = string.Format(Resources.Scheduler_PopupWithTimeout_ClashDetection_ViewerIsNotInWhiteListState, task.TaskName, runtime.ProjectItem.Title, whiteStateReason);
                    var (result2, popupResponse) = await ServiceDialogs.ShowPopupAsync(context, runtime, task.TaskName, message2, proceedOnViewerDisconnected: false);
                    // Clearing Viewer on a popup timeout forces the next iteration to find or
                    // launch a viewer again.
                    if (result2 == RPC.Result.TimeoutError)
                    {
                        runtime.Viewer = null;
                        continue;
                    }

                    // A null response or an unlisted status falls through to the transport result
                    // check below.
                    switch (popupResponse?.Status)
                    {
                        case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Cancel:
                            return true;
                        case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Block:
                            throw new TaskRunException(Resources.Scheduler_RunError_ViewerWasBlockedByTheWindow, "");
                        // Continue and a popup timeout both go back to the top of the loop and ask
                        // for approval again.
                        case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Continue:
                        case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Timeout:
                            continue;
                        case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Error:
                            throw new TaskRunException(Resources.Scheduler_RunError_ErrorWhenShowingPopup, "");
                    }

                    if (result2 != RPC.Result.Ok)
                    {
                        throw new TaskRunException(Resources.Scheduler_RunError_ErrorWhenShowingPopup, "");
                    }

                    throw new ArgumentOutOfRangeException();
                default: return false;
            }
        }
    }

    /// <summary>
    /// Per-run state shared by the methods above; EnsureViewerIsRunning sets Viewer and
    /// IsLaunchedByUs, and ProjectItem supplies the title shown in the popup message.
    /// </summary>
    private class RuntimeResources : ISettableViewerRuntime, IDisposable
    {
        public IViewer RpcClient { get; }
        public AppViewerMirrorClient? Viewer { get; set; }
        public bool IsLaunchedByUs { get; set; }

        public RuntimeResources(
            IViewer client,
            RevisionControl.ProjectItem projectItem)
        {
            RpcClient = client;
            ProjectItem = projectItem;
        }
        public RevisionControl.ProjectItem ProjectItem { get; set; }

        public void Dispose()
        {
            // Only a viewer this run launched, and that is still connected, is force-closed, so a
            // viewer the user already had open is left running.
            if (IsLaunchedByUs && Viewer?.IsConnected == true)
            {
                RpcClient.RequestForceClose(Viewer!, Viewer!, new Context(), new Void());
            }
        }
    }
}
