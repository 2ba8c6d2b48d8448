/*
 * Finds a running viewer for a project by requesting an RPC lock keyed by the project folder. The
 * peer reported as holding that lock is taken as the viewer. RequestFindViewerAsync wraps the
 * callback form in a TaskCompletionSource.
 */
using ralveto;
using vim.AppOp;

namespace Scheduler.Library.Tasks.RunContext;

public class EvvirelConnector : IEvvirelConnector
{
    public EvvirelConnector(DorviLin.RPC rpc, DorviLin.AppCommon appShare)
    {
        Rpc = rpc;
        AppShare = appShare;
    }

    public DorviLin.RPC Rpc { get; set; }
    public DorviLin.AppCommon AppShare { get; set; }

    public Task<DorviLin.AppViewerMirrorClient?> RequestFindViewerAsync(ProjectReference reference)
    {
        var tcs = new TaskCompletionSource<DorviLin.AppViewerMirrorClient?>();

        RequestFindViewer(reference, (viewer) =>
        {
            // SetResult may run only once, which is why the callback handlers below clear
            // onViewerFound after the first call.
            tcs.SetResult(viewer);
        });

        return tcs.Task;
    }

    public void RequestFindViewer(ProjectReference reference, Action<DorviLin.AppViewerMirrorClient?> onViewerFound)
    {
        var path = GetProjectFolder(reference);
        // With no folder, no RPC request is made, and the returned task is already complete with
        // null.
        if (string.IsNullOrEmpty(path))
        {
            onViewerFound(null);
            return;
        }

        AppShare.rpc.requestLock(
            "rpcLockHostProject",
            DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = path }),
            (progress, peerId) =>
            {
                // The lock request is ended as soon as a holder is reported, because only its peer
                // id is needed.
                progress.CancelRequest();

                // Clearing onViewerFound makes the final handler's null-conditional call skip, so
                // only one result is reported.
                var callback = onViewerFound;
                onViewerFound = null;

                var viewer = DorviLin.ServiceClient.Singleton.GetApp(peerId) as DorviLin.AppViewerMirrorClient;
                // A viewer whose custom_id is set to anything other than EDITOR or DEBUG is
                // rejected. An empty custom_id is accepted.
                if (!string.IsNullOrEmpty(viewer?.config.custom_id) && viewer.config.custom_id != "EDITOR" && viewer.config.custom_id != "DEBUG")
                {
                    viewer = null;
                }

                callback(viewer);
            },
            progress =>
            {
                progress.CancelRequest();

                var callback = onViewerFound;
                onViewerFound = null;

                callback(null);
            },
            (_, _) =>
            {
            },
            (_) =>
            {
                onViewerFound?.Invoke(null);
            });
    }

    public static string GetProjectFolder(ProjectReference projectReference)
    {
        // FilePath's folder wins whenever FilePath is set. BucketName is used only when FilePath
        // is empty: bucket "b" with an empty path gives "b".
        return string.IsNullOrEmpty(projectReference.BucketName)
            ? ProjectReference.GetFolderName(projectReference.FilePath)
            : string.IsNullOrEmpty(projectReference.FilePath)
                ? projectReference.BucketName
                : ProjectReference.GetFolderName(projectReference.FilePath);
    }
}
