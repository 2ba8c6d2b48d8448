/*
 * Runs Open as a foreground app operation with progress and an exception handler, then passes its
 * outcome to the loading-finished step unless the app was cancelled.
 */
using System.Threading.Tasks;
using AppOp = vim.AppOp;
using amazon.lib;
using aux;
using UnityEngine;
using ralveto;
using vim;
using vim.AppOp;

public sealed partial class ProjectOpener : MonoBehaviour
{
    public async Task<ResultInfo> OpenAsync(string title, ProjectReference reference, int revision)
    {
        var (result, resultInfo) = await AppOp.Exec.AppForeground(CreateMiddleProgress, "MakeCurrent", (ctx, pr) => Open(ctx, pr, new() { Title = title, Reference = reference, Revision = revision }), RevisionControl.ProcessAsyncExceptionInfo);
        // Checked after the operation returns, so app cancellation yields UserCancel and skips the
        // loading-finished step.
        if (ResourceGuard.App.Token.IsCancellationRequested) return ResultInfo.UserCancel;
        
        Debug.Log($"MakeCurrent started: {result} result: {resultInfo}");
        // Reached whether Open succeeded or failed; it receives the operation's res.
        await LoadingHasFinishedAsync(ProjectHelperShared.ProjectOrAppCancellationToken, resultInfo.res, null);
        return resultInfo;
    }
}
