// Written from its callers: no file of the tree holds DorviLin.IViewerClashes. ViewerClashesClient
// (here) calls it over typed RPC and 044's ViewerMasterClashesImplementation serves it.
using System.Threading.Tasks;
using amazon.lib;

namespace DorviLin
{
    [RpcActor]
    public interface IViewerClashes
    {
        Task<(RPC.Result result, ResultInfo resultInfo)> UpdateMarkersAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, string arg);
        Task<(RPC.Result result, ResultInfo resultInfo)> MarkerApiCloseLockAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, string arg);
        Task<(RPC.Result result, ResultInfo resultInfo)> MarkerApiCloseUnLockAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, string arg);
        Task<(RPC.Result result, ResultInfo resultInfo)> ImportClashesAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, vim.SMarkerOperations arg);
        Task<(RPC.Result result, ResultInfo resultInfo)> UpdateSceneDescAsync(AppCommon app, AppCommon target, vim.AppOp.Context ctx, vim.SceneDescContent arg);
    }
}
