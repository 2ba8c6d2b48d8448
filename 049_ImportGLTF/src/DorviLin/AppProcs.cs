/*
 * Exposes RPC entry points for the ImportGLTF CAD app, and a peer client that sends messages
 * through the shared service router. Export requests go to Program.OnExport through
 * MainThreadActions. The night command asks the shared app to start an export, passing this
 * process's window handle and any project references. AppClient keeps a connection flag that
 * raises ConnectionChanged only on a real change, and it stamps its peer id on every outgoing
 * message.
 */
using amazon.lib;
using Math = System.Math;
using ImportGLTF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Evvirel;
using vim;
using static ralveto.Utils;

namespace DorviLin
{
    internal class AppImportGLTFMaster : AppCadMasterClient
    {
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            Log.Write("...rpcExport");
            // The export is deferred through MainThreadActions instead of running inline on the
            // thread that received the RPC.
            MainThreadActions.Add(() =>
            {
                Program.OnExport(data, answer, progress);
            });
        }

        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            // Stays null when data is null or carries no string list, so CmdNight then sends the
            // request without project references.
            List<string> projectRef = null;
            if (data != null)
            {
                var arg = MsgArg.Deserialize(data);
                if (arg.asStrings != null && arg.asStrings.list != null)
                    projectRef = arg.asStrings.list;
            }

            CmdNight(projectRef);
        }

        public void CmdNight(List<string> projectRef = null)
        {
            SLog.Write("CmdNight");

            var proc = Process.GetCurrentProcess();
            // The request carries the main window handle as a 64-bit value and a flag set to true.
            var req = new MsgArg()
            {
                asUInt64 = new MsgArgUInt64() { val = (ulong)proc.MainWindowHandle },
                asBool = new MsgArgBool() { val = true }
            };

            if (projectRef != null)
            {
                req.asStrings = new MsgStrings();
                req.asStrings.list = projectRef;
            }

            // The reply callback only logs that the command ended and ignores the returned data.
            rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(req),
                (res, _data) =>
                {
                    SLog.Write("CmdNight end");
                });
        }

        public void rpcActionExit(AppCommon from, byte[] data)
        {
            ImportGLTF.Program.Shutdown();
        }

        public AppImportGLTFMaster() : base(new AppConfig("ImportGLTF")
                              { type = AppType.CAD, major_version = 1, minor_version = 0 }, null
        )
        {
        }
    }

    public class AppClient : AppCommon
    {
        public int peer_id;
        private bool _isConnected = true;

        public event EventHandler<bool> ConnectionChanged;

        public bool isConnected
        {
            get => _isConnected;
            set
            {
                // Assigning the same value again raises no ConnectionChanged event.
                if (value == _isConnected) return;
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }

        public override int PeerID => peer_id;
        public override bool IsConnected => isConnected;
        public override AppCommon AppMaster => ServiceClient.Singleton.appMaster;

        public override void Post(Router.Msg msg)
        {
            // The cast keeps only the low 8 bits, so a peer id of 300 is sent as 44.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }
    }
}
