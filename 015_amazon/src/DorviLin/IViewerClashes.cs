// Written from its callers: no file of the tree holds DorviLin.IViewerClashes. ViewerClashesClient
// (here) calls it over typed RPC and 044's ViewerMasterClashesImplementation serves it.
using System.Threading.Tasks;
using amazon.lib;

namespace DorviLin
{
    [RpcActor]
    public interface IViewerClashes
    {
        Task<(RPC.Result, ResultInfo)> UpdateMarkersAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, string arg);
        Task<(RPC.Result, ResultInfo)> MarkerApiCloseLockAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, string arg);
        Task<(RPC.Result, ResultInfo)> MarkerApiCloseUnLockAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, string arg);
        Task<(RPC.Result, ResultInfo)> ImportClashesAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, vim.SMarkerOperations arg);
        Task<(RPC.Result, ResultInfo)> UpdateSceneDescAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, vim.SceneDescContent arg);
    }
}
