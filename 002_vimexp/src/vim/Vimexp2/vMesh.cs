/*
 * Holds one exported mesh as lists of indices, positions and per-vertex attributes, plus a
 * MeshDesc of surfaces, and serialises it into a scene stream. CreateSplittedMesh shows the usual
 * path: fill the lists and weld duplicate positions with OptimizePositions. Next, CheckFarMesh
 * shifts far-away geometry by a shared offset, and the bounding box and the geometry hash in Id
 * are recomputed. Save then writes the lists. The bounding box is cached in _bbox; AddPoint grows
 * it, and ResetBBox or MutablePositions clear it so the next bbox read rebuilds it from Positions
 * and cylindric surfaces.
 */
using amazon.lib;
using Poly2Tri;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static ralveto.Utils;
using vimexp;

namespace vim.Vimexp2
{
    using BoundingBoxXYZ = vimexp.BoundingBoxXYZ;
    public partial class vMesh : IVIMEXP_Object
    {        
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.MESH; } }
        public ushort     VIMEXP_object_version { get { return 1; } }

        protected internal MeshData MeshData
        {
            get; set;
        }

        /// <summary>
        /// Surfaces refer into Indexes by face through first_face and face_count; storage.offset is
        /// filled in by Save.
        /// </summary>
        public MeshDesc data = new MeshDesc() { storage = new StorageDef(), surfaces = new List<SurfaceDef>() };
        public List<uint> Indexes = new List<uint>();
        public List<Vector3d> Positions = new List<Vector3d>();
        public List<double> Normals = new List<double>();
        public List<double> UV0 = new List<double>();
        public List<double> Colors = new List<double>();
        public readonly List<double> Tangents = new List<double>();
        public readonly List<double> UV1 = new List<double>();
        public IStorage uvStorage = null;
        private BoundingBoxXYZ _bbox = null;
        /// <summary>
        /// NumPoints falls back to this count when Positions is null.
        /// </summary>
        private int numPointsAfterClose = 0;

        //ThreadStatic to prevent new double[3] every double loop iteration 
        [ThreadStatic] private static double[] vpos = null;

        /// <summary>
        /// Starting with an empty box rather than null lets AddPoint grow it point by point instead
        /// of forcing a full recompute.
        /// </summary>
        public vMesh() { _bbox = new BoundingBoxXYZ(); }

        public BoundingBoxXYZ bbox => ensureBBox();
        public Vector3d vOffset { 
            get; 
            private set; 
        }
        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }
        public int InstanceId { get; set; }
        public int MeshId { get; set; }

        /// <summary>
        /// Recomputes only when the cache was cleared; the result covers the first NumPoints
        /// positions and each cylindric surface's approximate box.
        /// </summary>
        private BoundingBoxXYZ ensureBBox()
        {
            if (_bbox == null)
            {
                //calculate bounding box
                _bbox = new BoundingBoxXYZ();
                for (var i = 0; i < NumPoints; i++)
                {
                    _bbox.AddPoint(Positions[i].x, Positions[i].y, Positions[i].z);
                }
                if (data.cylindricSurfaces != null)
                {                    
                    foreach (CylindricSurface cylSurf in data.cylindricSurfaces)
                    {
                        _bbox.Union(cylSurf.GetApproximateBBox());
                    }
                }
            }

            return _bbox;
        }

        /// <summary>
        /// Callers that edit positions through the returned list get the cached box cleared first,
        /// so the next bbox read rebuilds it.
        /// </summary>
        protected List<Vector3d> MutablePositions()
        {
            ResetBBox();
            return Positions;
        }
        public int NumPoints
        {
            get
            {                
                // Positions wins whenever it is non-null, even when it is empty.
                return Positions?.Count ?? numPointsAfterClose;
            }
        }
        /// <summary>
        /// Rebuilds Indexes from scratch and returns the number of degenerate triangles dropped,
        /// which are counted only when UV0 is empty.
        /// </summary>
        public int OptimizePositions()
        {
            // Any existing index list is discarded, because the positions below are read as an
            // unindexed triangle list.
            if (Indexes.Count != 0)
            {
                Log.WriteOnce("calling OptimizePositions for Indexes.Count != 0");
                this.Indexes.Clear();
            }
            // Non-triangle topologies keep only the first surface and get one placeholder
            // triangle: {0,1,2} with three or more points, {0,0,1} with two, {0,0,0} with one or
            // none.
            if (data.topology != MeshDesc.TopologyType.Triangles)
            {
                if (data.surfaces.Count > 1)
                {
                    this.data.surfaces.RemoveRange(1, data.surfaces.Count - 1);
                }
                foreach (SurfaceDef surfaceDef in data.surfaces)
                {
                    uint idx1 = 0, idx2;
                    if (this.NumPoints > 2)
                    {
                        idx1 = 1;
                        idx2 = 2;
                    }
                    else if (this.NumPoints > 1)
                    {
                        idx2 = 1;
                    }
                    else
                    {
                        idx2 = 0;
                    }
                    this.Indexes.AddRange(new uint[] { 0,idx1,idx2 });//one triangle
                    surfaceDef.face_count = 1;
                }
                return 0;
            }
            const double epsilon = 0.000001;
            // Welded positions for the triangle surfaces; this list replaces Positions at the end,
            // so points outside those surface ranges do not survive.
            var opt_points = new List<Vector3d>(Positions.Count / 2);//dunno what's the optimal number?
            // Degenerate triangles are dropped only when there is no UV0 data; with UVs each
            // triangle is kept as read.
            var checkDegenerateWithUV = this.UV0.Count == 0;
            var triangleCount = 0;
            foreach (var surf in data.surfaces)
            {
                if (surf.type == SurfaceDef.SurfaceType.MESH_TRIANGLES)
                {
                    var prevCount = this.Indexes.Count / 3;
                    int start, end;
                    {
                        // A positive startPointIndex gives an explicit point range; otherwise the
                        // range is three positions per face from first_face*3, e.g. first_face 2
                        // and face_count 3 give positions 6 to 14.
                        if (surf.startPointIndex > 0)
                        {
                            start = surf.startPointIndex;
                            end = start + surf.numPoints;
                        }
                        else
                        {
                            start = surf.first_face * 3;
                            end = (surf.first_face + surf.face_count) * 3;
                        }
                    }
                    var tri = new uint[3];
                    var tri_i = 0;
                    for (var i = start; i < end; i++)
                    {
                        var v = Positions[i];
                        var opt_index = -1;
                        // Only the last 50 welded points are searched, so a point repeated after
                        // more than 50 new points gets a new index. E.g. A,B,C,A',D,C with A'
                        // within 1e-6 of A give triangles 0,1,2 and 0,3,2 over points A,B,C,D.
                        for (var ii = opt_points.Count - 50 < 0 ? 0 : opt_points.Count - 50; ii < opt_points.Count; ii++)
                        {
                            var ov = opt_points[ii];
                            if (System.Math.Abs(v.x - ov.x) < epsilon && System.Math.Abs(v.y - ov.y) < epsilon && System.Math.Abs(v.z - ov.z) < epsilon)
                            {
                                opt_index = ii;
                                break;
                            }
                        }
                        if (opt_index >= 0)
                        {
                            tri[tri_i++] = (uint)opt_index;
                        }
                        else
                        {
                            opt_points.Add(v);
                            tri[tri_i++] = (uint)(opt_points.Count - 1);
                        }
                        if (tri_i == 3)
                        {
                            tri_i = 0;
                            // A triangle whose corners weld to a shared index has no area and is
                            // skipped when UV0 is empty.
                            if (checkDegenerateWithUV)
                            {
                                if (tri[0] != tri[1] && tri[0] != tri[2] && tri[1] != tri[2])
                                {
                                    this.Indexes.AddRange(tri);
                                }
                                else
                                {
                                    ++triangleCount;
                                }
                            }
                            else
                            {                            
                                this.Indexes.AddRange(tri);
                            }
                        }
                    }
                    // Surface ranges are rewritten against the new Indexes, so first_face and
                    // face_count now count kept triangles.
                    surf.first_face = prevCount;
                    surf.face_count = this.Indexes.Count / 3 - prevCount;
                }
            }                
            Positions = opt_points;            
            if (this.NumPoints == 0 || this.Indexes.Count == 0)
            {
                Log.WriteOnce(1, "empty mesh");
            }
            return triangleCount;
        }

        /// <summary>
        /// Moves every vertex exactly on the highest z down by 0.002 and every vertex on the lowest
        /// z up by 0.002; e.g. z values 0, 1, 3 become 0.002, 1, 2.998. If all z are equal, each
        /// vertex takes the max branch and is lowered.
        /// </summary>
        protected void Fix_Z_Fighting()
        {
            double fix_z_fighting_offset = 0.002f;
            var maxZ = double.MinValue;
            var minZ = double.MaxValue;

            for (var i = 0; i < Positions.Count; i++)
            {
                maxZ = maxZ > Positions[i].z ? maxZ : Positions[i].z;
                minZ = minZ < Positions[i].z ? minZ : Positions[i].z;
            }

            var newMaxZ = maxZ - fix_z_fighting_offset;
            var newMinZ = minZ + fix_z_fighting_offset;
            for (var i = 0; i < Positions.Count; i++)
            {
                var p = Positions[i];
                if (p.z == maxZ)
                {
                    p.z = newMaxZ;                    
                    this.Positions[i] = p;
                }
                else if (p.z == minZ)
                {
                    p.z = newMinZ;
                    this.Positions[i] = p;
                }
            }            
        }

        /// <summary>
        /// Stores the shift in vOffset and subtracts it from each position and cylinder origin, so
        /// an original coordinate is the stored position plus vOffset.
        /// </summary>
        void OffsetMesh(in Vector3d vc)
        {
            if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.Geom)) Log.Write("Offset for far mesh : {0}", vc);

            this.vOffset = vc;

            for (int i = 0; i < Positions.Count; i++)
            {
                var v = Positions[i];
                v -= vOffset;
                Positions[i] = v;
            }

            var cc = data.cylindricSurfaces;
            if (cc != null)
            {
                foreach (CylindricSurface c in cc)
                {
                    c.origin -= vOffset;
                }
            }
        }
        /// <summary>
        /// Raises only the list capacity; no points are added.
        /// </summary>
        public void GrowPositions(int vertexCount)
        {
            Positions.Capacity += vertexCount;
        }
        public void AddPoint(double x, double y, double z, bool updateBox = true)
        {
            this.AddPoint(new Vector3d() { x = x, y = y, z = z }, true);
        }
        /// <summary>
        /// The box update goes through bbox, which rebuilds the cache first if it had been cleared.
        /// </summary>
        public void AddPoint(ref Vector3d v, bool updateBox = true)
        {
            Positions.Add(v);
            if (updateBox)
            {
                this.bbox.AddPoint(v.x, v.y, v.z);
            }
        }
        public void AddPoint(Vector3d v, bool updateBox = true)
        {
            this.AddPoint(ref v, updateBox);
        }

        /// <summary>
        /// Appends the points as one line surface: first_face holds the starting point index and
        /// face_count the number of points, with Lines for exactly two points and LineStrips
        /// otherwise.
        /// </summary>
        public bool AddLineSurface<T>(IList<T> points, Func<T, Vector3d> toVector3dFunc)
        {
            var s = new SurfaceDef
            {
                first_face = this.NumPoints,
                face_count = points.Count,
                topology = points.Count == 2 ? MeshDesc.TopologyType.Lines : MeshDesc.TopologyType.LineStrips
            };
            data.surfaces.Add(s);            
            foreach (var p in points)
            {
                this.AddPoint(toVector3dFunc(p), true);
            }
            return true;
        }
        public void ResetBBox()
        {
            _bbox = null;
        }
        /// <summary>
        /// Picks a centre: the passed offset, else the MeshData offset, else the box centre. If its
        /// squared length exceeds maxFarSceneDistSq, the mesh is shifted by it; e.g. threshold 1e8
        /// and centre (20000,0,0) give 4e8, so it moves.
        /// </summary>
        public void CheckFarMesh(double maxFarSceneDistSq, bool offset = true, Vector3d? vOffset = null)
        {
            Vector3d vc = vOffset ?? this.MeshData?.vOffset ?? this.bbox.GetCenter();

            if (vc.LenghtSquared > maxFarSceneDistSq)
            {
                Vector3d vr = bbox.GetExtent();
                // When the extent also exceeds the limit, the box can be refitted if the
                // ImproveFarMesh setting is on.
                if (vr.LenghtSquared > maxFarSceneDistSq)
                {
                    Log.Write("Mesh is far & its size is too large vc={0} vr={1}",
                        System.Math.Sqrt(vc.LenghtSquared),
                        System.Math.Sqrt(vr.LenghtSquared));

                    if (GlobalConfig.SettingsInstance.ExportSettingsFlags.HasFlag(GlobalConfig.ConfigFile.ExportSettingsEnum.ImproveFarMesh))
                    {                    
                        var cur = new BoundingBoxXYZ();
                        var alt = new BoundingBoxXYZ();
                        var snapshot = new BoundingBoxXYZ();
                        // Greedy split: each point joins cur unless that pushes cur's extent over
                        // the limit, then it tries alt, and a point fitting neither is left out.
                        // snapshot restores whichever box was overgrown.
                        foreach (var vv in this.Positions)
                        {
                            snapshot.SetFrom(cur);
                            cur.AddPoint(vv);
                            if (cur.GetExtent().LenghtSquared > maxFarSceneDistSq)
                            {
                                cur.SetFrom(snapshot);
                                snapshot.SetFrom(alt);
                                alt.AddPoint(vv);
                                if (alt.GetExtent().LenghtSquared > maxFarSceneDistSq)
                                {
                                    Log.WriteOnce("  point doesn't fit to neither orig nor alternative box");
                                    alt.SetFrom(snapshot);
                                }
                            }
                        }
                        // The box holding more points becomes the cached box and its centre the
                        // shift; on a tie alt is used.
                        if (cur.NumPoints > alt.NumPoints)
                        {
                            this._bbox.SetFrom(cur);
                        }
                        else
                        {
                            Log.WriteOnce("  use alternative box");
                            this._bbox.SetFrom(alt);
                        }
                        vc = this._bbox.GetCenter();
                        Log.Write($"  box filtered. new center is {vc}");
                    }
                }
                if (offset)
                {
                    this.OffsetMesh(in vc);
                    if (this.MeshData != null)
                    {
                        // MeshData's offset is set only if it has none yet, so an existing shared
                        // offset is not replaced here.
                        if (!MeshData.vOffset.HasValue)
                        {
                             MeshData.ApplyMeshOffset(in vc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets Id from two 64-bit hashes: one over positions, the other over indices, surface
        /// ranges, part index, source file and cylinder parameters.
        /// </summary>
        public void CalculateGuid(int precision = 0)
        {
            var position_state = Hash.Reset(0);
            if (vpos == null)
            {
                vpos = new double[3];
            }

            // Precision 0 hashes raw coordinates; any other value quantises each coordinate so
            // nearby values hash the same.
            if (precision == 0)
            {
                foreach (var p in this.Positions)
                {
                    vpos[0] = p.x;
                    vpos[1] = p.y;
                    vpos[2] = p.z;
                    position_state.Update(vpos);
                }
            }
            else
            {
                var h = 0.0f;// half
                if (precision != 0)
                {
                    h = 1.0f / precision;
                }
                foreach (var p in this.Positions)
                {
                    // Each coordinate is taken as an absolute value, scaled by precision,
                    // increased by 1/precision and rounded. E.g. precision 1000 turns -1.23456
                    // into round(1234.56 + 0.001) = 1235, the same result as +1.23456.
                    vpos[0] = (long)Math.Round(Math.Abs(p.x) * precision + h);
                    vpos[1] = (long)Math.Round(Math.Abs(p.y) * precision + h);
                    vpos[2] = (long)Math.Round(Math.Abs(p.z) * precision + h);
                    position_state.Update(vpos);
                }
            }

            var other_state = Hash.Reset(0);

            other_state.Update(this.Indexes.ToArray());

            foreach (var surf in data.surfaces)
            {
                other_state.Update(surf.face_count);
                other_state.Update(surf.first_face);
            }

            // A zero part index and an empty source file add nothing, so such meshes hash by
            // geometry and surfaces alone.
            if (data.partIndex != 0)
            {
                other_state.Update(data.partIndex);
            }

            if (!string.IsNullOrEmpty(data.sourceFile))
            {
                other_state.Update(data.sourceFile);
            }

            if (data.cylindricSurfaces != null)
            {
                foreach (var c_surf in data.cylindricSurfaces)
                {
                    other_state.Update(c_surf.min_angle);
                    other_state.Update(c_surf.max_angle);
                    // The state is assigned back from the return value, so the cylinder fields
                    // stay in other_state.
                    other_state = cylHashWithoutAngles(c_surf, other_state);
                }
            }

            this.Id = vimexp.Utils.LongToGUID(position_state.Get(), other_state.Get());
        }

        /// <summary>
        /// Adds a cylinder's x range, radius, origin and axis frame to the given state and returns
        /// it; the angles are left to the caller.
        /// </summary>
        public Hash.State64 cylHashWithoutAngles(CylindricSurface c_surf, Hash.State64 hash_hi)
        {
            hash_hi.Update(c_surf.min_x);
            hash_hi.Update(c_surf.max_x);
            hash_hi.Update(c_surf.radius);
            hash_hi.Update(c_surf.origin.x);
            hash_hi.Update(c_surf.origin.y);
            hash_hi.Update(c_surf.origin.z);
            hash_hi.Update(c_surf.axis.x);
            hash_hi.Update(c_surf.axis.y);
            hash_hi.Update(c_surf.axis.z);
            hash_hi.Update(c_surf.x_dir.x);
            hash_hi.Update(c_surf.x_dir.y);
            hash_hi.Update(c_surf.x_dir.z);
            hash_hi.Update(c_surf.y_dir.x);
            hash_hi.Update(c_surf.y_dir.y);
            hash_hi.Update(c_surf.y_dir.z);
            return hash_hi;
        }

        /// <summary>
        /// The base mesh does no closing and reports success; the method is virtual so a derived
        /// mesh can replace it.
        /// </summary>
        public virtual bool Close(double maxFarSceneDistSq, bool createTinned)
        {
            return true;
        }
        public virtual bool Close(double maxFarSceneDistSq)
        {
            return Close(maxFarSceneDistSq, false);
        }
        public bool IsClosed{ get; private set;} = false;
        const int tinnedStep = 20;
        /// <summary>
        /// Meshes over 400 points are compared on every 20th point only.
        /// </summary>
        private bool UseTinned => NumPoints > 400;
        private List<Vector3d> thinnedPositions = null;
        /// <summary>
        /// Caches either Positions itself or a sampled copy; e.g. 1000 points give indices 0, 20,
        /// ..., 980, 50 entries. Returns null when nothing is cached and Positions is null.
        /// </summary>
        private List<Vector3d> GetTinnedPositions()
        {
            if (thinnedPositions == null)
            {                
                if (this.Positions == null) return null;
                if (!UseTinned)
                {
                    thinnedPositions = this.Positions;
                }
                else
                {
                    thinnedPositions = new List<Vector3d>(NumPoints / tinnedStep);
                    for (var i = 0; i < NumPoints; i += tinnedStep)
                    {
                        thinnedPositions.Add(this.Positions[i]);
                    }
                }
            }
            return thinnedPositions;
        }

        /// <summary>
        /// Two meshes match when they are the same object or share an Id. Otherwise they need the
        /// same point count, box centre and extent within 0.001, and matching sampled points.
        /// </summary>
        public bool CompareTinned(vMesh other)
        {
            if (this == other || this.Id == other.Id) return true;

            if (this.NumPoints != other.NumPoints) return false;
            const float ACCURACY = 0.001f;
            {
                //first aproximate comparion
                if (!bbox.GetCenter().AlmostEqual(other.bbox.GetCenter(), ACCURACY) ||
                    !bbox.GetExtent().AlmostEqual(other.bbox.GetExtent(), ACCURACY))
                {
                    return false;
                }
            }
            List<Vector3d> vv1, vv2;
            int step1 = 1, step2 = 1;
            // Both meshes have the same point count here, so they agree on whether sampling is
            // used.
            if (this.Positions != null)
            {
                vv1 = this.Positions;
                step1 = this.UseTinned ? tinnedStep : 1;
            }
            else
            {
                vv1 = this.GetTinnedPositions();
            }
            if (vv1 == null) return false;
            if (other.Positions != null)
            {
                vv2 = other.Positions;
                step2 = other.UseTinned ? tinnedStep : 1;
            }
            else
            {
                vv2 = other.GetTinnedPositions();
            }
            if (vv2 == null) return false;
            // Steps through the point count in sampling strides, or one by one for small meshes.
            // Full lists advance by the stride, while sampled lists advance by one.
            for (int i = 0, j = 0, ii = 0; i < this.NumPoints; i += this.UseTinned ? tinnedStep : 1)
            {
                if (!vv1[j].AlmostEqual(vv2[ii], ACCURACY))
                {
                    return false;
                }
                j+=step1;
                ii+=step2;
            }
            return true;
        }
        /// <summary>
        /// Computes the cached box if missing; nothing else is changed here.
        /// </summary>
        public void CloseMesh(bool createTinned = false)
        {
            this.ensureBBox();
            if (Positions == null)
            {
                Log.WriteOnce("calling CloseMesh for closed mesh");
            }
        }

        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            // Normals are cleared before writing, so their section is written empty.
            this.Normals.Clear();
            try
            {
                // Vertex colours are allowed only on non-triangle topologies.
                if (this.data.topology == MeshDesc.TopologyType.Triangles && Colors.Any())
                {
                    throw new InvalidDataException("Vertex color not supported for triangles");
                }

                sceneDef.meshes = sceneDef.meshes ?? new List<MeshDesc>();
                // The offset marks where this mesh's data begins in the stream, at the start of
                // the index section.
                data.storage.offset = writer.BaseStream.Position;

                // Point clouds need three colour values per point; e.g. 10 points need 30 entries.
                if (this.data.topology == MeshDesc.TopologyType.Points
                    && Colors.Count != 0 && NumPoints * 3 != Colors.Count)
                {
                    throw new InvalidDataException(
                        $"For point cloud number of points ({NumPoints}) must be match with number of Colors ({Colors.Count / 3})");
                }

                // Total faces over all surfaces; indices beyond three per face are trimmed, e.g. 4
                // faces and 15 indices lose the last 3.
                var faceCount = this.data.surfaces.Sum(surf => surf.face_count);

                if (this.data.topology == MeshDesc.TopologyType.Triangles)
                {
                    if (this.Indexes.Count / 3 > faceCount)
                    {
                        var msg = $"Mesh.Save: Indexes.Count / 3({this.Indexes.Count / 3}) > face_count({faceCount})";
                        if (Log.WarningOnce(5, msg))
                        {
                            Log.WriteError(msg);
                        }
                        var stop = faceCount * 3;
                        var rem = this.Indexes.Count - stop;
                        this.Indexes.RemoveRange(stop, rem);
                    }
                }

                byte[] buffer = null;
                // Sections are written in a fixed order: indices, positions, colours, UV0 (or
                // uvStorage in its place), UV1, normals, tangents. A reader has to follow the same
                // order.
                Utils.WriteListUint(Indexes, writer, buffer);
                Utils.WriteListDoubleToFloat(Positions, writer, buffer);
                Utils.WriteListDoubleToFloat(Colors, writer, null);

                if (uvStorage != null)
                {
                    uvStorage.WriteData(writer);
                }
                else
                {
                    Utils.WriteListDoubleToFloat(UV0, writer, null);
                }

                Utils.WriteListDoubleToFloat(UV1, writer, null);
                Utils.WriteListDoubleToFloat(Normals, writer, null);
                Utils.WriteListDoubleToFloat(Tangents, writer, null);

                // The descriptor is registered only after every section has been written.
                sceneDef.meshes.Add(data);
            }
            catch (Exception e)
            {
                Log.Write($"Error at Mesh.Save : '{e.Message}'");

                // InvalidDataException is not an IOException, so the validation failures above
                // return false, while stream IO errors are rethrown.
                if (e is IOException)
                {
                    throw;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills this mesh with the slice msi of meshSource; the exporters' meshes (FBX, Revit)
        /// override it. A plain vMesh knows no source, so it makes no slice.
        /// </summary>
        protected virtual bool FillSplittedMesh(object meshSource, MeshSplitInfo msi, bool render_appearance, bool async) => false;

        /// <summary>
        /// Fills the mesh from the source slice and welds its positions. It then applies the
        /// far-scene shift shared through meshData, and recomputes the box and Id from the shifted
        /// positions.
        /// </summary>
        public bool CreateSplittedMesh(MeshData meshData, object meshSource, MeshSplitInfo msi, bool render_appearance, bool async, double maxFarSceneDistSq)
        {
            if (!FillSplittedMesh(meshSource, msi, render_appearance, async))
            {
                return false;
            }

            // optimize position info by removing double positions
            this.OptimizePositions();

            // Holding the lock while checking and setting meshData's offset keeps two meshes
            // sharing it from both setting it.
            lock (meshData)
            {
                this.CheckFarMesh(maxFarSceneDistSq, true, meshData.vOffset);

                // If no shift happened, vOffset still holds its default, and that is what gets
                // applied.
                if (!meshData.vOffset.HasValue)
                {
                    meshData.ApplyMeshOffset(vOffset);
                }
            }

            // The cached box still reflects the unshifted positions, so it is cleared before the
            // Id is hashed.
            this.ResetBBox();
            this.CalculateGuid();

            return true;
        }

        /// <summary>
        /// Replaces the geometry with a 2-unit cube of 12 unindexed triangles. The cube is centred
        /// in x and z on the current box and centred in y on the box's bottom face.
        /// </summary>
        protected void SetRoomMesh()
        {
            var squareVertices = new double[] {
                    -1,  1, -1,
                    1,  1, -1,
                    -1, -1, -1,
                    1,  1, -1,
                    1, -1, -1,
                    -1, -1, -1,

                    -1,  1,  1,
                    -1, -1,  1,
                    1,  1,  1,
                    1,  1,  1,
                    -1, -1,  1,
                    1, -1,  1,

                    1,  1, -1,
                    1,  1,  1,
                    1, -1, -1,
                    1,  1,  1,
                    1, -1,  1,
                    1, -1, -1,

                    -1,  1,  1,
                    -1,  1, -1,
                    -1, -1, -1,
                    -1, -1, -1,
                    -1, -1,  1,
                    -1,  1,  1,

                    -1,  1,  1,
                    1,  1,  1,
                    -1,  1, -1,
                    1,  1,  1,
                    1,  1, -1,
                    -1,  1, -1,

                    -1, -1, -1,
                    1, -1, -1,
                    -1, -1,  1,
                    1, -1,  1,
                    -1, -1,  1,
                    1, -1, -1 };


            Vector3d box_center;
            double height;
            // Box values are read before MutablePositions clears the cache; e.g. a box spanning y
            // 0 to 10 gives centre 5 and height 5, so the cube's y runs from -1 to 1.
            if (bbox.IsValid)
            {
                box_center = bbox.GetCenter();
                height = (bbox.maxPt - bbox.minPt).y / 2.0;
            }
            else
            {
                box_center = Vector3d.ZERO;
                height = 0.0;
            }

            this.MutablePositions().Clear();
            Indexes.Clear();
            if (UV0 != null) UV0.Clear();

            // 36 vertices, each indexed by its own position, so Indexes runs 0 to 35.
            for (uint i = 0; i < squareVertices.Length / 3; i++)
            {
                this.AddPoint(box_center.x + squareVertices[i * 3],
                            box_center.y - height + squareVertices[i * 3 + 1],
                            box_center.z + squareVertices[i * 3 + 2], true);

                Indexes.Add(i);
            }

            data.surfaces.Clear();
            var surf = new SurfaceDef();
            surf.first_face = 0;
            surf.face_count = Indexes.Count / 3;
            data.surfaces.Add(surf);
        }

        /// <summary>
        /// A plain vMesh is rejected, because its Close does nothing; the derived type's Close is
        /// what finishes the room mesh.
        /// </summary>
        public static vMesh CreateRoomMesh(vMesh mesh, double maxFarSceneDistSq)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException("mesh must specified");
            }
            if (mesh.GetType() == typeof(vMesh))
            {
                throw new ArgumentException("mesh must be derived from vMesh");
            }

            mesh.SetRoomMesh();
            mesh.Close(maxFarSceneDistSq);
            return mesh;
        }
        
#region viewport

        /// <summary>
        /// Adds an octahedron of radius r: four points around the centre in the xy plane, then one
        /// above and one below in z.
        /// </summary>
        public void AddBigPoint(Vector3d center, double r)
        {
            this.AddPoint(new Vector3d(center.x - r, center.y, center.z));
            this.AddPoint(new Vector3d(center.x, center.y + r, center.z));
            this.AddPoint(new Vector3d(center.x + r, center.y, center.z));
            this.AddPoint(new Vector3d(center.x, center.y - r, center.z));
            this.AddPoint(new Vector3d(center.x, center.y, center.z + r));
            this.AddPoint(new Vector3d(center.x, center.y, center.z - r));

            // Indices are absolute 0 to 5, so they refer to the mesh's first six points; the first
            // four triangles share apex 4 (+z), the last four apex 5 (-z).
            this.Indexes.Add(0);
            this.Indexes.Add(4);
            this.Indexes.Add(1);
            this.Indexes.Add(1);
            this.Indexes.Add(4);
            this.Indexes.Add(2);
            this.Indexes.Add(2);
            this.Indexes.Add(4);
            this.Indexes.Add(3);
            this.Indexes.Add(3);
            this.Indexes.Add(4);
            this.Indexes.Add(0);
            this.Indexes.Add(5);
            this.Indexes.Add(0);
            this.Indexes.Add(1);
            this.Indexes.Add(5);
            this.Indexes.Add(1);
            this.Indexes.Add(2);
            this.Indexes.Add(5);
            this.Indexes.Add(2);
            this.Indexes.Add(3);
            this.Indexes.Add(5);
            this.Indexes.Add(3);
            this.Indexes.Add(0);
        }

        /// <summary>
        /// Builds a thin three-sided prism from startPoint to endPoint out of three quads of
        /// unindexed vertices, 18 points per line. Segments shorter than 1e-4 add nothing and
        /// return false.
        /// </summary>
        public bool AddLine(Vector3d startPoint, Vector3d endPoint, double thickness)
        {
            const double epsilon = 1e-4f;
            //if the length of the line is too small return early as this would actually 
            //generate a degenerate triangle
            double length = (endPoint - startPoint).Lengh();
            if (length < epsilon)
            {
                return false;
            }

            Vector3d v1 = (endPoint - startPoint).Normalise();
            // Rotating the components gives a second direction; e.g. v1 = (1,0,0) gives v2 =
            // (0,1,0) and v3 = (0,0,1).
            Vector3d v2 = new Vector3d(v1.z, v1.x, v1.y);

            Vector3d v3 = v1.Cross(v2);

            Vector3d p1 = startPoint - v3 * thickness * 0.5;
            Vector3d p2 = startPoint + v3 * thickness * 0.5;
            Vector3d p3 = startPoint + v2 * thickness;
            Vector3d p4 = endPoint - v3 * thickness * 0.5;
            Vector3d p5 = endPoint + v3 * thickness * 0.5;
            Vector3d p6 = endPoint + v2 * thickness;

            FlatQuadrilateral(p1, p4, p5, p2);
            FlatQuadrilateral(p3, p6, p4, p1);
            FlatQuadrilateral(p2, p5, p6, p3);

            return true;
        }

        /// <summary>
        /// Adds one segment per consecutive pair, so n points give n-1 segments; too-short segments
        /// are skipped without notice.
        /// </summary>
        public void AddPolyline(List<Vector3d> points, double thickness)
        {
            for (int i = 0; i + 1 < points.Count; i++)
            {
                AddLine(points.ElementAt(i), points.ElementAt(i + 1), thickness);
            }
        }

        /// <summary>
        /// Emits triangles (p1,p2,p4) and (p4,p2,p3) as six separate positions without touching
        /// Indexes.
        /// </summary>
        private void FlatQuadrilateral(Vector3d p1, Vector3d p2, Vector3d p3, Vector3d p4)
        {
            //Triangle 1
            this.AddPoint(p1.x, p1.y, p1.z);
            this.AddPoint(p2.x, p2.y, p2.z);
            this.AddPoint(p4.x, p4.y, p4.z);
            //Triangle 2
            this.AddPoint(p4.x, p4.y, p4.z);
            this.AddPoint(p2.x, p2.y, p2.z);
            this.AddPoint(p3.x, p3.y, p3.z);
        }
        #endregion viewport

        /// <summary>
        /// Lets a caller supply its own UV section; Save writes it in place of UV0.
        /// </summary>
        public interface IStorage
        {
            void WriteData(BinaryWriter writer);
        }
    }
}
