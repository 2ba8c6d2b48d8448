// The MicroStation plug-in's (007) jobs as MicroStation and the hub join it: BentleyToEvvirel,
// constructed as the add-in's Run does, over a small design file in the MicroStation stand-in; the hub's
// requests arrive as calls of its ICadExporter / ISwitchbackSupporter methods with the request bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using ralveto;
using ralveto.db;
using vim;
using Xunit;

namespace Program.Tests.Bentley
{
    public class BentleyJobs : MarshalByRefObject, IDisposable
    {
        static readonly Lazy<Evvirel.BentleyToEvvirel> plugin = new Lazy<Evvirel.BentleyToEvvirel>(() => new Evvirel.BentleyToEvvirel());
        readonly List<string> paths = new List<string>();
        readonly string dgn = Path.Combine(Path.GetTempPath(), "bentley_" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".dgn");
        readonly DgnModel model;
        readonly Element column;

        public BentleyJobs()
        {
            var file = new DgnFile(dgn);
            model = file.CreateModel("Default", DgnModelType.Normal);
            AddBox(file.Levels.CreateLevel("Slabs").LevelId, new DPoint3d(0, 0, 0), new DPoint3d(60000, 40000, 3000), "Slab");
            column = AddBox(file.Levels.CreateLevel("Columns").LevelId, new DPoint3d(0, 0, 3000), new DPoint3d(4000, 4000, 33000), "Column");
            var sheet = file.CreateModel("Sheet 1", DgnModelType.Sheet);
            file.AddViewGroup(new ViewGroup("Sheet 1", sheet));
            Session.Instance.Open(file);
            SelectionSetManager.EmptyAll();
        }

        Element AddBox(LevelId level, DPoint3d low, DPoint3d high, string name)
        {
            var outline = new List<DPoint3d> { low, new DPoint3d(high.X, low.Y, low.Z), new DPoint3d(high.X, high.Y, low.Z), new DPoint3d(low.X, high.Y, low.Z) };
            var solid = SolidPrimitive.CreateDgnExtrusion(new DgnExtrusionDetail(CurveVector.CreateLinear(outline, CurveVector.BoundaryType.Outer, true), new DVector3d(0, 0, high.Z - low.Z), true));
            var element = DraftingElementSchema.ToElement(model, solid, null);
            element.LevelId = level;
            element.Description = name;
            element.Properties.Add(new DgnECInstance(name).Set("Mark", name.Substring(0, 1) + "-1"));
            element.AddToModel();
            return element;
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
            var folder = "B_" + System.Guid.NewGuid().ToString("N").Substring(0, 12);
            var path = ProjectReference.MakeFilePath(folder);
            paths.Add(path);
            using (var p = ralveto.Project.OpenOrCreate(path, null))
            {
                var rev = p.initProjectV4("microstation", null, default);
                p.SelectRevisonById(rev.id, false);
                Assert.True(p.CreateRevisionBranch(ProjectBranchType.import, true, true));
                var cad = p.Prj4_AddCad(new List<string> { dgn }, "example");
                cad.UpdateModelNameAndHostAppId("example", (int)HostApp.Id.Bentley);
                return (folder, p.currentProjectRev.id, cad.id);
            }
        }

        ExportArgs Export((string folder, int revId, int docId) target, ExportParams exportParams)
        {
            var args = new ExportArgs { project_folder_name = target.folder, project_revision_id = target.revId, document_cad_id = target.docId, export_params = exportParams };
            byte[] reply = null;
            plugin.Value.OnExport(null, ExportArgs.SerializeToBytes(args), r => reply = r, new ProgressAsyncBase());
            Assert.NotNull(reply);
            return ExportArgs.Deserialize(reply);
        }

        /// <summary>The values of the exported "Mark" property (the elements' EC property) in the scene's property database.</summary>
        static List<string> Marks(string folder, int revId, int docId)
        {
            using (var p = ralveto.Project.OpenOrCreate(ProjectReference.MakeFilePath(folder), null))
            {
                p.SelectRevisonById(revId, false);
                var names = new List<string>();
                foreach (var part in p.Prj5_GetCadPartsByDocId(docId))
                    foreach (var item in part.scene_props.Location.items)
                        foreach (var dbFile in Directory.GetFiles(p.CurrentBranchFolderPath(), item.file_name, SearchOption.AllDirectories))
                            using (var db = new SQLite.SQLiteConnection(dbFile))
                            {
                                foreach (var mark in db.Table<Attrib>().Where(a => a.display_name == "Mark").ToList())
                                    names.AddRange(db.Query<StringRow>($"SELECT v.value AS Value FROM EntityAttribValue{mark.table_num} eav JOIN Value{mark.table_num} v ON v.id = eav.value_id WHERE eav.attrib_id = ?", mark.id).Select(r => r.Value));
                            }
                return names;
            }
        }

        class StringRow { public string Value { get; set; } }
        public void ExportThroughOnExport_WritesTheModelsElementsIntoTheProject()
        {
            var target = NewProject();
            var result = Export(target, new ExportParams { model3d = true, view = "Views:1" });

            Assert.Equal(0, result.res);
            Assert.Equal(new[] { "C-1", "S-1" }, Marks(target.folder, target.revId, target.docId).OrderBy(m => m));
        }
        public void ExportWithNoViewFound_StillWritesTheModelsElements()
        {
            var target = NewProject();
            var result = Export(target, new ExportParams { model3d = true, views = true, view = "No such group:1" });

            Assert.Equal(0, result.res);
            Assert.Equal(new[] { "C-1", "S-1" }, Marks(target.folder, target.revId, target.docId).OrderBy(m => m));
        }
        public void ExportIntoAProjectThatIsGone_AnswersWithAnError()
        {
            var target = NewProject();
            var result = Export(("B_gone_" + target.folder, target.revId, target.docId), new ExportParams { model3d = true, view = "Views:1" });

            Assert.NotEqual(0, result.res);
        }
        public void ASecondExportWhileOneRuns_IsRefusedAsAProtocolConflict()
        {
            var running = new Evvirel.ProgressBar(plugin.Value, _ => { }, new ProgressAsyncBase());
            plugin.Value.exportProgress = running;
            try
            {
                byte[] reply = null;
                plugin.Value.OnExport(null, ExportArgs.SerializeToBytes(new ExportArgs()), r => reply = r, new ProgressAsyncBase());
                Assert.Equal(-3, ExportArgs.Deserialize(reply).res);
            }
            finally { plugin.Value.exportProgress = null; }
        }
        public void ViewsAndSheetsAreListed_AndASheetIsExportedAsPdf()
        {
            byte[] reply = null;
            plugin.Value.OnGetViews(null, null, r => reply = r);
            var views = ExportNightViewsAndWorksets.Deserialize(reply).views.Select(v => v.name).ToList();
            Assert.Contains("Views:1", views);
            Assert.DoesNotContain(views, v => v.StartsWith("Sheet 1"));

            var target = NewProject();
            var result = Export(target, new ExportParams { model3d = true, view = "Views:1", sheets = true, all_sheets = true, string_sheets = new List<string>() });
            Assert.Equal(0, result.res);
            using (var p = ralveto.Project.OpenOrCreate(ProjectReference.MakeFilePath(target.folder), null))
            {
                var pdf = Directory.GetFiles(Path.GetDirectoryName(ProjectReference.MakeFilePath(target.folder)), "*.pdf", SearchOption.AllDirectories);
                Assert.NotEmpty(pdf);
            }
        }
        public void FromIssue_SelectsTheNamedElement_AndIsolatesIt()
        {
            var request = new vim.Switchback.From3d_Request
            {
                CommonArgs = new vim.Switchback.CommonArgs(),
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = column.ElementId.ToString() }, new vim.Switchback.Entity { AuthoringToolId = "not-an-id" } },
                VisualOperation = vim.Switchback.VisualOperation.Isolate,
            };

            var response = plugin.Value.FromIssue(request);

            Assert.Equal(vim.Switchback.Result.Ok, response.Result);
            Element picked = null; DgnModelRef modelRef = null;
            Assert.Equal(1u, SelectionSetManager.NumSelected());
            SelectionSetManager.GetElement(0, ref picked, ref modelRef);
            Assert.Equal(column.ElementId, picked.ElementId);
            Assert.True(Session.Instance.IsIsolated);
        }
        public void From3dWithNothingSelected_ClearsTheSelectionAndTheIsolation()
        {
            SelectionSetManager.AddElement(column, model);
            var response = plugin.Value.From3d(new vim.Switchback.From3d_Request { CommonArgs = new vim.Switchback.CommonArgs(), Selected = new List<vim.Switchback.Entity>() });

            Assert.Equal(vim.Switchback.Result.Ok, response.Result);
            Assert.Equal(0u, SelectionSetManager.NumSelected());
            Assert.False(Session.Instance.IsIsolated);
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
    public class BentleyJobTests
    {
        static readonly Lazy<AppDomain> domain = new Lazy<AppDomain>(() => AppDomain.CreateDomain("MicroStation plug-in", null, AppDomain.CurrentDomain.SetupInformation));

        static void Run(string job)
        {
            var jobs = (BentleyJobs)domain.Value.CreateInstanceAndUnwrap(typeof(BentleyJobs).Assembly.FullName, typeof(BentleyJobs).FullName);
            jobs.RunJob(job);
        }

        [Fact] public void ExportThroughOnExport_WritesTheModelsElementsIntoTheProject() => Run(nameof(BentleyJobs.ExportThroughOnExport_WritesTheModelsElementsIntoTheProject));
        [Fact] public void ExportWithNoViewFound_StillWritesTheModelsElements() => Run(nameof(BentleyJobs.ExportWithNoViewFound_StillWritesTheModelsElements));
        [Fact] public void ExportIntoAProjectThatIsGone_AnswersWithAnError() => Run(nameof(BentleyJobs.ExportIntoAProjectThatIsGone_AnswersWithAnError));
        [Fact] public void ASecondExportWhileOneRuns_IsRefusedAsAProtocolConflict() => Run(nameof(BentleyJobs.ASecondExportWhileOneRuns_IsRefusedAsAProtocolConflict));
        [Fact] public void ViewsAndSheetsAreListed_AndASheetIsExportedAsPdf() => Run(nameof(BentleyJobs.ViewsAndSheetsAreListed_AndASheetIsExportedAsPdf));
        [Fact] public void FromIssue_SelectsTheNamedElement_AndIsolatesIt() => Run(nameof(BentleyJobs.FromIssue_SelectsTheNamedElement_AndIsolatesIt));
        [Fact] public void From3dWithNothingSelected_ClearsTheSelectionAndTheIsolation() => Run(nameof(BentleyJobs.From3dWithNothingSelected_ClearsTheSelectionAndTheIsolation));
    }
}
