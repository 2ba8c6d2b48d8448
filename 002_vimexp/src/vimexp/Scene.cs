/*
 * Base class for one exported scene. It registers materials, textures, material linkers and meshes
 * by Guid, gives each a dense index, and writes it through the Saver only the first time it is
 * seen. It builds the entity and node-data hierarchy through EntityStorage and NodeDataStorage,
 * using Start/Done call pairs tracked by depth counters. While meshes are added it grows a
 * bounding box, refuses growth that would make the box implausibly far and large, and keeps the
 * added points. On its first call, Close either only cleans up (hidden, skipped or cancelled
 * scene) or also trims far points, stores the box on the node, and writes units and statistics.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ralveto;
using ralveto.db;
using ralveto.scene;
using vim;
using System.Runtime.CompilerServices;
using vim.Vimexp2;
using static ralveto.db.Utils;

namespace vimexp
{
    public abstract class Scene
    {
        /// <summary>
        /// Receives each newly registered material, texture, linker and mesh; it comes from the
        /// storage description.
        /// </summary>
        protected readonly Saver m_saver;
        protected EntityExport entityExport;

        /// <summary>
        /// Static, so it applies to every Scene at once. When set, Add(vMesh) only records the mesh
        /// index, and GetMeshId creates the node-data instance on first request.
        /// </summary>
        public static bool DefferedMeshId = false;

        public readonly Stats stats;
        public vim.BoundingBoxXYZ bbox;
        /// <summary>
        /// Set the first time Close runs; later Close calls return it without repeating any work.
        /// </summary>
        private ResultInfo? closedRes = null;

        public VimedTreeNode Node { get; }

        /// <summary>
        /// A scene without a node counts as visible.
        /// </summary>
        public bool IsHidden => Node?.invisible is true;
        public bool IsSkipped { get; }

        public string SceneId => Node is null ? "" : Node.vimed_id;

        public virtual string DisplayName => Node is null ? "" : Node.display_name;

        protected virtual int MeshesCount => m_meshes.Count;

        public virtual string SceneName => "unnamed scene";

        public UnitInfo UnitInfo {get; private set;}
        public double MaxFarSceneDistScaledSquared {get;private set;}
        public BindingData BindData {get;}

        protected virtual void Cleanup()
        {
        }

        protected void SetEntityExport(EntityExport entityExport)
        {
            this.entityExport = entityExport;
        }

        /// <summary>
        /// In each map a Guid holds the index it got when first added, which is the map's count at
        /// that moment, so indices run 0, 1, 2 in registration order.
        /// </summary>
        readonly Dictionary<Guid, int> m_materials = new Dictionary<Guid, int>();
        readonly HashSet<Guid> texturedMats = new HashSet<Guid>();
        readonly Dictionary<Guid, int> m_matLinkers = new Dictionary<Guid, int>();
        readonly Dictionary<Guid, int> m_textures = new Dictionary<Guid, int>();
        readonly Dictionary<Guid, int> m_meshes = new Dictionary<Guid, int>();

        /// <summary>
        /// Holds the point returned by bbox.AddPoint for every non-null mesh, including rejected
        /// ones, so checkFarBox can rebuild the box from them.
        /// </summary>
        public readonly List<Vector3d> boxPoints = new List<Vector3d>();
        /// <summary>
        /// Scratch copy used to roll bbox back when an added point makes it fail the far check.
        /// </summary>
        readonly vim.BoundingBoxXYZ tmp = new vim.BoundingBoxXYZ();

        /// <summary>
        /// Reads sc.node.worldTransform directly, so the storage description must carry a node even
        /// though other members tolerate a null Node.
        /// </summary>
        protected Scene(Project.SceneStorageDesc sc, UnitInfo unitInfo)
        {
            Node = sc.node;
            bbox = new vim.BoundingBoxXYZ();
            m_saver = sc.MeshStorage;
            EntityStorage = sc.EntityStorage;
            NodeDataStorage = sc.NodeDataStorage;
            BindData = new BindingData() { bindId = sc.bindData, worldTransform = sc.node.worldTransform };
            stats = new Stats(this);
            IsSkipped = sc.Status == Project.LinkExportStatus.Skipped;
            SetUnits(unitInfo);
        }


        /// <summary>
        /// The far limit is 100000 units times UnitInfo.Scale, kept squared so checks compare
        /// squared lengths without a square root. Example: a Scale of 0.3048 gives a limit of 30480
        /// and a stored value of about 9.29e8.
        /// </summary>
        protected void SetUnits(UnitInfo unitInfo)
        {
            UnitInfo = unitInfo;
            double far_pnt_limit = 100000*UnitInfo.Scale;
            MaxFarSceneDistScaledSquared = far_pnt_limit*far_pnt_limit;
        }

        /// <summary>
        /// Writes Stats as indented JSON to the log. A serialisation failure is only logged, so
        /// Close continues.
        /// </summary>
        private void printStats()
        {
            amazon.lib.Log.Write("Stats for '{0}'", SceneName);
            try {
                var sb = new LitJson.JsonWriter();
                sb.PrettyPrint = true;
                sb.IndentValue = 2;
                LitJson.JsonMapper.ToJson(this.stats, sb);
                amazon.lib.Log.Write(sb.ToString());
            } catch (Exception exc) {
                amazon.lib.Log.WriteError("printStats", exc);
            }
            amazon.lib.Log.Write("scene bbox : {0}", bbox);
        }
        
        /// <summary>
        /// A null mesh counts as success and adds nothing. Otherwise the box is saved, extended
        /// with the mesh and checked. On failure the saved copy is restored and false is returned,
        /// but the point stays in boxPoints for later trimming.
        /// </summary>
        public bool AddBBoxPoint(vMesh mesh, Transform_d trans)
        {
            if (mesh == null)
                return true;
            tmp.Set(this.bbox);
            var trc = this.bbox.AddPoint(mesh, trans);
            this.boxPoints.Add(trc);
            if(!CheckBBox(this.bbox,false)){
                amazon.lib.Log.WriteOnce("bbox is too large : tc='{0}', mc={1}'", trc, mesh!=null?mesh.bbox.GetCenter().ToString():"null mesh");
                this.bbox.Set(tmp);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fails only when both the box centre and its extent exceed the limit. A far but small
        /// box, or a huge box around the origin, passes. The parameter shadows the bbox field.
        /// isBig is set on the first failure even without logging, so later failures of the same
        /// box stay silent.
        /// </summary>
        public bool CheckBBox(vim.BoundingBoxXYZ bbox, bool writeLog = true)
        {
            Vector3d c = bbox.GetCenter();
            if (c.LenghtSq() > this.MaxFarSceneDistScaledSquared) {
                var r = bbox.GetExtent();
                if (r.LenghtSq() > this.MaxFarSceneDistScaledSquared) {
                    if (!bbox.isBig) {
                        bbox.isBig = true;
                        if (writeLog)
                            amazon.lib.Log.Write("checkBox : size is too large vc={0} vr={1}", Math.Sqrt(c.LenghtSq()), Math.Sqrt(r.LenghtSq()));
                        }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds a box from boxPoints in up to 10 passes. Non-finite points are always skipped.
        /// After the first pass, a point is kept only if its squared distance from the previous
        /// pass's mean is at most 0.7 times the previous box's squared extent, roughly 0.84 times
        /// the extent. Passes stop once the box is within the limit, after 10 passes, or when a
        /// pass keeps fewer than 90% of the previous pass's points. In that last case the box of
        /// that pass is still returned.
        /// </summary>
        vim.BoundingBoxXYZ checkFarBox(vim.BoundingBoxXYZ bbox)
        {
            if (CheckBBox(bbox))
                return bbox;
            vim.BoundingBoxXYZ b = new vim.BoundingBoxXYZ();
            using (
            var t = new ralveto.Utils.LogStopwatch("removing far box points", null, true, false)) {
                double dd = 0;
                Vector3d am = default(Vector3d);
                // Example: with 100 points, the first pass must keep at least 90. If a second pass
                // then keeps 80 of those 100, it logs and stops.
                int minp = 9 * this.boxPoints.Count / 10;
                if (minp == 0)
                    minp = 0;
                int n = 10;
                int rc = 0;
                do {
                    Vector3d m = default(Vector3d);
                    b = new vim.BoundingBoxXYZ();
                    // dd is 0 on the first pass, which disables the distance filter so the first
                    // box covers every finite point.
                    double mdd = dd * 0.7;
                    rc = 0;
                    foreach (var p in this.boxPoints) {
                        if (double.IsInfinity(p.x) || double.IsNaN(p.x) || double.IsInfinity(p.y) || double.IsNaN(p.y) || double.IsInfinity(p.z) || double.IsNaN(p.z))
                            continue;
                        if (dd > 0)
                            if ((p - am).LenghtSq() > mdd)
                                continue;
                        b.AddPoint(p.x, p.y, p.z);
                        m.x += p.x;
                        m.y += p.y;
                        m.z += p.z;
                        rc++;
                    }
                    if (rc < minp) {
                        amazon.lib.Log.Write("too many far point");
                        break;
                    }
                    // The next pass must keep at least 90% of this pass's count. For example, 95
                    // kept points give a threshold of 85 for the following pass.
                    minp = 9 * rc / 10;
                    if (minp == 0)
                        minp = 0;
                    am.x = m.x / rc;
                    am.y = m.y / rc;
                    am.z = m.z / rc;
                    dd = b.GetExtent().LenghtSq();
                    n--;
                } while (n > 0 && rc > minp && dd > this.MaxFarSceneDistScaledSquared);
                // Records how many points the last pass left out, including non-finite ones.
                t.ExtInfo = string.Format("{0} removed", this.boxPoints.Count - rc);
            }
            return b;
        }

        public ResultInfo Close(bool cancel)
        {
            // Repeated calls return the stored result. Because the finally block sets closedRes
            // even when an exception is rethrown, a later Close after a failure returns Ok without
            // retrying.
            if (this.closedRes.HasValue) {
                return closedRes.Value;
            }
            
            // Hidden, skipped or cancelled scenes only run Cleanup; no box, units or statistics
            // are written for them.
            if ((IsHidden || IsSkipped) || cancel) {
                using (new ralveto.Utils.LogStopwatch("Scene.Cleanup", null, true, true)) {
                Cleanup();
                }
                closedRes = ResultInfo.Ok;
                return ResultInfo.Ok;
            }

            using (var sw = new ralveto.Utils.LogStopwatch("Scene.Close", null, true, true)) {
                try {
                    CheckFarScene();

                    WriteUnits();

                    printStats();

                    // ToSceneStats returns null when there are no faces, meshes or mesh objects,
                    // which leaves Node.stats null.
                    if (Node != null)
                        Node.stats = stats.ToSceneStats();
                } catch (Exception exc) {
                    sw.ExceptionWasThrown = true;
                    sw.ExtInfo = exc.Message;
                    throw;
                } finally {
                    amazon.lib.Log.Write("vimexp.Guid: from System.Guid : {0}, to : {1}", Guid.num_converts, Guid.num_converts_to);

                    Cleanup();
                    closedRes = ResultInfo.Ok;
                }
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Stores the trimmed box on the node, then passes 1/UnitInfo.Scale to Scale to undo the
        /// unit scaling the far checks were made in. Example: a Scale of 0.3048 gives a factor of
        /// about 3.28. Without a node nothing is stored.
        /// </summary>
        protected void CheckFarScene()
        {
            if (Node != null) {
                Node.aabb = checkFarBox(this.bbox);
                double umul = 1 / UnitInfo.Scale;
                Node.aabb.Scale(umul);
            }
        }

        /// <summary>
        /// Fills name, transparency and colour, using white when no colour is given. CalculateId
        /// runs only after these fields are set. Add then registers the material by the resulting
        /// Id, returning the existing index when that Id is already known. The elapsed stopwatch
        /// time is added to timings.mats.
        /// </summary>
        public SceneMaterial CreateMaterial(SceneMaterial mat, string name, float transparency, Vector3? color)
        {
            var sw = stats._sw.ElapsedMilliseconds;
            mat.data.name = name;
            mat.data.transparency = transparency;
            mat.data.diffuse_color = color.GetValueOrDefault(new Vector3() {x=1, y=1, z=1});
            mat.CalculateId();

            Add(mat);
            this.stats.timings.mats += stats._sw.ElapsedMilliseconds - sw;
            return mat;
        }

        public SceneMaterial CreateMaterial(string name, float transparency, Vector3? color)
        {
            return CreateMaterial(new SceneMaterial(), name, transparency, color);
        }

        public bool HasMaterial(Guid id)
        {
            return m_materials.ContainsKey(id);
        }

        public bool GetMaterialId(in Guid id, out int idx)
        {
            return m_materials.TryGetValue(id, out idx);
        }

        public bool IsMaterialTextured(Guid id)
        {
            return texturedMats.Contains(id);
        }

        /// <summary>
        /// A material Id seen before only increments mats_repeat and returns its first index. A new
        /// one gets the next index, is marked textured when either map id is non-empty, and is
        /// written through the saver.
        /// </summary>
        public int Add(SceneMaterial mat)
        {
            var guid = mat.Id;
            if (!m_materials.TryGetValue(guid, out var idx)) {
                idx = m_materials.Count;
                m_materials.Add(guid, idx);

                //Ensure Materials with associated Textures are correctly marked as "Textured"
                if (!mat.data.diffuse_map_id.IsEmpty() || !mat.data.bump_map_id.IsEmpty()) {
                    texturedMats.Add(mat.Id);
                }
                m_saver.WriteSceneObjectInMainThread(mat);
            } else
                stats.mats_repeat++;
            return idx;
        }

        /// <summary>
        /// Same first-time-only registration as materials, but repeats are not counted.
        /// </summary>
        public int Add(vMaterialLinker matLinker)
        {
            var guid = matLinker.Id;
            if (!m_matLinkers.TryGetValue(guid, out var idx)) {
                idx = m_matLinkers.Count;
                m_matLinkers.Add(guid, idx);
                m_saver.WriteSceneObjectInMainThread(matLinker);
            }
            return idx;
        }

        /// <summary>
        /// Textures follow the same first-time-only registration, without a textured flag or repeat
        /// count.
        /// </summary>
        public int Add(SceneTexture texture)
        {
            var guid = texture.Id;
            if (!m_textures.TryGetValue(guid, out var idx)) {
                idx = m_textures.Count;
                m_textures.Add(guid, idx);
                m_saver.WriteSceneObjectInMainThread(texture);
            }
            return idx;
        }

        /// <summary>
        /// The optional type overrides mesh.data.topology. Geometry counters grow on every call for
        /// a mesh that is not closed, repeats included. Triangles and Points add Indexes.Count/3
        /// faces, so 36 indexes give 12 faces. Line topologies add NumPoints, Points also add its
        /// positions, and a null type counts nothing. Closed meshes are counted in neither geometry
        /// nor repeats.
        /// </summary>
        public int Add(vMesh mesh, MeshDesc.TopologyType? type = null)
        {
            var guid = mesh.Id;
            type = type ?? mesh.data.topology;
            if (!mesh.IsClosed) {
                if(type!=null)
                    switch (type.Value) {
                        case MeshDesc.TopologyType.Triangles:
                            stats.geom.faces += (ulong)mesh.Indexes.Count/3;
                            break;
                        case MeshDesc.TopologyType.LineStrip:
                        case MeshDesc.TopologyType.Lines: {
                            stats.geom.lines += (ulong)mesh.NumPoints;
                            break;
                        }
                        case MeshDesc.TopologyType.Points: {
                            stats.geom.faces += (ulong)mesh.Indexes.Count / 3;
                            stats.geom.points += (ulong)mesh.Positions.Count;
                            break;
                        }

                        default:
                            amazon.lib.Log.Write(string.Format("Unknown topology type {0} of mesh", type));
                            break;
                    }
            }

            if (!m_meshes.TryGetValue(guid, out var idx)) {
                idx = m_meshes.Count;
                m_meshes.Add(guid, idx);
                m_saver.WriteSceneObjectInMainThread(mesh);
            } else if (!mesh.IsClosed)
                stats.meshes__repeat++;
            // In deferred mode only the index is kept on the mesh and 0 is returned. Otherwise
            // every call, even for a repeated mesh, creates a new mesh instance; its id is stored
            // on the mesh and returned.
            if (DefferedMeshId) {
                mesh.MeshId = idx;
                return 0;
            }
            return mesh.InstanceId = NodeDataStorage.AddMeshInstance(idx);
        }

        /// <summary>
        /// An InstanceId of 0 means no instance exists yet. In deferred mode the first request
        /// creates it from MeshId, and later requests reuse it. In immediate mode a 0 means Add was
        /// not called, so 0 is returned after a one-time log message.
        /// </summary>
        public int GetMeshId(vMesh mesh)
        {
            if (0 == mesh.InstanceId) {
                if (DefferedMeshId) {
                    mesh.InstanceId = NodeDataStorage.AddMeshInstance(mesh.MeshId);
                } else {
                    amazon.lib.Log.WriteOnce("scene.Add(mesh) must be called prior to GetMeshId");
                }
            }
            return mesh.InstanceId;
        }

        public void WriteUnits()
        {
            m_saver.WriteUnits(UnitInfo.Units);
        }

        public bool HasGrids {get;private set;}

        /// <summary>
        /// HasGrids reflects only the latest call; null collections count as no grids.
        /// </summary>
        public void Add(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            this.HasGrids = grids?.grids?.Count > 0;
            this.EntityStorage.AddLevelsGrids(gridSystemName, levels, grids);
        }

        /// <summary>
        /// The skin is stored first, then the mesh id is resolved. The mesh must already have gone
        /// through Add to get a non-zero id.
        /// </summary>
        public void StoreMeshData(vMesh mesh, List<Guid> skinMaterials, out int meshId, out int skinId)
        {
            StoreSkinData(skinMaterials, out skinId);
            meshId = GetMeshId(mesh);
        }

        /// <summary>
        /// Every skin material must already be registered, otherwise the method throws before any
        /// linker is stored. An empty list passes the check. The linker goes through
        /// Add(vMaterialLinker), which returns the existing index for an Id seen before.
        /// </summary>
        public void StoreSkinData(List<Guid> skinMaterials, out int skinId)
        {
            var mlinker = new vMaterialLinker();
            foreach (var guid in skinMaterials)
            {
                if(!HasMaterial(guid))
                {
                    throw new InvalidOperationException("Matrial must be already added to scene");
                }
            }
            mlinker.SetMaterials(skinMaterials);
            skinId = Add(mlinker);
        }

        /// <summary>
        /// Maps an instance hash to the node-data index stored for it, so later entities with the
        /// same hash share that node data instead of storing their own.
        /// </summary>
        readonly Dictionary<int, int> _nodeDataIdByInstanceHash = new Dictionary<int, int>();

        /// <summary>
        /// Hash 0 is never looked up. When no node data is known for the hash, nothing is stored
        /// and false is returned.
        /// </summary>
        public bool AddNodeInstance(int instanceHashCode, int entityIdx)
        {
            if (instanceHashCode != 0 && _nodeDataIdByInstanceHash.TryGetValue(instanceHashCode, out int nodeDataIdx))
            {
                NodeDataStorage.AddNodeInstance(entityIdx, nodeDataIdx);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Without node data of its own the entity shares the node data stored for the hash
        /// (ElementInfo saving a hierarchy node of an element).
        /// </summary>
        public void AddNodeData(int instanceHashCode, int entityIdx) => AddNodeInstance(instanceHashCode, entityIdx);

        /// <summary>Returns the stored node data's index (-1 when there is none); the Tekla plug-in keeps it.</summary>
        public int AddNodeData(int instanceHashCode, int entityIdx, NodeData nodeData, int nodeId = -1)
        {
            // A null nodeData stores nothing and counts nothing.
            if (nodeData == null)
                return -1;
            stats.nodes++;
            // meshobj counts nodes with a positive meshCount; a null meshCount does not count.
            if(nodeData.meshCount > 0)
            { 
                stats.meshobj++;
            }
            var nodeDataIdx = NodeDataStorage.AddNodeDataAndInstance(entityIdx, nodeData, nodeId);
            // Hash 0 stores the data without making it shareable. A repeated non-zero hash
            // replaces the earlier mapping, so later instances share the newest data.
            if (instanceHashCode != 0)
                _nodeDataIdByInstanceHash[instanceHashCode] = nodeDataIdx;
            return nodeDataIdx;
        }

        public bool ExistNodeDataIdByInstanceHash(int instanceHashCode)
        {
            return _nodeDataIdByInstanceHash.ContainsKey(instanceHashCode);
        }

        /// <summary>
        /// A null name becomes "No category", and categoryId serves as the instance hash for
        /// sharing node data.
        /// </summary>
        public bool StartCategory(string categoryName, int categoryId, EntityPath path, out int entityId)
        {
            return StartNode(categoryName ?? "No category", Constants.CategoryDisplayName, categoryId, path, out entityId, 0, HierarchyNodeType.Other);
        }
        
        public bool StartCategory(string categoryName, int categoryId, out int entityId)
        {
            return StartNode(categoryName ?? "No category", Constants.CategoryDisplayName, categoryId, null, out entityId, 0, HierarchyNodeType.Other);
        }

        public bool StartPointCloud(string pointCloudTypeName, out int entityId)
        {
            return StartNode(pointCloudTypeName, "PointCloudType", null,null, out entityId, 0, HierarchyNodeType.Other);
        }

        /// <summary>
        /// Starts an entity, exports its category attributes and stores its parameters, building a
        /// path from the name when none is given. It then tries to attach existing node data by
        /// hash, using the entity id when no hash is given. The entity depth is raised whether or
        /// not sharing succeeded, so each call is matched by a DoneEntity that pops it. The result
        /// only reports whether node data was shared.
        /// </summary>
        public bool StartNode(string name, string typeName, int? instanceHashCode, EntityPath path, out int entityId, int discipline = 0, HierarchyNodeType nodeType = HierarchyNodeType.Other)
        {
            entityId = this.EntityStorage.StartEntity();
            entityExport.ExportCategoryAttributes(entityId,name,typeName);
            
            if(path == null)
            {
                path = EntityPath.CreateFromName(name);
            }

            this.EntityStorage.StoreEvvirelParams(entityId, nodeType, null, null, path, discipline);
            var success = AddNodeInstance(instanceHashCode ?? entityId, entityId);
            PushEntity();
            return success;
        }

        public bool StartNode(string name, string typeName, int? instanceHashCode, out int entityId)
        {
            return StartNode(name,typeName,instanceHashCode,null,out entityId, 0, HierarchyNodeType.Other);
        }

        /// <summary>
        /// A null element does nothing. Otherwise the element's own node data is stored unshared
        /// (hash 0), the entity is closed under currentNodeId, and then the element saves its
        /// hierarchy nodes.
        /// </summary>
        public void DoneNode(ElementInfo curElemInfo, NodeData curNodeData)
        {
            if (curElemInfo == null)
                return;
            AddNodeData(0, curElemInfo.entityId, curNodeData);
            DoneEntity(curElemInfo.currentNodeId);
            curElemInfo.SaveHierNodes(this);
        }

        /// <summary>
        /// Forwards to NodeDataStorage only when the node depth is positive. PushNodeEntity is not
        /// called in this class, so at depth 0 this returns false and leaves storage untouched.
        /// </summary>
        public bool DoneNodeInstance(int parent = -1)
        {
            var result = PopNodeEntity();
            if (result)
                NodeDataStorage.DoneInstance(parent);
            
            return result;
        }
        
        /// <summary>
        /// The entity is closed in storage only when one is open. DoneNodeInstance is still
        /// attempted every time, with its default parent -1.
        /// </summary>
        public bool DoneEntity(int parent = -1)
        {
            var result = PopEntity();
            if (result)
                EntityStorage.DoneEntity(parent);
            DoneNodeInstance();

            return result;
        }

        protected EntityStorage EntityStorage { get;}
        protected NodeDataStorage NodeDataStorage { get;}
        int _currentEntityDepth = 0;
        int _currentNodeDepth = 0;

        protected void PushEntity()
        {
            ++_currentEntityDepth;
        }

        /// <summary>
        /// Popping at depth 0 returns false instead of going negative, so an extra Done call is
        /// ignored rather than throwing.
        /// </summary>
        protected bool PopEntity()
        {
            if (_currentEntityDepth == 0)
                return false;
            --_currentEntityDepth;
            return true;
        }

        protected void PushNodeEntity()
        {
            ++_currentNodeDepth;
        }

        protected bool PopNodeEntity()
        {
            if (_currentNodeDepth == 0)
                return false;
            --_currentNodeDepth;
            return true;
        }

        public class CadStats
        {
        }

        /// <summary>
        /// Public fields are what printStats serialises. meshes and mats read the scene's
        /// registries live, so they always show the current counts.
        /// </summary>
        public class Stats
        {
            private readonly Scene sc;
            public int nodes;

            public CadStats cad;
            
            public int meshes__repeat;
            public int empty_meshes;
            public Geom geom;

            public uint meshobj;
            public int mats_repeat;
            public int cylinderMeshesCount;

            public int meshes => sc.m_meshes.Count;
            public int instance_repeat = 0;
            public int mats => sc.m_materials.Count;
            [ralveto.scene.Hidden]
            public readonly Stopwatch _sw;
            public Timings timings;

            public struct Geom
            {
                public ulong faces;
                public ulong points;
                public ulong lines;
                public ulong degenerated_faces;
            }

            public Stats(Scene _sc)
            {
                sc = _sc;
                _sw = Stopwatch.StartNew();
            }

            public struct Timings
            {
                public long props;
                public long mats;
                public long meshes;
                public long meshes_triangle;
                public long rpc;
            }

            /// <summary>
            /// Returns null when faces, meshes and mesh objects are all zero. Otherwise the mesh
            /// count is cast to uint for the result.
            /// </summary>
            public vim.SceneStats ToSceneStats()
            {
                if (geom.faces != 0 || meshes != 0 || meshobj != 0)
                {
                    return new vim.SceneStats()
                    {
                        faces = this.geom.faces,
                        meshes = (uint)this.meshes,
                        objects = meshobj
                    };
                }
                return null;
            }
        }
    }
}
