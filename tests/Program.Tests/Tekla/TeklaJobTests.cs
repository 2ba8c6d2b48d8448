// The Tekla plug-in's (012) jobs as Tekla and the hub join it: the plug-in's TeklaPlugin, made as
// EvvirelPluginExport.Run makes it, over a small model in the Tekla stand-in; the hub's requests arrive as
// calls of its ICadExporter / ISwitchbackSupporter methods with the request bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using ralveto;
using ralveto.db;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using vim;
using Xunit;
using TeklaModel = Tekla.Structures.Model.Model;
using UIView = Tekla.Structures.Model.UI.View;

namespace Program.Tests.TeklaJobs
{
    public class TeklaJobs : MarshalByRefObject, IDisposable
    {
        static readonly Lazy<Evvirel.TeklaPlugin> plugin = new Lazy<Evvirel.TeklaPlugin>(() => new Evvirel.TeklaPlugin(new ObneRen.EvvirelPluginExport()));
        readonly List<string> paths = new List<string>();
        readonly Beam column;

        public TeklaJobs()
        {
            TeklaModel.Store = new ModelStore { Info = new ModelInfo { ModelName = "example.db1", ModelPath = Path.GetTempPath() } };
            Tekla.Structures.Model.UI.ViewHandler.Views.Clear();
            Tekla.Structures.Model.UI.ViewHandler.Views.Add(new UIView { Name = "3d" });
            DrawingHandler.Drawings.Clear();
            DrawingHandler.Drawings.Add(new Drawing { Name = "GA", Mark = "[A1]", Title1 = "Ground floor" });

            var beam = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Name = "BEAM", Material = new Material { MaterialString = "S355" } };
            beam.Solid = Solid.Box(new Point(0, -100, 2800), new Point(6000, 100, 3000));
            column = new Beam(new Point(0, 0, 0), new Point(0, 0, 3000)) { Name = "COLUMN", Material = new Material { MaterialString = "S275" } };
            column.Solid = Solid.Box(new Point(-150, -150, 0), new Point(150, 150, 3000));
            beam.Insert();
            column.Insert();
            var assembly = new Assembly { Name = "FRAME", AssemblyNumber = new NumberingSeries("A", 1) };
            assembly.SetMainPart(column);
            assembly.Add(beam);
            assembly.Insert();
        }

        public void Dispose()
        {
            foreach (var path in paths)
            {
                var dir = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        (string folder, int revId, int docId) NewProject()
        {
            var folder = "T_" + System.Guid.NewGuid().ToString("N").Substring(0, 12);
            var path = ProjectReference.MakeFilePath(folder);
            paths.Add(path);
            using (var p = ralveto.Project.OpenOrCreate(path, null))
            {
                var rev = p.initProjectV4("tekla", null, default);
                p.SelectRevisonById(rev.id, false);
                Assert.True(p.CreateRevisionBranch(ProjectBranchType.import, true, true));
                var cad = p.Prj4_AddCad(new List<string> { "example.db1" }, "example");
                cad.UpdateModelNameAndHostAppId("example", (int)HostApp.Id.Tekla);
                return (folder, p.currentProjectRev.id, cad.id);
            }
        }

        static List<string> Values(string folder, int revId, int docId, string property)
        {
            using (var p = ralveto.Project.OpenOrCreate(ProjectReference.MakeFilePath(folder), null))
            {
                p.SelectRevisonById(revId, false);
                var values = new List<string>();
                foreach (var part in p.Prj5_GetCadPartsByDocId(docId))
                    foreach (var item in part.scene_props.Location.items)
                        foreach (var dbFile in Directory.GetFiles(p.CurrentBranchFolderPath(), item.file_name, SearchOption.AllDirectories))
                            using (var db = new SQLite.SQLiteConnection(dbFile))
                                foreach (var a in db.Table<Attrib>().Where(a => a.display_name == property).ToList())
                                    values.AddRange(db.Query<StringRow>($"SELECT v.value AS Value FROM EntityAttribValue{a.table_num} eav JOIN Value{a.table_num} v ON v.id = eav.value_id WHERE eav.attrib_id = ?", a.id).Select(r => r.Value));
                return values;
            }
        }

        class StringRow { public string Value { get; set; } }
        public void ExportThroughOnExport_WritesThePartsIntoTheProject()
        {
            var target = NewProject();
            var args = new ExportArgs { project_folder_name = target.folder, project_revision_id = target.revId, document_cad_id = target.docId,
                export_params = new ExportParams { model3d = true, view = "3d", settings_dictionary = new Dictionary<string, string>() } };
            byte[] reply = null;
            var done = new ManualResetEventSlim();
            plugin.Value.OnExport(null, ExportArgs.SerializeToBytes(args), r => { reply = r; done.Set(); }, new ProgressAsyncBase());

            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(0, ExportArgs.Deserialize(reply).res);
            Assert.Equal(new[] { "S275", "S355" }, Values(target.folder, target.revId, target.docId, "Material").OrderBy(m => m));
        }
        public void ViewsAndDrawingsAreListed()
        {
            byte[] reply = null;
            plugin.Value.OnGetViews(null, null, r => reply = r);
            Assert.Equal(new[] { "3d" }, ExportNightViewsAndWorksets.Deserialize(reply).views.Select(v => v.name));

            var sheets = Evvirel.Sheets.GetListSheets();
            Assert.Equal(new[] { "[A1]-GA-Ground floor" }, sheets.Sheets.Select(s => s.name));
        }
        /// <summary>What the installations hold: Tekla's printer (the DPMPrinterCommand stand-in built next to the
        /// tests) under Tekla's bin folder, and the plug-in's PdfPrintOptions.xml under the product's location. The
        /// plug-in joins these with Windows separators: the printer is started by the real path (Mono turns '\'
        /// into '/'), its existence checked by the literal one, so both are written.</summary>
        static void InstallPrinter()
        {
            StructuresInstallation.BinFolder = Path.Combine(Path.GetTempPath(), "TeklaStructures_" + Guid.NewGuid().ToString("N"), "bin");
            var printer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DPMPrinterCommand.exe");
            var dir = Path.Combine(StructuresInstallation.BinFolder, "applications", "Tekla", "Model", "DPMPrinter");
            Directory.CreateDirectory(dir);
            File.Copy(printer, Path.Combine(dir, "DPMPrinterCommand.exe"));
            File.Copy(printer, Path.Combine(StructuresInstallation.BinFolder, "applications\\Tekla\\Model\\DPMPrinter\\DPMPrinterCommand.exe"), true); // one file with the first under MONO_IOMAP (.ci/run)
            // the product's location (machine-wide in Mono's registry): set once, to a shared folder, when not set
            string location;
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evvirel SA\Beldelin"))
            {
                location = key.GetValue("Location") as string;
                if (string.IsNullOrEmpty(location))
                    key.SetValue("Location", location = Path.Combine(Path.GetTempPath(), "EvvirelInstall"));
            }
            Directory.CreateDirectory(Path.Combine(location, "Bin")); // where Bin\ leads under MONO_IOMAP
            var options = Path.Combine(location, @"Bin\PdfPrintOptions.xml");
            if (!File.Exists(options))
                File.WriteAllText(options, "<PdfPrintOptions />");
        }

        public void ADrawingIsPrintedThroughTeklasPrinter_IntoTheProject()
        {
            InstallPrinter();
            var target = NewProject();
            var args = new ExportArgs { project_folder_name = target.folder, project_revision_id = target.revId, document_cad_id = target.docId,
                export_params = new ExportParams { model3d = false, sheets = true, all_sheets = true, string_sheets = new List<string>(), settings_dictionary = new Dictionary<string, string>() } };
            byte[] reply = null;
            var done = new ManualResetEventSlim();
            plugin.Value.OnExport(null, ExportArgs.SerializeToBytes(args), r => { reply = r; done.Set(); }, new ProgressAsyncBase());

            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(0, ExportArgs.Deserialize(reply).res);
            var pdf = Directory.GetFiles(Path.GetDirectoryName(ProjectReference.MakeFilePath(target.folder)), "*.pdf", SearchOption.AllDirectories)
                .Where(f => f.Contains(target.folder)).ToArray();
            Assert.Single(pdf);
            Assert.StartsWith("%PDF", File.ReadAllText(pdf[0]));
            // the printed drawing is closed again
            Assert.Null(new DrawingHandler().GetActiveDrawing());
        }
        public void FromIssue_SelectsThePartNamedByItsIfcGuid_AndMovesTheCamera()
        {
            var ifcGuid = Evvirel.IfcGuidConversion.ConvertToIfcGuid(column.Identifier.GUID).value;
            var request = new vim.Switchback.From3d_Request
            {
                CommonArgs = new vim.Switchback.CommonArgs { Camera = new vim.Switchback.CameraSwitchback { Position = new Vector3d { x = 1, y = 2, z = 3 }, Forward = new Vector3 { x = 0, y = 0, z = -1 }, Up = new Vector3 { x = 0, y = 1, z = 0 } } },
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = ifcGuid } },
                VisualOperation = vim.Switchback.VisualOperation.Select,
            };

            Assert.Equal(vim.Switchback.Result.Ok, plugin.Value.FromIssue(request).Result);

            var selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            Assert.True(selected.MoveNext());
            Assert.Same(column, selected.Current);
            Assert.False(selected.MoveNext());
            var camera = new Tekla.Structures.Model.UI.ViewCamera { View = Tekla.Structures.Model.UI.ViewHandler.Views[0] };
            camera.Select();
            // (-x, -z, y) of the service's position in feet, as millimetres
            Assert.Equal(-1 * 304.8, camera.Location.X, 6);
            Assert.Equal(-3 * 304.8, camera.Location.Y, 6);
            Assert.Equal(2 * 304.8, camera.Location.Z, 6);
        }

        /// <summary>Runs one job in this instance, then disposes it.</summary>
        public void RunJob(string name)
        {
            try { GetType().GetMethod(name).Invoke(this, null); }
            catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            finally { Dispose(); }
        }
    }

    /// <summary>The jobs, each run in the plug-in's own application domain: a host runs one plug-in per process (HostApp and the service client are process-wide).</summary>
    public class TeklaJobTests
    {
        static readonly Lazy<AppDomain> domain = new Lazy<AppDomain>(() => AppDomain.CreateDomain("Tekla plug-in", null, AppDomain.CurrentDomain.SetupInformation));

        static void Run(string job)
        {
            var jobs = (TeklaJobs)domain.Value.CreateInstanceAndUnwrap(typeof(TeklaJobs).Assembly.FullName, typeof(TeklaJobs).FullName);
            jobs.RunJob(job);
        }

        [Fact] public void ExportThroughOnExport_WritesThePartsIntoTheProject() => Run(nameof(TeklaJobs.ExportThroughOnExport_WritesThePartsIntoTheProject));
        [Fact] public void ViewsAndDrawingsAreListed() => Run(nameof(TeklaJobs.ViewsAndDrawingsAreListed));
        [Fact] public void ADrawingIsPrintedThroughTeklasPrinter_IntoTheProject() => Run(nameof(TeklaJobs.ADrawingIsPrintedThroughTeklasPrinter_IntoTheProject));
        [Fact] public void FromIssue_SelectsThePartNamedByItsIfcGuid_AndMovesTheCamera() => Run(nameof(TeklaJobs.FromIssue_SelectsThePartNamedByItsIfcGuid_AndMovesTheCamera));
    }
}
