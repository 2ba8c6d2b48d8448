// The retry/cancel question of the CAD plug-ins' hub link, as 041's (AutoCAD) copy of AppCadMasterClient
// has it (the Revit plug-in asks it when a disk write fails); the other commands are in AppCadMasterClient.RibbonCommands.cs.
using System.Threading;

namespace DorviLin;

public partial class AppCadMasterClient
{
    /// <summary>
    /// Blocks the calling thread until the remote answers. It returns true only on an Ok reply
    /// whose flag is false. Any failure or missing data counts as cancel.
    /// </summary>
    public bool CmdRequestRetryCancel(AppCommon _from, string text)
    {
        if (_from == null)
        {
            SLog.Write("CmdRequestRetryCancel : '_app_from' is null");
            return false;
        }

        var cancel = true;
        var evnt = new ManualResetEvent(false);

        _from.rpc.request(
            _from,
            "rpcRequestRetryCancel",
            MsgArg.SerializeToBytes(new MsgArg() { asString = text }),
            (res, _data) =>
            {
                SLog.Write("CmdRequestRetryCancel end");
                if (res == RPC.Result.Ok && _data != null)
                {
                    var arg = MsgArg.Deserialize(_data);
                    cancel = arg.asBool.val;
                }
                evnt.Set();
            });

        // Waits without a timeout, writing a log line every 5 seconds until the callback
        // fires.
        while (!evnt.WaitOne(5000))
        {
            SLog.Write("wait for CmdRequestRetryCancel end");
        }
        return !cancel;
    }
}
