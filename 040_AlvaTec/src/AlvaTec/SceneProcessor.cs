// Written for 040: the scene processor's work on an import (AppSPMaster.Import). In the import revision 002's writer
// left, for the document, its link and node-tree contents (LinkLocation, LinkVimeds) and, in each scene part's folder,
// the property database (.db: node tree, properties), the node data (.db_vimexp: NodeData with their mesh instances,
// skins and transforms, NodeInstance per entity, NodeMeshInstance) and the meshes (.vimexp: indices, positions and UVs of
// each mesh, its surfaces, the materials, the material linkers and the materials' texture images). From them it writes
// what the viewer and the IFC export read (033's CadPart, 047's SceneBuilder): the cad's link and property contents,
// and per part the scene definition (scene3) with its blob (materials, fragments with the exported geometry, objects,
// the objects' tree) and its textures' blob, the entity -> object rows (EntityObject) and the part's scene definition,
// items and textures contents. The scheduler's move to the viewer revision carries them there (MoveImportToViewer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using amazon.lib;
using ralveto;
using ralveto.db;
using vim;

namespace AlvaTec
{
    sealed class SceneProcessor : Project
    {
        SceneProcessor(string path) : base(path) { }

        public static SceneProcessor Open(string path)
        {
            var project = new SceneProcessor(path);
            project.openFolderStorage(null, false);
            return project;
        }

        /// <summary>The cad's viewer contents and each of its scene parts' viewer scene; how many objects were written.
        /// A document with nothing exported (no link contents) has nothing to process.</summary>
        public ResultInfo Process(Cad cad, out int objects)
        {
            objects = 0;
            var link = queryDocumentExistLocation(cad.id, DocumentContentType.LinkLocation);
            var nodes = queryDocumentExistLocation(cad.id, DocumentContentType.LinkVimeds);
            if (link?.location == null || nodes?.location == null)
            {
                Log.Write($"SceneProcessor: document {cad.id} holds no exported scene");
                return ResultInfo.Ok;
            }
            var revision = currentProjectRev.id;
            var res = try_transaction_commit(dbc =>
            {
                Replace(dbc, new DocumentContent { document_id = cad.id, type = DocumentContentType.link, project_revision_id = revision }, link.location);
                Replace(dbc, new DocumentContent { document_id = cad.id, type = DocumentContentType.property, project_revision_id = revision }, nodes.location);
                return ResultInfo.Ok;
            });
            if (!res.IsOk)
                return res;
            var coordinateSystem = LinkLocation.Deserialize(link.location).coordinate_system;
            var branch = CurrentBranchFolderPath();
            foreach (var part in Prj5_GetCadPartsByDocId(cad.id))
            {
                var propsPath = part.scene_props?.FullLocalPathByIndex(0);
                var folder = propsPath == null ? null : Path.GetDirectoryName(propsPath);
                if (folder == null || !Directory.Exists(folder))
                    continue;
                var meshesFile = Directory.GetFiles(folder, "*." + vim.Vimexp2.Saver.FileExtension).FirstOrDefault();
                var nodesFile = Directory.GetFiles(folder, "*." + vimexp.NodeDataStorage.FileExtension).FirstOrDefault();
                if (meshesFile == null || nodesFile == null)
                    continue;
                var scene = new PartScene(coordinateSystem);
                scene.Read(meshesFile, nodesFile);
                if (!WritePointCloud(scene, coordinateSystem, folder))
                    scene.Write(folder, propsPath);
                objects += scene.ObjectsCount;

                CadPartLocation Items(string file)
                {
                    var location = CadPartLocation.CreateEmpty(part.scene_props.Location.folder);
                    var item = ralveto.Utils.LocalItemLocation(absoluteLocalPath: Path.Combine(folder, file), branchFolderPath: branch);
                    item.file_name = Path.GetFileName(item.file_name);
                    location.items.Add(item);
                    return location;
                }
                res = try_transaction_commit(dbc =>
                {
                    Replace(dbc, new DocumentPartContent { document_part_id = part.part_id, type = DocumentContentType.cad_part_scene_definition, project_revision_id = revision },
                        CadPartLocation.SerializeToBytes(Items(vim.Storage.Scene3FileName)));
                    Replace(dbc, new DocumentPartContent { document_part_id = part.part_id, type = DocumentContentType.cad_part_scene_items, project_revision_id = revision },
                        CadPartLocation.SerializeToBytes(Items(PartScene.BlobName)));
                    if (scene.TexturesWritten)
                        Replace(dbc, new DocumentPartContent { document_part_id = part.part_id, type = DocumentContentType.cad_part_scene_texs, project_revision_id = revision },
                            CadPartLocation.SerializeToBytes(Items(PartScene.TexturesBlobName)));
                    return ResultInfo.Ok;
                });
                if (!res.IsOk)
                    return res;
            }
            return ResultInfo.Ok;
        }

        /// <summary>A part of point clouds alone written as the viewer's point cloud scene; false for any other part.</summary>
        static bool WritePointCloud(PartScene scene, CoordinateSystem coordinateSystem, string folder)
        {
            if (scene.ObjectsCount > 0 || scene.PointClouds.Count == 0)
                return false;
            var cloud = new PointCloudScene(coordinateSystem, scene.PointClouds);
            if (cloud.Count == 0)
                return false;
            cloud.Write(folder);
            return true;
        }

        /// <summary>The content in place of one this revision already holds of its type (a repeated import).</summary>
        static void Replace(SQLite.SQLiteConnection dbc, ContentLocation content, byte[] location)
        {
            if (content is DocumentPartContent part)
                foreach (var old in dbc.Table<DocumentPartContent>().Where(r => r.document_part_id == part.document_part_id && r.project_revision_id == part.project_revision_id && r.type == part.type).ToList())
                    Delete(dbc, old);
            else if (content is DocumentContent doc)
                foreach (var old in dbc.Table<DocumentContent>().Where(r => r.document_id == doc.document_id && r.project_revision_id == doc.project_revision_id && r.type == doc.type).ToList())
                    Delete(dbc, old);
            Insert(dbc, content, Guid.NewGuid().ToString("N"), location);
        }
    }

    /// <summary>One scene part: 002's meshes placed by their nodes, written as the viewer's scene.</summary>
    sealed class PartScene
    {
        public const string BlobName = "scene3.bin";
        /// <summary>The standard textures' blob (the scene's second): the images, then their Texture3Def records.</summary>
        public const string TexturesBlobName = "scene3_texs.bin";

        /// <summary>The model's axes to the scene's (the link's coordinate system, as CadPartRegular reads it back).</summary>
        readonly Transform_d toScene;
        readonly bool rightHanded;

        readonly List<Material3Def> materials = new List<Material3Def>();
        /// <summary>The images 002 kept for the materials (the files' bytes) with their sizes and mean colours.</summary>
        readonly List<(byte[] image, int width, int height, Color color)> textures = new List<(byte[], int, int, Color)>();
        public bool TexturesWritten { get; private set; }
        /// <summary>Per entity (in id order) its objects; each object its fragments.</summary>
        readonly SortedDictionary<int, List<SceneObject>> entities = new SortedDictionary<int, List<SceneObject>>();

        public int ObjectsCount => entities.Values.Sum(o => o.Count);

        /// <summary>The meshes of points standing for a scan file (048's point clouds), with their places.</summary>
        public readonly List<(vimexp.MeshDesc mesh, Transform_d place)> PointClouds = new List<(vimexp.MeshDesc, Transform_d)>();

        sealed class SceneObject
        {
            /// <summary>uvs: the vertices' UV0 and UV1 (null where the mesh has none), the fragment's uv1 and uv2.</summary>
            public readonly List<(int material, int topology, List<Vector3d> vertices, List<int> indices, List<(float, float)>[] uvs)> fragments = new List<(int, int, List<Vector3d>, List<int>, List<(float, float)>[])>();
        }

        public PartScene(CoordinateSystem coordinateSystem)
        {
            var cs = CoordinateSystem.BuildTransform(coordinateSystem, out Matrix4 _, out rightHanded);
            toScene = new Transform_d(cs.ToMatrix4(), true, true);
        }

        public void Read(string meshesFile, string nodesFile)
        {
            using var stream = File.OpenRead(meshesFile);
            var reader = new BinaryReader(stream);
            // the trailer: where the header chunk is; after it the version table and the scene definition
            stream.Position = stream.Length - 8;
            stream.Position = reader.ReadInt64() + 8;
            var types = reader.ReadInt32();
            stream.Position += types * 4;
            var def = vimexp.SceneDef.Deserialize(reader.ReadBytes(reader.ReadInt32()));
            var meshes = Items(stream, reader, def.mesh_blobs, vimexp.MeshDesc.Deserialize);
            var skins = Items(stream, reader, def.component_blobs, vimexp.Component.Deserialize);

            // each texture: its length, then the file's bytes; an image the decoder can't read is left out
            var textureIndex = new Dictionary<vimexp.Guid, int>();
            foreach (var t in def.textures ?? new List<vimexp.TextureDesc>())
            {
                stream.Position = t.storage.offset;
                var image = reader.ReadBytes((int)reader.ReadInt64());
                StbImageSharp.ImageResult pixels;
                try { pixels = StbImageSharp.ImageResult.FromMemory(image, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
                catch (Exception e) { Log.Write($"SceneProcessor: texture {t.file_name} not read: {e.Message}"); continue; }
                var sum = new double[4];
                for (var i = 0; i < pixels.Data.Length; i++)
                    sum[i % 4] += pixels.Data[i];
                var count = Math.Max(1, pixels.Width * pixels.Height) * 255.0;
                textureIndex[t.id] = textures.Count;
                textures.Add((image, pixels.Width, pixels.Height, new Color((float)(sum[0] / count), (float)(sum[1] / count), (float)(sum[2] / count), (float)(sum[3] / count))));
            }
            int Texture(vimexp.Guid id) => textureIndex.TryGetValue(id, out var index) ? index : -1;

            var materialIndex = new Dictionary<vimexp.Guid, int>();
            foreach (var m in def.materials ?? new List<vimexp.MaterialDesc>())
            {
                materialIndex[m.id] = materials.Count;
                var c = m.diffuse_color;
                var scale = Math.Max(c.x, Math.Max(c.y, c.z)) > 1 ? 1 / 255f : 1f;
                materials.Add(new Material3Def
                {
                    diffuse = new Color(c.x * scale, c.y * scale, c.z * scale, 1 - m.transparency),
                    transparency = m.transparency,
                    glossness = m.glossness,
                    diffuseMap_index = Texture(m.diffuse_map_id),
                    normalMap_index = Texture(m.bump_map_id),
                    angle = m.angle,
                    offset = new Vector2f { x = m.offset.x, y = m.offset.y },
                    scale = new Vector2f { x = m.scale.x, y = m.scale.y },
                });
            }
            if (materials.Count == 0)
                materials.Add(new Material3Def { diffuse = new Color(0.8f, 0.8f, 0.8f), diffuseMap_index = -1, normalMap_index = -1 });

            using var db = new SQLite.SQLiteConnection(nodesFile, SQLite.SQLiteOpenFlags.ReadOnly);
            var nodeData = db.Table<NodeData>().ToDictionary(n => n.id);
            var instances = db.Table<NodeInstance>().ToList();
            var meshOfInstance = db.Table<NodeMeshInstance>().ToDictionary(m => m.id, m => m.mesh_id);
            var instanceOf = instances.GroupBy(i => i.id).ToDictionary(g => g.Key, g => g.First());

            Transform_d Own(int id) => nodeData.TryGetValue(id, out var n) && n.transform != null ? Transform_d.Deserialize(n.transform) : null;
            // an instance's place: its parents' (the node data of the instance it was added under) then its own
            Transform_d World(int id, int parent, int depth) =>
                Transform_d.RelToAbs(parent == 0 || depth > 64 ? null : World(parent, instanceOf.TryGetValue(parent, out var p) ? p.parent_id : 0, depth + 1), Own(id));

            foreach (var instance in instances)
            {
                if (!nodeData.TryGetValue(instance.id, out var node) || node.mesh_id == null || !(node.mesh_count > 0))
                    continue;
                var place = Transform_d.RelToAbs(World(instance.id, instance.parent_id, 0),
                    node.geom_transform != null ? Transform_d.Deserialize(node.geom_transform) : null) ?? Transform_d.CreateIdentity();
                var skin = node.skin_id is int s && s >= 0 && s < skins.Count ? skins[s].materials : null;
                for (var k = 0; k < node.mesh_count.Value; k++)
                {
                    if (!meshOfInstance.TryGetValue(node.mesh_id.Value + k, out var meshIndex) || meshIndex < 0 || meshIndex >= meshes.Count)
                        continue;
                    var obj = Place(stream, reader, meshes[meshIndex], place, skin, materialIndex);
                    if (obj == null && meshes[meshIndex].topology == vimexp.MeshDesc.TopologyType.Points && meshes[meshIndex].sourceFile != null)
                        PointClouds.Add((meshes[meshIndex], place));
                    if (obj == null)
                        continue;
                    if (!entities.TryGetValue(instance.entity_id, out var list))
                        entities[instance.entity_id] = list = new List<SceneObject>();
                    list.Add(obj);
                }
            }
        }

        static List<T> Items<T>(Stream stream, BinaryReader reader, vimexp.ObjBlobDef blob, Func<byte[], T> read)
        {
            var items = new List<T>();
            if (blob == null)
                return items;
            stream.Position = blob.offset;
            for (var i = 0; i < blob.count; i++)
                items.Add(read(reader.ReadBytes(reader.ReadInt32())));
            return items;
        }

        /// <summary>A mesh at its place in the model: a fragment per surface (its material), split where the 16-bit
        /// indices run out; null for a mesh of points or without geometry.</summary>
        SceneObject Place(Stream stream, BinaryReader reader, vimexp.MeshDesc mesh, Transform_d place, List<vimexp.Guid> skin, Dictionary<vimexp.Guid, int> materialIndex)
        {
            var (topology, corners) = mesh.topology switch
            {
                vimexp.MeshDesc.TopologyType.Triangles => (Scene3Fragment3Def.Topology.Triangles, 3),
                vimexp.MeshDesc.TopologyType.Lines => (Scene3Fragment3Def.Topology.Lines, 2),
                _ => (Scene3Fragment3Def.Topology.Points, 0),
            };
            if (corners == 0)
                return null;
            stream.Position = mesh.storage.offset;
            var indices = new uint[reader.ReadInt32()];
            for (var i = 0; i < indices.Length; i++)
                indices[i] = reader.ReadUInt32();
            var positions = new Vector3d[reader.ReadInt32() / 3];
            for (var i = 0; i < positions.Length; i++)
                positions[i] = place.TransformPoint(new Vector3d(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            if (indices.Length == 0 || positions.Length == 0)
                return null;
            // after the positions: the colours, then UV0 and UV1 (kept where they are two floats a point)
            float[] Floats() => Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadSingle()).ToArray();
            Floats();
            var uvs = new[] { Floats(), Floats() }.Select(f => f.Length == positions.Length * 2 ? f : null).ToArray();
            (float, float) Uv(int u, uint index) => uvs[u] == null ? default : (uvs[u][2 * index], uvs[u][2 * index + 1]);
            var obj = new SceneObject();

            var surfaces = mesh.surfaces is { Count: > 0 } ? mesh.surfaces.Select(s => (s.first_face, s.face_count)).ToList()
                : new List<(int, int)> { (0, indices.Length / corners) };
            for (var s = 0; s < surfaces.Count; s++)
            {
                var m = mesh.start_material_index + s;
                var material = skin != null && m < skin.Count && materialIndex.TryGetValue(skin[m], out var found) ? found : 0;
                var (first, count) = surfaces[s];
                Dictionary<(double, double, double, (float, float), (float, float)), int> map = null;
                List<Vector3d> vertices = null;
                List<int> fragmentIndices = null;
                List<(float, float)>[] fragmentUvs = null;
                for (var f = first; f < first + count && (f + 1) * corners <= indices.Length; f++)
                {
                    if (map == null || map.Count + corners > ushort.MaxValue)
                    {
                        map = new Dictionary<(double, double, double, (float, float), (float, float)), int>();
                        vertices = new List<Vector3d>();
                        fragmentIndices = new List<int>();
                        fragmentUvs = uvs.Select(u => u == null ? null : new List<(float, float)>()).ToArray();
                        obj.fragments.Add((material, (int)topology, vertices, fragmentIndices, fragmentUvs));
                    }
                    for (var c = 0; c < corners; c++)
                    {
                        var index = indices[f * corners + c];
                        if (index >= positions.Length)
                            continue;
                        // corners at one place with the same UVs are one vertex (the fragment keeps no normals)
                        var p = positions[index];
                        var key = (p.x, p.y, p.z, Uv(0, index), Uv(1, index));
                        if (!map.TryGetValue(key, out var v))
                        {
                            map[key] = v = vertices.Count;
                            vertices.Add(p);
                            for (var u = 0; u < 2; u++)
                                fragmentUvs[u]?.Add(Uv(u, index));
                        }
                        fragmentIndices.Add(v);
                    }
                }
            }
            obj.fragments.RemoveAll(f => f.indices.Count == 0);
            return obj.fragments.Count == 0 ? null : obj;
        }

        static Vector3d Min(Vector3d a, Vector3d b) => new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        static Vector3d Max(Vector3d a, Vector3d b) => new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        static byte[] Bytes<T>(T value) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var buffer = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try { Marshal.StructureToPtr(value, ptr, false); Marshal.Copy(ptr, buffer, 0, size); }
            finally { Marshal.FreeHGlobal(ptr); }
            return buffer;
        }

        internal static Storage3Def Records<T>(Stream blob, IList<T> items, int blobIndex = 0) where T : struct
        {
            var storage = new Storage3Def { blob_index = blobIndex, offset = blob.Position, items_count = items.Count };
            foreach (var item in items) { var b = Bytes(item); blob.Write(b, 0, b.Length); }
            storage.lenght = blob.Position - storage.offset;
            return storage;
        }

        /// <summary>The part's scene3 and its blob in the part's folder, and the entity -> object rows in its property
        /// database. The fragments hold the objects' points in the scene's axes where they stand (the objects'
        /// matrices and the scene's centre are the identity and the origin, as the IFC export and the viewer both
        /// read them back to the model's places); scene_box: the centre, then the extents.</summary>
        public void Write(string folder, string propsPath)
        {
            var objects = entities.Values.SelectMany(o => o).ToList();
            var points = objects.SelectMany(o => o.fragments.SelectMany(f => f.vertices)).Select(p => toScene.TransformPoint(p)).ToList();
            var min = points.Count > 0 ? points.Aggregate(Min) : default;
            var max = points.Count > 0 ? points.Aggregate(Max) : default;

            var blob = new MemoryStream();
            var scene = FolderStorage3.Create(Path.Combine(folder, vim.Storage.Scene3FileName), false).scene3Def;
            scene.blobs.Add(new Blob3Def { path = BlobName });
            scene.scene_box = new List<double> { 0, 0, 0, Math.Max(-min.x, max.x), Math.Max(-min.y, max.y), Math.Max(-min.z, max.z) };
            // the materials the fragments use, in the order they are first used
            var used = objects.SelectMany(o => o.fragments.Select(f => f.material)).Distinct().DefaultIfEmpty(0).ToList();
            var usedMaterials = used.Select(m => materials[m]).ToList();
            // the textures those materials name, in the order they are first named, as the viewer loads the standard
            // ones: SF_TextureRaw, the image file's bytes (TextureMem.Update hands them to LoadImage)
            var usedTextures = usedMaterials.SelectMany(m => new[] { m.diffuseMap_index, m.normalMap_index }).Where(t => t >= 0).Distinct().ToList();
            for (var i = 0; i < usedMaterials.Count; i++)
            {
                var m = usedMaterials[i];
                m.diffuseMap_index = usedTextures.IndexOf(m.diffuseMap_index);
                m.normalMap_index = usedTextures.IndexOf(m.normalMap_index);
                usedMaterials[i] = m;
            }
            scene.materials.Add(Records(blob, usedMaterials));
            TexturesWritten = usedTextures.Count > 0;
            if (TexturesWritten)
            {
                var texs = new MemoryStream();
                var defs = new List<Texture3Def>();
                foreach (var (image, width, height, color) in usedTextures.Select(t => textures[t]))
                {
                    defs.Add(new Texture3Def
                    {
                        storage = new Storage3Def { blob_index = 1, offset = texs.Position, lenght = image.Length, format = (int)Storage3Def.Format.SF_TextureRaw },
                        width = width,
                        height = height,
                        color = color,
                    });
                    texs.Write(image, 0, image.Length);
                }
                scene.blobs.Add(new Blob3Def { path = TexturesBlobName });
                scene.textures.Add(Records(texs, defs, 1));
                File.WriteAllBytes(Path.Combine(folder, TexturesBlobName), texs.ToArray());
            }

            var fragmentCount = objects.Sum(o => o.fragments.Count);
            var fragmentsAt = blob.Position;
            blob.Position += fragmentCount * Marshal.SizeOf(typeof(Fragment3Def));
            var fragments = new List<Fragment3Def>();
            var objectDefs = new List<Object3Def>();
            var boxes = new List<(Vector3 min, Vector3 max)>();
            var writer = new BinaryWriter(blob);
            foreach (var obj in objects)
            {
                objectDefs.Add(new Object3Def
                {
                    matrix = new Matrix4_3 { m00 = 1, m11 = 1, m22 = 1 },
                    fragment_index = fragments.Count,
                    fragment_count = obj.fragments.Count,
                });
                var placed = new List<Vector3d>();
                foreach (var (material, topology, vertices, indices, uvs) in obj.fragments)
                {
                    var at = blob.Position;
                    foreach (var v in vertices)
                    {
                        var p = toScene.TransformPoint(v);
                        placed.Add(p);
                        writer.Write((float)p.x); writer.Write((float)p.y); writer.Write((float)p.z);
                    }
                    // CadPartRegular reads a right-handed scene's triangles with their last two corners swapped
                    for (var i = 0; i < indices.Count; i++)
                        writer.Write((ushort)indices[rightHanded && topology == (int)Scene3Fragment3Def.Topology.Triangles && i % 3 != 0 ? i - i % 3 + 3 - i % 3 : i]);
                    // then the uv1 and uv2 streams the exist bits name (format 1: two floats a vertex)
                    foreach (var (u, v) in uvs.Where(l => l != null).SelectMany(l => l))
                    {
                        writer.Write(u); writer.Write(v);
                    }
                    writer.Flush();
                    fragments.Add(new Fragment3Def
                    {
                        storage = new Storage3Def { blob_index = 0, offset = at, lenght = blob.Position - at, format = 1 },
                        verticesCount = vertices.Count,
                        indicesCount = indices.Count,
                        material_index = used.IndexOf(material),
                        topology = topology,
                        exist = (uvs[0] != null ? (int)Fragment3Def.Exist.Uv1 : 0) | (uvs[1] != null ? (int)Fragment3Def.Exist.Uv2 : 0),
                    });
                }
                var lo = placed.Aggregate(Min);
                var hi = placed.Aggregate(Max);
                boxes.Add((new Vector3((float)lo.x, (float)lo.y, (float)lo.z), new Vector3((float)hi.x, (float)hi.y, (float)hi.z)));
            }
            var end = blob.Position;
            blob.Position = fragmentsAt;
            scene.fragments.Add(Records(blob, fragments));
            blob.Position = end;

            var tree = new ObjectTree(boxes);
            for (var i = 0; i < objectDefs.Count; i++)
            {
                var o = objectDefs[i];
                o.tree_index = tree.LeafNode[i];
                objectDefs[i] = o;
            }
            scene.objs.Add(Records(blob, objectDefs));
            var treeAt = blob.Position;
            tree.Write(writer);
            writer.Flush();
            scene.trees.Add(new Storage3Def { blob_index = 0, offset = treeAt, lenght = blob.Position - treeAt });

            File.WriteAllBytes(Path.Combine(folder, BlobName), blob.ToArray());
            File.WriteAllBytes(Path.Combine(folder, vim.Storage.Scene3FileName), Scene3Def.SerializeToBytes(scene));

            using var db = new SQLite.SQLiteConnection(propsPath);
            db.CreateTable<EntityObject>();
            db.DeleteAll<EntityObject>();
            var index = 0;
            foreach (var entity in entities)
            {
                db.InsertOrReplace(new EntityObject { entity_id = entity.Key, object_idx = index, object_count = entity.Value.Count });
                index += entity.Value.Count;
            }
        }
    }

    /// <summary>The objects' tree the viewer's renderer walks front to back and its clash run's broad phase reads
    /// (047's QuantizedBvh, as it serializes): boxes quantized to 16 bits over the scene's bounds, nodes depth first,
    /// a leaf per object (its index the leaf's triangle index), an internal node holding the negated size of its
    /// subtree; split where the leaves' centres vary most.</summary>
    sealed class ObjectTree
    {
        readonly Vector3 aabbMin, aabbMax, quantization;
        readonly List<(int value, ushort[] min, ushort[] max)> nodes = new List<(int, ushort[], ushort[])>();
        /// <summary>Each object's leaf (Object3Def.tree_index).</summary>
        public readonly int[] LeafNode;

        public ObjectTree(List<(Vector3 min, Vector3 max)> boxes)
        {
            var lo = boxes.Count > 0 ? boxes.Select(b => b.min).Aggregate(Min) : new Vector3();
            var hi = boxes.Count > 0 ? boxes.Select(b => b.max).Aggregate(Max) : new Vector3();
            // bounds enlarged by one (as the viewer's setQuantizationValues), 65533 steps across
            aabbMin = new Vector3(lo.x - 1, lo.y - 1, lo.z - 1);
            aabbMax = new Vector3(hi.x + 1, hi.y + 1, hi.z + 1);
            quantization = new Vector3(65533f / (aabbMax.x - aabbMin.x), 65533f / (aabbMax.y - aabbMin.y), 65533f / (aabbMax.z - aabbMin.z));
            LeafNode = new int[boxes.Count];
            var leaves = Enumerable.Range(0, boxes.Count).Select(i => (index: i, min: Quantize(boxes[i].min, false), max: Quantize(boxes[i].max, true))).ToList();
            if (leaves.Count > 0)
                Build(leaves, 0, leaves.Count);
        }

        static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        ushort[] Quantize(Vector3 point, bool isMax)
        {
            var v = new[] { (point.x - aabbMin.x) * quantization.x, (point.y - aabbMin.y) * quantization.y, (point.z - aabbMin.z) * quantization.z };
            return v.Select(c => isMax ? (ushort)(((ushort)(c + 1f)) | 1) : (ushort)(((ushort)c) & 0xfffe)).ToArray();
        }

        static float Center(List<(int index, ushort[] min, ushort[] max)> leaves, int i, int axis) => (leaves[i].min[axis] + leaves[i].max[axis]) * 0.5f;

        void Build(List<(int index, ushort[] min, ushort[] max)> leaves, int start, int end)
        {
            var first = nodes.Count;
            if (end - start == 1)
            {
                LeafNode[leaves[start].index] = first;
                nodes.Add(leaves[start]);
                return;
            }
            var min = new ushort[] { ushort.MaxValue, ushort.MaxValue, ushort.MaxValue };
            var max = new ushort[3];
            for (var i = start; i < end; i++)
                for (var a = 0; a < 3; a++)
                {
                    min[a] = Math.Min(min[a], leaves[i].min[a]);
                    max[a] = Math.Max(max[a], leaves[i].max[a]);
                }
            nodes.Add((0, min, max));
            var count = end - start;
            var means = new float[3];
            var variance = new float[3];
            for (var a = 0; a < 3; a++)
            {
                for (var i = start; i < end; i++) means[a] += Center(leaves, i, a) / count;
                for (var i = start; i < end; i++) variance[a] += (Center(leaves, i, a) - means[a]) * (Center(leaves, i, a) - means[a]);
            }
            var axis = variance[0] >= variance[1] && variance[0] >= variance[2] ? 0 : variance[1] >= variance[2] ? 1 : 2;
            var split = start;
            for (var i = start; i < end; i++)
                if (Center(leaves, i, axis) > means[axis])
                {
                    (leaves[i], leaves[split]) = (leaves[split], leaves[i]);
                    split++;
                }
            var balanced = count / 3;
            if (split <= start + balanced || split >= end - 1 - balanced)
                split = start + count / 2;
            Build(leaves, start, split);
            Build(leaves, split, end);
            nodes[first] = (-(nodes.Count - first), min, max);
        }

        public void Write(BinaryWriter writer)
        {
            foreach (var v in new[] { aabbMin, aabbMax, quantization })
            {
                writer.Write(v.x); writer.Write(v.y); writer.Write(v.z);
            }
            writer.Write(nodes.Count);
            foreach (var (value, min, max) in nodes)
            {
                writer.Write(value);
                foreach (var c in min) writer.Write(c);
                foreach (var c in max) writer.Write(c);
            }
            // the reader's 16 spare bytes
            writer.Write(new byte[16]);
        }
    }
}
