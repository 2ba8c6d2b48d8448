/*
 * Read-only view of a viewer client, its RPC client and its project item; the settable variant
 * also lets the viewer be assigned.
 */
using DorviLin;
using amazon.lib;
using static amazon.lib.RevisionControl;

namespace Scheduler.Library.Tasks.RunContext;

public interface IViewerRuntime
{
    public IViewer               RpcClient   { get; }
    public AppViewerMirrorClient Viewer      { get; }
    public ProjectItem           ProjectItem { get; }
}

public interface ISettableViewerRuntime : IViewerRuntime {
    
    new AppViewerMirrorClient Viewer { set; }
}
