// Written from their callers: SceneBuilder's members the scene files and the viewer call that no file declares
// (object geometry queries, clash sides' entities, the walking controller's collected triangles, the tree
// model's search, a factory's head nodes, reused buffers and tables).
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using EntityID = ralveto.Project.Props5.EntityID;

public sealed partial class SceneBuilder
{
    // makePlanesForShadows' reused buffers: the kept planes, the six frustum planes reordered, and which of them face the sun.
    private readonly List<Plane> makePlanes_res = new List<Plane>();
    private readonly Plane[] makePlanes_frustum = new Plane[6];
    private readonly bool[] makePlanes_change = new bool[6];

    // Materials of equal definition and texture colour (by MaterialMem.def_hash), shared by the parts that use them.
    private readonly Dictionary<ulong, MaterialMem> materialsMerged = new Dictionary<ulong, MaterialMem>();

    /// <summary> The matrix the object is drawn with: its instance's matrix times the object's own. </summary>
    public Matrix4x4 Obj_GetInstanceMatrix(Obj obj)
    {
        if (obj is not ObjRender objRender || !GetObjRegularAccess(objRender.ObjId, out var access))
            return Matrix4x4.identity;
        return access.instanceCadPart.matrix * access.instanceCadPart.cadPart.getObject(access.indxObj).matrix;
    }

    /// <summary> The object's BVH box taken to world space; false for an object without a tree node. </summary>
    public bool TryGetObjAABB(Obj obj, out Vector3 min, out Vector3 max)
    {
        min = max = default;
        if (obj is not ObjRender objRender || !GetObjRegularAccess(objRender.ObjId, out var access))
            return false;
        var cadPart = access.instanceCadPart.cadPart;
        var treeIndex = cadPart.getObject(access.indxObj).tree_index;
        if (treeIndex < 0)
            return false;
        var node = cadPart.tree.m_quantizedContiguousNodes[treeIndex];
        var box = EntitiesFactoryCad.TransformMinMax(cadPart.tree.unQuantize(ref node.aabbMin), cadPart.tree.unQuantize(ref node.aabbMax), access.instanceCadPart.matrix);
        min = box.min;
        max = box.max;
        return true;
    }

    /// <summary>
    /// Where the objects stand (rooms, a picked element): the centre of their joint world box at its bottom, and half
    /// the box's horizontal diagonal; zero when none of them has a box.
    /// </summary>
    public void Obj_ComputeFootprintPosAndRadius(List<ObjID> objIds, out Vector3 pos, out float radius)
    {
        bool first = true;
        Vector3 min = default, max = default;
        foreach (var objId in objIds)
        {
            if (!TryGetObjAABB(new ObjRender(objId), out var objMin, out var objMax))
                continue;
            min = first ? objMin : Vector3.Min(min, objMin);
            max = first ? objMax : Vector3.Max(max, objMax);
            first = false;
        }
        pos = new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
        radius = new Vector2(max.x - min.x, max.z - min.z).magnitude * 0.5f;
    }

    /// <summary> The object's triangles in world space (see Obj_GetMeshTrianglesLocalCoordinates); false when it has none. </summary>
    public bool TryGetObjMeshTriangles(Obj obj, out Vector3[] vertices, out int[] indexes)
    {
        if (!Obj_GetMeshTrianglesLocalCoordinates(obj, out vertices, out indexes) || vertices == null)
            return false;
        var matrix = Obj_GetInstanceMatrix(obj);
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
        return true;
    }

    /// <summary> The world box of every drawable instance part of the scene (regular parts by their BVH, point clouds by their tree); zero when there is none. </summary>
    public void GetAaBbObjects(out Vector3 aabbMin, out Vector3 aabbMax)
    {
        aabbMin = aabbMax = default;
        bool first = true;
        foreach (var instanceCadPart in instanceCadParts)
        {
            if (instanceCadPart is null || !instanceCadPart.AccessibleDraw)
                continue;
            Bounds box;
            if (instanceCadPart is InstanceCadPartRegular regular)
                box = EntitiesFactoryCad.TransformMinMax(regular.cadPart.tree.m_bvhAabbMin, regular.cadPart.tree.m_bvhAabbMax, regular.matrix);
            else if (instanceCadPart is InstanceCadPartPointCloud pcloud)
                box = EntitiesFactoryCad.TransformMinMax(pcloud.cadPart.tree.m_AabbMin, pcloud.cadPart.tree.m_AabbMax, pcloud.matrix);
            else
                continue;
            aabbMin = first ? box.min : Vector3.Min(aabbMin, box.min);
            aabbMax = first ? box.max : Vector3.Max(aabbMax, box.max);
            first = false;
        }
    }

    // The world triangles (three vertices each) beginCollectTriangles gathered around a moving capsule, read by
    // NearestPointInTrianglesCollected and RaycastCollected until endCollectTriangles.
    private readonly List<Vector3> collectedTriangles = new List<Vector3>();

    /// <summary>
    /// Gathers the triangles of the drawn regular parts whose objects' tree boxes meet the box around the segment
    /// p1-p2 of the given radius and the same segment moved by motion. The scene's objects carry no layers, so
    /// layerMask selects nothing out.
    /// </summary>
    public bool beginCollectTriangles(Vector3 p1, Vector3 p2, float radius, Vector3 motion, int layerMask)
    {
        collectedTriangles.Clear();
        var box = new Bounds(p1, Vector3.zero);
        box.Encapsulate(p2);
        box.Encapsulate(p1 + motion);
        box.Encapsulate(p2 + motion);
        box.Expand(2f * radius);
        var objs = new HashSet<int>();
        foreach (var instanceCadPart in instanceCadParts)
        {
            if (instanceCadPart is not InstanceCadPartRegular regular || !regular.AccessibleDraw)
                continue;
            objs.Clear();
            var local = EntitiesFactoryCad.TransformMinMax(box.min, box.max, regular.matrix_inverse);
            // A leaf packs the object index as subPart in the high bits and triangleIndex in the low 16 bits.
            regular.cadPart.tree.reportAabbOverlappingNodex((subPart, triangleIndex) => objs.Add((subPart << 16) | triangleIndex), local.min, local.max);
            foreach (var indxObj in objs)
            {
                var obj = new ObjRender(new ObjID(regular.index, indxObj));
                if (!Obj_GetMeshTrianglesLocalCoordinates(obj, out var vertices, out var indexes) || vertices == null)
                    continue;
                var matrix = Obj_GetInstanceMatrix(obj);
                for (int i = 0; i + 2 < indexes.Length; i += 3)
                {
                    collectedTriangles.Add(matrix.MultiplyPoint3x4(vertices[indexes[i]]));
                    collectedTriangles.Add(matrix.MultiplyPoint3x4(vertices[indexes[i + 1]]));
                    collectedTriangles.Add(matrix.MultiplyPoint3x4(vertices[indexes[i + 2]]));
                }
            }
        }
        return true;
    }

    public void endCollectTriangles()
    {
        collectedTriangles.Clear();
    }

    /// <summary>
    /// The collected triangles' point nearest to the vertical capsule of the given radius and height around center,
    /// when one lies within the radius of its axis.
    /// </summary>
    public bool NearestPointInTrianglesCollected(Vector3 center, float radius, float height, out Vector3 point)
    {
        point = default;
        var half = Mathf.Max(0f, height * 0.5f - radius);
        var axis = new Segment3(center - new Vector3(0, half, 0), center + new Vector3(0, half, 0));
        var best = radius * radius;
        bool found = false;
        for (int i = 0; i + 2 < collectedTriangles.Count; i += 3)
        {
            var triangle = new TriangleVertices(collectedTriangles[i], collectedTriangles[i + 1], collectedTriangles[i + 2]);
            if (Vector3.Cross(triangle.v1 - triangle.v0, triangle.v2 - triangle.v0).sqrMagnitude <= Mathf.Epsilon)
                continue;
            var onTriangle = nearestSegment3Triangle3_NO_STATIC_PARAMS(in axis, in triangle, out var onAxis);
            var d = (onTriangle - onAxis).sqrMagnitude;
            if (d < best)
            {
                best = d;
                point = onTriangle;
                found = true;
            }
        }
        return found;
    }

    /// <summary> The nearest collected triangle the ray meets within distance. </summary>
    public bool RaycastCollected(Ray ray, out RaycastHitObj hit, float distance)
    {
        hit = default;
        hit.distance = distance;
        bool found = false;
        for (int i = 0; i + 2 < collectedTriangles.Count; i += 3)
        {
            Vector3 v0 = collectedTriangles[i], v1 = collectedTriangles[i + 1], v2 = collectedTriangles[i + 2];
            float t = 0f;
            bool backface = false;
            if (intersectRayTriangle(ref ray, ref v0, ref v1, ref v2, ref t, ref backface) && t <= hit.distance)
            {
                hit.distance = t;
                hit.point = ray.GetPoint(t);
                hit.normal = Vector3.Cross(v1 - v0, v2 - v0).normalized;
                hit.backface = backface;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// The scene entities of one clash side: the element evvirel_id under the head bound as sceneBindUniqueId. The
    /// first call looks them up and keeps their factory in factoryId and their ids in entities_cache at slot; later
    /// calls read them from there (ClashEntitySlots.Reset empties them). Returns their count; result may be null.
    /// </summary>
    public int Get(ulong sceneBindUniqueId, ulong evvirel_id, ref int factoryId, ref Evvirel.Clashes.ClashEntitySlots.Slot slot, List<int> entities_cache, List<EntityID> result)
    {
        if (slot.count == 0)
        {
            var found = treeModelSceneImpl.HeadEntityIdByEvvirelId((long)sceneBindUniqueId, (long)evvirel_id);
            if (found.Count == 0)
                return 0;
            factoryId = found[0].FactoryId;
            slot.offset = entities_cache.Count;
            foreach (var entity in found)
            {
                if (entity.FactoryId == factoryId)
                    entities_cache.Add(entity.IdInFactory);
            }
            slot.count = entities_cache.Count - slot.offset;
        }
        for (int i = 0; result != null && i < slot.count; i++)
            result.Add(new EntityID(factoryId, entities_cache[slot.offset + i], 0));
        return slot.count;
    }

    /// <summary> Get, each entity as a clash item with the clash's center and contacts. </summary>
    public int Get(ulong sceneBindUniqueId, ulong evvirel_id, ref int factoryId, ref Evvirel.Clashes.ClashEntitySlots.Slot slot, List<int> entities_cache, Vector3 center, List<Vector3> contacts, List<ClashV70Item> result)
    {
        var entities = new List<EntityID>();
        var count = Get(sceneBindUniqueId, evvirel_id, ref factoryId, ref slot, entities_cache, entities);
        foreach (var entity in entities)
            result?.Add(new ClashV70Item { Entity = entity, Center = center, sceneBindUniqueId = sceneBindUniqueId, evvirelId = evvirel_id, Contacts = contacts });
        return count;
    }

    /// <summary> A clash item's side (second: B) through its first object, as the clash's Get; kept in the item's slots. </summary>
    public int FirstObject(vim.Marker.RClashItem item, bool second, List<EntityID> result) => rclashSide(item, second, true, result, null);
    public int FirstObject(vim.Marker.RClashItem item, bool second, List<ClashV70Item> result) => rclashSide(item, second, true, null, result);
    /// <summary> A clash item's side through its geometry. </summary>
    public int Geometry(vim.Marker.RClashItem item, bool second, List<EntityID> result) => rclashSide(item, second, false, result, null);
    public int Geometry(vim.Marker.RClashItem item, bool second, List<ClashV70Item> result) => rclashSide(item, second, false, null, result);

    private int rclashSide(vim.Marker.RClashItem item, bool second, bool firstObject, List<EntityID> entities, List<ClashV70Item> items)
    {
        var s = item.Item;
        var sceneBindUniqueId = second ? s.sceneBindUniqueIdB : s.sceneBindUniqueIdA;
        var evvirelId = second ? (firstObject ? s.firstObjectB_evvirel_id : s.geometryB_evvirel_id)
                               : (firstObject ? s.firstObjectA_evvirel_id : s.geometryA_evvirel_id);
        ref var slots = ref item.slots;
        ref var factoryId = ref second ? ref slots.factoryIdB : ref slots.factoryIdA;
        ref var slot = ref second ? ref (firstObject ? ref slots.firstObjectSlotB : ref slots.geometrySlotB)
                                  : ref (firstObject ? ref slots.firstObjectSlotA : ref slots.geometrySlotA);
        if (items == null)
            return Get(sceneBindUniqueId, evvirelId, ref factoryId, ref slot, slots.entities_cache, entities);
        var project = LoadedProject.Instance;
        return Get(sceneBindUniqueId, evvirelId, ref factoryId, ref slot, slots.entities_cache, item.GetCenter(project).toUnity2(),
            item.GetContacts(project)?.ConvertAll(c => c.toUnity2()), items);
    }

    public partial class InstanceCadPartRegular
    {
        /// <summary> The model the part belongs to (its cad part's). </summary>
        public Cad instanceCad => cadPart.cad;
    }

    private partial class EntitiesFactoryCad
    {
        /// <summary> A head node of the factory's tree: slot 0 and the nodes without a parent. </summary>
        internal class EntitiesFactoryHeadNode : NodeModel { }
    }

    partial class TreeModelScene
    {
        /// <summary> The clash run's progress step (written from RunClashesTestAsync): its four Index values and the share reported. </summary>
        internal sealed class ProgressData
        {
            public List<int> Index;
            public double reportProgress;
        }

        // The clash run's pair metrics, set back to 0 when its pairs are done.
        private int _clashTestIntMetricsCollector;

        /// <summary> A step of the running request: OK to go on, UserCancel once the request was cancelled. </summary>
        private Task<TreeModelResult> request_perform(ProgressData progressData) =>
            Task.FromResult(userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK);

        // The verbose clash log's counts: instance parts and models of the scene.
        private string GetStatInstanceCadPart() => THIS.instanceCadParts.Count.ToString();
        private string GetStatInstanceCad() => items.Count.ToString();

        /// <summary> The tree model's search (selection left as it was, hits returned); Internal inside a request the caller holds. </summary>
        private Task<(TreeModelResult, List<EntityID>)> SafeSearchAsync(ralveto.Project.Props5.Search.Condition condition, bool Internal = false, bool doPruneBelow = false)
        {
            return ((ITreeModel)this).Search(condition, doPruneBelow, Internal);
        }
    }
}
