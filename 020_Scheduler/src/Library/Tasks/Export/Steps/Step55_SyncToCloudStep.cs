/*
 * Last export step that may sync the project to the cloud. Local tasks, tasks with sync disabled
 * and runs that imported no scene all skip the sync and return Ok; the no-change case also adds a
 * warning. When a viewer is still connected, a manual run skips the sync with an error, a
 * triggered run closes the viewer first, and any other trigger kind syncs anyway. The sync selects
 * the viewer revision, calls RevisionControl.SyncAsync and, on success, updates the viewer
 * revision branch. Commit phase timestamps are recorded only when the step goes past the early
 * checks.
 */
using PellaTia;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using DorviLin;
using Scheduler.Proto;
using ralveto;
using vim.Rpc;

using ResultStatus = vim.Rpc.ResultStatus;

namespace Scheduler.Library.Tasks.Export.Steps;

public static class Step55_SyncToCloudStep
{
    public static async Task<ResultStatus> Execute(TaskRun taskRun, ITaskRunContext context, RuntimeResources runtime, AppViewerMirrorClient viewer)
    {
        amazon.lib.Log.Write("PublishTask: SyncToCloud");

        // The early returns report Ok so an export with nothing to sync is not marked failed, and
        // they skip the commit timestamps.
        if (taskRun.IsLocalTask)
        {
            amazon.lib.Log.Write("Sync project to cloud: project is local");
            return ResultStatus.Ok;
        }

        if (!taskRun.SyncProject)
        {
            amazon.lib.Log.Write("Sync project to cloud: sync is disabled in task options");
            return ResultStatus.Ok;
        }

        var anyModelUpdated = runtime.AnySceneImported;
        if (!anyModelUpdated)
        {
            amazon.lib.Log.Write("Sync project to cloud: no models were updated");
            context.AddMessage(MessageLevel.Warning, new(Resources.Scheduler_TaskRun_ProjectSyncSkippedDueNoChanges));
            return ResultStatus.Ok;
        }

        context.Stats.CommitPhaseStart = DateTime.Now;
        amazon.lib.Log.Write("Sync project to cloud step started at: {0}", context.Stats.CommitPhaseStart);

        // syncResult starts as Fail, so every path that does not sync, such as a manual run with
        // an open viewer or a viewer that fails to close, returns Fail.
        var doSync = false;
        var syncResult = ResultStatus.Fail;
        if (viewer is { IsConnected: true })
        {
            switch (taskRun.TriggerKind)
            {
                // A manual run never closes the user's open viewer; it reports an error and leaves
                // the result at Fail.
                case TaskRunTriggerKind.Manual:
                    amazon.lib.Log.Write("Sync project to cloud: running viewer instance prevents project sync for manual started task");
                    context.AddMessage(MessageLevel.Error, new(Resources.Scheduler_TaskRun_SyncSkippedDueToViewer));
                    doSync = false;
                    break;
                case TaskRunTriggerKind.Trigger:
                    // A triggered run closes the viewer before syncing; if closing fails, no sync
                    // happens.
                    if (await ViewerHelper.CloseViewerAsync(context, viewer))
                    {
                        amazon.lib.Log.Write("Sync project to cloud: viewer was closed");
                        doSync = true;
                    }
                    else
                    {
                        amazon.lib.Log.Write("Sync project to cloud: failed to close viewer");
                        syncResult = ResultStatus.Fail;
                    }
                    break;
                default:
                    amazon.lib.Log.Write($"Sync project to cloud: unknown task trigger kind \"{taskRun.TriggerKind}\", trying to sync anyway");
                    doSync = true;
                    break;
            }
        }
        else
        {
            // No viewer, or a disconnected one, means nothing blocks the sync.
            doSync = true;
        }

        if (doSync)
        {
            var result = await SyncProjectAsync(context, runtime.Project);
            syncResult = result ? ResultStatus.Ok : ResultStatus.Fail;
            amazon.lib.Log.Write($"Sync project to cloud: sync status is \"{syncResult}\"");
            if (syncResult == ResultStatus.Ok)
                context.AddMessage(MessageLevel.Info, new(Resources.Scheduler_TaskRun_SyncSuccess));
            else
                context.AddMessage(MessageLevel.Error, new(Resources.Scheduler_TaskRun_SyncFailed));
        }

        context.Stats.CommitPhaseEnd = DateTime.Now;
        amazon.lib.Log.Write("Sync project to cloud step ended at: {0}", context.Stats.CommitPhaseEnd);

        return syncResult;
    }

    private static async Task<bool> SyncProjectAsync(ITaskRunContext context, ralveto.Project project)
    {
        project.Prj4_selectViewerRevision();
    
        var syncRes = await amazon.lib.RevisionControl.SyncAsync(context.Context, context.ProgressReporter, project, project.GetProjectReference());
        // On a failed sync the method returns early, so the viewer revision branch is updated only
        // after a successful sync.
        if (!syncRes.result.IsOk)
            return false;

        project.UpdateViewerRevizionBranch(false, true); // as ProjectUpdate calls it

        return true;
    }
}
