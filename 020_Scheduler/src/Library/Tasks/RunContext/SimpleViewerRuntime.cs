/*
 * Holds a viewer's RPC client, mirror client and project item. Only Viewer can change after
 * construction.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using vim.AppOp;

namespace Scheduler.Library.Tasks.RunContext;

public sealed class SimpleViewerRuntime : ISettableViewerRuntime
{
    public IViewer? RpcClient { get; init; }
    public DorviLin.AppViewerMirrorClient? Viewer { get; set; }
    public ProjectItem? ProjectItem { get; init; }
}
