// Written for the build: the CAD plug-ins' ribbon commands on the CAD master client, as the AutoCAD
// plug-in's copy of this class has them (041 src/DorviLin/AppCadMasterClient.cs): one command at a time,
// none while an export-type RPC from the hub runs; each connects to the service if needed and sends its
// request to the share app. The Navisworks plug-in (024) calls them from its ribbon.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using vim;
using vim.Switchback;

namespace DorviLin;

public partial class AppCadMasterClient
{
    public bool isCmdBusy;
    protected bool isRpcActive;

    /// <summary>Runs cmd (with whether the service is connected) unless a command or an RPC is running;
    /// the command resets isCmdBusy in its answer or on every early exit.</summary>
    public void tryCmdExec(Action<bool> cmd)
    {
        if (isCmdBusy || isRpcActive)
            return;
        isCmdBusy = true;
        if (ServiceClient.Singleton.IsConnected)
            runCmd(true);
        else
            ServiceClient.Singleton.Begin(60, true, runCmd);
        void runCmd(bool connected)
        {
            try { cmd(connected); }
            catch (Exception ex) { SLog.Write(ex.ToString()); }
        }
    }

    /// <summary>Test-and-set of the RPC flag; false when another RPC holds it.</summary>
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
        lock (this) { isRpcActive = false; }
    }

    static MsgArgUInt64 MainWindow() => new MsgArgUInt64 { val = (UInt64)Process.GetCurrentProcess().MainWindowHandle };

    public void RequestGetSwitchbackLink(Action<SwitchbackLink> answer = null)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("RequestGetSwitchbackLink {0}", connected);
            if (!connected) { isCmdBusy = false; return; }
            rpc.request(appShare, "rpcRequestGetSwitchbackLink", MsgArg.SerializeToBytes(new MsgArg { asUInt64 = MainWindow() }), (result, bytes) =>
            {
                isCmdBusy = false;
                if (bytes == null) { SLog.Write("SwitchbackLink is empty, abort"); return; }
                try { answer?.Invoke(SwitchbackLink.Deserialize(MsgArg.Deserialize(bytes).asBinary)); }
                catch (Exception exception) { SLog.Write(exception.ToString()); }
            });
        });
    }

    public void CmdExport(Action ended = null)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdExport {0}", connected);
            if (!connected) { isCmdBusy = false; return; }
            rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg { asUInt64 = MainWindow(), asBool = new MsgArgBool { val = false } }), (res, data) =>
            {
                isCmdBusy = false;
                if (data != null) CheckActiveViewer(MsgArg.Deserialize(data).asInt.val);
                SLog.Write("CmdExport end");
                ended?.Invoke();
            });
        });
    }

    public void CmdNight(List<string> projectRef = null)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdNight {0}", connected);
            if (!connected) { isCmdBusy = false; return; }
            var req = new MsgArg { asUInt64 = MainWindow(), asBool = new MsgArgBool { val = true }, asStrings = projectRef == null ? null : new MsgStrings { list = projectRef } };
            rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(req), (res, data) =>
            {
                isCmdBusy = false;
                SLog.Write("CmdNight end");
            });
        });
    }

    public void CmdProjectLink()
    {
        tryCmdExec(connected =>
        {
            SLog.Write($"CmdProjectLink {connected}");
            if (!connected) { isCmdBusy = false; return; }
            rpc.request(appShare, "rpcRequestProjectLink", MsgArg.SerializeToBytes(new MsgArg { asUInt64 = MainWindow() }), (res, data) =>
            {
                isCmdBusy = false;
                var viewerPeerId = data != null ? MsgArgInt.Deserialize(data)?.val ?? -1 : -1;
                SLog.Write($"CmdProjectLink end, viewerPeerId = {viewerPeerId}");
                CheckActiveViewer(viewerPeerId);
                if (linkedViewer?.IsConnected ?? false)
                    linkedViewer.rpc.action("rpcActionUpdateSwitchbackLink", data, null);
            });
        });
    }

    public void CmdActivate()
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdActivate {0}", connected);
            isCmdBusy = false;
            if (connected) ActivateViewer();
        });
    }

    public void CommandNewIssueExecuted(ToIssue_Request request)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CommandNewIssueExecuted {0}", connected);
            isCmdBusy = false;
            if (connected) SendToIssueRequest(request);
        });
    }

    public void CmdClashes()
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdClashes {0}", connected);
            if (!connected) { isCmdBusy = false; return; }
            rpc.request(appShare, "rpcRequestExportClashes", MsgArg.SerializeToBytes(new MsgArg { asUInt64 = MainWindow() }), (res, data) =>
            {
                isCmdBusy = false;
                if (data != null) CheckActiveViewer(MsgArg.Deserialize(data).asInt.val);
                SLog.Write("CmdClashes end");
            });
        });
    }
}
