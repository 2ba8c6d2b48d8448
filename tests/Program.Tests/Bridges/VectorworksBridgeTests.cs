// Issue 15, Vectorworks bridge (009, VWBridge5): the Vectorworks plug-in's calls made as the plug-in makes
// them (OnStartUp5, the list of views, ShowExportDialog5 with its callbacks, OnStories/OnMesh/OnFinish from
// inside the export callback) and the hub's OnExport / OnGetViews / switchback requests as the hub makes them.
extern alias vectorworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Importers;
using Xunit;
using Bridge = vectorworks::Evvirel.VWBridge5;

namespace Program.Tests.Bridges
{
    [Collection(ImportersCollection.Name)]
    public class VectorworksBridgeTests
    {
        sealed class VectorworksHost
        {
            public readonly List<string> exportRequests = new List<string>();
            public readonly List<string> shownMarkers = new List<string>();
            public readonly Bridge bridge = new Bridge();
            public bool streamModel = true;

            public VectorworksHost(string file)
            {
                vim.HostApp.Restart();   // each host runs the add-in in its own process
                bridge.OnStartUp5("Vectorworks Architect", "2024 SP2");
                bridge.OnDocumentChanged(file);
                bridge.OnGetListOfViews("{\"VIEW\":[\"Top/Plan\"],\"SHEETS\":[\"A-101\",\"A-102\"],\"PLANS2D\":[]}");
                // What ShowExportDialog5 stores before it asks the hub to start an export (the hub then
                // sends OnExport); with no hub running in the tests the callbacks are handed in directly.
                Bridge.m_exportCallback = OnExport;
                Bridge.m_OnMarkerViewCallback = (json, show) => shownMarkers.Add(json);
                Bridge.m_On2dIssueCallback = json => shownMarkers.Add(json);
                Bridge.m_projectOriginCallback = (ref double left, ref double top, ref double bottom, ref double angle) => { };
            }

            // The plug-in streams one story and one wall, then finishes the export.
            void OnExport(string json)
            {
                exportRequests.Add(json);
                if (!streamModel)
                {
                    bridge.OnFinish(false);
                    return;
                }
                bridge.OnProgressBarInit(1);
                bridge.OnStories("{\"STORIES\":[{\"NAME\":\"Ground\",\"ELEVATION\":0.0}]}");
                bridge.OnMesh("{\"PROPS\":[{\"KEY\":\"name\",\"VAL\":\"Wall-1\"},{\"KEY\":\"LevelName\",\"VAL\":\"Ground\"},{\"KEY\":\"ID\",\"VAL\":\"VW-UUID-1\"}]," +
                    "\"VERTICES\":[0,0,0,4000,0,0,4000,0,3000,0,0,3000],\"TRIANGLES\":[0,1,2,0,2,3],\"MATERIAL\":\"Brick\",\"COLOR\":[200,80,60],\"TRANSPARENCY\":0}");
                bridge.OnFinish(false);
            }
        }

        static vim.ExportArgs Export(VectorworksHost host, ImporterProject prj, Action<vim.ExportParams> setup = null)
        {
            var args = prj.ExportArgs();
            setup?.Invoke(args.export_params);
            vim.ExportArgs answer = null;
            host.bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(args), bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            host.bridge.exportProgress = null;
            return answer;
        }

        [Fact]
        public void StreamedModelIsExportedAnsweringTheHubsOnExport()
        {
            var file = Path.Combine(Path.GetTempPath(), "House.vwx");
            using var prj = new ImporterProject(file);
            var host = new VectorworksHost(file);
            var answer = Export(host, prj);
            Assert.NotNull(answer);
            Assert.Equal(0, answer.res);
            Assert.Contains("\"IS3DEXPORT\":true", host.exportRequests.Single());
            ImporterProject.AssertSceneWritten(prj);
        }

        [Fact]
        public void SheetsAndViewsOfThePlugInAreListedToTheHub()
        {
            var file = Path.Combine(Path.GetTempPath(), "House.vwx");
            using var prj = new ImporterProject(file);
            var host = new VectorworksHost(file) { streamModel = false };
            vim.ExportNightViewsAndWorksets views = null;
            host.bridge.OnGetViews(null, null, b => views = vim.ExportNightViewsAndWorksets.Deserialize(b));
            Assert.Equal("Top/Plan", views.views.Single().name);

            Export(host, prj, p => { p.model3d = false; p.sheets = true; p.all_sheets = true; });
            var request = System.Text.Json.JsonDocument.Parse(host.exportRequests.Single()).RootElement;
            Assert.Equal(new[] { "A-101", "A-102" }, request.GetProperty("SHEETS").EnumerateArray().Select(e => e.GetString()));
            Assert.True(request.GetProperty("IS_SHEETS_EXPORT").GetBoolean());
        }

        [Fact]
        public void SecondExportWhileOneRunsIsAProtocolConflict()
        {
            var file = Path.Combine(Path.GetTempPath(), "House.vwx");
            using var prj = new ImporterProject(file);
            var host = new VectorworksHost(file);
            host.bridge.exportProgress = new Evvirel.ProgressBar(host.bridge, b => { }, new ralveto.ProgressAsyncBase());
            vim.ExportArgs answer = null;
            host.bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
            host.bridge.exportProgress = null;
            Assert.Equal(-3, answer.res);
            Assert.Empty(host.exportRequests);
        }

        [Fact]
        public void SwitchbackShowsTheNamedObjectInVectorworks()
        {
            var host = new VectorworksHost(Path.Combine(Path.GetTempPath(), "House.vwx"));
            var response = host.bridge.From3d(new vim.Switchback.From3d_Request
            {
                Guid = "issue-1",
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "VW-UUID-1" } },
            });
            Assert.Equal(vim.Switchback.Result.OK, response.Result);
            Assert.Contains("VW-UUID-1", host.shownMarkers.Single());
        }
    }
}
