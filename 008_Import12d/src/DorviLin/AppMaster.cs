// Written for the build: 008's hub master, which the part lacks. It follows the importers'
// AppMaster in 025/031 (same RPC names the hub calls: rpcExport, rpcPartExport, rpcActionExit,
// rpcActionNightOptions); Import12d.Importer already queues its work on the UI dispatcher.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using ralveto;

namespace DorviLin
{
    class AppMaster : AppCadMasterClient
    {
        static Import12d.Importer Importer => (Application.Current as Import12d.App).importer;

        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Importer.OnExport(from, data, answer, progress);
        }

        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Importer.OnPartExport(from, data, answer, progress);
        }

        public void rpcActionExit(AppCommon from, byte[] data)
        {
            Importer.OnActionExit(from, data);
        }

        /// <summary>
        /// Asks the share app for a night export of the given projects (none: the share app's own
        /// choice), sending this process' main window handle and the night-mode flag.
        /// </summary>
        public void CmdNight(List<string> projectRef = null)
        {
            SLog.Write("CmdNight");
            var arg = new MsgArg
            {
                asUInt64 = new MsgArgUInt64 { val = (ulong)Process.GetCurrentProcess().MainWindowHandle },
                asBool = new MsgArgBool { val = true }
            };
            if (projectRef != null)
                arg.asStrings = new MsgStrings { list = projectRef };
            rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(arg), (_, _data) => SLog.Write("CmdNight end"));
        }

        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                CmdNight(data == null ? null : MsgArg.Deserialize(data).asStrings?.list)));
        }

        public AppMaster()
            : base(new AppConfig("Import12d") { type = AppType.Import12d, major_version = 1, minor_version = 0 })
        {
        }
    }
}
