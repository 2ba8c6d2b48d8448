// Written from its caller (the viewer's ProjectOpener.ExportToIFC): the IFC export the viewer asks for. It
// launches the exporter helper through the hub and hands it the viewer's export arguments (rpcExport), as
// ExportToIFC (RevisionControl.CallbacksIfcExportStats) does for its own; the exporter's code comes back as the result.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DorviLin;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public static async Task<ResultInfo> ExportToIFCAsync(Context ctx, IProgressReporter pr, ralveto.Project prj, vim.ArgsExportIFC args)
        {
            var exporterPath = Path.Combine(vim.CpuArchitectureProcessDetector.CurrentArchFolder, ralveto.Utils.GlobalConfig.ExporterFile);
            var launchArgs = new DorviLin.LaunchArgs { FullName = exporterPath, Args = new List<string> { "--wait" }, UseConsole = true };

            var launched = new TaskCompletionSource<(DorviLin.RPC.Result, byte[])>();
            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare, "rpcRequestLaunchCadNew",
                DorviLin.LaunchArgs.SerializeToBytes(launchArgs), (res, data) => launched.TrySetResult((res, data)));
            var (resLaunch, dataLaunch) = await launched.Task.ConfigureAwait(false);
            if (resLaunch != DorviLin.RPC.Result.Ok)
                return new ResultInfo(Result.APP_UNKNOWN, "Error launch " + exporterPath + " rpc");
            var pid = DorviLin.MsgArgInt.Deserialize(dataLaunch).val;
            if (pid < 0)
                return new ResultInfo(Result.APP_UNKNOWN, string.Format("Error launch {0}: {1}", exporterPath, pid));

            var progress = new ralveto.ProgressAsyncBase();
            using var cancel = ctx.CancellationToken.Register(progress.CancelRequest);
            var exported = new TaskCompletionSource<(DorviLin.RPC.Result, byte[])>();
            ServiceClient.Singleton.GetApp(pid).rpc.task("rpcExport", vim.ArgsExportIFC.SerializeToBytes(args),
                (res, data) => exported.TrySetResult((res, data)), progress);
            var (resExport, dataExport) = await exported.Task.ConfigureAwait(false);
            if (resExport != DorviLin.RPC.Result.Ok)
                return new ResultInfo(Result.RPC_ERROR, string.Format("RPC Error {0}", resExport));
            if (dataExport == null)
                return new ResultInfo(Result.EMPTY_DATA, "exporter return data == null");
            if (progress.isCancelRequest())
                return new ResultInfo(Result.RPC_CANCEL, "export has been cancelled");

            var answer = vim.ArgsExportIFC.Deserialize(dataExport);
            return answer.res == 0 ? ResultInfo.Ok : new ResultInfo((Result)answer.res, answer.error_message);
        }
    }
}
