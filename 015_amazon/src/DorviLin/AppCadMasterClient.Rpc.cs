// Written for the build: the hub-facing half of the CAD master client that the scheduled export needs, as the
// AutoCAD plug-in's copy of this class has it (041 src/DorviLin/AppCadMasterClient.cs): the hub's "rpcExport"
// runs the exporter's OnExport on its dispatcher, one RPC at a time; "rpcRequestProcessMemory" answers the
// process's working set in MB (the export supervisor 016 watches it). The exporter is the one the plug-in
// passed, or the master itself when it is one (016's AppWelraRioMaster).
using System;
using System.Diagnostics;
using System.Windows.Threading;
using vim;

namespace DorviLin;

public partial class AppCadMasterClient
{
    ICadExporter AppInstance => CadExporter ?? this as ICadExporter;

    public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
    {
        if (AppInstance == null || !setRpcActive())
        {
            answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs()
            {
                res = (int)RPC.Result.ProtocolConflict,
                error_message = "Busy",
            }));
            return;
        }

        // Every success or error reply clears the active flag.
        Action<byte[]> doAnswer = (b) =>
        {
            clearRpcActive();
            answer(b);
        };
        AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            try
            {
                AppInstance.OnExport(from, data, doAnswer, progress);
            }
            catch (Exception err)
            {
                amazon.lib.Log.WriteError("OnExport", err);
                doAnswer(ExportArgs.SerializeToBytes(new ExportArgs()
                {
                    res = ExportArgs.RES_ERROR,
                    error_message = err.Message,
                }));
            }
        }));
    }

    public void rpcRequestProcessMemory(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        answer(MsgArgInt.SerializeToBytes(new MsgArgInt()
        {
            val = (int)(Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)),
        }));
    }
}
