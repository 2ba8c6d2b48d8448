// Written for the build: 048's hub master, which the part lacks. It follows the importers'
// AppMaster in 025/008 (same RPC names the hub calls: rpcExport, rpcActionExit,
// rpcActionNightOptions) and answers the share GUI's rpcRequestGetFileDesc (034 RpcProvider)
// with the point cloud's scene info (MellaLor.Importer.GetSceneInfo).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using ralveto;

namespace DorviLin
{
    class AppMaster : AppCadMasterClient
    {
        static MellaLor.Importer Importer => (Application.Current as MellaLor.App).importer;

        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Importer.OnExport(from, data, answer, progress);
        }

        public void rpcRequestGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                Importer.GetSceneInfo(answer)));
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
            : base(new AppConfig("ImportOBJ") { type = AppType.ImportOBJ, major_version = 1, minor_version = 0 })
        {
        }
    }
}
