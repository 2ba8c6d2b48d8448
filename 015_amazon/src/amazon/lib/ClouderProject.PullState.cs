// Written from its caller: ClouderProject.PullContent's pullGetContentAsync (one content fetch of a pull) reads
// the state its pull shares between the fetches it runs at the same time; no file of the tree holds
// it. The pull that runs the fetches sets these before starting them.
using System.Threading;
using vim.AppOp;

namespace amazon.lib
{
    internal partial class ClouderProject
    {
        // the pull's context and progress; each fetch reports on a child of pr_common scaled by scale,
        // passing only the commands of cmdMask
        Context ctx;
        IProgressReporter pr_common;
        float scale;
        ProgressReporterCmd.CmdEnum cmdMask;
        // the question asked when a fetch fails (skip, retry or cancel)
        RevisionControl.ISkipContentProgressReporter pr_skip;
        // failures are handled one at a time; the first one becomes the pull's result and cancels the others
        SemaphoreSlim semaphore;
        ResultInfo resInfoCommon = ResultInfo.Ok;
        CancellationTokenSource cancellationTokenSource;
    }
}
