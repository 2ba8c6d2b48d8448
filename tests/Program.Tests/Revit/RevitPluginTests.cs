// The Revit plug-in (037) as Revit joins it: the add-in's IExternalApplication.OnStartup on the RevitAPI
// stand-in, a document opened (examples/RevitHost's sample model), then the hub's requests called on the
// plug-in the way its AppCadMasterClient hands them over; external events run when Revit goes idle.
extern alias revit;
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Program.Tests.Revit
{
    public class RevitPluginTests
    {
        static (revit::Evvirel.MarkersApp app, UIApplication ui, UIControlledApplication controlled) Start(string model)
        {
            var revit = new RevitApplication();
            var controlled = new UIControlledApplication(revit);
            var ui = new UIApplication(revit, controlled);
            RevitApplication.AddModelFile(model, RevitHost.SampleModel.Build);
            var app = new revit::Evvirel.MarkersApp();
            vim.HostApp.Restart(); // each Revit session is its own process; OnStartup sets the host once

            Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
            ui.LoadedApplications.Add(app);
            ui.OpenAndActivateDocument(model);
            ui.RaiseIdling();
            return (app, ui, controlled);
        }

        [Fact]
        public void GetViews_lists_the_documents_3d_views()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_views_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            byte[] answer = null;
            app.OnGetViews(null, null, bytes => answer = bytes);
            ui.RaiseIdling();
            Assert.NotNull(answer);
            var views = vim.ExportNightViewsAndWorksets.Deserialize(new MemoryStream(answer)).views;
            Assert.Contains(views, v => v.name == "{3D}");
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void Ribbon_has_the_plugins_commands()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_ribbon_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, _, controlled) = Start(model);
            var commands = controlled.RibbonPanels.SelectMany(p => p.GetItems()).OfType<PushButton>().Select(b => b.ClassName).ToList();
            Assert.Contains("Evvirel.NightCommand", commands);
            Assert.Contains("Evvirel.NewIssueCommand", commands);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void FromIssue_selects_the_element_the_request_names()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_issue_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var wall = new Autodesk.Revit.DB.FilteredElementCollector(ui.ActiveUIDocument.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Wall)).First();
            var request = new vim.Switchback.From3d_Request
            {
                Selected = new System.Collections.Generic.List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = wall.Id.IntegerValue.ToString() } },
                VisualOperation = vim.Switchback.VisualOperation.Select,
                CommonArgs = new vim.Switchback.CommonArgs
                {
                    Camera = new vim.Switchback.CameraSwitchback
                    {
                        Position = new vim.Vector3d(60, 60, 40), Forward = new vim.Vector3(-0.6f, -0.6f, -0.5f), Up = new vim.Vector3(0, 0, 1),
                        Type = vim.CameraTransform5.CameraType.Orthogonal, ViewToWorldScale = 1,
                    },
                },
            };
            var answer = app.FromIssue(request);
            Assert.True(answer.Result == vim.Switchback.Result.Ok, answer.ErrorMessage);
            for (int i = 0; i < 3; i++) ui.RaiseIdling(); // the view switch, then the selection, run as external events
            Assert.Contains(wall.Id, ui.ActiveUIDocument.Selection.GetElementIds());
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void FromClash_selects_the_clashing_element()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_clash_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var walls = new Autodesk.Revit.DB.FilteredElementCollector(ui.ActiveUIDocument.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Wall)).ToElements().ToList();
            var request = new vim.Switchback.FromClash_Request
            {
                Selected = new System.Collections.Generic.List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = walls[1].Id.IntegerValue.ToString() } },
                VisualOperation = vim.Switchback.VisualOperation.Select,
                CommonArgs = new vim.Switchback.CommonArgs
                {
                    Camera = new vim.Switchback.CameraSwitchback
                    {
                        Position = new vim.Vector3d(60, 60, 40), Forward = new vim.Vector3(-0.6f, -0.6f, -0.5f), Up = new vim.Vector3(0, 0, 1),
                        Type = vim.CameraTransform5.CameraType.Orthogonal, ViewToWorldScale = 1,
                    },
                },
            };
            var answer = app.FromClash(request);
            Assert.True(answer.Result == vim.Switchback.Result.Ok, answer.ErrorMessage);
            for (int i = 0; i < 3; i++) ui.RaiseIdling();
            var selected = ui.ActiveUIDocument.Selection.GetElementIds();
            Assert.Contains(walls[1].Id, selected);
            Assert.DoesNotContain(walls[0].Id, selected);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void Selection_with_an_unloaded_link_keeps_the_selected_wall()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_link_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var document = ui.ActiveUIDocument.Document;
            var wall = new Autodesk.Revit.DB.FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Wall)).First();
            var link = new Autodesk.Revit.DB.RevitLinkInstance(document, new Autodesk.Revit.DB.RevitLinkType(document, "Unloaded.rvt", null));
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { wall.Id, link.Id });
            var selection = revit::GarveNia.Export.GetSelection(document, ui.ActiveUIDocument);
            Assert.Contains(wall.Id, selection);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void FromIssue_without_an_open_document_is_refused()
        {
            var revit = new RevitApplication();
            var controlled = new UIControlledApplication(revit);
            var app = new revit::Evvirel.MarkersApp();
            vim.HostApp.Restart();
            Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
            var answer = app.FromIssue(new vim.Switchback.From3d_Request());
            Assert.Equal(vim.Switchback.Result.Error, answer.Result);
            app.OnShutdown(controlled);
        }
        [Fact]
        public void Export_request_that_cannot_be_read_is_answered_with_an_error()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_export_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            byte[] answer = null;
            app.OnExport(null, new byte[] { 0x0a, 0xff, 0xff }, bytes => answer = bytes, null);
            Assert.NotNull(answer);
            var args = vim.ExportArgs.Deserialize(new MemoryStream(answer));
            Assert.Equal(-3, args.res);
            Assert.False(string.IsNullOrEmpty(args.error_message));
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }
        internal static (string folder, int revId, int docId) NewProject(string model)
        {
            var folder = "R_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folder), null))
            {
                var rev = p.initProjectV4("revit", null, default);
                p.SelectRevisonById(rev.id, false);
                Assert.True(p.CreateRevisionBranch(ralveto.db.ProjectBranchType.import, true, true));
                var cad = p.Prj4_AddCad(new System.Collections.Generic.List<string> { model }, "example");
                cad.UpdateModelNameAndHostAppId("example", (int)vim.HostApp.Id.Revit);
                return (folder, p.currentProjectRev.id, cad.id);
            }
        }

        static vim.ExportArgs Export(revit::Evvirel.MarkersApp app, UIApplication ui, (string folder, int revId, int docId) target, ralveto.ProgressAsyncInterface progress, vim.ExportParams exportParams = null)
        {
            var args = new vim.ExportArgs { project_folder_name = target.folder, project_revision_id = target.revId, document_cad_id = target.docId, export_params = exportParams ?? new vim.ExportParams { model3d = true } };
            byte[] answer = null;
            app.OnExport(null, vim.ExportArgs.SerializeToBytes(args), bytes => answer = bytes, progress);
            ui.RaiseIdling(); // the export body runs in Revit's external event
            Assert.NotNull(answer);
            return vim.ExportArgs.Deserialize(new MemoryStream(answer));
        }

        [Fact]
        public void Export_writes_the_documents_model_into_the_project()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_exp_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var target = NewProject(model);
            // the views are exported with the sheets (without sheets to print the plans exporter answers Skip)
            var result = Export(app, ui, target, new ralveto.ProgressAsyncBase(), new vim.ExportParams { model3d = true, views = true, sheets = true, all_sheets = true });
            Assert.True(result.res == 0, result.res + " " + result.error_message + " " + result.user_message);
            var values = new System.Collections.Generic.List<string>();
            var materials = new System.Collections.Generic.List<string>();
            using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(target.folder), null))
            {
                p.SelectRevisonById(target.revId, false);
                // the document's 3D view became a view point of the project
                var viewPoints = p.GetViewPoints(false).Select(v => v.path == null ? null : string.Join("/", v.path)).ToList();
                Assert.True(viewPoints.Any(v => v != null && v.EndsWith("{3D}")), "view points: " + string.Join(", ", viewPoints));
                // the scene file: the last 8 bytes point at its header, then the version table and the scene definition
                foreach (var sceneFile in Directory.GetFiles(p.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories))
                    using (var r = new BinaryReader(File.OpenRead(sceneFile)))
                    {
                        r.BaseStream.Seek(-8, SeekOrigin.End);
                        r.BaseStream.Seek(r.ReadInt64(), SeekOrigin.Begin);
                        Assert.Equal("VXP2", new string(r.ReadChars(4)));
                        r.ReadInt32();
                        r.BaseStream.Seek(r.ReadInt32() * 4, SeekOrigin.Current);
                        materials.AddRange(vimexp.SceneDef.Deserialize(r.ReadBytes(r.ReadInt32())).materials.Select(m => m.name));
                    }
                foreach (var part in p.Prj5_GetCadPartsByDocId(target.docId))
                    foreach (var item in part.scene_props.Location.items)
                        foreach (var dbFile in Directory.GetFiles(p.CurrentBranchFolderPath(), item.file_name, SearchOption.AllDirectories))
                            using (var db = new SQLite.SQLiteConnection(dbFile))
                                foreach (var attrib in db.Table<ralveto.db.Attrib>().ToList().Where(a => db.GetTableInfo("Value" + a.table_num).Count > 0))
                                    values.AddRange(db.Query<StringRow>($"SELECT v.value AS Value FROM EntityAttribValue{attrib.table_num} eav JOIN Value{attrib.table_num} v ON v.id = eav.value_id WHERE eav.attrib_id = ?", attrib.id).Select(r => r.Value));
            }
            // the room and the levels reached the scene's properties
            Assert.Contains("Office", values);
            Assert.Contains("Level 1", values);
            // the walls' materials reached the scene
            Assert.Contains("Concrete", materials);
            Assert.Contains("Glass", materials);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        // The model tree set (RevitTreeFlags) to group elements by category and family but not by level: each
        // element's category goes under the default level, and the walls with their materials are exported.
        [Fact]
        public void Export_grouped_by_category_without_levels_writes_the_elements()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_cat_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var target = NewProject(model);
            var settings = ralveto.Utils.GlobalConfig.SettingsInstance;
            var treeFlags = settings.RevitTreeFlags;
            settings.RevitTreeFlags = 6; // Category | Family
            try
            {
                var result = Export(app, ui, target, new ralveto.ProgressAsyncBase());
                Assert.True(result.res == 0, result.res + " " + result.error_message);
            }
            finally { settings.RevitTreeFlags = treeFlags; }
            var materials = new System.Collections.Generic.List<string>();
            using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(target.folder), null))
            {
                p.SelectRevisonById(target.revId, false);
                foreach (var sceneFile in Directory.GetFiles(p.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories))
                    using (var r = new BinaryReader(File.OpenRead(sceneFile)))
                    {
                        r.BaseStream.Seek(-8, SeekOrigin.End);
                        r.BaseStream.Seek(r.ReadInt64(), SeekOrigin.Begin);
                        Assert.Equal("VXP2", new string(r.ReadChars(4)));
                        r.ReadInt32();
                        r.BaseStream.Seek(r.ReadInt32() * 4, SeekOrigin.Current);
                        materials.AddRange(vimexp.SceneDef.Deserialize(r.ReadBytes(r.ReadInt32())).materials.Select(m => m.name));
                    }
            }
            Assert.Contains("Concrete", materials);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        // A room whose calculated geometry is empty is built from its closed shell; its two boxes share one mesh,
        // and each box's triangles index its own points.
        [Fact]
        public void Room_shell_of_two_solids_indexes_the_points_of_both()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_room_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var doc = ui.ActiveUIDocument.Document;
            var level = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).First();
            var none = Autodesk.Revit.DB.ElementId.InvalidElementId;
            new Autodesk.Revit.DB.Architecture.Room(doc)
            {
                Name = "Store", Area = 8, LevelId = level.Id, Location = new Autodesk.Revit.DB.LocationPoint(new Autodesk.Revit.DB.XYZ(2, 1, 0)),
                Geometry = new Autodesk.Revit.DB.GeometryElement(new Autodesk.Revit.DB.GeometryObject[]
                {
                    new Autodesk.Revit.DB.Solid(new Autodesk.Revit.DB.Face[0]),
                    RevitHost.SampleModel.Box(new Autodesk.Revit.DB.XYZ(0, 0, 0), new Autodesk.Revit.DB.XYZ(2, 2, 3), none),
                    RevitHost.SampleModel.Box(new Autodesk.Revit.DB.XYZ(2, 0, 0), new Autodesk.Revit.DB.XYZ(4, 2, 3), none),
                }),
            };
            foreach (var view in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View3D)))
                view.AddParameter("Phase", none, Autodesk.Revit.DB.BuiltInParameter.VIEW_PHASE);
            var target = NewProject(model);
            var result = Export(app, ui, target, new ralveto.ProgressAsyncBase(), new vim.ExportParams { model3d = true, rooms = true });
            Assert.True(result.res == 0, result.res + " " + result.error_message);
            var rooms = 0;
            using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(target.folder), null))
            {
                p.SelectRevisonById(target.revId, false);
                foreach (var sceneFile in Directory.GetFiles(p.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories))
                    using (var r = new BinaryReader(File.OpenRead(sceneFile)))
                    {
                        r.BaseStream.Seek(-8, SeekOrigin.End);
                        r.BaseStream.Seek(r.ReadInt64(), SeekOrigin.Begin);
                        r.ReadChars(4);
                        r.ReadInt32();
                        r.BaseStream.Seek(r.ReadInt32() * 4, SeekOrigin.Current);
                        var blobs = vimexp.SceneDef.Deserialize(r.ReadBytes(r.ReadInt32())).mesh_blobs;
                        r.BaseStream.Seek(blobs.offset, SeekOrigin.Begin);
                        foreach (var mesh in Enumerable.Range(0, blobs.count).Select(_ => vimexp.MeshDesc.Deserialize(r.ReadBytes(r.ReadInt32()))).ToList())
                        {
                            r.BaseStream.Seek(mesh.storage.offset, SeekOrigin.Begin);
                            var indexes = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadUInt32()).ToList();
                            var points = r.ReadInt32() / 3;
                            if (points != 72) continue; // the room: two boxes of 12 triangles, three points each
                            rooms++;
                            Assert.Equal(Enumerable.Range(0, points).Select(i => (uint)i), indexes.Distinct().OrderBy(i => i));
                        }
                    }
            }
            Assert.Equal(1, rooms);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void Sheet_export_writes_the_sheets_file_into_the_project()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_sheet_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var sheet = new Autodesk.Revit.DB.FilteredElementCollector(ui.ActiveUIDocument.Document)
                .OfClass(typeof(Autodesk.Revit.DB.ViewSheet)).First();
            var target = NewProject(model);
            var result = Export(app, ui, target, new ralveto.ProgressAsyncBase(),
                new vim.ExportParams { model3d = true, sheets = true, all_sheets = true, int_sheets = new System.Collections.Generic.List<int> { sheet.Id.IntegerValue } });
            Assert.True(result.res == 0, result.error_message);
            // each of the document's two sheets is printed into the project's sheets folder
            var files = Directory.GetFiles(Path.GetDirectoryName(ralveto.ProjectReference.MakeFilePath(target.folder)), "*.dwfx", SearchOption.AllDirectories).Where(f => f.Contains(target.folder)).ToArray();
            Assert.Equal(2, files.Length);
            Assert.All(files, f => Assert.True(new FileInfo(f).Length > 0));
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void Merge_into_a_scene_with_no_links_yet_takes_the_model_as_new()
        {
            var data = new vim.CadMergeData { models = new System.Collections.Generic.List<vim.CadModelMergeData> {
                new vim.CadModelMergeData { name = "Tower.rvt", path = new System.Collections.Generic.List<string> { "Tower.rvt" } } } };
            var merger = new vim.RevitSceneMerger();
            vim.ScenesMerger.FindMatches(merger, new vim.VimedTreeNode { childs = new System.Collections.Generic.List<vim.VimedTreeNode>() }, data);
            Assert.Null(merger.Cad2EvvirelMap.Single().evvirelGroup);
        }

        class StringRow { public string Value { get; set; } }

        sealed class CancelledProgress : ralveto.ProgressAsyncBase
        {
            public CancelledProgress() { CancelRequest(); }
        }

        [Fact]
        public void Cancelled_export_stops_and_answers_canceled()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_cancel_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var result = Export(app, ui, NewProject(model), new CancelledProgress());
            Assert.Equal((int)vim.ExportArgs.Result.Canceled, result.res);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }
    }
}
