// Written for 040 (see SceneProcessor.cs): the viewer's scene of a scene part holding a point cloud. 048 stores a scan as
// a mesh of points standing for its scan file (the mesh's sourceFile, read here) placed at the scan's centre; the viewer
// (047's CadPartPointCloud, SceneBuilder.PointCloudTree) reads a cloud as an octree over point_cloud_js.boundingBox:
// 12-byte nodes (address: the child slot of each level, the level, the root bit; the node's fragments; its children,
// placed together), the root first; a node's fragments (FragmentPointCloud3Def, up to three) hold its points, each
// three 32-bit steps of point_cloud_js.scale from the node's box minimum, then its colour (RGBA).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using ralveto;
using vim;

namespace AlvaTec
{
    sealed class PointCloudScene
    {
        /// <summary>The tree's depth (point_cloud_js version "1.7": eight levels below the root).</summary>
        const int MaxLevel = 8;
        const int FragmentPoints = 65535;
        const double Step = 0.001;

        readonly List<(Vector3d at, byte r, byte g, byte b)> points = new List<(Vector3d, byte, byte, byte)>();

        public int Count => points.Count;

        /// <summary>The clouds' points in the scene's axes (the link's coordinate system, as PartScene places meshes).</summary>
        public PointCloudScene(CoordinateSystem coordinateSystem, IEnumerable<(vimexp.MeshDesc mesh, Transform_d place)> clouds)
        {
            var toScene = new Transform_d(CoordinateSystem.BuildTransform(coordinateSystem, out Matrix4 _, out bool _).ToMatrix4(), true, true);
            foreach (var (mesh, place) in clouds)
            {
                if (mesh.pointCloudSource != vimexp.MeshDesc.PointCloudSource.Las || !File.Exists(mesh.sourceFile))
                {
                    Log.Write($"SceneProcessor: point cloud '{mesh.sourceFile}' ({mesh.pointCloudSource}) not read");
                    continue;
                }
                foreach (var (p, r, g, b) in ReadLas(mesh.sourceFile))
                    points.Add((toScene.TransformPoint(place.TransformPoint(p)), r, g, b));
            }
        }

        /// <summary>A LAS file's points (the public header's scale and offset; point formats 0-10), from the centre of its
        /// box as 048 places the scan; colour from the formats' RGB, else the intensity as grey.</summary>
        static IEnumerable<(Vector3d, byte, byte, byte)> ReadLas(string file)
        {
            using var reader = new BinaryReader(File.OpenRead(file));
            var h = reader.ReadBytes(375);
            double D(int at) => BitConverter.ToDouble(h, at);
            var format = h[104] & 0x3f;
            int length = BitConverter.ToUInt16(h, 105);
            long count = BitConverter.ToUInt32(h, 107);
            if (count == 0 && h.Length >= 255 && h[24] == 1 && h[25] >= 4)
                count = (long)BitConverter.ToUInt64(h, 247);
            var centre = new Vector3d((D(179) + D(187)) / 2, (D(195) + D(203)) / 2, (D(211) + D(219)) / 2);
            var rgb = format == 2 ? 20 : format == 3 || format == 5 ? 28 : format == 7 || format == 8 || format == 10 ? 30 : -1;
            reader.BaseStream.Position = BitConverter.ToUInt32(h, 96);
            for (long i = 0; i < count; i++)
            {
                var record = reader.ReadBytes(length);
                if (record.Length < length || length < 20)
                    yield break;
                var p = new Vector3d(BitConverter.ToInt32(record, 0) * D(131) + D(155) - centre.x,
                    BitConverter.ToInt32(record, 4) * D(139) + D(163) - centre.y, BitConverter.ToInt32(record, 8) * D(147) + D(171) - centre.z);
                if (rgb >= 0 && rgb + 6 <= length)
                    yield return (p, record[rgb + 1], record[rgb + 3], record[rgb + 5]);
                else
                    yield return (p, record[13], record[13], record[13]);
            }
        }

        /// <summary>The part's scene3 and its blob in the part's folder: the points, the fragments, the tree.</summary>
        public void Write(string folder)
        {
            var min = points.Select(p => p.at).Aggregate((a, b) => new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)));
            var max = points.Select(p => p.at).Aggregate((a, b) => new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)));
            var blob = new MemoryStream();
            var writer = new BinaryWriter(blob);
            var fragments = new List<FragmentPointCloud3Def>();
            // breadth first, so that a node's children lie together; the root's address holds only its root bit
            var nodes = new List<uint[]> { new uint[] { 1u << (3 * MaxLevel + 3), 0, 0 } };
            var queue = new Queue<(int node, List<int> members, Vector3d min, Vector3d max, int depth)>();
            queue.Enqueue((0, Enumerable.Range(0, points.Count).ToList(), min, max, 0));
            while (queue.Count > 0)
            {
                var (node, members, lo, hi, depth) = queue.Dequeue();
                if (members.Count <= 3 * FragmentPoints || depth == MaxLevel)
                {
                    var parts = (members.Count + FragmentPoints - 1) / FragmentPoints;
                    var size = (members.Count + Math.Min(parts, 3) - 1) / Math.Min(parts, 3);
                    nodes[node][1] = (uint)fragments.Count | (uint)Math.Min(parts, 3) << 26;
                    for (var first = 0; first < members.Count; first += size)
                    {
                        var at = blob.Position;
                        foreach (var i in members.Skip(first).Take(size))
                        {
                            var (p, r, g, b) = points[i];
                            writer.Write((int)Math.Round((p.x - lo.x) / Step));
                            writer.Write((int)Math.Round((p.y - lo.y) / Step));
                            writer.Write((int)Math.Round((p.z - lo.z) / Step));
                            writer.Write(new[] { r, g, b, (byte)255 });
                        }
                        writer.Flush();
                        fragments.Add(new FragmentPointCloud3Def
                        {
                            storage = new Storage3Def { blob_index = 0, offset = at, lenght = blob.Position - at, format = 1 },
                            verticesCount = Math.Min(size, members.Count - first),
                            node_address = nodes[node][0],
                        });
                    }
                    continue;
                }
                // the eight halves (GetChildAABB's slot: 1 the upper z, 2 the upper y, 4 the upper x) that hold points
                var mid = new Vector3d((lo.x + hi.x) / 2, (lo.y + hi.y) / 2, (lo.z + hi.z) / 2);
                var children = members.GroupBy(i => (points[i].at.z > mid.z ? 1 : 0) | (points[i].at.y > mid.y ? 2 : 0) | (points[i].at.x > mid.x ? 4 : 0)).OrderBy(c => c.Key).ToList();
                nodes[node][2] = (uint)nodes.Count | (uint)(children.Count & 7) << 24;
                var path = depth == 0 ? 0 : nodes[node][0] & ((1u << 3 * depth) - 1);
                foreach (var child in children)
                {
                    int s = child.Key;
                    nodes.Add(new uint[] { path | (uint)s << 3 * depth | (uint)depth << 3 * MaxLevel, 0, 0 });
                    queue.Enqueue((nodes.Count - 1, child.ToList(),
                        new Vector3d((s & 4) != 0 ? mid.x : lo.x, (s & 2) != 0 ? mid.y : lo.y, (s & 1) != 0 ? mid.z : lo.z),
                        new Vector3d((s & 4) != 0 ? hi.x : mid.x, (s & 2) != 0 ? hi.y : mid.y, (s & 1) != 0 ? hi.z : mid.z), depth + 1));
                }
            }

            var scene = FolderStorage3.Create(Path.Combine(folder, vim.Storage.Scene3FileName), false).scene3Def;
            scene.blobs.Add(new Blob3Def { path = PartScene.BlobName });
            scene.scene_box = new List<double> { 0, 0, 0, Math.Max(-min.x, max.x), Math.Max(-min.y, max.y), Math.Max(-min.z, max.z) };
            scene.fragments.Add(PartScene.Records(blob, fragments));
            var treeAt = blob.Position;
            foreach (var n in nodes.SelectMany(n => n))
                writer.Write(n);
            writer.Flush();
            scene.trees.Add(new Storage3Def { blob_index = 0, offset = treeAt, lenght = blob.Position - treeAt });
            var bytes = blob.ToArray();
            var hash = new ralveto.Hash.Fnv1AHash32();
            foreach (var b in bytes)
                hash.Add(b);
            scene.point_cloud_js = new PointCloudJS
            {
                version = "1.7",
                boundingBox = new List<double> { min.x, min.y, min.z, max.x, max.y, max.z },
                pointAttributes = new List<PointCloudJS.PointAttribute> { PointCloudJS.PointAttribute.POSITION_CARTESIAN, PointCloudJS.PointAttribute.COLOR_PACKED },
                scale = Step,
                hierarchyStepSize = MaxLevel + 1,
                numAccepted = points.Count,
                content_hash = (uint)hash.Get(),
            };
            File.WriteAllBytes(Path.Combine(folder, PartScene.BlobName), bytes);
            File.WriteAllBytes(Path.Combine(folder, vim.Storage.Scene3FileName), Scene3Def.SerializeToBytes(scene));
        }
    }
}
