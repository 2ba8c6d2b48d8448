// Stands in for the scene processor's output (the editor app the scheduler launches after an import,
// 020 Step40/Step45, is not in the tree) for the import an importer wrote through 002: in the import revision
// the cad's link (002's LinkLocation content) and node-tree properties (002's LinkVimeds content) as the cad
// contents the viewer side reads (link, property); then, once the import is moved to the viewer revision, for
// each cad part a viewer scene (scene3 definition and one blob with the materials, fragments and objects
// records 033's CadPart reads) with one box per geometry entity of the part's property database, the
// entity -> object rows (EntityObject), and the part's scene-definition location.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ralveto;
using ralveto.db;
using vim;

namespace Program.Tests.Ifc
{
    sealed class SceneProcessorOutput : Project
    {
        SceneProcessorOutput(string path) : base(path) { }
        static byte[] Bytes<T>(T value) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var buffer = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try { Marshal.StructureToPtr(value, ptr, false); Marshal.Copy(ptr, buffer, 0, size); }
            finally { Marshal.FreeHGlobal(ptr); }
            return buffer;
        }

        static Storage3Def Records<T>(MemoryStream blob, IList<T> items) where T : struct
        {
            var storage = new Storage3Def { blob_index = 0, offset = blob.Position, items_count = items.Count };
            foreach (var item in items) { var b = Bytes(item); blob.Write(b, 0, b.Length); }
            storage.lenght = blob.Position - storage.offset;
            return storage;
        }

        /// <summary>A unit box at (x, 0, 0) for each geometry entity; returns how many objects were written.</summary>
        /// <summary>The import revision gets the cad contents, is moved to the viewer revision (the scheduler's
        /// Step50 done locally), and there each cad part gets its scene; returns how many objects were written.</summary>
        public static int Write(Project importer, int cadId)
        {
            var importRevision = importer.currentProjectRev.id;
            using (var project = new SceneProcessorOutput(importer.GetProjectReference().FilePath))
            {
                project.openFolderStorage(null, false);
                project.Prj4_SelectRevisonById(importRevision);
                var r = project.try_transaction_commit(dbc =>
                {
                    var link = project.queryDocumentExistLocation(cadId, DocumentContentType.LinkLocation);
                    var nodes = project.queryDocumentExistLocation(cadId, DocumentContentType.LinkVimeds);
                    if (link?.location == null || nodes?.location == null)
                        return new amazon.lib.ResultInfo(amazon.lib.Result.NoScenes);
                    Insert(dbc, new DocumentContent { document_id = cadId, type = DocumentContentType.link, project_revision_id = project.currentProjectRev.id }, Guid.NewGuid().ToString("N"), link.location);
                    Insert(dbc, new DocumentContent { document_id = cadId, type = DocumentContentType.property, project_revision_id = project.currentProjectRev.id }, Guid.NewGuid().ToString("N"), nodes.location);
                    return amazon.lib.ResultInfo.Ok;
                });
                if (!r.IsOk) throw new InvalidOperationException("no cad links: " + r);
            }
            var moved = importer.MoveImportToViewer(new MoveImportToViewerArgs { import_revision_id = importRevision, imported_cad_id = cadId }, false);
            if (!moved.IsOk) throw new InvalidOperationException("move to viewer: " + moved);
            using (var project = new SceneProcessorOutput(importer.GetProjectReference().FilePath))
            {
                project.openFolderStorage(null, false);
                project.Prj4_selectViewerRevision();
                return project.WriteScenes(cadId);
            }
        }

        int WriteScenes(int cadId)
        {
            var project = this;
            var branch = project.CurrentBranchFolderPath();
            var written = 0;
            foreach (var part in project.Prj5_GetCadPartsByDocId(cadId))
            {
                var propsPath = part.scene_props.FullLocalPathByIndex(0);
                var folder = Path.GetDirectoryName(propsPath);
                List<int> entities;
                using (var db = new SQLite.SQLiteConnection(propsPath))
                {
                    // leaves of the node tree (nested sets: right == id) are the entities with geometry
                    entities = db.Table<Hierarhy>().ToList().Where(h => h.right == h.id && h.id != 0).Select(h => h.id).ToList();
                    db.CreateTable<EntityObject>();
                    for (var i = 0; i < entities.Count; i++)
                        db.InsertOrReplace(new EntityObject { entity_id = entities[i], object_idx = i, object_count = 1 });
                }

                var blob = new MemoryStream();
                var scene = FolderStorage3.Create(Path.Combine(folder, "scene3"), false).scene3Def;
                scene.blobs.Add(new Blob3Def { path = "scene3.bin" });
                scene.scene_box = new List<double> { 0, 0, 0, entities.Count, 1, 1 };
                scene.materials.Add(Records(blob, new[] { new Material3Def { diffuse = new Color { r = 0.8f, g = 0.2f, b = 0.2f, a = 1 }, diffuseMap_index = -1, normalMap_index = -1 } }));
                var fragments = new List<Fragment3Def>();
                var geometry = new List<(long offset, byte[] data)>();
                var objects = new List<Object3Def>();
                for (var i = 0; i < entities.Count; i++)
                {
                    var data = new MemoryStream();
                    var w = new BinaryWriter(data);
                    foreach (var v in new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) })
                    { w.Write((float)(v.Item1 + 2 * i)); w.Write((float)v.Item2); w.Write((float)v.Item3); }
                    foreach (var t in new ushort[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 })
                        w.Write(t);
                    w.Flush();
                    fragments.Add(new Fragment3Def { storage = new Storage3Def { blob_index = 0, format = 1, lenght = data.Length }, verticesCount = 8, indicesCount = 36 });
                    geometry.Add((0, data.ToArray()));
                    objects.Add(new Object3Def { matrix = new Matrix4_3 { m00 = 1, m11 = 1, m22 = 1 }, fragment_index = i, fragment_count = 1 });
                }
                // fragment records first (their storage offsets are set once the geometry follows them)
                var fragmentsAt = blob.Position;
                scene.fragments.Add(Records(blob, fragments));
                for (var i = 0; i < fragments.Count; i++)
                {
                    var f = fragments[i];
                    f.storage.offset = blob.Position;
                    fragments[i] = f;
                    blob.Write(geometry[i].data, 0, geometry[i].data.Length);
                }
                var end = blob.Position;
                blob.Position = fragmentsAt;
                Records(blob, fragments);
                blob.Position = end;
                scene.objs.Add(Records(blob, objects));
                File.WriteAllBytes(Path.Combine(folder, "scene3.bin"), blob.ToArray());
                File.WriteAllBytes(Path.Combine(folder, "scene3"), Scene3Def.SerializeToBytes(scene));

                var definition = CadPartLocation.CreateEmpty(part.scene_props.Location.folder);
                var item = ralveto.Utils.LocalItemLocation(absoluteLocalPath: Path.Combine(folder, "scene3"), branchFolderPath: branch);
                item.file_name = Path.GetFileName(item.file_name);
                definition.items.Add(item);
                project.try_transaction_commit(dbc =>
                {
                    Insert(dbc, new DocumentPartContent { document_part_id = part.part_id, type = DocumentContentType.cad_part_scene_definition, project_revision_id = project.currentProjectRev.id }, Guid.NewGuid().ToString("N"), CadPartLocation.SerializeToBytes(definition));
                    return amazon.lib.ResultInfo.Ok;
                });
                written += entities.Count;
            }
            return written;
        }
    }
}
