// Issue 10, job 2: the RPC mode through the hub. 018 is started with "--wait" (as RevisionControl's IFC
// launch starts its exporter), joins the hub as the ExportIFC app, and the export request another app sends
// it through the hub as the task "rpcExport" is carried out and answered (ArgsExportIFC, ACCEPTED).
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
            System.Diagnostics.Process exporter = null;
            var domain = AppDomain.CreateDomain("Viewer" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var viewer = (ExportRequester)domain.CreateInstanceAndUnwrap(typeof(ExportRequester).Assembly.FullName, typeof(ExportRequester).FullName);
                Assert.True(viewer.Start("Viewer", AppType.Editor, AppType.Unknown), "the viewer did not connect to the hub");
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportToIFC.exe");
                // Under Mono the exe is started through the mono launcher.
                // started as the IFC launch starts it ("--wait"); it joins the hub as the ExportIFC app
                // (its output is read here, so it holds none of the test run's own pipes)
                exporter = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" --wait")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                exporter.OutputDataReceived += (_, _) => { };
                exporter.ErrorDataReceived += (_, _) => { };
                exporter.BeginOutputReadLine();
                exporter.BeginErrorReadLine();
                var joined = WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config?.type == AppType.ExportIFC));
                Assert.NotNull(joined);
                int peer = joined.PeerID;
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
                Assert.True(exporter.WaitForExit(30000));
            }
            finally
            {
                if (exporter != null && !exporter.HasExited) exporter.Kill();
                exporter?.Dispose();
                AppDomain.Unload(domain);
                File.Delete(file);
                if (Directory.Exists(output)) Directory.Delete(output, true);
            }
        }
    }
}
