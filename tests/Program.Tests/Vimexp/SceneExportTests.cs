// A small model exported through the calls an exporter makes below vimexp.Project
// (Project.SceneStorageDesc -> its own vimexp.Scene with an EntityExport, as 046/048 do), then read back
// through the scene file's layout (trailer -> header -> SceneDef) and the property database's tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using Poly2Tri;
using ralveto.db;
using SQLite;
using vim;
using vim.Vimexp2;
using vimexp;
using Xunit;

namespace Program.Tests.Vimexp
{
    public class SceneExportTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vimexp_" + System.Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        // An exporter's scene and entity export, as the plugins subclass them.
        sealed class TestScene : vimexp.Scene
        {
            public TestScene(vimexp.Project.SceneStorageDesc sc, UnitInfo unitInfo, EntityExport export) : base(sc, unitInfo)
            {
                SetEntityExport(export);
            }
        }

        sealed class TestEntityExport : EntityExport
        {
            public TestEntityExport(EntityStorage storage) : base(storage) { }
            public void ExportElement(int itemId, string category, string name, string value) =>
                AddNativeProperty(itemId, category, null, name, null, value);
        }

        sealed class TestUnitInfo : UnitInfo
        {
            public TestUnitInfo() : base(Units.vim_m) { }
        }

        sealed class FileTexture : SceneTexture
        {
            public FileTexture(string file) { path = file; Id = vimexp.Utils.LongToGUID(42, 7); }
        }

        static vMesh MeshFromTriangles(IEnumerable<(Vector3d a, Vector3d b, Vector3d c)> triangles)
        {
            var mesh = new vMesh();
            var surface = new SurfaceDef { first_face = 0 };
            foreach (var (a, b, c) in triangles)
            {
                foreach (var p in new[] { a, b, c })
                {
                    mesh.Indexes.Add((uint)mesh.Indexes.Count);
                    mesh.AddPoint(p);
                }
                surface.face_count++;
            }
            mesh.data.surfaces.Add(surface);
            mesh.CalculateGuid(0);
            return mesh;
        }

        [Fact]
        public void SmallModelIsWrittenToASceneFileAndAPropertyDatabase()
        {
            Directory.CreateDirectory(dir);
            var texFile = Path.Combine(dir, "brick.png");
            File.WriteAllBytes(texFile, new byte[] { 1, 2, 3, 4, 5 });

            var sc = new vimexp.Project.SceneStorageDesc(dir, "scene-1", "model.ifc");
            var node = new VimedTreeNode { display_name = "model", transform = Transform_d.CreateIdentity(), worldTransform = Transform_d.CreateIdentity() };
            sc.SetNodeData(node, 77, "scene-1");
            var export = new TestEntityExport(sc.EntityStorage);
            var scene = new TestScene(sc, new TestUnitInfo(), export);

            // A material with a texture.
            var texture = new FileTexture(texFile);
            scene.Add(texture);
            var mat = new SceneMaterial();
            mat.data.diffuse_map_id = texture.Id;
            scene.CreateMaterial(mat, "Brick", 0f, new Vector3 { x = 0.8f, y = 0.3f, z = 0.2f });
            Assert.True(scene.IsMaterialTextured(mat.Id));

            // A level.
            scene.Add("grid", new LevelDefCollection { levels = new List<LevelDef> { new LevelDef { name = "Level 1", elevation = 3f, id = "L1" } } }, null);

            // Mesh 1: a quad; mesh 2: a face with a hole, triangulated as the exporters' MeshExport does.
            var quad = MeshFromTriangles(new[] {
                (new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(1, 1, 0)),
                (new Vector3d(0, 0, 0), new Vector3d(1, 1, 0), new Vector3d(0, 1, 0)) });
            var face = new Polygon(new[] { new PolygonPoint(0, 0), new PolygonPoint(10, 0), new PolygonPoint(10, 10), new PolygonPoint(0, 10) });
            face.AddHole(new Polygon(new[] { new PolygonPoint(3, 3), new PolygonPoint(7, 3), new PolygonPoint(7, 7), new PolygonPoint(3, 7) }));
            P2T.Triangulate(face);
            Vector3d V(TriangulationPoint p) => new Vector3d(p.X, p.Y, 5);
            var holed = MeshFromTriangles(face.Triangles.Select(t => (V(t.Points[0]), V(t.Points[1]), V(t.Points[2]))));

            int n = 0;
            foreach (var (mesh, name) in new[] { (quad, "Slab"), (holed, "Wall") })
            {
                scene.StartNode(name, "Element", null, out int entityId);
                export.ExportElement(entityId, "Identity", "Mark", name + "-" + (++n));
                Assert.True(scene.AddBBoxPoint(mesh, Transform_d.CreateIdentity()));
                scene.Add(mesh);
                scene.StoreMeshData(mesh, new List<vimexp.Guid> { mat.Id }, out int meshId, out int skinId);
                scene.AddNodeData(0, entityId, new vimexp.NodeData { meshId = meshId, skinId = skinId, meshCount = 1, transform = Transform_d.CreateIdentity() });
                scene.DoneEntity();
            }

            // A view point made from the scene box, as the exporters make the default one.
            var camera = vimexp.Utils.CameraTransformFromSceneBox(scene.bbox, 1.0);
            Assert.Equal(CameraTransform5.CameraType.FieldOfView, camera.type);

            Assert.True(scene.Close(false).IsOk);
            Assert.True(sc.MeshStorage.Close(false).IsOk);
            sc.EntityStorage.DisposeAsync(CancellationToken.None).GetAwaiter().GetResult();
            sc.NodeDataStorage.Dispose(false);

            // The scene file: the last 8 bytes point at the header, then the version table and the scene definition.
            using (var r = new BinaryReader(File.OpenRead(sc.MeshStorage.FilePath)))
            {
                r.BaseStream.Seek(-8, SeekOrigin.End);
                r.BaseStream.Seek(r.ReadInt64(), SeekOrigin.Begin);
                Assert.Equal("VXP2", new string(r.ReadChars(4)));
                Assert.Equal(2, r.ReadInt32());
                int types = r.ReadInt32();
                r.BaseStream.Seek(types * 4, SeekOrigin.Current);
                var def = SceneDef.Deserialize(r.ReadBytes(r.ReadInt32()));

                Assert.Equal(Units.vim_m, def.units);
                Assert.Equal("Brick", def.materials.Single().name);
                Assert.Equal(texture.Id, def.materials.Single().diffuse_map_id);
                Assert.Equal(texture.Id, def.textures.Single().id);
                Assert.Equal(2, def.mesh_blobs.count);
                r.BaseStream.Seek(def.mesh_blobs.offset, SeekOrigin.Begin);
                var meshes = Enumerable.Range(0, def.mesh_blobs.count).Select(_ => MeshDesc.Deserialize(r.ReadBytes(r.ReadInt32()))).ToList();
                Assert.Equal(new[] { 2, 8 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)).OrderBy(c => c));
            }

            // The property database: each element's property, its hierarchy row and the level.
            using (var db = new SQLiteConnection(sc.EntityStorage.FilePath))
            {
                // The separator moved each attribute's rows into the numbered tables its table_num names.
                var mark = db.Table<Attrib>().Single(a => a.name == "Mark");
                Assert.Equal("Identity", mark.category_name);
                var marks = db.Query<PropRow>(
                    $"SELECT eav.entity_id AS entity_id, v.value AS value FROM EntityAttribValue{mark.table_num} eav " +
                    $"JOIN Value{mark.table_num} v ON v.id = eav.value_id WHERE eav.attrib_id = ?", mark.id);
                Assert.Equal(new[] { "Slab-1", "Wall-2" }, marks.Select(m => m.value).OrderBy(v => v));
                Assert.Equal(2, db.Table<Hierarhy>().Count());
                var levels = db.Table<LevelGridData>().ToList();
                Assert.Equal("Level 1", levels.Single().levels.levels.Single().name);
            }
        }

        [Fact]
        public void AMeshCannotUseAMaterialTheSceneDoesNotHold()
        {
            Directory.CreateDirectory(dir);
            var sc = new vimexp.Project.SceneStorageDesc(dir, "scene-2", "model.ifc");
            sc.SetNodeData(new VimedTreeNode { worldTransform = Transform_d.CreateIdentity() }, 1, "scene-2");
            var scene = new TestScene(sc, new TestUnitInfo(), new TestEntityExport(sc.EntityStorage));
            Assert.Throws<InvalidOperationException>(() => scene.StoreSkinData(new List<vimexp.Guid> { vimexp.Utils.LongToGUID(5) }, out _));
            // A scene without meshes leaves no scene file behind.
            Assert.False(sc.MeshStorage.Close(false).IsOk);
            Assert.False(File.Exists(sc.MeshStorage.FilePath));
            sc.EntityStorage.DisposeAsync(CancellationToken.None).GetAwaiter().GetResult();
            sc.NodeDataStorage.Dispose(false);
        }

        [Fact]
        public void ACancelledSceneLeavesNoSceneFileBehind()
        {
            Directory.CreateDirectory(dir);
            var sc = new vimexp.Project.SceneStorageDesc(dir, "scene-3", "model.ifc");
            sc.SetNodeData(new VimedTreeNode { worldTransform = Transform_d.CreateIdentity() }, 1, "scene-3");
            var scene = new TestScene(sc, new TestUnitInfo(), new TestEntityExport(sc.EntityStorage));
            var mat = scene.CreateMaterial("Concrete", 0f, null);
            var mesh = MeshFromTriangles(new[] { (new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)) });
            scene.StartNode("Slab", "Element", null, out int entityId);
            scene.Add(mesh);
            scene.StoreMeshData(mesh, new List<vimexp.Guid> { mat.Id }, out int meshId, out int skinId);
            scene.AddNodeData(0, entityId, new vimexp.NodeData { meshId = meshId, skinId = skinId, meshCount = 1 });
            scene.DoneEntity();

            // The user cancelled: the scene file, written without its definition, is removed.
            Assert.True(scene.Close(true).IsOk);
            Assert.False(sc.MeshStorage.Close(true).IsOk);
            Assert.False(File.Exists(sc.MeshStorage.FilePath));
            sc.EntityStorage.DisposeAsync(CancellationToken.None).GetAwaiter().GetResult();
            sc.NodeDataStorage.Dispose(true);
        }

        class PropRow
        {
            public int entity_id { get; set; }
            public string value { get; set; }
        }
    }
}
