// SketchUp add-in (038, skAddin5): SketchUp's calls made as the extension makes them (OnStartUp5,
// OnOpen5, its event handlers, the dll_* calls that stream the model) and the hub's export and switchback
// requests as the hub makes them (through the add-in's SketchUPClient5). Each SketchUp runs in its own process
// (an AppDomain here) and links to the Hub fixture's hub at start-up.
extern alias sketchup;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Hub;
using Program.Tests.Importers;
using Xunit;
using Addin = sketchup::Beldelin.skAddin5;
using Client = sketchup::Beldelin.SketchUPClient5;

namespace Program.Tests.Bridges
{
    [Collection("Hub")]
    public class SketchUpBridgeTests : BridgeTests<SketchUpBridgeTests.SketchUpHost>
    {
        public SketchUpBridgeTests(HubFixture hub) : base(hub) { }

        public sealed class SketchUpHost : BridgeHost
        {
            readonly List<object> shownIssues = new List<object>();
            readonly string file = Path.Combine(Path.GetTempPath(), "Shed.skp");
            Addin addin;
            int exportEvents;

            void Start()
            {
                addin = new Addin();
                addin.OnExport5Event += code => { exportEvents++; StreamModel(); };
                addin.OnCancel5Event += code => { };
                addin.OnIssue3dEvent += data => shownIssues.Add(data);
                addin.OnStartUp5("23.1.340");
                addin.OnOpen5(file);
            }

            // One component (a wall) of two triangles, a material and one scene.
            void StreamModel()
            {
                addin.ProgressBar("Export", 2, (int)vim.PB_command.START);
                addin.dll_AddMaterial(new object[] { "Brick", null, 200, 80, 60, 0, 0.0 });
                addin.dll_CreatePositionComponent(new object[] { 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0 }, "Wall", 7);
                addin.dll_AddFace(2, new double[] { 0, 0, 0, 0, 0, 100, 0, 0, 1, 0, 100, 0, 80, 1, 1, 0, 0, 0, 0, 0, 100, 0, 80, 1, 1, 0, 0, 80, 0, 1 }, "def-wall");
                addin.dll_PopTransform(7);
                addin.dll_CreateViewpoints(new object[] { new object[] { "Scene 1", 0.0, -500.0, 60.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 } });
                addin.dll_Finish();
            }

            public void StreamedModelIsExported()
            {
                Start();
                Assert.True(LinkedToHub(), "SketchUp did not link to the hub");
                using var prj = new ImporterProject(file);
                vim.ExportArgs answer = null;
                Client.Instance.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.True(PumpUntil(() => answer != null), "no answer to the export");
                Client.Instance.exportProgress = null;
                Assert.Equal(1, exportEvents);
                Assert.Equal(0, answer.res);
                ImporterProject.AssertSceneWritten(prj);
                // the model's scene (page) is the project's viewpoint
                Assert.True(ExportedProject.HasViewPoint(prj, "Scene 1"));
            }

            public void NewIssueCarriesTheView()
            {
                Start();
                var ok = addin.m_issueTracker.CreateNewIssue(new vim.SwitchbackLink(), null,
                    new double[] { 120.0, -240.0, 60.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 }, new object[] { "7" }, out var request);
                Assert.True(ok);
                Assert.Equal(10.0, request.Camera.Position.x, 6);   // 120 in = 10 ft
                Assert.Equal(5.0, request.Camera.Position.y, 6);    // z up becomes y up
                Assert.Single(request.VisualOperations);
                Assert.False(addin.m_issueTracker.CreateNewIssue(null, null, new double[] { 1.0 }, null, out _));
            }

            public void SwitchbackShowsTheIssue()
            {
                Start();
                var response = Client.Instance.From3d(new vim.Switchback.From3d_Request
                {
                    Guid = "issue-7",
                    Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "7" } },
                });
                Assert.Equal(vim.Switchback.Result.SUPPORTED, response.Result);
                Assert.True(PumpUntil(() => shownIssues.Count > 0, 10000));
                Assert.Contains("issue-7", (string)shownIssues.Single());
            }

            // dll_CreateImage's rectangle (width, height, normal): the back face (the first six vertices, the
            // same corners as the front's) maps the image mirrored, u = 1 - the front's u.
            public void ImageBackFaceMirrorsTheFront()
            {
                var type = typeof(Addin).Assembly.GetType("Beldelin.Mesh");
                var uv = ((vim.Vimexp2.vMesh)System.Activator.CreateInstance(type, new object[] { new object[] { 100.0, 50.0, 0.0, 0.0, 1.0 }, 1e10 })).UV0;
                for (int i = 0; i < 6; i++)
                {
                    Assert.Equal(1 - uv[12 + 2 * i], uv[2 * i]);
                    Assert.Equal(uv[13 + 2 * i], uv[2 * i + 1]);
                }
            }
        }

        [Fact]
        public void StreamedModelIsExportedAnsweringTheHubsOnExport() => InHost(nameof(SketchUpHost.StreamedModelIsExported));

        [Fact]
        public void NewIssueCarriesTheViewAndTheSelection() => InHost(nameof(SketchUpHost.NewIssueCarriesTheView));

        [Fact]
        public void SwitchbackShowsTheIssueInSketchUp() => InHost(nameof(SketchUpHost.SwitchbackShowsTheIssue));

        [Fact]
        public void ImageBackFaceMirrorsTheFrontsTexture() => InHost(nameof(SketchUpHost.ImageBackFaceMirrorsTheFront));
    }
}
