// Written from its callers: no file of the tree holds amazon.lib.IViewer. ViewerClient calls the viewer
// through it; 044's ViewerRpcImplementation serves it; 020 and 034 get the client with RPC.GetClient<IViewer>().
using System.Threading.Tasks;
using DorviLin;
using Evvirel.Clashes;
using vim.AppOp;
using vim.ViewerRpc;

namespace amazon.lib
{
    [RpcActor]
    public interface IViewer
    {
        Task<(RPC.Result res, ViewerResponse v)> WaitInitialization(AppCommon app, AppCommon target, Context ctx, Void arg = default);
        Task<(RPC.Result res, ViewerResponse v)> RequestOpenProject(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, OpenProjectArgs arg);
        Task<(RPC.Result res, IsInWhiteListResponse v)> RequestIsViewerInWhiteList(AppCommon app, AppCommon target, Context ctx, Void arg = default);
        Task<(RPC.Result res, ResultInfo v)> RequestForceClose(AppCommon app, AppCommon target, Context ctx, Void arg = default);
        Task<(RPC.Result res, GetClashTestsResponse v)> RequestClashDetectionTests(AppCommon app, AppCommon target, Context ctx, Void arg);
        Task<(RPC.Result res, ApproveRunClashDetectionInSilentModeResponse v)> RequestApproveRunClashDetectionInSilentMode(AppCommon app, AppCommon target, Context ctx, Void arg);
        Task<(RPC.Result res, ScheduledClashDetectionResponse v)> RequestRunClashDetection(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, ClashDetectionRunArgs arg);
    }
}
