// The AutoCAD plug-in (011 + 036 + 041) over the AutoCAD stand-in, with examples/AutoCADHost's drawing.
// The plug-in is loaded as AutoCAD loads it (IExtensionApplication.Initialize through the example's PluginHost) on
// an AutoCAD UI thread of its own, whose WPF dispatcher runs (the plug-in queues its work there); the commands are
// run by name on that thread, the hub's requests enter where the hub enters them: the plug-in's CAD master
// (041 AppCadMasterClient.rpcExport, hands over to MarkersApp.OnExport) and the switchback (FromIssue/From3d).
extern alias acad;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using AutoCADHost;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AutocadToBeldelin = acad::Evvirel.AutocadToBeldelin;

namespace Program.Tests.Acad
{
    /// <summary>AutoCAD's UI thread: the example drawing open, the plug-in loaded, the dispatcher running.</summary>
    static class AcadSession
    {
        public static readonly string Dwg = Path.Combine(Path.GetTempPath(), "acad_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dwg");
        public static PluginHost Host;
        static Dispatcher ui;

        public static void Start()
        {
            if (ui != null) return;
            var ready = new ManualResetEventSlim();
            Exception failed = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var db = ExampleDrawing.Build();
                    db.SaveAs(Dwg, DwgVersion.Current);
                    Application.DocumentManager.AddDocument(Dwg, db);
                    vim.HostApp.Restart(); // other hosts' tests may have set HostApp in this process
                    Host = new PluginHost(typeof(AutocadToBeldelin).Assembly);
                    Host.Initialize();
                    ui = Dispatcher.CurrentDispatcher;
                }
                catch (Exception e) { failed = e; }
                ready.Set();
                if (failed == null) Dispatcher.Run();
            }) { IsBackground = true, Name = "AutoCAD UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            if (failed != null) throw failed;
        }

        /// <summary>Runs a on the UI thread (as AutoCAD runs a command) and waits for it.</summary>
        public static void OnUi(Action a)
        {
            Exception failed = null;
            var done = new ManualResetEventSlim();
            ui.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try { a(); } catch (Exception e) { failed = e; }
                done.Set();
            }));
            Assert.True(done.Wait(60000), "the UI thread did not run the call");
            if (failed != null) throw failed;
        }
    }

    [Collection("AutoCAD")]
    public class AutoCADPluginTests
    {
        public AutoCADPluginTests() => AcadSession.Start();

        static AutocadToBeldelin Plugin => AutocadToBeldelin.Instance;

        static vim.ExportArgs Export(vim.ExportArgs args, ralveto.ProgressAsyncBase progress)
        {
            // No hub here (AutoCADHubTests has one): a hub this process's client may have reached (another test's,
            // or another run's on this machine) would be asked for a preview generator it cannot start, and the
            // export waits for the previews without a time limit.
            DorviLin.ServiceClient.Singleton.End();
            // nothing picked: the whole model space is exported (a picked set exports only the picked entities)
            Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(new ObjectId[0]);
            vim.ExportArgs reply = null;
            Plugin.appMaster.rpcExport(null, vim.ExportArgs.SerializeToBytes(args), b => reply = vim.ExportArgs.Deserialize(b), progress);
            SpinWait.SpinUntil(() => reply != null, TimeSpan.FromSeconds(90));
            Assert.NotNull(reply);
            return reply;
        }

        [Fact]
        public void TheHubsExportWritesTheDrawingThroughVimexp()
        {
            using var prj = new Program.Tests.Importers.ImporterProject(AcadSession.Dwg);
            var reply = Export(prj.ExportArgs(), new ralveto.ProgressAsyncBase());
            Assert.True(reply.res == 0, reply.error_message);
            Assert.Null(Plugin.exportProgress);
            Program.Tests.Importers.ImporterProject.AssertSceneWritten(prj);
        }

        [Fact]
        public void ACancelledExportStops()
        {
            using var prj = new Program.Tests.Importers.ImporterProject(AcadSession.Dwg);
            var progress = new ralveto.ProgressAsyncBase();
            progress.CancelRequest();
            var reply = Export(prj.ExportArgs(), progress);
            Assert.Equal(4, reply.res);
            // the bar answers first, then its owner lets it go
            Assert.True(SpinWait.SpinUntil(() => Plugin.exportProgress == null, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void AnExportIntoAProjectThatIsNotThereFails()
        {
            using var prj = new Program.Tests.Importers.ImporterProject(AcadSession.Dwg);
            var args = prj.ExportArgs();
            args.project_folder_name = "missing_" + Guid.NewGuid().ToString("N");
            var reply = Export(args, new ralveto.ProgressAsyncBase());
            Assert.NotEqual(0, reply.res);
        }

        [Fact]
        public void ASecondExportWhileOneRunsIsRefused()
        {
            Plugin.exportProgress = new acad::Evvirel.ProgressBar(Plugin, _ => { }, new ralveto.ProgressAsyncBase());
            try
            {
                vim.ExportArgs reply = null;
                Plugin.OnExport(null, new byte[0], b => reply = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.Equal(-3, reply.res);
                Assert.Equal("Protocol conflict", reply.error_message);
            }
            finally { Plugin.exportProgress = null; }
        }

        [Fact]
        public void TheMasterTakesOneHubRequestAtATime_AndTellsTheSchedulerWhichProduct()
        {
            var master = Plugin.appMaster;
            byte[] fileDesc = null;
            vim.ExportArgs busy = null;
            AcadSession.OnUi(() =>
            {
                // The scheduler's file request is queued for the UI thread, which is busy with this call: an
                // export arriving meanwhile is refused as Busy.
                master.rpcRequestGetFileDesc(null, null, b => fileDesc = b);
                master.rpcExport(null, new byte[0], b => busy = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
            });
            Assert.Equal(-3, busy.res);
            Assert.Equal("Busy", busy.error_message);
            SpinWait.SpinUntil(() => fileDesc != null, TimeSpan.FromSeconds(30));
            var desc = vim.ObjectDescripData.Deserialize(fileDesc);
            Assert.Contains(desc.descriptions, d => d.key == "ACAD_TYPE" && d.value == "/product ACAD");
        }

        [Fact]
        public void SheetsAreListedAndThePickedOnesPlotted()
        {
            // What the hub's sheet request (OnSheets) shows in the sheet picker: the drawing's sheets, as the
            // plug-in's SheetsProvider offers them; all are picked at first.
            var sheetsExport = typeof(AutocadToBeldelin).Assembly.GetType("Evvirel.SheetsExport");
            SharedGui.Cads.Sheets.Components.SheetContainer listed = null;
            AcadSession.OnUi(() => listed = (SharedGui.Cads.Sheets.Components.SheetContainer)sheetsExport.GetMethod("GetSheetsLit").Invoke(null, new object[] { null, true, null, null }));
            var provider = new acad::Evvirel.SheetsProvider(listed, new vim.ExportParams(), vim.HostApp.Id.autocad);
            bool all = false;
            var offered = provider.GetSelectedSheets(ref all);
            Assert.Equal(new[] { "Layout1", "Sheet1" }, offered.Select(s => s.name).OrderBy(n => n));
            var sheet1 = offered.Single(s => s.name == "Sheet1");

            using var prj = new Program.Tests.Importers.ImporterProject(AcadSession.Dwg);
            var args = prj.ExportArgs();
            args.export_params.sheets = true;
            args.export_params.int_sheets = new System.Collections.Generic.List<int> { sheet1.id };
            var reply = Export(args, new ralveto.ProgressAsyncBase());
            Assert.True(reply.res == 0, reply.error_message);
            var plotted = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.pdf", SearchOption.AllDirectories);
            var plot = Assert.Single(plotted);
            Assert.Contains("(Sheet1) Tj", File.ReadAllText(plot));
        }

        static (ObjectId id, string handle) PumpReference()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is BlockReference r && r.Name == "PUMP")
                    return (id, r.Handle.ToString());
            throw new InvalidOperationException("no PUMP reference");
        }

        [Fact]
        public void FromIssueAndFrom3dZoomToTheNamedEntity()
        {
            var (id, handle) = PumpReference();
            // The issue's camera in feet; the drawing is in metres: at (30, 5, 0) m looking along -X, 20 m from the pump.
            var camera = new vim.Switchback.CameraSwitchback
            {
                Position = new vim.Vector3d(30 / 0.3048, 5 / 0.3048, 0),
                Forward = new vim.Vector3 { x = -1, y = 0, z = 0 },
                Up = new vim.Vector3 { x = 0, y = 0, z = 1 },
                Type = vim.CameraTransform5.CameraType.Orthographic,
                ViewToWorldScale = (float)(20 / 0.3048),
            };
            foreach (var from3d in new[] { false, true })
            {
                Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(new ObjectId[0]);
                var request = new vim.Switchback.From3d_Request
                {
                    Selected = new System.Collections.Generic.List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = handle } },
                    VisualOperation = vim.Switchback.VisualOperation.Select,
                    CommonArgs = new vim.Switchback.CommonArgs { Camera = camera },
                };
                vim.Switchback.PlainResponse answer = null;
                AcadSession.OnUi(() => answer = from3d ? Plugin.From3d(request) : Plugin.FromIssue(request));
                Assert.Equal(vim.Switchback.Result.success, answer.Result);
                Assert.Equal(new[] { id }, Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value.GetObjectIds());
                var view = Application.DocumentManager.MdiActiveDocument.Editor.GetCurrentView();
                Assert.Equal(10, view.Target.X, 3);
                Assert.Equal(5, view.Target.Y, 3);
                Assert.Equal(1, view.ViewDirection.GetNormal().X, 6);
            }
        }

        [Fact]
        public void AnIssueIsCreatedFromTheCurrentView()
        {
            var (id, handle) = PumpReference();
            var link = new vim.SwitchbackLink { Type = vim.SwitchbackLink.LinkType.Model };
            link.LIIL = new vim.SearchProto.SelectionStorageItemLIIL { cad_id = 3, instance_cad_part_id = 7, sceneBindUniqueId = 5 };
            var create = typeof(AutocadToBeldelin).GetMethod("TryCreateNewIssueRequest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            object[] args = { link, null };
            AcadSession.OnUi(() =>
            {
                // CreateIssue5 keeps the picked entities, then the request is made once the share app gave the link.
                Plugin.MarkerSelection = new[] { id };
                Assert.True((bool)create.Invoke(Plugin, args));
            });
            var request = (vim.Switchback.ToIssue_Request)args[1];
            Assert.Equal((int)vim.HostApp.Id.autocad, request.CadHostAppId);
            Assert.NotNull(request.Camera);
            Assert.Same(link, request.SwitchbackLink);
            var slot = Assert.Single(request.VisualOperations).selection.items.Single().selection_cond.storage_slot;
            var picked = vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(slot.storage).items;
            Assert.Equal(handle, Assert.Single(picked).authoring_tool_id);
        }

        [Fact]
        public void AByLayerTrueColourWhoseLayerCannotBeReadKeepsTheColour()
        {
            // The world draw's material of a line: true colour ByLayer, its layer record cannot be read (the line is in
            // no drawing, the override id is not a layer), so the block reference's colour stays.
            var line = new Line(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0), new Autodesk.AutoCAD.Geometry.Point3d(1, 0, 0));
            var parent = new acad::Evvirel.TColor(Autodesk.AutoCAD.Colors.Color.FromRgb(51, 102, 153));
            var material = new acad::Evvirel.MaterialDesc(line, parent,
                new Autodesk.AutoCAD.Colors.EntityColor(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256),
                HostApplicationServices.WorkingDatabase.BlockTableId);
            Assert.Equal(0.4f, material.data.diffuse_color.y, 3);
        }

        [Fact]
        public void TheCommandsRunFromTheExample()
        {
            foreach (var command in new[] { "ProjectLink5", "CreateIssue5", "SHOWISSUESTRACKER5", "UNDOISOLATE5" })
                AcadSession.OnUi(() => AcadSession.Host.Run(command));
            // EvvirelExport5 and NightSchedule5 go to the hub (AutoCADHubTests).
            Assert.Contains("EvvirelExport5", AcadSession.Host.Commands);
            Assert.Contains("NightSchedule5", AcadSession.Host.Commands);
            Assert.NotNull(AutocadToBeldelin.Instance);
        }
    }
}
