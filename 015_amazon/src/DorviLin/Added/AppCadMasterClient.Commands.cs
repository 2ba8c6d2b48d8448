// The CAD master's user commands the Tekla plug-in (012) runs (export, activate the viewer, new issue),
// from the fuller copy of AppCadMasterClient in 041_Evvirel/src/DorviLin (tryCmdExec and its commands).
using System;
using System.Diagnostics;
using amazon.lib;
using vim;
using Switchback = vim.Switchback;

namespace DorviLin;

public partial class AppCadMasterClient
{
    public bool isCmdBusy;
    protected bool isRpcActive;

    /// <summary>
    /// Only one command runs at a time, and none runs while an incoming export-type RPC is
    /// active. The command itself must reset isCmdBusy, in its RPC callback or on every early
    /// exit.
    /// </summary>
    public void tryCmdExec(Action<bool> cmd)
    {
        if (isCmdBusy || isRpcActive)
            return;
        isCmdBusy = true; // set pre-busy for deal with connection sequenced timeout
        if (ServiceClient.Singleton.IsConnected)
            cd(true);
        else
            ServiceClient.Singleton.Begin(60, true, cd);
        void cd(bool connected)
        {
            try
            {
                cmd(connected);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
            }
        }
    }

    public void RequestGetSwitchbackLink(Action<SwitchbackLink> answer = null)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("RequestGetSwitchbackLink {0}", connected);
            if (!connected)
            {
                isCmdBusy = false;
                return;
            }
            var proc = Process.GetCurrentProcess();
            rpc.request(appShare, "rpcRequestGetSwitchbackLink",
                MsgArg.SerializeToBytes(new MsgArg() { asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle } }),
                (result, bytes) =>
                {
                    isCmdBusy = false;
                    if (bytes == null)
                    {
                        Log.Write("SwitchbackLink is empty, abort");
                        return;
                    }
                    try
                    {
                        answer?.Invoke(SwitchbackLink.Deserialize(MsgArg.Deserialize(bytes).asBinary));
                    }
                    catch (Exception exception)
                    {
                        SLog.Write(exception.ToString());
                    }
                });
        });
    }

    public void CmdExport(Action ended = null)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdExport {0}", connected);
            if (connected)
            {
                var proc = Process.GetCurrentProcess();
                rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg()
                {
                    asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle },
                    asBool = new MsgArgBool() { val = false },
                }),
                (res, _data) =>
                {
                    isCmdBusy = false;
                    if (_data != null)
                        CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                    SLog.Write("CmdExport end");
                    ended?.Invoke();
                });
            }
            else
            {
                isCmdBusy = false;
            }
        });
    }

    public void CmdActivate()
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdActivate {0}", connected);
            isCmdBusy = false;
            if (connected)
                ActivateViewer();
        });
    }

    public void CommandNewIssueExecuted(Switchback.ToIssue_Request request)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CommandNewIssueExecuted {0}", connected);
            isCmdBusy = false;
            if (connected)
                SendToIssueRequest(request);
        });
    }

    /// <summary>
    /// An atomic test-and-set under the instance lock. It returns false if another RPC already
    /// holds the flag.
    /// </summary>
    protected bool setRpcActive()
    {
        lock (this)
        {
            if (isRpcActive)
                return false;
            isRpcActive = true;
        }
        return true;
    }

    protected void clearRpcActive()
    {
        lock (this)
        {
            isRpcActive = false;
        }
    }
}
