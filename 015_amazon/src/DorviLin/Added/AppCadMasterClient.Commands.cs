// Written for the build: the CAD plug-ins' commands of AppCadMasterClient, which the core's copy (015) lacks
// and the fuller copy in 041_Evvirel/src/DorviLin/AppCadMasterClient.cs has (the host bridges 021/009/038
// call them): one command at a time (isCmdBusy), each asks the hub (rpcRequestExport, rpcRequestProjectLink,
// rpcRequestGetSwitchbackLink) once connected, and clears isCmdBusy in its answer or when not connected.
using System;
using System.Diagnostics;
using amazon.lib;
using vim;

namespace DorviLin;

public partial class AppCadMasterClient
{
    public bool isCmdBusy;
    protected bool isRpcActive;

    /// <summary>
    /// Only one command runs at a time, and none while an incoming export-type RPC is active. The
    /// command itself must reset isCmdBusy, in its RPC callback or on every early exit.
    /// </summary>
    public void tryCmdExec(Action<bool> cmd)
    {
        if (isCmdBusy || isRpcActive)
            return;
        isCmdBusy = true;
        if (ServiceClient.Singleton.IsConnected)
        {
            cd(true);
        }
        else
        {
            ServiceClient.Singleton.Begin(60, true, cd);
        }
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
                        Log.Warning("SwitchbackLink is empty, abort");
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
            if (!connected)
            {
                isCmdBusy = false;
                return;
            }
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
        });
    }

    public void CmdProjectLink()
    {
        tryCmdExec(connected =>
        {
            SLog.Write($"CmdProjectLink {connected}");
            if (!connected)
            {
                isCmdBusy = false;
                return;
            }
            var proc = Process.GetCurrentProcess();
            rpc.request(appShare, "rpcRequestProjectLink", MsgArg.SerializeToBytes(new MsgArg()
            {
                asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle },
            }),
            (res, _data) =>
            {
                isCmdBusy = false;
                var viewerPeerId = _data != null ? MsgArgInt.Deserialize(_data)?.val ?? -1 : -1;
                SLog.Write($"CmdProjectLink end, viewerPeerId = {viewerPeerId}");
                CheckActiveViewer(viewerPeerId);
                if (linkedViewer?.IsConnected ?? false)
                    linkedViewer.rpc.action("rpcActionUpdateSwitchbackLink", _data, null);
            });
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

    public void CommandNewIssueExecuted(vim.Switchback.ToIssue_Request request)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CommandNewIssueExecuted {0}", connected);
            isCmdBusy = false;
            if (connected)
                SendToIssueRequest(request);
        });
    }
}
