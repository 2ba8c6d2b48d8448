/*
 * Connector holding an RPC instance and an app, which finds the viewer for a project reference
 * either through a callback or as an awaitable task.
 */
using System.Threading.Tasks;
using DorviLin;
using ralveto;

namespace Scheduler.Library.Tasks.RunContext;

public interface IEvvirelConnector
{
    public RPC Rpc { get; set; }
    public AppCommon AppShare { get; set; }
    
    public void RequestFindViewer(ProjectReference getProjectReference, System.Action<AppViewerMirrorClient> action);
    public Task<AppViewerMirrorClient> RequestFindViewerAsync(ProjectReference getProjectReference);
}
