// Through vimexp.Project, as the plugins drive it (046 Export.Init/Close): a local
// project with an import revision and a CAD document (the scheduler's setup), Project.OpenProject ->
// CreateScenePart -> the exporter's Scene -> Scene.Close -> Project.Close(progress).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using ralveto;
using ralveto.db;
using vim;
using vim.Vimexp2;
using vimexp;
using Xunit;

namespace Program.Tests.Vimexp
{
    public class ProjectExportTests : IDisposable
    {
        readonly List<string> paths = new List<string>();

        public void Dispose()
        {
            foreach (var path in paths)
            {
                var dir = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        sealed class TestScene : vimexp.Scene
        {
            public TestScene(vimexp.Project.SceneStorageDesc sc) : base(sc, new MetreUnits()) { SetEntityExport(EntityExport.Create(sc.EntityStorage)); }
        }

        sealed class MetreUnits : UnitInfo
        {
            public MetreUnits() : base(Units.vim_m) { }
        }

        sealed class Views : ralveto.PlansExporter
        {
            public Views(vimexp.Project prj) : base(prj) { }
            public override string SheetCategoryName => "Sheets";
            public override string SheetExt { get; protected set; } = ".png";
        }

        (string folder, int revId, int docId) NewImportProject()
        {
            var folder = "P_" + System.Guid.NewGuid().ToString("N").Substring(0, 12);
            var path = ProjectReference.MakeFilePath(folder);
            paths.Add(path);
            using (var p = ralveto.Project.OpenOrCreate(path, null))
            {
                var rev = p.initProjectV4("export test", null, default);
                p.SelectRevisonById(rev.id, false);
                Assert.True(p.CreateRevisionBranch(ProjectBranchType.import, true, true));
                var cad = p.Prj4_AddCad(new List<string> { "model.ifc" }, "model");
                cad.UpdateModelNameAndHostAppId("model", (int)HostApp.Id.ImportIFC);
                return (folder, p.currentProjectRev.id, cad.id);
            }
        }

        static vimexp.Project Open((string folder, int revId, int docId) target)
        {
            var args = new ExportArgs { project_folder_name = target.folder, project_revision_id = target.revId, document_cad_id = target.docId, export_params = new ExportParams { model3d = true } };
            var prj = vimexp.Project.OpenProject(new vimexp.Project.ExportContext { CadModelName = "model", CadModelFilePath = "model.ifc", AuthoringToolName = "test", ExportArgs = args }, null);
            Assert.NotNull(prj);
            return prj;
        }

        static TestScene ExportOneMesh(vimexp.Project prj)
        {
            var sc = prj.CreateScenePart("scene-1", "model.ifc", null, Transform_d.CreateIdentity(), "model", new CadModelMergeData(),
                new DefaultModelAttributesExporter(_ => { }));
            prj.nodesEntities.DoneEntity();
            var scene = new TestScene(sc);
            var mat = scene.CreateMaterial("Concrete", 0f, null);
            var mesh = new vMesh();
            foreach (var p in new[] { new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0) })
            {
                mesh.Indexes.Add((uint)mesh.Indexes.Count);
                mesh.AddPoint(p);
            }
            mesh.data.surfaces.Add(new SurfaceDef { first_face = 0, face_count = 1 });
            mesh.CalculateGuid(0);
            scene.StartNode("Slab", "Element", null, out int entityId);
            scene.AddBBoxPoint(mesh, Transform_d.CreateIdentity());
            scene.Add(mesh);
            scene.StoreMeshData(mesh, new List<vimexp.Guid> { mat.Id }, out int meshId, out int skinId);
            scene.AddNodeData(0, entityId, new vimexp.NodeData { meshId = meshId, skinId = skinId, meshCount = 1 });
            scene.DoneEntity();
            return scene;
        }

        [Fact]
        public void ExportCommitsTheSceneAndItsViewPointIntoTheProject()
        {
            var target = NewImportProject();
            var prj = Open(target);
            var scene = ExportOneMesh(prj);
            var views = new Views(prj);
            views.Add(new SViewPoint5Import { guid = "vp-home", name = "Home", camera = vimexp.Utils.CameraTransformFromSceneBox(scene.bbox, 1.0) });
            prj.planesExp = views;
            Assert.True(scene.Close(false).IsOk);

            Assert.True(prj.Close().IsOk);

            using (var p = ralveto.Project.OpenOrCreate(ProjectReference.MakeFilePath(target.folder), null))
            {
                p.SelectRevisonById(target.revId, false);
                var part = p.Prj5_GetCadPartsByDocId(target.docId).Single();
                // The part's properties location names the scene's property database, kept in the branch folder.
                var item = part.scene_props.Location.items.Single();
                var dbFile = Directory.GetFiles(p.CurrentBranchFolderPath(), item.file_name, SearchOption.AllDirectories).Single();
                using (var db = new SQLite.SQLiteConnection(dbFile))
                    Assert.Contains(db.Table<Attrib>().ToList(), a => a.name == "evvirel_node_type");
                Assert.NotNull(p.GetViewPoint("vp-home"));
            }
        }

        [Fact]
        public void ExportedPropertyIsFoundWhenTheCategoryInternalNameIsIgnored()
        {
            var target = NewImportProject();
            var prj = Open(target);
            var scene = ExportOneMesh(prj);
            Assert.True(scene.Close(false).IsOk);
            Assert.True(prj.Close().IsOk);

            using (var p = ralveto.Project.OpenOrCreate(ProjectReference.MakeFilePath(target.folder), null))
            {
                p.SelectRevisonById(target.revId, false);
                var part = p.Prj5_GetCadPartsByDocId(target.docId).Single();
                var item = part.scene_props.Location.items.Single();
                var dbFile = Directory.GetFiles(p.CurrentBranchFolderPath(), item.file_name, SearchOption.AllDirectories).Single();
                Attrib stored;
                using (var db = new SQLite.SQLiteConnection(dbFile))
                    stored = db.Table<Attrib>().ToList().First(a => a.name == "evvirel_node_type");

                // As a clash rule's both-property ignore looks the attribute up (047 SceneBuilder.ClashRunSteps.cs): by category user name only.
                Assert.True(ralveto.Project.Props5.DBConnection.Open(part, null, false, out var dbc).IsOk);
                using (dbc)
                {
                    var query = new Attrib { category_name = "other", category_display_name = stored.category_display_name, name = stored.name, display_name = stored.display_name };
                    Assert.NotNull(dbc.GetCachedAttrib(query, AttribBase.FlagsEnum.IgnoreCategoryInternalName));
                }
            }
        }

        [Fact]
        public void ExportCancelledThroughItsProgressStopsAndCommitsNothing()
        {
            var target = NewImportProject();
            var prj = Open(target);
            var scene = ExportOneMesh(prj);
            var progress = new ProgressAsyncBase();
            progress.CancelRequest(); // the user pressed Cancel in the export's progress window
            Assert.True(scene.Close(true).IsOk);
            var log = new List<string>();
            Log.WriteLogEventHandler collect = line => { lock (log) log.Add(line); };
            Log.writeLogEvent += collect;
            try { prj.Close(progress); }
            finally { Log.writeLogEvent -= collect; }

            // The property writers were stopped and the log says so; nothing reached the project.
            Assert.Contains(log, l => l.Contains("Cancelling properties store task"));
            using (var p = ralveto.Project.OpenOrCreate(ProjectReference.MakeFilePath(target.folder), null))
            {
                p.SelectRevisonById(target.revId, false);
                Assert.Empty(p.Prj5_GetCadPartsByDocId(target.docId));
            }
        }
    }
}
