/*
 * Turns the Navisworks COM fragments of one model geometry instance into vMesh objects and skin
 * materials for a NavisworksScene. ProcessMesh first resets per-instance state. It then
 * binary-searches the sorted fragment collection for the instance's first fragment. Each of that
 * instance's fragments then goes through transform setup, primitive generation, surface
 * bookkeeping and appearance capture. Generation uses a shared CallbackGeomListener that appends
 * into one mesh per topology slot. StoreMeshes, StoreMaterials, GetMeshOffset and
 * GetGeometryTransform read state left by the last ProcessMesh call, so they must follow it.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using amazon.lib;
using vim;
using vim.Vimexp2;
using vimexp;
using static amazon.lib.Log;
using Math = System.Math;
using Matrix4 = ralveto.Matrix4;

namespace Evvirel
{
    public class MeshExport
    {
        /// <summary>
        /// Number of topology slots; it sizes _meshes and the per-slot point snapshot, and matches
        /// the length of StatsSubjectByTopologyType.
        /// </summary>
        private const int NumTopos = 5;

        /// <summary>
        /// Indexed by a topology value cast to int, so each mesh slot charges its generation time
        /// to a stats bucket; several slots share a bucket.
        /// </summary>
        private static readonly ExportStats.Subject[] StatsSubjectByTopologyType =
        {
            ExportStats.Subject.MeshesTriangles,
            ExportStats.Subject.MeshesPoints,
            ExportStats.Subject.MeshesTriangles,
            ExportStats.Subject.MeshesLines,
            ExportStats.Subject.MeshesLines
        };

        private readonly NavisworksScene _scenePart;
        /// <summary>
        /// Local transform of the first non-degenerate fragment of the current instance; when
        /// primitives are generated, all instance geometry is expressed in this frame.
        /// </summary>
        private Matrix4 _firstFragLocalTransform;
        private Matrix4 _firstFragLocalTransformInv;
        private bool NeedGeneratePrimitives { get; set; }
        private bool NeedProcessAppearence { get; set; }

        private readonly NavisworksExportOptions options;
        private readonly double _unitScale;
        private readonly Double _maxFarSceneDistSq = 0;

        /// <summary>
        /// Receives primitives from GenerateSimplePrimitives; Reset hands it _meshes, and
        /// CreateFragmentTransform sets its per-fragment Transform and WorldScale.
        /// </summary>
        private readonly CallbackGeomListener _callbackGeomListener = new CallbackGeomListener();
        /// <summary>
        /// One mesh per topology slot, slot i holding topology (TopologyType)i; entries stay null
        /// until Reset runs with primitive generation on.
        /// </summary>
        private readonly vMesh[] _meshes = new vMesh[NumTopos];

        /// <summary>
        /// Appearances gathered for the current instance, emptied by Reset and by StoreMaterials.
        /// </summary>
        private readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();
        private Matrix4 _worldToLocalTransform = new Matrix4();

        public MeshExport(NavisworksScene scenePart, NavisworksExportOptions optionsProvider)
        {
            _scenePart = scenePart;
            options = optionsProvider;
            _unitScale = scenePart.UnitInfo.Scale;
            _maxFarSceneDistSq = scenePart.MaxFarSceneDistScaledSquared;
        }

        /// <returns>false if the fragment matrix is degenerated</returns>
        private bool CreateFragmentTransform(InwOaFragment3 frag)
        {
            // Without primitive generation only the first fragment's transform is needed, so later
            // fragments keep it.
            if (!NeedGeneratePrimitives && _firstFragLocalTransform != null)
            {
                return true;
            }

            var fragLocalTransform = Utils.Transform3f_To_Matrix4(frag.GetLocalToWorldMatrix()) * _worldToLocalTransform;
            // A near-zero determinant means the matrix collapses geometry and cannot be inverted,
            // so the caller skips the fragment.
            if (Math.Abs(fragLocalTransform.Determinant) < 1.0E-20)
            {
                return false;
            }

            // Cleared so a transform set for the previous fragment never applies to this one.
            _callbackGeomListener.Transform = null;
            // World scale is the unit scale times the length of the first row of world-to-local,
            // e.g. unit scale 0.5 with row (2,0,0) gives 1.0.
            _callbackGeomListener.WorldScale = _worldToLocalTransform == null ? _unitScale :
                                                                _unitScale * new Vector3D(_worldToLocalTransform._11,
                                                                                       _worldToLocalTransform._12,
                                                                                       _worldToLocalTransform._13).Length;
            if (NeedGeneratePrimitives)
            {
                // The first fragment fixes the shared frame and its inverse; a later fragment with
                // a different transform gets frag * firstInverse, so its vertices land in the
                // first fragment's frame, while a matching one leaves Transform null.
                if (_firstFragLocalTransform == null)
                {
                    _firstFragLocalTransform = fragLocalTransform;
                    _firstFragLocalTransformInv = new Matrix4(fragLocalTransform);
                    _firstFragLocalTransformInv.inverse();
                }
                else if (_firstFragLocalTransform != fragLocalTransform)
                {
                    _callbackGeomListener.Transform = fragLocalTransform * _firstFragLocalTransformInv;
                }
            }
            else
            {
                _firstFragLocalTransform = fragLocalTransform;
            }
            return true;
        }

        private static void UpdateMeshStats(MeshDesc.TopologyType topology, long startTimeStamp)
        {
            ExportStats.UpdateTiming(StatsSubjectByTopologyType[(int)topology], startTimeStamp);
        }

        private bool GeneratePrimitives(InwOaFragment3 frag, out int pointsGenerated, out int numColors,
            out MeshDesc.TopologyType topology)
        {
            // Normals and texture coordinates are masked out, so only positions and, if present,
            // colours are requested.
            var vertexProps = frag
                    .VertexProps
                    & ~(nwEVertexProperty.eNORMAL | nwEVertexProperty.eTEX_COORD)
                ;
            _callbackGeomListener.VertexProps = vertexProps;
            // Cleared so a null afterwards means the fragment produced no primitives.
            _callbackGeomListener.Topology = null;

            unsafe
            {
                // Point counts per slot before generation, so this fragment's points can be
                // measured as a difference.
                var numPoints = stackalloc Int32[NumTopos];
                for (var i = 0; i < _meshes.Length; i++)
                {
                    numPoints[i] = _meshes[i].NumPoints;
                }

                var t0 = ExportStats.TimeStamp;
                frag.GenerateSimplePrimitives(vertexProps, _callbackGeomListener);
                // With no primitives the default topology only picks a slot for stats and
                // counting; the return value still reports failure.
                topology = _callbackGeomListener.Topology ?? default(MeshDesc.TopologyType);

                UpdateMeshStats(topology, t0);

                // Example: a slot held 12 points and holds 21 after generation, so 9 points came
                // from this fragment.
                pointsGenerated = _meshes[(int)topology].NumPoints - numPoints[(int)topology];
                // Per-vertex colours are counted only for non-triangle topologies with the colour
                // property requested; triangles report zero.
                numColors = topology != MeshDesc.TopologyType.TRIANGLES && (vertexProps & nwEVertexProperty.eCOLOR) != 0 ? pointsGenerated : 0;
            }
            return _callbackGeomListener.Topology != null && pointsGenerated > 0;
        }

        private void ProcessFragment(InwOaFragment3 frag, MaterialStorage matStorage)
        {
            if (!CreateFragmentTransform(frag))
            {
                Log.WriteOnce(LogLevel.VERBOSE, "skip fragment: matrix is degenerated");
                return;
            }

            int numPoints;
            MeshDesc.TopologyType proto;
            int numColors;

            // A fragment whose surface cannot be recorded is dropped before its appearance is
            // read; a fragment that yields no primitives still falls through to appearance.
            if (NeedGeneratePrimitives && GeneratePrimitives(frag, out numPoints, out numColors, out proto) &&
                !AddSurface(numPoints, proto))
            {
                return;
            }

            // With RenderAppearance on, only the first fragment's appearance is kept; with it off,
            // every processed fragment adds one.
            if (NeedProcessAppearence && (_skinMaterials.Count == 0 || !options.RenderAppearance))
            {
                ProcessAppearance(frag, matStorage);
            }
        }

        private void ProcessAppearance(InwOaFragment3 frag, MaterialStorage matStorage)
        {
            var skinMaterial = CreateAppearance(frag, matStorage);
            _skinMaterials.Add(skinMaterial);
        }

        private MaterialDesc CreateAppearance(InwOaFragment3 frag, MaterialStorage matStorage)
        {
            // The material storage is passed only when rendering appearances, otherwise null.
            var skinMaterial = new MaterialDesc((Array)frag.Appearance, options.RenderAppearance ? matStorage : null, false);
            return skinMaterial;
        }

        private void Reset()
        {
            // Nulling the first transform makes the next fragment establish the shared frame
            // again.
            _firstFragLocalTransform = null;
            _firstFragLocalTransformInv = null;

            _skinMaterials.Clear();

            // Fresh meshes are built on each call, each tagged with its slot's topology, and
            // handed to the listener so generated points accumulate in them.
            if (NeedGeneratePrimitives)
            {
                for (var i = 0; i < _meshes.Length; i++)
                {
                    var mesh = new vMesh { data = { topology = (MeshDesc.TopologyType)i } };
                    _meshes[i] = mesh;
                }
                _callbackGeomListener.Meshes = _meshes;
            }
        }

        public void StoreMaterials(out int skinId)
        {
            var skin = new vMaterialLinker();
            // Each material is added together with its bump and diffuse textures, then a linker
            // over the whole list is added and its id returned.
            foreach (var m in _skinMaterials)
            {
                _scenePart.Add(m);
                if (m.bumpTexture != null)
                {
                    _scenePart.Add(m.bumpTexture);
                }

                if (m.diffuseTexture != null)
                {
                    _scenePart.Add(m.diffuseTexture);
                }
            }

            skin.SetMaterials(_skinMaterials);
            skinId = _scenePart.Add(skin);

            // Cleared afterwards so the same materials are not stored again.
            _skinMaterials.Clear();
        }

        internal vMesh GetFirstMesh()
        {
            // Null entries occur when primitive generation was off for the last call.
            return _meshes.FirstOrDefault(m => m != null && m.NumPoints != 0);
        }

        public void StoreMeshes(out int meshId, out int meshCount)
        {
            // meshId stays -1 and meshCount 0 when every slot is null or empty; otherwise meshId
            // is the id of the first stored mesh in slot order.
            meshCount = 0;
            meshId = -1;
            foreach (var mesh in _meshes)
            {
                if (mesh == null || mesh.NumPoints == 0)
                {
                    continue;
                }

                var id = _scenePart.Add(mesh);
                if (meshCount++ == 0)
                {
                    meshId = id;
                }
            }
        }

        /// <summary>
        /// Binary-searches the fragments from index up to Count for one whose path equals the
        /// instance path, then snaps back to the start of its group of singleInstFragCnt fragments;
        /// throws when none matches.
        /// </summary>
        private static int FindIndexFirstFragmentOfInstance(InwNodeFragsColl fragments, IList<int> instPathZeroBased, int index, int singleInstFragCnt)
        {
            // search in sorted array
            int GetMedian(int low, int high)
            {
                return low + ((high - low) >> 1);
            }

            var instPathLength = instPathZeroBased.Count;

            int CompareToInstancePath(InwOaPath value)
            {
                // Compares path entries from position 1 with the zero-based instance indices plus
                // one; the first unequal pair decides, and on a shared prefix the lengths decide.
                var pathArray = (Array)value.ArrayData;
                var pathLength = pathArray.Length;
                for (int i = 0, j = 1; i < instPathLength && j < pathLength; i++, j++)
                {
                    var beginMin1 = (int)pathArray.GetValue(j);
                    var begin = instPathZeroBased[i] + 1;
                    var comp = beginMin1.CompareTo(begin);
                    if (comp != 0)
                    {
                        return comp;
                    }
                }
                // last element
                return pathLength.CompareTo(instPathLength);
            }

            var left = index;
            var right = fragments.Count;
            while (left <= right)
            {
                var median = GetMedian(left, right);
                var comp = CompareToInstancePath(((InwOaFragment3)fragments[median]).path);
                if (comp == 0)
                {
                    // Groups start at 1, 1+n, 1+2n and so on; e.g. with n=3 a match at 5 gives
                    // (5-1)/3=1 and start 1*3+1=4.
                    var singleInst = (median - 1) / singleInstFragCnt;
                    median = singleInst * singleInstFragCnt + 1;
                    return median;
                }
                if (comp < 0)
                {
                    left = median + 1;
                }
                else
                {
                    right = median - 1;
                }
            }
            throw new Exception("Can't find first fragment index for instance");
        }

        private void ProcessFragments(InwNodeFragsColl fragments, MaterialStorage matStorage,
            int startIdx, int fragCount)
        {
            // Processes exactly fragCount consecutive fragments starting at startIdx.
            for (int frIdx = startIdx, end = startIdx + fragCount; frIdx < end; frIdx++)
            {
                var frag = (InwOaFragment3)fragments[frIdx];
                ProcessFragment(frag, matStorage);
            }
        }

        public Vector3d GetMeshOffset()
        {
            // Returns the offset of the first non-empty slot, or zero when all slots are empty or
            // null.
            foreach (var mesh in _meshes)
            {
                if (mesh == null || mesh.NumPoints == 0)
                {
                    continue;
                }

                return mesh.vOffset;
            }
            return new Vector3d(0, 0, 0);
        }

        public Transform_d GetGeometryTransform(in Vector3d meshOffset)
        {
            // Needs a prior ProcessMesh that accepted a fragment, since the first transform is
            // null otherwise; rotation and scale are kept and the origin becomes the mesh offset
            // mapped through the transform.
            var transform = _firstFragLocalTransform.ToTransformD();
            var orig = transform.TransformPoint(meshOffset);
            transform.Orig = orig;
            return transform;
        }

        /// <summary>
        /// Calls to this method are removed outside DEBUG builds. It takes the topology from the
        /// first surface and throws if any surface differs.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void CheckMeshTopology(vMesh mesh)
        {
            if (mesh.data.surfaces.Count > 0)
            {
                mesh.data.topology = mesh.data.surfaces[0].topology;
            }
            if (mesh.data.surfaces.Count == 1)
            {
                return;
            }

            foreach (var surf in mesh.data.surfaces)
            {
                if (mesh.data.topology != surf.topology)
                {
                    throw new InvalidOperationException("Diffents topology at surfaces");
                }
            }
        }

        private bool ProcessMeshes()
        {
            // Only called with primitive generation on, so every slot is non-null after Reset;
            // each non-empty slot overwrites this flag.
            var hasGeomData = false;
            foreach (var mesh in _meshes)
            {
                if (mesh.NumPoints == 0)
                {
                    continue;
                }

                switch (mesh.data.topology)
                {
                    // Line meshes skip position optimization; each surface's first_face becomes
                    // its starting point index.
                    case MeshDesc.TopologyType.LINES:
                    case MeshDesc.TopologyType.LINE_STRIP:
                        {
                            foreach (var surface in mesh.data.surfaces)
                            {
                                surface.first_face = surface.startPointIndex;
                            }
                            hasGeomData = mesh.NumPoints > 0;
                            break;
                        }
                    default:
                        {
                            // Other topologies are optimized, adding the returned degenerate face
                            // count to stats, and count as geometry only if indexes remain.
                            _scenePart.stats.geom.degenerated_faces += (ulong)mesh.OptimizePositions();
                            hasGeomData = mesh.NumPoints > 0 && mesh.Indexes.Count > 0;
                            break;
                        }
                }

                // Checked against the squared far distance taken from the scene.
                mesh.CheckFarMesh(_maxFarSceneDistSq, true);
                mesh.CalculateGuid(0);

                // Faces are counted as index triples.
                _scenePart.stats.geom.faces += (ulong)mesh.Indexes.Count / 3;
                if (mesh.data.topology == MeshDesc.TopologyType.POINTS)
                {
                    _scenePart.stats.geom.points += (ulong)mesh.NumPoints;
                }
            }

            if (!hasGeomData)
            {
                _scenePart.stats.empty_meshes++;
            }

            return hasGeomData;
        }

        /// <returns>true if geometry is not empty</returns>
        public bool ProcessMesh(ModelGeometry geometry, InwNodeFragsColl fragments, MaterialStorage matStorage,
            Matrix4 worldToLocalTransform, bool needProcessPrimitives, bool needProcessAppearance,
            int prevInstFragIdx, bool ExportLines, LinesExportMode lineExportMode,
            out int nextInstFragIdx)
        {
            // Stays zero when the search throws.
            nextInstFragIdx = 0;
            NeedGeneratePrimitives = needProcessPrimitives;
            NeedProcessAppearence = needProcessAppearance;
            // Reset runs after the flags are set because it rebuilds the meshes only when
            // primitives are generated.
            Reset();
            _worldToLocalTransform = worldToLocalTransform;
            _callbackGeomListener.ExportPoints = geometry.PrimitiveTypes == PrimitiveTypes.Points;
            _callbackGeomListener.OptionsExportLines = ExportLines;
            _callbackGeomListener.LinesExportMode = lineExportMode;
            var hasGeom = false;

            try
            {
                Collection<int> instPath = Autodesk.Navisworks.Api.Application.ActiveDocument.Models.CreateIndexPath(geometry.Item);
                int singleFragCount = geometry.FragmentCount;
                // Starting at the previous instance's index narrows the search; the next call
                // starts one past this instance's first fragment.
                int firstInstIdx = FindIndexFirstFragmentOfInstance(fragments, instPath, prevInstFragIdx, singleFragCount);
                nextInstFragIdx = firstInstIdx + 1;

                ProcessFragments(fragments, matStorage, firstInstIdx, singleFragCount);

                // Without primitive generation the call counts as having geometry.
                hasGeom = !NeedGeneratePrimitives || ProcessMeshes();
            }
            catch (Exception ex)
            {
                // Any exception, including a failed search, is logged and false is returned.
                Log.WriteError("CreateMesh", ex);
            }
            return hasGeom;
        }

        private bool AddSurface(int numPoints, MeshDesc.TopologyType topology)
        {
            try
            {
                vMesh mesh = _meshes[(int)topology];
                MeshDesc meshData = mesh.data;

                // For the first surface the mesh must already hold points; faces are points/3 for
                // triangles, 1 for points, and one per point otherwise.
                if (meshData.surfaces.Count == 0)
                {
                    if (mesh.NumPoints == 0)
                    {
                        return false;
                    }

                    var faceCount = topology switch
                    {
                        MeshDesc.TopologyType.TRIANGLES => mesh.NumPoints / 3,
                        MeshDesc.TopologyType.POINTS => 1,
                        _ => mesh.NumPoints
                    };

                    var surface = new SurfaceDef
                    {
                        first_face = 0,
                        face_count = faceCount,
                        topology = topology,
                        startPointIndex = 0,
                        numPoints = numPoints
                    };
                    meshData.surfaces.Add(surface);
                }
                else
                {
                    var lastSurface = meshData.surfaces[meshData.surfaces.Count - 1];
                    // Later surfaces start after the previous one's points; e.g. start 0 with 6
                    // points, then 9 new triangle points, gives start 6 and 3 faces. Line-like
                    // slots count the mesh's points beyond that start.
                    var startPointIndex = lastSurface.startPointIndex + lastSurface.numPoints;
                    var faceCount = topology switch
                    {
                        MeshDesc.TopologyType.TRIANGLES => numPoints / 3,
                        MeshDesc.TopologyType.POINTS => 1,
                        _ => mesh.NumPoints - startPointIndex
                    };
                    // A zero count, e.g. fewer than 3 triangle points, adds nothing and reports
                    // failure.
                    if (faceCount == 0)
                    {
                        return false;
                    }
                    var surface = new SurfaceDef
                    {
                        face_count = faceCount,
                        startPointIndex = startPointIndex,
                        topology = topology,
                        numPoints = numPoints
                    };
                    meshData.surfaces.Add(surface);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as failure, so the fragment's appearance is
                // skipped.
                Log.WriteError("Add Surface", ex);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Walks ModelItem trees by handing each item's Children to the base TreeTraverser.
    /// </summary>
    public sealed class ModelItemTreeTraverser
        : TreeTraverser<ModelItem>
    {
        public ModelItemTreeTraverser(IEnumerable<ModelItem> source)
            : base(source)
        { }

        protected override IEnumerable<ModelItem> GetChildren(ModelItem item)
        {
            return item.Children;
        }
    }
}
