// The Navisworks plug-in (024) over the Navisworks stand-in, with the example model that
// examples/NavisworksHost opens. The plug-in is loaded as Navisworks loads it (OnLoaded), and each job is
// entered where the hub enters it: OnExport (the hub's export request), AppNavisMaster.rpcRequestClashes
// (the hub's clash requests), FromIssue/FromClash (switchback) and the issue request from the view.
extern alias navis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using NavisworksHost;
using Xunit;
using NavisToEvvirel = navis::Evvirel.NavisToEvvirel;

namespace Program.Tests.Navisworks
{
    [Collection("Navisworks")]
    public class NavisworksPluginTests : IDisposable
    {
        readonly string nwd = Path.Combine(Path.GetTempPath(), "nav_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".nwd");
        readonly Document doc;
        readonly NavisToEvvirel plugin;

        public NavisworksPluginTests()
        {
            doc = ExampleModel.Build(nwd);
            Application.Open(doc);
            // Navisworks loads the plug-in once per process; its startup (OnLoaded) keeps that instance.
            if (NavisToEvvirel.Instance == null) { vim.HostApp.Restart(); new NavisToEvvirel().OnLoaded(); } // other hosts' tests may have set HostApp in this process
            plugin = (NavisToEvvirel)NavisToEvvirel.Instance;
        }

        public void Dispose() => Application.Close();

        static ralveto.ProgressAsyncBase Progress() => new ralveto.ProgressAsyncBase();

        [Fact]
        public void ExportWritesTheModelThroughVimexp()
        {
            using var prj = new Program.Tests.Importers.ImporterProject(nwd);
            vim.ExportArgs reply = null;
            plugin.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => reply = vim.ExportArgs.Deserialize(b), Progress());
            SpinWait.SpinUntil(() => reply != null, TimeSpan.FromSeconds(60));
            Assert.NotNull(reply);
            Assert.True(reply.res == 0, reply.error_message);
            // End clears the running export just after it sends the reply (on the export's thread)
            SpinWait.SpinUntil(() => plugin.exportProgress == null, TimeSpan.FromSeconds(10));
            Assert.Null(plugin.exportProgress);
            Program.Tests.Importers.ImporterProject.AssertSceneWritten(prj);
        }

        [Fact]
        public void CancelStopsTheExport()
        {
            using var prj = new Program.Tests.Importers.ImporterProject(nwd);
            var progress = Progress();
            progress.CancelRequest();
            vim.ExportArgs reply = null;
            plugin.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => reply = vim.ExportArgs.Deserialize(b), progress);
            SpinWait.SpinUntil(() => reply != null, TimeSpan.FromSeconds(60));
            Assert.NotNull(reply);
            Assert.Equal(4, reply.res);
        }

        [Fact]
        public void ASecondExportWhileOneRunsIsRefused()
        {
            plugin.exportProgress = new navis::Evvirel.ProgressBar2(plugin, _ => { }, Progress());
            try
            {
                vim.ExportArgs reply = null;
                plugin.OnExport(null, new byte[0], b => reply = vim.ExportArgs.Deserialize(b), Progress());
                Assert.Equal(vim.ExportArgs.RES_ERROR, reply.res);
                Assert.Equal("Protocol conflict", reply.error_message);
            }
            finally { plugin.exportProgress = null; }
        }

        [Fact]
        public void ClashesGoToTheHubAndAStatusChangeComesBack()
        {
            // The hub asks first for the clash list (RpcCheckClashes: the short pass), then for the clashes
            // with their cameras (RpcGetClashes: the full pass over the markers it got).
            vim.SMarkerApi quick = null;
            plugin.OpClashesGet(NavisToEvvirel.ClashesGetPass.Short, null, false, false, 1.0f, r => quick = r);
            Assert.NotNull(quick);
            Assert.Equal(vim.SMarkerApi.RET_OK, quick.result);
            var test = Assert.Single(quick.clash_tests);
            Assert.Equal("Walls vs Services", test.name);
            var results = doc.GetClash().TestsData.Tests.OfType<ClashTest>().Single().Children.OfType<ClashResult>().ToList();
            Assert.Equal(2, results.Count);
            Assert.Equal(results.Count, quick.markers.Count(m => m.clash != null));

            vim.SMarkerApi sent = null;
            plugin.OpClashesGet(NavisToEvvirel.ClashesGetPass.Full, quick.markers, false, false, 1.0f, r => sent = r);
            Assert.Equal(vim.SMarkerApi.RET_OK, sent.result);
            Assert.Equal(2, sent.markers.Count(m => m.clash != null && m.camera != null));

            var marker = sent.markers.First(m => m.clash != null);
            marker.clash.navisworks_status = (int)Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_RESOLVED;
            vim.SMarkerApi updated = null;
            plugin.OpClashesUpdate(new List<vim.SMarker> { marker }, null, r => updated = r);
            Assert.NotNull(updated);
            var changed = results.Single(r => r.Guid.ToString() == marker.clash.guid);
            Assert.Equal(ClashResultStatus.Resolved, changed.Status);
        }

        [Fact]
        public void IssueCameraComesFromTheCurrentViewpoint()
        {
            var camera = navis::Evvirel.Utils.GetCamera(1.0);
            var eye = doc.CurrentViewpoint.Value.Position;
            // The plug-in's axes: x -> -x, y -> z, z -> -y.
            Assert.Equal(-eye.X, camera.Position.x, 6);
            Assert.Equal(eye.Z, camera.Position.y, 6);
            Assert.Equal(-eye.Y, camera.Position.z, 6);
        }

        [Fact]
        public void IssueSectionPlanesAreClosedToABoxAroundTheModel()
        {
            // The view is cut by two planes across X just outside the model; no plane faces up or down.
            var box = doc.GetBoundingBox(false);
            Assert.True(doc.ActiveView.TrySetClippingPlanes(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{{\"Type\":\"ClipPlaneSet\",\"Version\":1,\"Enabled\":true,\"Linked\":false,\"Planes\":[" +
                "{{\"Type\":\"ClipPlane\",\"Version\":1,\"Normal\":[1,0,0],\"Distance\":{0},\"Enabled\":true}}," +
                "{{\"Type\":\"ClipPlane\",\"Version\":1,\"Normal\":[-1,0,0],\"Distance\":{1},\"Enabled\":true}}]}}",
                box.Min.X - 1, -(box.Max.X + 1))));
            var planes = navis::Evvirel.Utils.GetSectionsForIssue(1.0);
            Assert.Equal(6, planes.Count);
            // The model's centre, in the plug-in's axes (x -> -x, y -> z, z -> -y), is on the kept side of every plane.
            var c = box.Center;
            Assert.All(planes, p => Assert.True(-p.normal.x * c.X + p.normal.y * c.Z - p.normal.z * c.Y + p.dist >= 0,
                $"the model's centre is cut off by the plane ({p.normal.x}, {p.normal.y}, {p.normal.z}) {p.dist}"));
        }

        [Fact]
        public void FromIssueAndFromClashSelectTheNamedItems()
        {
            var duct = doc.Models.RootItemDescendantsAndSelf.Single(i => i.DisplayName == "Duct 400x300");
            // The issue's camera in the viewer's axes (x -> -x, z -> -y, y -> z) and in feet: at (4, -6, 2) ft looking along +Y.
            var camera = new vim.Switchback.CameraSwitchback
            {
                Position = new vim.Vector3d(-4, 2, 6),
                Forward = new vim.Vector3 { x = 0, y = 0, z = -1 },
                Up = new vim.Vector3 { x = 0, y = 1, z = 0 },
                Type = vim.CameraTransform5.CameraType.Perspective,
                FieldOfView = 60,
            };
            var request = new vim.Switchback.From3d_Request
            {
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "201" } },
                VisualOperation = vim.Switchback.VisualOperation.Select,
                CommonArgs = new vim.Switchback.CommonArgs { Camera = camera },
            };
            Assert.Equal(vim.Switchback.Result.Ok, plugin.FromIssue(request).Result);
            Assert.Equal(new[] { duct }, doc.CurrentSelection.SelectedItems.ToArray());
            var eye = doc.CurrentViewpoint.Value.Position;
            Assert.Equal(4 * 0.3048, eye.X, 6);
            Assert.Equal(-6 * 0.3048, eye.Y, 6);
            Assert.Equal(2 * 0.3048, eye.Z, 6);
            Assert.Equal(1, doc.CurrentViewpoint.Value.Direction.Y, 6);

            doc.CurrentSelection.Clear();
            var wall = doc.Models.RootItemDescendantsAndSelf.First(i => i.DisplayName == "Basic Wall 200");
            var clashRequest = new vim.Switchback.FromClash_Request
            {
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "101" } },
                VisualOperation = vim.Switchback.VisualOperation.RecolorRed,
                CommonArgs = new vim.Switchback.CommonArgs(),
            };
            Assert.Equal(vim.Switchback.Result.Ok, plugin.FromClash(clashRequest).Result);
            Assert.Contains(wall, doc.CurrentSelection.SelectedItems);
        }

        [Fact]
        public void RibbonButtonsAreDisabledWithoutADocument()
        {
            var ribbon = new navis::Evvirel.EvvirelRibbonHandler();
            Assert.True(ribbon.CanExecuteCommand("ID_Tab_1_Panel_1_Button_4").IsEnabled);
            Application.Close();
            Assert.False(ribbon.CanExecuteCommand("ID_Tab_1_Panel_1_Button_1").IsEnabled);
            Assert.False(ribbon.CanExecuteCommand("ID_Tab_1_Panel_1_Button_4").IsEnabled);
        }
    }
}
