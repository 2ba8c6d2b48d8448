/*
 * Serves the ImportFBX application's RPC entry points. Export and exit requests are queued onto
 * the WPF UI thread and handed to the app's importer. The night-options request runs CmdNight,
 * which sends an export request to appShare. That request carries this process's main window
 * handle, a night-mode flag and an optional list of project references. The constructor registers
 * the app under the name ImportFBX with version 1.0.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using ralveto;

namespace DorviLin
{
    class AppMaster : AppCadMasterClient
    {
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // BeginInvoke only queues the call, so the RPC thread returns at once while OnExport
            // runs later on the UI thread. The answer and progress objects are passed through
            // untouched.
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => (Application.Current as ImportFBX.App).importer.OnExport(from, data, answer, progress)));
        }
        public void rpcActionExit(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => (Application.Current as ImportFBX.App).importer.OnActionExit(from, data)));
        }

        public void CmdNight(List<string> projectRef = null)
        {
            SLog.Write("CmdNight");

            Process p1 = System.Diagnostics.Process.GetCurrentProcess();

            MsgArg arg = new MsgArg
            {
                asUInt64 = new MsgArgUInt64() { val = (ulong)p1.MainWindowHandle },
                asBool = new MsgArgBool() { val = true }//nightmode
            };

            // When no references are given, asStrings is left unset so that the receiver sees no
            // list at all.
            if (projectRef != null)
            {
                arg.asStrings = new MsgStrings();
                arg.asStrings.list = projectRef;
            }

            // The completion callback only logs, and the reply data is ignored.
            rpc.request(appShare, "rpcRequestExport",
                MsgArg.SerializeToBytes(arg),
                (_, _data) => SLog.Write("CmdNight end"));
        }

        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    // Both missing data and a message without a string list result in a null
                    // projectRef, which CmdNight treats as "no references".
                    var projectRef = data == null ? null : MsgArg.Deserialize(data).asStrings?.list;
                    this.CmdNight(projectRef);
                }
                ));
        }

        public AppMaster()
            : base(new AppConfig("ImportFBX") { type = AppType.ImportFBX, major_version = 1, minor_version = 0 })
        {
        }
    }
}
