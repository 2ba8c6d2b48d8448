// The RPC mode through the hub. 018 is started by the hub's shared service with "--wait" (as
// RevisionControl's IFC launch starts its exporter), joins the hub as the ExportIFC app, and the export request
// another app sends it through the hub as the task "rpcExport" is carried out and answered (ArgsExportIFC,
// ACCEPTED). The hub's pipe is named after the working folder: runs at the same time on one machine share it.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using Program.Tests.Hub;
using Program.Tests.Importers;
using Xunit;

namespace Program.Tests.Ifc
{
    /// <summary>An app in its own AppDomain that sends an export request as the task "rpcExport" to an app of the hub.</summary>
    public class ExportRequester : RemoteApp
    {
        public byte[] Export(int peer, byte[] request, out string status)
        {
            AppMirrorClient app = null;
            for (int i = 0; i < 750 && app == null; i++)
            {
                app = ServiceClient.Singleton.GetApp(peer);
                if (app == null) Thread.Sleep(20);
            }
            status = app == null ? "no exporter" : "timeout";
            if (app == null) return null;
            var t = Task.Run(async () => await app.rpc.taskAsync("rpcExport", request, new ralveto.ProgressAsyncBase()));
            if (!t.Wait(120000)) return null;
            status = t.Result.status == RPC.Result.Ok ? "Ok" : t.Result.status.ToString();
            return t.Result.data;
        }
    }

    [Collection("Hub")]
    public class IfcHubTests : HubTestBase
    {
        [Fact]
        public void ExportRequestSentThroughTheHubIsCarriedOutAndAnswered()
        {
            var file = Path.Combine(Path.GetTempPath(), "model_" + Guid.NewGuid().ToString("N") + ".obj");
            var output = Path.Combine(Path.GetTempPath(), "ifc_hub_" + Guid.NewGuid().ToString("N"));
            using var prj = IfcProgramTests.ProjectWithElements(file);
            int peer = 0;
            ExportRequester app = null;
            var domain = AppDomain.CreateDomain("Viewer" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var viewer = app = (ExportRequester)domain.CreateInstanceAndUnwrap(typeof(ExportRequester).Assembly.FullName, typeof(ExportRequester).FullName);
                Assert.True(viewer.Start("Viewer", AppType.Editor, AppType.Unknown), "the viewer did not connect to the hub");
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportToIFC.exe");
                // started through the hub's shared service as the IFC launch starts it ("--wait"; under Mono through
                // the mono launcher); it joins the hub as the ExportIFC app
                peer = viewer.Launch("mono", new[] { exe, "--wait" });
                Assert.True(peer > 0, "launch answered " + peer);

                var request = new vim.ArgsExportIFC
                {
                    project_path = prj.Project.GetProjectReference().FilePath, ifc_path = output,
                    ifc_type = (int)vim.ArgsExportIFC.IFCType.IFC2x3, user_info = new vim.ArgsExportIFC.UserInfo { firstname = "Ann" },
                };
                var data = viewer.Export(peer, vim.ArgsExportIFC.SerializeToBytes(request), out var status);
                Assert.Equal("Ok", status);
                Assert.Equal((int)amazon.lib.Result.ACCEPTED, vim.ArgsExportIFC.Deserialize(data).res);
                var ifc = File.ReadAllText(Assert.Single(Directory.GetFiles(output, "*.ifc")));
                Assert.Contains("FILE_SCHEMA(('IFC2X3'));", ifc);
                Assert.Contains(",'Wall',", ifc);
                Assert.Contains(",'Slab',", ifc);
                // the exporter ends once the request is answered
                Assert.Equal("gone", WaitFor(() => ServiceServer.Singleton.apps.ToArray().Any(a => a.PeerID == peer) ? null : "gone", 30000));
            }
            finally
            {
                // an app still running (its request never came) is closed by the hub
                if (peer > 0 && ServiceServer.Singleton.apps.ToArray().Any(a => a.PeerID == peer)) app.Close(peer);
                AppDomain.Unload(domain);
                File.Delete(file);
                if (Directory.Exists(output)) Directory.Delete(output, true);
            }
        }
    }
}
