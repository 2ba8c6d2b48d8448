/*
 * Moves imported data into the viewer during an export. It first tries a running viewer over RPC,
 * but only when the viewer is worth waiting for and reaches its white-list state. If that path is
 * skipped or fails, the move runs locally on the project instead. Execute wraps the move with
 * abort checks and phase timestamps.
 */
using System;
using System.Threading.Tasks;

using amazon.lib;

using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;

using DorviLin;

using vim;
using vim.AppOp;
using vim.Rpc;

namespace Scheduler.Library.Tasks.Export.Steps;

public static class Step50_MoveImportToViewerStep
{
    public static async Task<AppViewerMirrorClient> Execute(ITaskRunContext context,  RuntimeResources runtime)
    {
        if (context.IsAborted)
            throw new TaskAbortedException();

        // The start time is stamped before the move, but the end time below is stamped only when
        // the move succeeds.
        context.Stats.MoveImportToViewerPhaseStart = DateTime.Now;
        Log.Write($"PublishTask: MoveToViewer: {context.Stats.MoveImportToViewerPhaseStart}");

        // Item1 is the result of whichever move ran, and Item2 is the viewer found even when the
        // local fallback did the work.
        var viewerMove = await MoveImportToViewerAsync(context, runtime);
        var result = viewerMove.Item1;
        var viewer = viewerMove.Item2;
    
        // Checking again after the await means a cancellation during the move wins over its
        // result.
        if (context.IsAborted)
            throw new TaskAbortedException();
    
        if (!result.IsOk)
            return null;

        context.Stats.MoveImportToViewerPhaseEnd = DateTime.Now;

        return viewer;
    }

    private static async Task<(ResultInfo, AppViewerMirrorClient)> MoveImportToViewerAsync(ITaskRunContext context,  RuntimeResources runtime)
    {
        var moveArgs = runtime.MoveImportToViewerArgs;
        var viewer = await context.Evvirel.RequestFindViewerAsync(runtime.ProjectReference);
        // The short-circuit means the white-list wait only runs when ShouldWaitForViewer agrees.
        if (await ViewerHelper.ShouldWaitForViewer(viewer, context)
            && await ExportTaskRunner.WaitUntilViewerIsInWhiteListState(viewer, context, runtime.ProjectItem))
        {
            var moveResult = await viewer.rpc.taskAsync("rpcRequestMoveImportToViewer", MoveImportToViewerArgs.SerializeToBytes(moveArgs), null, null);
            if (moveResult.status != RPC.Result.Ok)
            {
                Log.Write($"MoveImportToViewer rpc.error {moveResult.status} - try move local");
            }
            else
            {
                // The reply carries the result code as an integer and the message as a string.
                var arg = MsgArg.Deserialize(moveResult.data);
                var info = new ResultInfo((amazon.lib.Result)arg.asInt.val, arg.asString);
                if (info.IsOk)
                    return (info, viewer);
                else
                    Log.Write($"MoveImportToViewer error {info} - try move local");
            }
        }

        // Reached after an RPC error, a non-Ok reply or a skipped viewer path; the local move gets
        // its own new context.
        return (await runtime.Project.MoveImportToViewerAsync(vim.AppOp.ResourceGuard.App.NewContext("MoveImportToViewer"), null, moveArgs), viewer);
    }
}
