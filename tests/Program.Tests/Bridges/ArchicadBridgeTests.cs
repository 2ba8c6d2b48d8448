// Issue 15, ARCHICAD bridge (021, BridgeVIM5): the Archicad add-on's calls made as the add-on makes them
// (OnStartUp, ShowExportDialog with its callbacks, the dll-side Export*/Create* calls from inside the export
// callback) and the hub's OnExport / switchback requests made as the hub makes them.
extern alias archicad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Importers;
using Xunit;
using Bridge = archicad::Evvirel.BridgeVIM5;

namespace Program.Tests.Bridges
{
    [Collection(ImportersCollection.Name)]
    public class ArchicadBridgeTests
    {
        // What the Archicad add-on hands in: its callbacks record what the bridge asked of it.
        sealed class ArchicadHost
        {
            public readonly List<string> exportRequests = new List<string>();
            public readonly List<string> shownMarkers = new List<string>();
            public readonly Bridge bridge = new Bridge();
            public bool streamModel = true;

            public ArchicadHost(string sceneName)
            {
                vim.HostApp.Restart();   // each host runs the add-in in its own process
                bridge.OnStartUp("{\"releaseVersion\":4000,\"mainVersion\":27,\"language\":\"ENG\"}");
                bridge.OnDocumentOpen(sceneName);
                // What ShowExportDialog stores before it asks the hub to start an export (the hub then
                // sends OnExport); with no hub running in the tests the callbacks are handed in directly.
                Bridge.exportCallback = OnExport;
                Bridge.itOnMarkerViewCallback = (json, show) => shownMarkers.Add(json);
                Bridge.GetProjectLocation = Location;
                Bridge.openSheetCallback = sheet => 0;
                Bridge.isSheetOpenCallback = sheet => 0;
                Bridge.m_scene_name = sceneName;
                bridge.exportProgress = null;
            }

            static string Location() =>
                "{\"OFFSET_X\":0.0,\"OFFSET_Y\":0.0,\"X\":0.0,\"Y\":0.0,\"Z\":0.0,\"ANGLE\":0.0,\"USE_MATRIX\":false}";

            // The add-on streams a one-wall model: a material, a story, the wall's transform and mesh.
            void OnExport(string jArgs)
            {
                exportRequests.Add(jArgs);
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
                var progress = 0;
                bridge.ProgressBar("done", 1, (int)vim.PB_command.PERFORM_STEP, ref progress);
            }
        }

        static vim.ExportArgs Export(ArchicadHost host, ImporterProject prj, Action<vim.ExportParams> setup = null)
        {
            var args = prj.ExportArgs();
            setup?.Invoke(args.export_params);
            vim.ExportArgs answer = null;
            // The hub's rpcExport reaches the bridge as ICadExporter.OnExport; ExportProcess is what it runs.
            host.bridge.ExportProcess(null, vim.ExportArgs.SerializeToBytes(args), bytes => answer = vim.ExportArgs.Deserialize(bytes),
                new ralveto.ProgressAsyncBase());
            return answer;
        }

        [Fact]
        public void StreamedModelIsExportedAnsweringTheHubsOnExport()
        {
            var scene = Path.Combine(Path.GetTempPath(), "Tower.pln");
            using var prj = new ImporterProject(scene);
            var host = new ArchicadHost(scene);
            var answer = Export(host, prj);
            Assert.NotNull(answer);
            Assert.Equal(0, answer.res);
            Assert.Single(host.exportRequests);
            Assert.Contains("\"is3dExport\":true", host.exportRequests[0]);
            ImporterProject.AssertSceneWritten(prj);
        }

        [Fact]
        public void AllSheetsOfTheHostsTreeAreAskedForInTheExport()
        {
            var scene = Path.Combine(Path.GetTempPath(), "Tower.pln");
            using var prj = new ImporterProject(scene);
            var host = new ArchicadHost(scene) { streamModel = false };
            host.bridge.CreateSheetsArray("{\"m_item_name\":\"root\",\"m_sheets\":[],\"m_child\":[" +
                "{\"m_item_name\":\"Plans\",\"m_sheets\":[{\"m_name\":\"Ground\",\"m_guid\":\"S-1\",\"m_number\":\"A01\"}," +
                "{\"m_name\":\"First\",\"m_guid\":\"S-2\",\"m_number\":\"A02\"}],\"m_child\":[]}," +
                "{\"m_item_name\":\"Empty\",\"m_sheets\":[],\"m_child\":[]}]}");
            Assert.Equal(new[] { "Plans" }, host.bridge.GetSheetDIR("S-2", null));
            Assert.Null(host.bridge.GetSheetDIR("S-9", null));

            Export(host, prj, p => { p.model3d = false; p.sheets = true; p.all_sheets = true; });
            var request = LitJson.JsonMapper.ToObject(host.exportRequests.Single());
            var sheets = Enumerable.Range(0, request["sheets"].Count).Select(i => (string)request["sheets"][i]).ToList();
            Assert.Equal("none", sheets[0]);
            Assert.Contains("S-1", string.Join(",", sheets) + LitJson.JsonMapper.ToJson(request["sheets"]));
            Assert.Equal(true, (bool)request["isSheetExport"]);
        }

        [Fact]
        public void SecondExportWhileOneRunsIsAProtocolConflict()
        {
            var scene = Path.Combine(Path.GetTempPath(), "Tower.pln");
            using var prj = new ImporterProject(scene);
            var host = new ArchicadHost(scene);
            host.bridge.exportProgress = new Evvirel.ProgressBar(host.bridge, b => { }, new ralveto.ProgressAsyncBase());
            var answer = Export(host, prj);
            Assert.Equal((int)amazon.lib.Result.PROTOCOL_ERROR, answer.res);
            Assert.Empty(host.exportRequests);
        }

        [Fact]
        public void SwitchbackShowsTheNamedElementInArchicad()
        {
            var host = new ArchicadHost(Path.Combine(Path.GetTempPath(), "Tower.pln"));
            var request = new vim.Switchback.From3d_Request
            {
                Guid = "issue-1",
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "3F1A-WALL-0001" } },
            };
            var response = host.bridge.From3d(request);
            Assert.Equal(vim.Switchback.Result.SUPPORTED, response.Result);
            Assert.Contains("3F1A-WALL-0001", host.shownMarkers.Single());
        }
    }
}
