// Written from its callers: no file of the tree holds DorviLin.IUploader. UploaderClient (here)
// calls it over typed RPC, AppViewerMaster gets that client through RPC.GetClient<IUploader>(), and
// 042's UploaderService serves it.
using System.Collections.Generic;
using System.Threading.Tasks;
using vim.AppOp;

namespace DorviLin
{
    [RpcActor]
    public interface IUploader
    {
        Task<(RPC.Result, amazon.lib.ResultInfo)> UploadAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, UploadArgs arg);
        Task<(RPC.Result, SyncResult)> SyncAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, SyncArgs arg);
        Task<(RPC.Result, amazon.lib.ResultInfo)> ExportToExcelAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, ExportToExcelArgs arg);
        Task<(RPC.Result, amazon.lib.ResultInfo)> RequestExportModelsToExcelAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr,
            ExportModelsToExcelPayload arg, IAsyncEnumerable<ExportModelsDataPack> enumerable);
        Task<(RPC.Result, amazon.lib.ResultInfo)> RequestExportSheetsToExcelAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr,
            ExportSheetsToExcelPayload arg, IAsyncEnumerable<ExportSheetsDataPack> enumerable);
    }
}
