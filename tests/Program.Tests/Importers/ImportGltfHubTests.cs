// Issue 9, job 1 with the hub running: "mono ImportGLTF.exe model.gltf" (049's README command) joins the hub as
// the ImportGLTF app, and the export request the scheduler sends it through the hub as the task "rpcExport"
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
            System.Diagnostics.Process importer = null;
            var domain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                using var prj = new ImporterProject(file);
                var scheduler = (ExportRequester)domain.CreateInstanceAndUnwrap(typeof(ExportRequester).Assembly.FullName, typeof(ExportRequester).FullName);
                Assert.True(scheduler.Start("Scheduler", AppType.SchedulerService, AppType.Unknown), "the scheduler did not connect to the hub");

                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportGLTF.exe");
                importer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" \"" + file + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                importer.OutputDataReceived += (_, _) => { };
                importer.ErrorDataReceived += (_, _) => { };
                importer.BeginOutputReadLine();
                importer.BeginErrorReadLine();
                var joined = WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config?.appname == "ImportGLTF"));
                Assert.NotNull(joined);

                var data = scheduler.Export(joined.PeerID, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), out var status);
                Assert.Equal("Ok", status);
                Assert.Equal((int)amazon.lib.Result.Ok, vim.ExportArgs.Deserialize(data).res);
                ImporterProject.AssertSceneWritten(prj);
                Assert.True(importer.WaitForExit(30000), "the importer did not end after its export");
            }
            finally
            {
                if (importer != null && !importer.HasExited) importer.Kill();
                importer?.Dispose();
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }
    }
}
