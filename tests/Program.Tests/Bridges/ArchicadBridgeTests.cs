// ARCHICAD bridge (021, BridgeVIM5): the Archicad add-on's calls made as the add-on makes them
// (OnStartUp, ShowExportDialog with its callbacks, the dll-side Export*/Create* calls from inside the export
// callback) and the hub's OnExport / switchback requests made as the hub makes them. Each Archicad runs in its own
// process (an AppDomain here) and links to the Hub fixture's hub at start-up.
extern alias archicad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Hub;
using Program.Tests.Importers;
using Xunit;
using Bridge = archicad::Evvirel.BridgeVIM5;

namespace Program.Tests.Bridges
{
    [Collection("Hub")]
    public class ArchicadBridgeTests : BridgeTests<ArchicadBridgeTests.ArchicadHost>
    {
        public ArchicadBridgeTests(HubFixture hub) : base(hub) { }

        /// <summary>What the Archicad add-on hands in: its callbacks record what the bridge asked of it.</summary>
        public sealed class ArchicadHost : BridgeHost
        {
            readonly List<string> exportRequests = new List<string>();
            readonly List<string> shownMarkers = new List<string>();
            readonly string scene = Path.Combine(Path.GetTempPath(), "Tower.pln");
            Bridge bridge;
            bool streamModel = true, streamSheets;

            void Start()
            {
                bridge = new Bridge();
                bridge.OnStartUp("{\"releaseVersion\":4000,\"mainVersion\":27,\"language\":\"ENG\"}");
                bridge.OnDocumentOpen(scene);
                // What ShowExportDialog stores before it asks the hub to start an export (the hub then sends OnExport).
                Bridge.exportCallback = OnExport;
                Bridge.itOnMarkerViewCallback = (json, show) => shownMarkers.Add(json);
                Bridge.GetProjectLocation = () => "{\"OFFSET_X\":0.0,\"OFFSET_Y\":0.0,\"X\":0.0,\"Y\":0.0,\"Z\":0.0,\"ANGLE\":0.0,\"USE_MATRIX\":false}";
                Bridge.openSheetCallback = sheet => 0;
                Bridge.isSheetOpenCallback = sheet => 0;
                Bridge.m_scene_name = scene;
                bridge.exportProgress = null;
            }

            // The add-on streams a one-wall model: a material, a story, the wall's transform and mesh.
            void OnExport(string jArgs)
            {
                exportRequests.Add(jArgs);
                if (streamSheets)
                {
                    // the add-on prints each asked-for sheet to a PDF in the sheets folder, then hands it in
                    var request = LitJson.JsonMapper.ToObject(jArgs);
                    var pdf = Path.Combine((string)request["sheets_location"], "A01_Ground.pdf");
                    ExportedProject.WritePdf(pdf);
                    bridge.CreateSheet("{\"name\":\"Ground\",\"number\":\"A01\",\"guid\":\"S-1\",\"pfd_path\":" + System.Text.Json.JsonSerializer.Serialize(pdf) +
                        ",\"revision\":\"B\",\"bb_min\":[0.0,0.0],\"bb_max\":[420.0,297.0],\"ports\":[]}");
                }
                if (!streamModel)
                    return;
                bridge.ExportMaterial("Concrete", new object[] { 0.6, 0.6, 0.6, 0.0, 0.0, 0.0, 0.0, 0.2, 0.5, 0.0, 1.0, 1.0, 0.0 }, 1);
                bridge.ExportLevels("{\"levels\":[{\"name\":\"Ground Floor\",\"elevation\":0.0}]}");
                bridge.CreateMeshPos(new object[] { 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0 });
                var pos = new double[] { 0, 0, 0, 4, 0, 0, 4, 0, 3, 0, 0, 0, 4, 0, 3, 0, 0, 3 };
                var uv = new double[] { 0, 0, 1, 0, 1, 1, 0, 0, 1, 1, 0, 1 };
                bridge.CreateMesh(pos, uv, new int[] { 1, 0, 2 },
                    new string[] { "Id", "3F1A-WALL-0001", "<IFC Attributes>Name", "Wall 001", "Type", "Wall" },
                    0, 1234, "Ground Floor");
                // one saved 3D view (position, forward, up, no clip plane), named and with its id
                bridge.CreateViewPoints(new object[] { 2.0, 1.6, 8.0, 0.0, 0.0, -1.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0 }, new object[] { "3D Front", "VP-1" });
                var progress = 0;
                bridge.ProgressBar("done", 1, (int)vim.PB_command.PERFORM_STEP, ref progress);
            }

            // The hub's rpcExport reaches the bridge as ICadExporter.OnExport (ExportProcess on a worker); the add-on's
            // UI loop (this thread) runs until the answer is in, as the bridge calls the add-on back on it.
            vim.ExportArgs Export(ImporterProject prj, Action<vim.ExportParams> setup = null)
            {
                var args = prj.ExportArgs();
                setup?.Invoke(args.export_params);
                vim.ExportArgs answer = null;
                bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(args), bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
                Assert.True(PumpUntil(() => answer != null), "no answer to the export");
                return answer;
            }

            public void StreamedModelIsExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Archicad did not link to the hub");
                using var prj = new ImporterProject(scene);
                var answer = Export(prj);
                Assert.Equal(0, answer.res);
                Assert.Contains("\"is3dExport\":true", exportRequests.Single());
                ImporterProject.AssertSceneWritten(prj);
                Assert.True(ExportedProject.HasViewPoint(prj, "VP-1"), "the view is not the project's viewpoint");
            }

            public void AllSheetsAreAskedForAndExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Archicad did not link to the hub");
                streamModel = false;
                streamSheets = true;
                using var prj = new ImporterProject(scene);
                bridge.CreateSheetsArray("{\"m_item_name\":\"root\",\"m_sheets\":[],\"m_child\":[" +
                    "{\"m_item_name\":\"Plans\",\"m_sheets\":[{\"m_name\":\"Ground\",\"m_guid\":\"S-1\",\"m_number\":\"A01\"}," +
                    "{\"m_name\":\"First\",\"m_guid\":\"S-2\",\"m_number\":\"A02\"}],\"m_child\":[]}," +
                    "{\"m_item_name\":\"Empty\",\"m_sheets\":[],\"m_child\":[]}]}");
                Assert.Equal(new[] { "Plans" }, bridge.GetSheetDIR("S-2", null));
                Assert.Null(bridge.GetSheetDIR("S-9", null));

                Assert.Equal(0, Export(prj, p => { p.model3d = false; p.sheets = true; p.all_sheets = true; }).res);
                var request = LitJson.JsonMapper.ToObject(exportRequests.Single());
                var sheets = Enumerable.Range(0, request["sheets"].Count).Select(i => (string)request["sheets"][i]).ToList();
                Assert.Equal("none", sheets[0]);
                Assert.Contains("S-1", string.Join(",", sheets) + LitJson.JsonMapper.ToJson(request["sheets"]));
                Assert.Equal(true, (bool)request["isSheetExport"]);
                // the sheet's thumbnail came from the preview generator the hub started, so the project kept it
                ExportedProject.AssertSheetKept(prj, "S-1");
            }

            public void SecondExportIsAConflict()
            {
                Start();
                using var prj = new ImporterProject(scene);
                bridge.exportProgress = new Evvirel.ProgressBar(bridge, b => { }, new ralveto.ProgressAsyncBase());
                var answer = Export(prj);
                Assert.Equal((int)amazon.lib.Result.PROTOCOL_ERROR, answer.res);
                Assert.Empty(exportRequests);
            }

            public void SwitchbackShowsTheWall()
            {
                Start();
                var response = bridge.From3d(new vim.Switchback.From3d_Request
                {
                    Guid = "issue-1",
                    Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "3F1A-WALL-0001" } },
                });
                Assert.Equal(vim.Switchback.Result.SUPPORTED, response.Result);
                Assert.Contains("3F1A-WALL-0001", shownMarkers.Single());
            }
        }

        [Fact]
        public void StreamedModelIsExportedAnsweringTheHubsOnExport() => InHost(nameof(ArchicadHost.StreamedModelIsExported));

        [Fact]
        public void AllSheetsOfTheHostsTreeAreAskedForAndExportedWithTheirThumbnails()
        {
            using (ShareGui.Installed())
                InHost(nameof(ArchicadHost.AllSheetsAreAskedForAndExported));
        }

        [Fact]
        public void SecondExportWhileOneRunsIsAProtocolConflict() => InHost(nameof(ArchicadHost.SecondExportIsAConflict));

        [Fact]
        public void SwitchbackShowsTheNamedElementInArchicad() => InHost(nameof(ArchicadHost.SwitchbackShowsTheWall));
    }
}
