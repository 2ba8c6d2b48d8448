/*
 * Supplies the pieces the OBJ and point-cloud imports build on. A point-cloud loader queries a
 * native reader and stores a point mesh per 64,000-point part. Material and texture types are
 * filled from tokenized lines. A Mesh turns face lines into triangles where each corner becomes
 * its own vertex. Positions, normals and texture coordinates live in static lists shared by every
 * Mesh instance, so face indices resolve against everything read since the last Mesh built with
 * clearing enabled. Faces with more than three corners are flattened onto their plane and
 * triangulated with Poly2Tri, and AddSurface and Check cut the triangle stream into surfaces by
 * face count.
 */
using amazon.lib;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using ralveto;
using static ralveto.Utils;
using vim;
using vim.Vimexp2;
using vimexp;
using Matrix3x3d = ralveto.Matrix3x3d;
namespace MellaLor
{
    class ImportRCP
    {
        /// <summary>
        /// Returns false with a default Vector3d center and zero size when the native query reports
        /// a nonzero status; otherwise the center comes from the three-element array the reader
        /// fills.
        /// </summary>
        internal static bool GetSceneInfo(string path, out Vector3d vCenter, out ulong sizeOnDisk)
        {
            sizeOnDisk = 0;
            double[] center = new double[3];
            ulong partNum = 0;
            ulong pointCount = 0;

            // The reader's fourth argument is the project size on disk, so it lands in pointCount
            // here; partNum gets the point count.
            if (NativeMethods.getProjectInfo(path, center, ref partNum, ref pointCount) != 0)
            {
                vCenter = new Vector3d();
                return false;
            }

            // sizeOnDisk is the project's byte size from the reader.
            sizeOnDisk = pointCount;
            vCenter = new Vector3d(center[0], center[1], center[2]);
            return true;
        }
        /// <summary>
        /// Builds a point-topology mesh holding three fixed points along the z axis as one face,
        /// with the source file, part number and reader kind recorded in mesh.data.
        /// </summary>
        internal static Mesh createPointMesh(string file_path, int part_index, MeshDesc.PointCloudSource src)
        {
            // Passing true replaces the static position, normal and UV lists shared by all Mesh
            // instances, so indices into vertices read before this no longer resolve.
            Mesh mesh = new Mesh(true);
            mesh.data.topology = MeshDesc.TopologyType.Points;

            // first_face is Indexes.Count / 3, which is 0 on this fresh mesh; the three indices
            // and points below form that single face.
            SurfaceDef surface = new SurfaceDef() { first_face = mesh.Indexes.Count / 3 };
            mesh.Indexes.Add(0);
            mesh.Indexes.Add(1);
            mesh.Indexes.Add(2);
            mesh.AddPoint(0, 0, 1.0);
            mesh.AddPoint(0, 0, 2.0);
            mesh.AddPoint(0, 0, 3.0);
            surface.face_count = 1;
            mesh.data.surfaces.Add(surface);

            mesh.data.sourceFile = file_path;
            mesh.data.partIndex = part_index;
            mesh.data.pointCloudSource = src;
            return mesh;
        }
        /// <summary>
        /// Builds one point-cloud node from the project's point count and center. A nonzero native
        /// status gives UnexpectedError, and zero points gives NoData, both before any node is
        /// started. Any exception is logged and converted into the returned result.
        /// </summary>
        internal static ResultInfo Load(string path, Scene scene, Evvirel.ProgressBar pb)
        {
            try
            {
                scene.ParseMatLib("empty");
                var material = new vim.Vimexp2.vMaterialLinker();

                double[] center = new double[3];
                ulong pointCount = 0;
                ulong partNum = 0;

                // Here the third argument receives the value checked for zero and used as the loop
                // bound.
                if (NativeMethods.getProjectInfo(path, center, ref pointCount, ref partNum) != 0)
                {
                    return new ResultInfo(Result.UnexpectedError, "getProjectInfo failed");
                }
                if (pointCount == 0)
                {
                    return new ResultInfo(Result.NoData, "no points at file");
                }
                
                ulong remainingPoints = 0;
                var vCenter = new Vector3d(center[0], center[1], center[2]);

                string pointAttribName = PellaTia.Resources.PointCloudCategory;

                var elem_info = new ElementInfo(ElementInfo.Flags.None);
                scene.StartPointCloud("Scan", out elem_info.entityId);

                // All parts share one node whose transform translates by the project center; a
                // center of (10, 20, 5) moves the node by exactly that vector.
                var node_data = new NodeData {transform = Transform_d.CreateTranslation(vCenter.x, vCenter.y, vCenter.z)};
                int part_index = 0;
                // One mesh per 64,000 points, counted up from zero. For 150,000 points, parts 0, 1
                // and 2 are stored as remainingPoints goes 0, 64,000, 128,000, and the loop ends
                // at 192,000.
                while (remainingPoints < pointCount)
                {
                    Mesh mesh = createPointMesh(path, part_index, MeshDesc.PointCloudSource.Recap);
                    scene.StoreMesh(mesh, material, ref node_data);
                    // With loadRecapToVimexp at 0 the loop stops after part 0, so only one mesh is
                    // stored whatever the point count.
                    if (GlobalConfig.SettingsInstance.loadRecapToVimexp == 0) break;
                    remainingPoints += 64 * 1000;
                    part_index++;
                }
                // DoneNode closes the point-cloud entity started above, whose id went into
                // elem_info; the total point count is recorded in the stats afterwards.
                scene.DoneNode(elem_info, node_data);
                scene.stats.geom.points = pointCount;
            }
            catch (Exception e)
            {
                Log.WriteError("LoadRCP", e);
                return ResultInfo.FromException(e, "LoadRCP");
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Failures are only logged, so the preview never changes the import result; at most one
        /// .jpg entry is written because the loop breaks after the first match.
        /// </summary>
        internal static void ExtractPreview(vimexp.Project prj, string obj_file_path, string outDir)
        {
            try
            {
                ZipArchive z = new(new MemoryStream());
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    if (e.FullName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var ss = e.Open())
                        {
                            prj.WritePreview(ss);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("FAILED to create preview : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Describes a texture by path. Its Id is set only when a file exists at that path, as a GUID
    /// built from the path string's hash code, so equal paths get equal Ids within one run.
    /// </summary>
    public class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            if (File.Exists(path))
            {
                Id = vimexp.Utils.IntToGUID(path.GetHashCode());
            }
        }
    }

    /// <summary>
    /// Material filled from tokenized lines where words[0] is the keyword and the values follow it.
    /// </summary>
    class Materilal : SceneMaterial
    {
        /// <summary>
        /// Scratch values for parsing; float.TryParse writes 0 into them when a token does not
        /// parse.
        /// </summary>
        float f;
        float _x, _y, _z;
        /// <summary>
        /// words[1] becomes the name, so only the first token after the keyword is used; a line
        /// without it throws here, and this constructor does not catch it.
        /// </summary>
        public Materilal(string[] words)
        {
            data.name = words[1];
        }
        /// <summary>
        /// Fallback material: white diffuse color, named "default".
        /// </summary>
        public Materilal()
        {
            data.diffuse_color = new vim.Vector3() { x = 1, y = 1, z = 1 };
            data.name = "default";
        }
        public void SetTransparency(string[] words, bool isInverse)
        {
            try
            {
                // NumberStyles.Currency accepts signs, a decimal point and group separators but
                // not exponents, so a value such as 1e-1 fails and f becomes 0.
                float.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out f);
                // Example: with isInverse false, 0.25 gives 0.75 and 0 gives 1. The result 1 is
                // then reset to 0, as is a read value of 1 when isInverse is true.
                data.transparency = isInverse ? f : (1 - f);
                if (data.transparency == 1) data.transparency = 0;
            }
            catch (Exception ex)
            {
                Log.WriteOnce("Exception at SetTransparency : (" + ex.Message + ")");
            }
        }
        /// <summary>
        /// Reads three components from words[1..3] into the diffuse or specular color, unclamped. A
        /// line with fewer than three values throws on the missing token, is logged once, and
        /// leaves the color unchanged.
        /// </summary>
        public void SetColor(string[] words, bool isDiffuse)
        {
            try
            {
                float.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                float.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                float.TryParse(words[3], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _z);
                if (isDiffuse)
                {
                    data.diffuse_color = new vim.Vector3() { x = _x, y = _y, z = _z };
                }
                else
                {
                    data.specular_color = new vim.Vector3() { x = _x, y = _y, z = _z };
                }
            }
            catch (Exception ex)
            {
                Log.WriteOnce("Exception at SetColor : (" + ex.Message + ")");
            }
        }
        public void SetTextureMap(string[] words, bool isDiffuseMap, bool isAlpha, Scene scene)
        {
            try
            {
                string _tpath = "";
                // Rejoins every token after the keyword with single spaces, so a file name
                // containing spaces survives tokenizing; runs of spaces collapse to one.
                for (int i = 1; i < words.Length; i++)
                {
                    _tpath += words[i];
                    if (i < words.Length - 1) _tpath += " ";
                }
                // Relative names resolve against the OBJ file's folder; Path.Combine returns an
                // already rooted name unchanged.
                var desc = new TextureDesc(Path.Combine(Path.GetDirectoryName(scene.file_name), _tpath));
                // An Id still equal to Guid.Empty means no file was found at the path, and the map
                // is not assigned or added to the scene.
                if (desc.Id != System.Guid.Empty)
                {
                    // A diffuse map also forces the diffuse color to white; any other map kind is
                    // stored as the bump map.
                    if (isDiffuseMap)
                    {
                        data.diffuse_color = new vim.Vector3() { x = 1, y = 1, z = 1 };
                        data.diffuse_map_id = desc.Id;
                    }
                    else
                    {
                        data.bump_map_id = desc.Id;
                    }

                    data.scale = new Vector2() { x = 1, y = 1 };
                    scene.Add(desc);
                }

                // Alpha handling does not depend on the texture being found: the material gets
                // alpha testing and transparency 0 even when the file is missing.
                if (isAlpha)
                {
                    data.alpha_test = true;
                    data.transparency = 0;
                }
            }
            catch (Exception ex)
            {
                Log.WriteOnce("Exception at SetTextureMap : (" + ex.Message + ")");
            }
        }
    }

    /// <summary>
    /// Every corner of every face is appended as a new vertex whose index equals its place in
    /// Indexes, so Positions.Count / 3 is the face count that AddSurface and Check use.
    /// </summary>
    public class Mesh : vMesh
    {
        /// <summary>
        /// _x, _y, _z and index are scratch fields reused by each parse method.
        /// </summary>
        double _x, _y, _z;
        int index;
        SurfaceDef current_surface;
        static System.Collections.Generic.List<Vector3d> cache_Positions = new();
        static System.Collections.Generic.List<Vector3d> cache_Normals = new();
        static System.Collections.Generic.List<Vector2> cache_UVS = new();
        public bool isCorrect { get; private set; } = false;
        /// <summary>
        /// Passing false keeps the shared lists, so a new mesh can keep indexing vertices read
        /// while an earlier mesh was current.
        /// </summary>
        public Mesh(bool clearedPosition)
        {
            if (clearedPosition)
            {
                cache_Positions = new();
                cache_Normals = new();
                cache_UVS = new();
            }
        }
        /// <summary>
        /// Keeps the first three tokens that parse under NumberStyles.Any and the invariant
        /// culture; blanks and unparsable tokens are skipped, and extras are ignored. Example: "v 1
        /// 2 3 0.5" stores (1, 2, 3), while "v 1 2" stores nothing and logs once.
        /// </summary>
        public void AddPosition(string[] words)
        {
            try
            {
                var vs = new System.Collections.Generic.List<double>();
                for (int i = 1; i < words.Length; i++)
                {
                    double v = 0;
                    if (!string.IsNullOrEmpty(words[i]) &&
                        double.TryParse(words[i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v))
                    {
                        vs.Add(v);
                    }
                }
                if (vs.Count >= 3)
                {
                    cache_Positions.Add(new Vector3d()
                    {
                        x = vs[0],
                        y = vs[1],
                        z = vs[2]
                    });
                }
                else
                {
                    Log.WriteOnce(3, $"ignored vertex with {vs.Count} components. Three or more expected");
                }
            }
            catch (Exception e)
            {
                Log.WriteOnce("During AddPosition exception occurred: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Stores the normal with axes remapped to (x, z, -y), so (0, 1, 0) becomes (0, 0, -1);
        /// positions keep their axes. Missing components throw before the add and are logged.
        /// </summary>
        public void AddNormal(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                double.TryParse(words[3], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _z);
                cache_Normals.Add(new Vector3d()
                {
                    x = _x,
                    y = _z,
                    z = -_y,
                });
            }
            catch (Exception e)
            {
                Log.WriteOnce("During AddNormal exception occurred: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Keeps u and v only, narrowed to float; a third component is ignored.
        /// </summary>
        public void AddTextureCoordinate(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                cache_UVS.Add(new Vector2()
                {
                    x = (float)_x,
                    y = (float)_y
                });
            }
            catch (Exception e)
            {
                Log.WriteOnce("During AddTextureCoordinate exception occurred: {0}", e.ToString());
            }
        }
        public void AddIndexes_t(string[] words, bool hasDelimiter)
        {
            try
            {
                // count leaves out the leading keyword when it is f. "f 1 2 3 4" gives 4 and takes
                // the polygon path, while "f 1 2 3" gives 3 and takes the per-corner path.
                var count = words[0].ToLower().Equals("f") ? (words.Length - 1) : words.Length;
                if (count > 3)
                {
                    // Each zero-based position index is kept once with its coordinates, along with
                    // the first vt index seen for it. A face naming a vertex twice counts it once,
                    // and the keyword token fails to parse and is skipped.
                    var index2Vecs = new System.Collections.Generic.Dictionary<int, Vector3d>();
                    var index2Uvs = new System.Collections.Generic.Dictionary<int, int>();
                    foreach (var ws in words)
                    {
                        var vinds = ws.Split('/');
                        if (!Int32.TryParse(vinds[0], out index)) continue;
                        // OBJ indices are 1-based; an index outside cache_Positions throws while
                        // collecting, so the whole face is dropped and logged in the catch at the
                        // end.
                        index -= 1;
                        var vpos = cache_Positions[index];
                        if (!index2Vecs.ContainsKey(index))
                            index2Vecs.Add(index, new Vector3d(vpos.x, vpos.y, vpos.z));
                        if (vinds.Length > 1 && Int32.TryParse(vinds[1], out var uvIndex) && !index2Uvs.ContainsKey(index)) index2Uvs.Add(index, uvIndex - 1);
                    }
                    if (index2Vecs.Count < 0) return;
                    // A polygon that collapses to three distinct positions is emitted as one
                    // triangle without triangulation.
                    if (index2Vecs.Count == 3)
                    {
                        foreach (var key in index2Vecs)
                        {
                            // Each corner gets a fresh vertex and the next running index.
                            AddPoint(cache_Positions[key.Key], true);
                            // For polygons, the UVs are looked up by the corner's vt index, or by
                            // the position index when the corner has none.
                            if (cache_UVS.Count > 0)
                            {
                                var uv = FaceUV(index2Uvs, key.Key);
                                UV0.Add(uv.x);
                                UV0.Add(uv.y);
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                    }
                    else if (index2Vecs.Count > 3)
                    {
                        // Triangulate returns position indices, three per triangle; with fewer
                        // than three nothing usable came back and the face adds nothing.
                        var ids = Triangulate(index2Vecs);
                        index2Vecs.Clear();
                        if (ids.Count > 2)
                        {
                            foreach (var key in ids)
                            {
                                AddPoint(cache_Positions[key], true);
                                if (cache_UVS.Count > 0)
                                {
                                    var uv = FaceUV(index2Uvs, key);
                                    UV0.Add(uv.x);
                                    UV0.Add(uv.y);
                                }
                                Indexes.Add((uint)Indexes.Count);
                            }
                        }
                    }
                }
                else
                {
                    // Per-corner path for faces of up to three corners. The token's form picks the
                    // handling: v, v/vt, or v/vt/vn, where v//vn has an empty vt field.
                    foreach (string align in words)
                    {
                        string[] wgs = align.Split('/');
                        if (wgs.Length == 1)
                        {
                            if (!Int32.TryParse(wgs[0], out index)) continue;
                            index--;
                            AddPoint(cache_Positions[index], true);
                            Indexes.Add((uint)Indexes.Count);
                        }
                        else if (wgs.Length == 2)
                        {
                            Int32.TryParse(wgs[0], out index);
                            index--;
                            AddPoint(cache_Positions[index], true);
                            Int32.TryParse(wgs[1], out index);
                            index--;
                            // v/vt corners add UVs only while no normals have been read; a vt
                            // index past the list gets (0, 0) and a one-time warning.
                            if (cache_Normals.Count <= 0)
                            {
                                if (index < cache_UVS.Count)
                                {
                                    UV0.Add(cache_UVS[index].x);
                                    UV0.Add(cache_UVS[index].y);
                                }
                                else
                                {
                                    UV0.Add(0);
                                    UV0.Add(0);
                                    Log.WarningOnce(3, "Indices points to non-existent texture coordinates. Most likely this file is broken.");
                                }
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                        else if (wgs.Length == 3)
                        {
                            // Empty fields are skipped, so in v//vn only the position contributes
                            // to the mesh.
                            if (!string.IsNullOrEmpty(wgs[0]))
                            {
                                Int32.TryParse(wgs[0], out index);
                                index--;
                                AddPoint(cache_Positions[index], true);
                            }
                            if (!string.IsNullOrEmpty(wgs[1]))
                            {
                                Int32.TryParse(wgs[1], out index);
                                index--;
                                UV0.Add(cache_UVS[index].x);
                                UV0.Add(cache_UVS[index].y);
                            }
                            if (!string.IsNullOrEmpty(wgs[2]))
                            {
                                Int32.TryParse(wgs[2], out index);
                                index--;
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.WriteOnce("parse index in mesh is faild, exception {0}", x.ToString());
            }
        }
        /// <summary>
        /// Emits corners in the order given, then splits a four-corner face into two triangles;
        /// faces with five or more corners are appended as listed. Unlike AddIndexes_t, a v/vt
        /// corner indexes cache_UVS directly, so an out-of-range vt throws and is logged.
        /// </summary>
        public void AddIndexes(string[] words, bool hasDelimiter)
        {
            try
            {
                int n = 0;
                foreach (string align in words)
                {
                    string[] wgs = align.Split('/');
                    if (wgs.Length == 1)
                    {
                        if (!Int32.TryParse(wgs[0], out index)) continue;
                        index--;
                        AddPoint(cache_Positions[index], true);
                        n++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                    else if (wgs.Length == 2)
                    {
                        Int32.TryParse(wgs[0], out index);
                        index--;
                        AddPoint(cache_Positions[index], true);
                        Int32.TryParse(wgs[1], out index);
                        index--;
                        if (cache_Normals.Count <= 0)
                        {
                            UV0.Add(cache_UVS[index].x);
                            UV0.Add(cache_UVS[index].y);
                        }
                        n++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                    else if (wgs.Length == 3)
                    {
                        if (!string.IsNullOrEmpty(wgs[0]))
                        {
                            Int32.TryParse(wgs[0], out index);
                            index--;
                            AddPoint(cache_Positions[index], true);
                        }
                        if (!string.IsNullOrEmpty(wgs[1]))
                        {
                            Int32.TryParse(wgs[1], out index);
                            index--;
                            UV0.Add(cache_UVS[index].x);
                            UV0.Add(cache_UVS[index].y);
                        }
                        if (!string.IsNullOrEmpty(wgs[2]))
                        {
                            Int32.TryParse(wgs[2], out index);
                            index--;
                        }
                        n++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                }
                // to the delimiter of triangles have added four position
                if (n == 4)
                {
                    // Appends copies of corners a and c after a, b, c, d, giving triangles (a, b,
                    // c) and (d, a, c). Count-4 is a before the first append, and Count-3 is c
                    // after it.
                    Vector3d pos = Positions[Positions.Count - 4];
                    AddPoint(pos, true);
                    pos = Positions[Positions.Count - 3];
                    AddPoint(pos, true);
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);
                    if (UV0.Count > 0)
                    {
                        // The face's eight UV values are ua, va, ub, vb, uc, vc, ud, vd. Count-8
                        // and Count-7 pick a, and after those two are appended, Count-6 and
                        // Count-5 pick c, matching the copied positions.
                        _x = UV0[UV0.Count - 8];
                        _y = UV0[UV0.Count - 7];
                        UV0.Add(_x);
                        UV0.Add(_y);

                        _x = UV0[UV0.Count - 6];
                        _y = UV0[UV0.Count - 5];
                        UV0.Add(_x);
                        UV0.Add(_y);
                    }
                }
            }
            catch (Exception x)
            {
                Log.WriteOnce("parse index in mesh is faild, exception {0}", x.ToString());
            }
        }
        /// <summary>
        /// Closes the open surface at the current face count and opens the next one at that face.
        /// The first call only opens a surface at face 0, which is added on the next call or by
        /// Check. Example: a second call with 12 positions and first_face 0 stores a 4-face surface
        /// and opens one at face 4.
        /// </summary>
        public void AddSurface()
        {
            if (current_surface == null)
            {
                current_surface = new SurfaceDef();
                current_surface.first_face = 0;
                current_surface.face_count = Positions.Count / 3;
            }
            else
            {
                current_surface.face_count = (Positions.Count / 3) - current_surface.first_face;
                data.surfaces.Add(current_surface);
                current_surface = new SurfaceDef();
                current_surface.first_face = (Positions.Count / 3);
            }
        }
        /// <summary>
        /// Uses the corner's recorded vt index, or the position index itself when none was
        /// recorded; an index outside cache_UVS yields a default Vector2.
        /// </summary>
        private Vector2 FaceUV(System.Collections.Generic.Dictionary<int, int> uvs, int key)
        {
            int t = uvs.TryGetValue(key, out var v) ? v : key;
            return t >= 0 && t < cache_UVS.Count ? cache_UVS[t] : new Vector2();
        }
        System.Collections.Generic.List<int> Triangulate(System.Collections.Generic.Dictionary<int, vim.Vector3d> outerPolygon)
        {
            var outerResult = new System.Collections.Generic.List<int>();
            try
            {
                // Finds the corner i ≥ 2 whose triangle with corners 0 and 1 has the largest
                // squared cross product, so the plane normal comes from the widest-spread corner
                // rather than a nearly collinear one.
                int indLength = 0;
                double lengLength = 0;
                var first_vecAB = outerPolygon.ElementAt(1).Value - outerPolygon.ElementAt(0).Value;
                for (int i = 2; i < outerPolygon.Count; i++)
                {
                    var len = first_vecAB.Cross(outerPolygon.ElementAt(i).Value - outerPolygon.ElementAt(0).Value).LenghtSq();
                    if (lengLength < len)
                    {
                        lengLength = len;
                        indLength = i;
                    }
                }
                var vecAB = outerPolygon.ElementAt(indLength).Value - outerPolygon.ElementAt(0).Value;
                // The frame's rows are the unit normal, the unit first edge, and their cross
                // product, giving three perpendicular unit axes.
                Vector3d zAxis = first_vecAB.Cross(vecAB);
                zAxis = zAxis.Normalise();
                first_vecAB = first_vecAB.Normalise();
                vim.Vector3d yAxis = zAxis.Cross(first_vecAB);
                yAxis = yAxis.Normalise();

                Matrix3x3d transform = new Matrix3x3d();
                transform._11 = zAxis.x; transform._12 = zAxis.y; transform._13 = zAxis.z;
                transform._21 = first_vecAB.x; transform._22 = first_vecAB.y; transform._23 = first_vecAB.z;
                transform._31 = yAxis.x; transform._32 = yAxis.y; transform._33 = yAxis.z;
                Matrix3x3d inverseTransform = transform.Inverse();

                // Corners go into the frame through the inverse matrix: the first component is the
                // offset along the normal, and the other two form the 2D point as (z, y). z ends
                // up holding the last corner's offset and is reused for every point mapped back.
                double z = 0;
                var poly2Function = new System.Collections.Generic.List<Poly2Tri.PolygonPoint>();
                for (int i = 0; i < outerPolygon.Count; i++)
                {
                    vim.Vector3d point = inverseTransform.transformVector(outerPolygon.ElementAt(i).Value);
                    z = point.x;
                    poly2Function.Add(new(point.z, point.y));
                }

                poly2Function = RemoveConstrainedPoints(poly2Function);
                var polygon = new Poly2Tri.Polygon(poly2Function);
                try
                {
                    Poly2Tri.P2T.Triangulate(polygon);
                }
                catch (Exception x)
                {
                    Log.WriteOnce("Exception occurred during Poly2Tri.P2T.Triangulate: {0}", x.ToString());
                }
                // Each triangle point is mapped back to 3D with that offset and matched to the
                // nearest original corner by squared distance, which recovers its position index.
                foreach (Poly2Tri.DelaunayTriangle triangle in polygon.Triangles)
                {
                    foreach (Poly2Tri.TriangulationPoint tp in triangle.Points)
                    {
                        var index = 0;
                        double dist = Double.MaxValue;
                        var pos = transform.transformVector(new Vector3d(z, tp.Y, tp.X));
                        foreach (var key in outerPolygon)
                        {
                            var ln = (key.Value - pos).LenghtSq();
                            if (ln < dist)
                            {
                                dist = ln;
                                index = key.Key;
                            }
                        }
                        outerResult.Add(index);
                    }
                }
            }
            catch (Exception x)
            {
                Log.WriteOnce("Exception occurred during Triangulate: {0}", x.ToString());
            }
            // Reversing the flat list reverses both the triangle order and each triangle's
            // winding.
            outerResult.Reverse();
            return outerResult;
        }

        /// <summary>
        /// Removes the middle of any three consecutive points that share an X or a Y within 0.0001,
        /// editing the list in place and restarting after each removal. It stops when no such
        /// triple remains or only three points are left, and triples wrapping from end to start are
        /// not checked. Example: (0,0), (0,1), (0,2), (1,1) loses (0,1).
        /// </summary>
        System.Collections.Generic.List<Poly2Tri.PolygonPoint> RemoveConstrainedPoints(System.Collections.Generic.List<Poly2Tri.PolygonPoint> polygon)
        {
            double e = 0.0001;
            if (polygon.Count > 3)
            {
                for (int a = 0; a < polygon.Count - 2; a++)
                {
                    var p1 = polygon[a];
                    var p2 = polygon[a + 1];
                    var p3 = polygon[a + 2];
                    if ((Math.Abs(p2.X - p1.X) < e && Math.Abs(p2.X - p3.X) < e) ||
                        (Math.Abs(p2.Y - p1.Y) < e && Math.Abs(p2.Y - p3.Y) < e))
                    {
                        polygon.RemoveAt(a + 1);
                        return RemoveConstrainedPoints(polygon);
                    }
                }
            }
            return polygon;
        }
        /// <summary>
        /// Returns true only for a mesh with at least one position. For non-point meshes, the open
        /// surface is closed at the current face count, or a surface covering every face is created
        /// if AddSurface never ran, then added to data.surfaces. Point meshes keep their surfaces
        /// as built, and the base far-distance check and GUID calculation run last.
        /// </summary>
        public bool Check(double maxFarSceneDistSq)
        {
            isCorrect = false;
            if (Positions.Count > 0)
            {
                isCorrect = true;
                if (data.topology != MeshDesc.TopologyType.Points)
                {
                    if (current_surface != null)
                    {
                        current_surface.face_count = (Positions.Count / 3) - current_surface.first_face;
                    }
                    else
                    {
                        current_surface = new SurfaceDef();
                        current_surface.first_face = 0;
                        current_surface.face_count = (Positions.Count / 3);
                    }
                    data.surfaces.Add(current_surface);
                }
                base.CheckFarMesh(maxFarSceneDistSq);
                base.CalculateGuid(0);
            }
            return isCorrect;
        }
    }
    public sealed class ObjUnitInfo : UnitInfo
    {
        public ObjUnitInfo(Units units) : base(units)
        {
        }
    }
}
