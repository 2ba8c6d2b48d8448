// The command half of the CAD plug-ins' hub link, as 041's (AutoCAD) copy of AppCadMasterClient has it:
// one command at a time (isCmdBusy), each asking the share app over the hub (export, night export,
// project link, new-issue switchback link and request, retry/cancel, viewer activation). The Revit plug-in calls these.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using amazon.lib;
using vim;
using vim.Switchback;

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
        // The busy flag is set before connecting so a second command cannot start during the
        // connect wait of up to 60 seconds.
        isCmdBusy = true; // set pre-busy for deal with connection sequenced timeout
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
                // An exception thrown by cmd is only logged, and isCmdBusy then stays set.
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
            rpc.request(
                appShare,
                "rpcRequestGetSwitchbackLink",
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
                        var link = SwitchbackLink.Deserialize(MsgArg.Deserialize(bytes).asBinary);
                        answer?.Invoke(link);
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
                    {
                        CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                    }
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
                // A missing or undecodable reply maps to -1, which CheckActiveViewer ignores.
                var viwerPeerId = _data != null ? MsgArgInt.Deserialize(_data)?.val ?? -1 : -1;
                SLog.Write($"CmdProjectLink end, vieverPeerId = {viwerPeerId}");
                CheckActiveViewer(viwerPeerId);
                if (_linkedViewer?.IsConnected ?? false)
                {
                    _linkedViewer.rpc
                        .action("rpcActionUpdateSwitchbackLink", _data, null);
                }
            });
        });
    }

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

    public void CmdActivate()
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdActivate {0}", connected);
            isCmdBusy = false;
            if (connected)
            {
                ActivateViewer();
            }
        });
    }

    public void CmdNight(List<string> projectRef = null)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CmdNight {0}", connected);
            if (connected)
            {
                var proc = Process.GetCurrentProcess();
                var req = new MsgArg
                {
                    asUInt64 = new MsgArgUInt64 { val = (UInt64) proc.MainWindowHandle },
                    asBool = new MsgArgBool { val = true },
                    asStrings = projectRef == null ? null : new MsgStrings {list = projectRef},
                };
                rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(req), (res, _data) =>
                {
                    isCmdBusy = false;
                    SLog.Write("CmdNight end");
                });
            }
            else
            {
                isCmdBusy = false;
            }
        });
    }

    public void CommandNewIssueExecuted(ToIssue_Request request)
    {
        tryCmdExec(connected =>
        {
            SLog.Write("CommandNewIssueExecuted {0}", connected);
            isCmdBusy = false;
            if (connected)
            {
                SendToIssueRequest(request);
            }
        });
    }
}
