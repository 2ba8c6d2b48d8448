// Vectorworks bridge (009, VWBridge5): the Vectorworks plug-in's calls made as the plug-in makes
// them (OnStartUp5, the list of views, ShowExportDialog5 with its callbacks, OnStories/OnMesh/OnFinish from
// inside the export callback) and the hub's OnExport / OnGetViews / switchback requests as the hub makes them.
// Each Vectorworks runs in its own process (an AppDomain here) and links to the Hub fixture's hub at start-up.
extern alias vectorworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Hub;
using Program.Tests.Importers;
using Xunit;
using Bridge = vectorworks::Evvirel.VWBridge5;

namespace Program.Tests.Bridges
{
    [Collection("Hub")]
    public class VectorworksBridgeTests : BridgeTests<VectorworksBridgeTests.VectorworksHost>
    {
        public VectorworksBridgeTests(HubFixture hub) : base(hub) { }

        public sealed class VectorworksHost : BridgeHost
        {
            readonly List<string> exportRequests = new List<string>();
            readonly List<string> shownMarkers = new List<string>();
            readonly string file = Path.Combine(Path.GetTempPath(), "House.vwx");
            Bridge bridge;
            bool streamModel = true, streamSheets;

            void Start(bool listViews = true)
            {
                bridge = new Bridge();
                bridge.OnStartUp5("Vectorworks Architect", "2024 SP2");
                bridge.OnDocumentChanged(file);
                if (listViews)
                    bridge.OnGetListOfViews("{\"VIEW\":[\"Top/Plan\"],\"SHEETS\":[\"A-101\",\"A-102\"],\"PLANS2D\":[]}");
                // What ShowExportDialog5 stores before it asks the hub to start an export (the hub then sends OnExport).
                Bridge.m_exportCallback = OnExport;
                Bridge.m_OnMarkerViewCallback = (json, show) => shownMarkers.Add(json);
                Bridge.m_On2dIssueCallback = json => shownMarkers.Add(json);
                Bridge.m_projectOriginCallback = (ref double left, ref double top, ref double bottom, ref double angle) => { };
            }

            // The plug-in streams one story and one wall, then finishes the export.
            void OnExport(string json)
            {
                exportRequests.Add(json);
                if (streamSheets)
                {
                    // the plug-in prints the first asked-for sheet to a PDF in the sheets folder, then hands it in
                    var request = System.Text.Json.JsonDocument.Parse(json).RootElement;
                    var pdf = Path.Combine(request.GetProperty("PDF_PATH").GetString(), "A-101.pdf");
                    ExportedProject.WritePdf(pdf);
                    bridge.OnSheets("{\"SHEETS\":[{\"NAME\":\"Ground Floor\",\"NUMBER\":\"A-101\",\"ID\":\"VW-SHEET-1\",\"PATH\":" +
                        System.Text.Json.JsonSerializer.Serialize(pdf) + ",\"WIDTH\":420.0,\"HEIGTH\":297.0,\"IsSheetBindingOnly\":false,\"PORTS\":[]}," +
                        // the second sheet's print failed: no PDF
                        "{\"NAME\":\"First Floor\",\"NUMBER\":\"A-102\",\"ID\":\"VW-SHEET-2\",\"PATH\":" + System.Text.Json.JsonSerializer.Serialize(Path.ChangeExtension(pdf, ".missing.pdf")) +
                        ",\"WIDTH\":420.0,\"HEIGTH\":297.0,\"IsSheetBindingOnly\":false,\"PORTS\":[]}]}");
                }
                if (!streamModel)
                {
                    bridge.OnFinish(false);
                    return;
                }
                bridge.OnProgressBarInit(1);
                bridge.OnStories("{\"STORIES\":[{\"NAME\":\"Ground\",\"ELEVATION\":0.0}]}");
                bridge.OnMesh("{\"PROPS\":[{\"KEY\":\"name\",\"VAL\":\"Wall-1\"},{\"KEY\":\"LevelName\",\"VAL\":\"Ground\"},{\"KEY\":\"ID\",\"VAL\":\"VW-UUID-1\"}]," +
                    "\"VERTICES\":[0,0,0,4000,0,0,4000,0,3000,0,0,3000],\"TRIANGLES\":[0,1,2,0,2,3],\"MATERIAL\":\"Brick\",\"COLOR\":[200,80,60],\"TRANSPARENCY\":0}");
                bridge.OnViewPoints("{\"VIEWPOINTS\":[{\"NAME\":\"Top/Plan\",\"FROM_PT\":{\"X\":2000,\"Y\":-8000,\"Z\":1600},\"DIR\":{\"X\":0,\"Y\":1,\"Z\":0}," +
                    "\"UP\":{\"X\":0,\"Y\":0,\"Z\":1},\"IS_HOME\":true,\"CLIP\":[0]}]}");
                bridge.OnFinish(false);
            }

            vim.ExportArgs Export(ImporterProject prj, Action<vim.ExportParams> setup = null)
            {
                var args = prj.ExportArgs();
                setup?.Invoke(args.export_params);
                vim.ExportArgs answer = null;
                bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(args), bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
                Assert.True(PumpUntil(() => answer != null), "no answer to the export");
                bridge.exportProgress = null;
                return answer;
            }

            public void StreamedModelIsExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Vectorworks did not link to the hub");
                using var prj = new ImporterProject(file);
                var answer = Export(prj);
                Assert.Equal(0, answer.res);
                Assert.Contains("\"IS3DEXPORT\":true", exportRequests.Single());
                ImporterProject.AssertSceneWritten(prj);
                // the plug-in's saved view is the project's viewpoint
                Assert.True(ExportedProject.HasViewPoint(prj, "Top/Plan"));
            }

            public void SheetsAndViewsAreListedAndExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Vectorworks did not link to the hub");
                streamModel = false;
                streamSheets = true;
                using var prj = new ImporterProject(file);
                vim.ExportNightViewsAndWorksets views = null;
                bridge.OnGetViews(null, null, b => views = vim.ExportNightViewsAndWorksets.Deserialize(b));
                Assert.Equal("Top/Plan", views.views.Single().name);

                Assert.Equal(0, Export(prj, p => { p.model3d = false; p.sheets = true; p.all_sheets = true; }).res);
                var request = System.Text.Json.JsonDocument.Parse(exportRequests.Single()).RootElement;
                Assert.Equal(new[] { "A-101", "A-102" }, request.GetProperty("SHEETS").EnumerateArray().Select(e => e.GetString()));
                Assert.True(request.GetProperty("IS_SHEETS_EXPORT").GetBoolean());
                // the sheet's thumbnail came from the preview generator the hub started, so the project kept it
                ExportedProject.AssertSheetKept(prj, "VW-SHEET-1");
                // a sheet without its printed file is left out
                Assert.False(ExportedProject.HasSheet(prj, "VW-SHEET-2"));
            }

            public void SecondExportIsAConflict()
            {
                Start();
                using var prj = new ImporterProject(file);
                bridge.exportProgress = new Evvirel.ProgressBar(bridge, b => { }, new ralveto.ProgressAsyncBase());
                vim.ExportArgs answer = null;
                bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                bridge.exportProgress = null;
                Assert.Equal(-3, answer.res);
                Assert.Empty(exportRequests);
            }

            public void AllSheetsAskedBeforeTheViewsAreListed()
            {
                Start(listViews: false);
                Assert.True(LinkedToHub(), "Vectorworks did not link to the hub");
                using var prj = new ImporterProject(file);
                Assert.Equal(0, Export(prj, p => { p.sheets = true; p.all_sheets = true; }).res);
                var request = System.Text.Json.JsonDocument.Parse(exportRequests.Single()).RootElement;
                Assert.Equal(new[] { "none" }, request.GetProperty("SHEETS").EnumerateArray().Select(e => e.GetString()));
            }

            public void AFailedExportStartDoesNotBlockTheNext()
            {
                Start();
                Assert.True(LinkedToHub(), "Vectorworks did not link to the hub");
                using var prj = new ImporterProject(file);
                // the hub asks before the plug-in's export dialog handed its callback over
                Bridge.m_exportCallback = null;
                vim.ExportArgs first = null;
                bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => first = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.NotEqual(0, first.res);
                Bridge.m_exportCallback = OnExport;
                Assert.Equal(0, Export(prj).res);
            }

            public void SwitchbackShowsTheObject()
            {
                Start();
                var response = bridge.From3d(new vim.Switchback.From3d_Request
                {
                    Guid = "issue-1",
                    Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "VW-UUID-1" } },
                });
                Assert.Equal(vim.Switchback.Result.OK, response.Result);
                Assert.True(PumpUntil(() => shownMarkers.Count > 0, 10000));
                Assert.Contains("VW-UUID-1", shownMarkers.Single());
            }
        }

        [Fact]
        public void StreamedModelIsExportedAnsweringTheHubsOnExport() => InHost(nameof(VectorworksHost.StreamedModelIsExported));

        [Fact]
        public void SheetsAndViewsOfThePlugInAreListedToTheHubAndTheSheetsExported()
        {
            using (ShareGui.Installed())
                InHost(nameof(VectorworksHost.SheetsAndViewsAreListedAndExported));
        }

        [Fact]
        public void SecondExportWhileOneRunsIsAProtocolConflict() => InHost(nameof(VectorworksHost.SecondExportIsAConflict));

        [Fact]
        public void AllSheetsAskedBeforeThePlugInListedItsViewsAskForNone() => InHost(nameof(VectorworksHost.AllSheetsAskedBeforeTheViewsAreListed));

        [Fact]
        public void AnExportThatFailedToStartDoesNotRefuseTheNext() => InHost(nameof(VectorworksHost.AFailedExportStartDoesNotBlockTheNext));

        [Fact]
        public void SwitchbackShowsTheNamedObjectInVectorworks() => InHost(nameof(VectorworksHost.SwitchbackShowsTheObject));
    }
}
