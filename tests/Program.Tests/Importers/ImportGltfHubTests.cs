// With the hub running: "mono ImportGLTF.exe model.gltf" (049's README command), started by the
// hub's shared service, joins the hub as the ImportGLTF app, and the export request the scheduler sends it through the hub as the task "rpcExport"
// (with the ExportArgs of the project's import branch) writes the model into the project and is answered Ok;
// the importer then ends.
using System;
using System.IO;
using System.Linq;
using System.Text;
using DorviLin;
using Program.Tests.Hub;
using Program.Tests.Ifc;
using Xunit;

namespace Program.Tests.Importers
{
    [Collection("Hub")]
    public class ImportGltfHubTests : HubTestBase
    {
        [Fact]
        public void ImporterStartedWithItsModelImportsItWhenTheHubAsks()
        {
            var buffer = ImportGltfTests.Buffer(null);
            var json = ImportGltfTests.Json("data:application/octet-stream;base64," + Convert.ToBase64String(buffer), buffer.Length, 0);
            var file = Path.Combine(Path.GetTempPath(), "tri_" + Guid.NewGuid().ToString("N") + ".gltf");
            File.WriteAllBytes(file, Encoding.UTF8.GetBytes(json));
            int peer = 0;
            ExportRequester app = null;
            var domain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                using var prj = new ImporterProject(file);
                var scheduler = app = (ExportRequester)domain.CreateInstanceAndUnwrap(typeof(ExportRequester).Assembly.FullName, typeof(ExportRequester).FullName);
                Assert.True(scheduler.Start("Scheduler", AppType.SchedulerService, AppType.Unknown), "the scheduler did not connect to the hub");

                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportGLTF.exe");
                // started by the hub's shared service with the model path (under Mono through the mono launcher)
                peer = scheduler.Launch("mono", new[] { exe, file });
                Assert.True(peer > 0, "launch answered " + peer);

                var data = scheduler.Export(peer, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), out var status);
                Assert.Equal("Ok", status);
                Assert.Equal((int)amazon.lib.Result.Ok, vim.ExportArgs.Deserialize(data).res);
                ImporterProject.AssertSceneWritten(prj);
                Assert.Equal("gone", WaitFor(() => ServiceServer.Singleton.apps.ToArray().Any(a => a.PeerID == peer) ? null : "gone", 30000));
            }
            finally
            {
                // an app still running (its request never came) is closed by the hub
                if (peer > 0 && ServiceServer.Singleton.apps.ToArray().Any(a => a.PeerID == peer)) app.Close(peer);
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }
    }
}
