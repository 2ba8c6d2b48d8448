/*
 * Supports ray picking and scene-extent analysis for SceneBuilder. PotreeWalker walks a
 * point-cloud octree in priority order. It culls children against frustum planes and by projected
 * pixel size, and hands each visited node's fragment range to a callback. RayCast supplies that
 * callback and a second one for BVH triangle hits; each hit shortens one shared ray segment, so
 * every later hit has to be nearer. CadInfo feeds scene centers and extents into CenterFinder,
 * which groups them into partitions, marks members outside the main partition as far, and fills a
 * FarScenesReport that prints positions and sizes in the current length units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using static ralveto.Utils;
using System.Threading;
using aux;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;
using vim;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
    public partial class PointCloudTree
    {
        internal partial struct Node
        {
            /// <summary>
            /// Derives one octant of the parent box by halving each axis: bit 0 of index picks the
            /// upper half in z, bit 1 in y and bit 2 in x, and a clear bit keeps the lower half.
            /// For index 5 (binary 101) with parent min (0,0,0), max (2,2,2) and size (2,2,2), the
            /// child spans min (1,0,1) to max (2,1,2). aabbSize has to equal aabbMax minus aabbMin
            /// for the two halves to meet.
            /// </summary>
            internal static void childAABB(ref Vector3 aabbMin, ref Vector3 aabbMax, ref Vector3 aabbSize, int index, out Vector3 min, out Vector3 max)
            {
                min = aabbMin;
                max = aabbMax;
                // this.min|=child.max, this.max|=child.min;
                if ((index & 0x1) > 0)
                    min.z += aabbSize.z / 2;
                else
                    max.z -= aabbSize.z / 2;
                if ((index & 0x2) > 0)
                    min.y += aabbSize.y / 2;
                else
                    max.y -= aabbSize.y / 2;
                if ((index & 0x4) > 0)
                    min.x += aabbSize.x / 2;
                else
                    max.x -= aabbSize.x / 2;
            }
        }

        /// <summary>
        /// Receives a node's context object and its fragment range; a false return makes Step stop
        /// before queueing that node's children.
        /// </summary>
        public delegate bool NodeOverlapContextFunc(object context, int firstFragmentIndex, int fragmentsCount);

        // this walker shouldn't to return intersections with objects which is predesigned to be removed
        // this walker shouldn't filter by visible color
        // this walker intersects each point like small object
        public class PotreeWalker : Walker
        {
            public NodeOverlapContextFunc nodeFunc;
            private object context;
            private Vector3 camPos;
            private Plane[] planes;
            private bool perspective; // if false then orthogonal
            /// <summary>
            /// Upper bound for a child's priority (squared distance over squared box diagonal);
            /// children above it are not queued.
            /// </summary>
            private float limitPriority;
            private float camera_fov;
            private float renderer_domElement_clientHeight; // = windowHeight;
            /// <summary>
            /// Tangent of half the vertical field of view. Set writes it only when both the field
            /// of view and the window height are positive, and pushItem reads it only under that
            /// same condition.
            /// </summary>
            private double slope;

            // variables that don't change while potree oct-tree walk
            private PointCloudTree tree;
            private Node root;

            // current push
            private Node curNode;

            /// <summary>
            /// Has to be called before the walk, since Step and pushItem read every value stored
            /// here. camera_fov is in degrees: for 60 degrees slope becomes tan(30°) ≈ 0.577. When
            /// the fov or windowHeight is not positive, slope is left unchanged and the pixel-size
            /// cut in pushItem is skipped.
            /// </summary>
            public void Set(PointCloudTree tree, object context, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes
                , bool perspective, float limitPriority, float camera_fov, float windowHeight)
            {
                this.tree = tree;
                this.context = context;
                this.camera_fov = camera_fov;
                this.renderer_domElement_clientHeight = windowHeight;
                this.nodeFunc = nodeFunc;
                this.camPos = camPos;
                this.planes = planes;
                this.perspective = perspective;
                this.limitPriority = limitPriority;
                if (camera_fov > 0 && renderer_domElement_clientHeight > 0)
                {
                    double fovRadians = camera_fov * (System.Math.PI / 180.0);
                    slope = System.Math.Tan(fovRadians / 2.0);
                }
            }

            /// <summary>
            /// Classifies a box against planes by testing two corners per plane: the one farthest
            /// along the normal and the one farthest against it. If the first is not on the
            /// positive side, the whole box is behind that plane and OUTSIDE is returned at once.
            /// If only the second is behind, the plane cuts the box. INSIDE means every plane has
            /// the whole box on its positive side; an empty array also gives INSIDE.
            /// </summary>
            public static Code TestPlanesCodeSide(ref Vector3 aabbMin, ref Vector3 aabbMax, Plane[] planes)
            {
                bool fpartial = false;
                for (int i = 0; i < planes.Length; ++i)
                {
                    Plane p = planes[i];
                    Vector3 n = p.normal;
                    var v = new Vector3(n.x>0? aabbMax.x: aabbMin.x, n.y > 0? aabbMax.y: aabbMin.y, n.z > 0 ? aabbMax.z : aabbMin.z);
                    // all box in - negative world
                    if (!p.GetSide(v)) return Code.OUTSIDE;
                    // Opposite corner with the smallest projection; failing here while the first
                    // corner passed marks the box as partial, but the loop goes on since a later
                    // plane may still reject it outright.
                    v = new Vector3(-n.x > 0 ? aabbMax.x : aabbMin.x, -n.y > 0 ? aabbMax.y : aabbMin.y, -n.z > 0 ? aabbMax.z : aabbMin.z);
                    // all box out - positive world
                    if (!p.GetSide(v)) fpartial = true;
                }
                if (fpartial) return Code.PARTIAL;
                return Code.INSIDE;
            }

            /// <summary>
            /// Queues node 0 with the high bit of nodeIndex set; int.MinValue masks to index 0, and
            /// Step reads that bit as a request to test the root's children against the planes.
            /// </summary>
            public override void PushRoot(PriorityQueueFB stack)
            {
                base.PushRoot(stack);

                // push root
                stack.Enqueue(new PriorityQueueFB.Item { nodeIndex = int.MinValue, priority = 0, walker = this });
            }

            /// <summary>
            /// Scores a child box and queues it unless it is too small on screen or its priority
            /// exceeds limitPriority. bsphere is the squared diagonal, so priority is squared
            /// distance over squared size, and smaller values stand for near or large boxes.
            /// Example in perspective: center 10 from the camera and diagonal 2 give 100 / 4 = 25.
            /// In orthographic mode priority is 1 / diagonal², so only size counts.
            /// </summary>
            private void pushItem(PriorityQueueFB.Item item, ref Vector3 aabbMin, ref Vector3 aabbMax)
            {
                var bsphere = (aabbMax - aabbMin).sqrMagnitude;
                bool neglect = false;
                if (perspective)
                {
                    var pos = aabbMax + aabbMin;
                    pos = pos * 0.5f;
                    item.priority = (pos - camPos).sqrMagnitude;
                    if (camera_fov > 0 && renderer_domElement_clientHeight > 0)
                    {
                        var d1 = System.Math.Sqrt(item.priority);
                        var d2 = System.Math.Sqrt(bsphere);

                        // lets to limit by pixel size
                        var d3 = 0.5 * renderer_domElement_clientHeight / (slope * d1); //sizeOnScreenOfTheObject=d3*objectSizeInMeters
                        // With a 60 degree fov, a 1000 pixel window and d1 = 10, d3 = 500 / (0.577
                        // * 10) ≈ 86.6 pixels per unit, so a diagonal of 2 covers about 173
                        // pixels, which is compared with minimumNodePixelSize.
                        neglect = d2 * d3 < PointCloudTree.pointcloud.minimumNodePixelSize;
                    }
                }
                else
                    item.priority = 1.0f;
                item.priority /= bsphere;

                if (!neglect && !(item.priority > limitPriority))
                {
                    // When the parent item is still at the head of the queue after being peeked,
                    // the first accepted child removes it before enqueueing. Clearing peeked keeps
                    // the later siblings from removing other items.
                    if (stack.peeked)
                    {
                        // we need to rewrite node in stack so go push
                        stack.Dequeue();
                        stack.peeked = false;
                    }
                    stack.Enqueue(item);
                }
            }

            /// <summary>
            /// Expands one queued node. It stops at MAX_NODE_LEVEL without calling nodeFunc,
            /// returns false when nodeFunc rejects the node, and otherwise queues the children that
            /// pass the plane test and pushItem. Returning true with no child queued ends this
            /// branch.
            /// </summary>
            public override bool Step(PriorityQueueFB.Item item)
            {
                // The high bit of nodeIndex flags that this node's children still need the plane
                // test; the low 31 bits are the index into tree.nodes.
                var pushall_nochk = (item.nodeIndex & int.MinValue) != 0;
                var nodeIndex = item.nodeIndex & int.MaxValue;

                curNode = tree.nodes[nodeIndex];

                if (curNode.Level >= PointCloudTree.MAX_NODE_LEVEL)
                    return true;

                if (!nodeFunc(context, (int)curNode.FragmentIndex, (int)curNode.FragmentCount))
                    return false;

                if (!curNode.HasChild)
                    return true;

                // notation below is tricky but it occurs that the overlap test is an expensive operation so we get extents and center on the fly just when node has a child
                tree.getNodeAABB(curNode, out var min, out var max);
                var size = max - min;
                for (uint i = 0; i < curNode.ChildsCount; ++i)
                {
                    nodeIndex = (int)(curNode.FirstChildIndex + i);
                    Node curChild = tree.nodes[nodeIndex];
                    // A child's box comes from the parent box and the child's own octant Index,
                    // not from its position among siblings, so nodes with fewer than eight
                    // children get the right boxes.
                    Node.childAABB(ref min, ref max, ref size, (int)curChild.Index, out var cmin, out var cmax);
                    Code overlap;
                    // Only a parent whose flag is set tests its children. A child found INSIDE is
                    // queued with the flag clear, so its whole subtree skips the planes. With
                    // planes null every child counts as INSIDE.
                    if (planes != null && pushall_nochk)
                    {
                        overlap = TestPlanesCodeSide(ref cmin, ref cmax, planes);
                        if (overlap == Code.OUTSIDE) continue;
                    }
                    else
                        overlap = Code.INSIDE;
                    // PARTIAL children keep the flag, so their own children are tested again.
                    if (overlap == Code.PARTIAL) nodeIndex |= int.MinValue;
                    item.nodeIndex = nodeIndex;
                    pushItem(item, ref cmin, ref cmax);
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Holds one ray segment in data, from raySource to rayTarget, and the nearest hit so far. Both
    /// callbacks move rayTarget to each accepted hit, so a later hit only counts if it falls within
    /// the shortened segment. nearest reads a negative value as no hit yet, so it has to start
    /// negative for the multiplication below to work; a start value of 0 would stay 0.
    /// </summary>
    private class RayCast
    {
        // settings

        // apriori eliminate transparent objects
        public bool ignoreTransparency = true;

        int _layerMask;
        /// <summary>
        /// Setting it also sets check4solid. When bit 8 (value 256) is clear, non-solid objects and
        /// clouds are rejected; when it is set, they pass.
        /// </summary>
        public int layerMask
        {
            get => _layerMask;
            set
            {
                _layerMask = value;
                check4solid = (_layerMask & 256) == 0;
            }
        }

        private bool check4solid;

        // input
        public InstanceCadPartRegular instanceCadPartRegular;
        public InstanceCadPartPointCloud instanceCadPartPC;

        // result of calculation
        public float nearest;
        public ObjID nearestObjId;
        public IntersectData data;

        public QuantizedBvh.NodeOverlapCallback bvhCallback;
        internal PointCloudTree.NodeOverlapContextFunc bvhCallbackPC;

        public RayCast()
        {
            bvhCallback = bvhCallBackEvent;
            bvhCallbackPC = bvhCallBackPointCloudEvent;
        }

        /// <summary>
        /// False for hidden objects, for transparent ones while ignoreTransparency is on, and for
        /// non-solid ones while check4solid is on. bvhCallBackPointCloudEvent repeats the same
        /// checks on the cloud's color.
        /// </summary>
        public bool isEnable(int visible_color)
        {
            if (VisibleColor.Hide(visible_color)) return false;
            if (ignoreTransparency && VisibleColor.Transparent(visible_color)) return false;
            if (check4solid && !VisibleColor.Solid(visible_color)) return false;
            return true;
        }

        /// <summary>
        /// Accepts hits from 0 to 1 along the current segment and folds them into nearest by
        /// multiplication. This yields a fraction of the original segment, because rayTarget was
        /// moved to each earlier hit. Example: a first hit at 0.5 sets nearest to 0.5 and halves
        /// the segment; a later hit at 0.4 of that half gives nearest 0.2, the same point as 0.2 of
        /// the original. The returned value is the unscaled fraction of the current segment.
        /// </summary>
        public float intersect_and_fill_result(ObjRegularAccess obj)
        {
            float rv = intersect(obj);
            if (rv >= 0 && rv <= 1)
            {
                if (nearest < 0) nearest = rv;
                else nearest *= rv;
                nearestObjId = new ObjID(obj.instanceCadPart.index, obj.indxObj);
                data.rayTarget = Vector3.Lerp(data.raySource, data.rayTarget, rv);
            }
            return rv;
        }

        /// <summary>
        /// Casts the current segment against every fragment of one object in its local space and
        /// returns the fraction along the segment of the nearest hit, or -1. The endpoints are
        /// mapped by the inverse of the object matrix. An affine map keeps fractions along a line,
        /// so the local result applies to the world segment as is. It writes the normal, backface
        /// flag and triangle vertices into data, but leaves rayTarget to the caller.
        /// </summary>
        public float intersect(ObjRegularAccess obj)
        {
            var cadPart = obj.instanceCadPart.cadPart;

            var objMem = cadPart.getObject(obj.indxObj);
            var objCst = obj.Const;

            var invel = objMem.matrix.inverse;
            var intdata = new IntersectData
            {
                raySource = invel.MultiplyPoint3x4(data.raySource),
                rayTarget = invel.MultiplyPoint3x4(data.rayTarget),
            };

            float rv = -1;
            // Same shortening as in intersect_and_fill_result, within this object: each hit pulls
            // the local target in, and rv collects the product.
            for (int i = 0; i < objCst.fragment_count; i++)
            {
                var res = cadPart.fragments[objCst.fragment_index + i].Intersect(cadPart, ref intdata);
                if (res >= 0 && res <= 1)
                {
                    if (rv < 0) rv = res;
                    else rv *= res;
                    intdata.rayTarget = Vector3.Lerp(intdata.raySource, intdata.rayTarget, res);
                }
            }
            if (rv >= 0)
            {
                // return from obj relative space
                var mtx = objMem.matrix;
                // MultiplyVector applies the matrix's rotation and scale without translation; the
                // normal keeps that scale and is not renormalised here.
                data.normal = mtx.MultiplyVector(intdata.normal);
                data.backface = intdata.backface;
                data.vert0 = mtx.MultiplyPoint3x4(intdata.vert0);
                data.vert1 = mtx.MultiplyPoint3x4(intdata.vert1);
                data.vert2 = mtx.MultiplyPoint3x4(intdata.vert2);
            }
            return rv;
        }

        /// <summary>
        /// Called by the BVH for each overlapping leaf. The object index is rebuilt from the
        /// subpart in the high bits and the triangle index in the low 16 bits: subPart 1 and
        /// triangleIndex 5 give 65541.
        /// </summary>
        private void bvhCallBackEvent(int subPart, int triangleIndex)
        {
            var objId = (subPart << 16) | triangleIndex;

            // bvh essentially can return entries from another bvh (my bad usage)
            // make a local check (may be there are another problems)
            if (objId < 0 || objId >= instanceCadPartRegular.objConsts.Length) return;

            var objAccess = new ObjRegularAccess(instanceCadPartRegular, objId);

            var target_objId = new ObjID(instanceCadPartRegular.index, objId);

            int visible_color = objAccess.visible_color;

            // Objects for which THIS.IsTestFit returns true are skipped before the visibility
            // checks.
            if (THIS.IsTestFit(target_objId, visible_color)) return;
            if (!isEnable(visible_color)) return;

            intersect_and_fill_result(objAccess);
        }

        /// <summary>
        /// Point-cloud counterpart, called by PotreeWalker for each visited node. It returns true
        /// when a point in the node was hit, or when the range is invalid or the cloud's color
        /// filters it out. It returns false when the node was tested and missed, which stops Step
        /// from queueing that node's children.
        /// </summary>
        private bool bvhCallBackPointCloudEvent(object context, int fragmentIndex, int fragmentsCount)
        {
            var ipc = instanceCadPartPC;
            var cpc = ipc.cadPart;
           
            if (fragmentIndex < 0 || fragmentsCount < 1 || fragmentIndex + fragmentsCount > cpc.fragments.Length)
                return true; // terminate it and just reject cloud points

            int visible_color = ipc.visible_color;

            if (VisibleColor.Hide(visible_color)) return true;
            if (ignoreTransparency && VisibleColor.Transparent(visible_color)) return true;
            if (check4solid && !VisibleColor.Solid(visible_color)) return true;

            // The point radius from settings is divided by the largest absolute scale axis of the
            // instance matrix, so a scale of 2 halves it. A result of exactly 0 falls back to 0.1.
            var point_radius = SettingsServiceBase.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
            {
                var axisDivident = ipc.matrix.lossyScale.MaxAbs();
                if (axisDivident > 0)
                    point_radius /= axisDivident;
                if (point_radius == 0) point_radius = 0.1f;
            }

            // root bounding box
            var intdata = new IntersectData { raySource = data.raySource, rayTarget = data.rayTarget, normal = new Vector3(point_radius, (float)cpc.tree.scale, 0.0f) };

            // move ray to relative box space (relative to box min corner)
            var node = new PointCloudTree.Node(((FragmentPointCloud)cpc.fragments[fragmentIndex]).def.node_address);
            cpc.tree.getNodeAABB(node, out var cubeMin, out var _);

            intdata.raySource -= cubeMin;
            intdata.rayTarget -= cubeMin;

            // search nearest ray intersection in all points
            float rv = -1.0f;
            int idx = -1;
            // idx ends at the last accepted fragment, which is the nearest one, since each
            // accepted hit lies inside the segment shortened by the one before.
            for (int i = 0; i < fragmentsCount; ++i, ++fragmentIndex)
            {
                var res = ((FragmentPointCloud)cpc.fragments[fragmentIndex]).Intersect(cpc, ref intdata);
                if (res >= 0 && res <= 1)
                {
                    if (rv < 0) rv = res;
                    else rv *= res;
                    idx = fragmentIndex;
                    // approach each point
                    intdata.rayTarget = Vector3.Lerp(intdata.raySource, intdata.rayTarget, res);
                }
            }

            // Subtracting cubeMin is a pure shift, so rv is also the fraction along the world
            // segment and can be folded into nearest directly.
            if (rv >= 0 && rv <= 1)
            {
                if (nearest < 0) nearest = rv;
                else nearest *= rv;
                nearestObjId = new ObjID(instanceCadPartPC.index, idx);
                data.rayTarget = Vector3.Lerp(data.raySource, data.rayTarget, rv);
                data.vert0 = data.rayTarget; //point as vertex in 0 collision

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Represents the information about a room
    /// </summary>
    public class RoomData
    {
        /// <summary>
        /// Lower and upper values on the same 0 to 1 scale as MinHeight and MaxHeight.
        /// </summary>
        public const float CorrectingMinHeight = 0.01f; // values in 0.0_1.0 range
        public const float CorrectingMaxHeight = 1.0f; // values in 0.0_1.0 range

        public ralveto.Project.Props5.EntityID EntityId { get; }
        public string Name { get; }
        public LevelMem LevelMem { get; }
        public string Number { get; }
        public List<ObjID> ObjectsLink { get; }
        /// <summary> value in 0.0_1.0 range </summary>
        public float MinHeight { get; }
        /// <summary> value in 0.0_1.0 range </summary>
        public float MaxHeight { get; }

        /// <param name="entityId"></param>
        /// <param name="name"></param>
        /// <param name="levelMem"></param>
        /// <param name="number"></param>
        /// <param name="objectsLink"></param>
        /// <param name="minHeight">value in 0.0_1.0 range</param>
        /// <param name="maxHeight">value in 0.0_1.0 range</param>
        public RoomData(ralveto.Project.Props5.EntityID entityId, string name, LevelMem levelMem, string number, List<ObjID> objectsLink, float minHeight, float maxHeight)
        {
            EntityId = entityId;
            Name = name;
            LevelMem = levelMem;
            Number = number;
            ObjectsLink = objectsLink;
            MinHeight = minHeight;
            MaxHeight = maxHeight;
        }
    }

    /// <summary>
    /// Stands for one CAD scene node in far-scene analysis. Its box is filled by ComputeCadBox, and
    /// Center returns the zero vector until then.
    /// </summary>
    class CadInfo : IFarScene
    {
        public EntitiesFactoryCad.NodeModel nodeModel { get; private set; }
        vim.BoundingBoxXYZ box;
        public CadInfo(EntitiesFactoryCad.NodeModel nodeModel)
        {
            this.nodeModel = nodeModel;
        }

        public bool isFar { get; set; }
        public vim.Vector3d Center { get => box != null ? box.GetCenter() : new Vector3d(); }

        /// <summary>
        /// Finds the main cluster among the visible scenes in farScenes from start up to but not
        /// including end, and returns its box. Each sceneTransform is passed as the IFarScene id,
        /// so ProcessPartitions sets its isFar flag. Findings for this node are appended to
        /// farScenesReport only when at least one far or huge model was recorded.
        /// </summary>
        public vim.BoundingBoxXYZ ComputeCadBox(
            IReadOnlyList<(EntitiesFactoryCad.NodeModel nodeModel, SceneTransformInfo sceneTransform)> farScenes,
            int start, int end, ref SceneBuilder.FarScenesReport farScenesReport)
        {
            CenterFinder cf = new CenterFinder(MAX_SCENE_RAD);
            for (int i = start; i < end; ++i)
            {
                var (instanceCadPart, sceneTransform) = farScenes[i];
                if (sceneTransform.invisible) continue;
                cf.AddPoint(sceneTransform.offsetViewerCS, sceneTransform.sceneExtents, sceneTransform);
            }
            var scenesReport = new SceneBuilder.FarScenesReport.ModelsData { Name = nodeModel.cadModel.cad.Name };
            box = cf.ProcessPartitions();
            if (cf.HasFar)
            {
                bool nearExists = false;
                for (int i = start; i < end; ++i)
                {
                    var (instanceCadPart, sceneTransform) = farScenes[i];
                    if (sceneTransform.invisible) continue; // do not count invisible models
                    // When far models exist, the report lists every visible far model plus the
                    // first visible near model, which gives a reference position; later near
                    // models are skipped.
                    if (sceneTransform.isFar || !nearExists)
                    {
                        var name = farScenes[i].nodeModel.instanceCadPart.Name;
                        var pos = vim.Vector3d.ConvertToNavis(sceneTransform.offsetViewerCS);
                        scenesReport.FarModels.Add(new FarScenesReport.FarModelData { Name = name, PositionNavisVec = pos, IsFar = sceneTransform.isFar });
                    }
                    if (!sceneTransform.isFar)
                        nearExists = true;
                }
            }
            for (int i = start; i < end; ++i)
            {
                var scene = farScenes[i];
                var sceneTransform = scene.sceneTransform;
                if (sceneTransform.invisible) continue; // do not count invisible models
                if (sceneTransform.sceneExtents.Lengh() * 2 > MAX_SCENE_RAD) // multiply by 2 to count whole extent
                {
                    // Extents are half sizes, so doubling gives the full size; the components are
                    // made non-negative after the conversion.
                    var extentNavisVec = vim.Vector3d.ConvertToNavis(sceneTransform.sceneExtents) * 2;
                    extentNavisVec.x = System.Math.Abs(extentNavisVec.x);
                    extentNavisVec.y = System.Math.Abs(extentNavisVec.y);
                    extentNavisVec.z = System.Math.Abs(extentNavisVec.z);
                    scenesReport.HugeModels.Add(new FarScenesReport.HugeModelData { Name = scene.nodeModel.instanceCadPart.Name, SizeNavisVec = extentNavisVec });
                }
            }

            if (!scenesReport.IsEmpty)
                farScenesReport.Models.Add(scenesReport);

            return box;
        }
    }

    /// <summary>
    /// Analyzes scenes in the sence to find centers/sizes of scenes.
    /// Scene is near to another scene when distance between their origins @less_distance by radius.
    /// Scene is far when the scene is far each another scene.
    /// </summary>
    class CenterFinder
    {
        /// <summary>
        /// Largest diagonal allowed for a merged partition, before the tolerance that AddPoint
        /// adds.
        /// </summary>
        readonly double maxDist;

        class BoxInfo
        {
            public vim.BoundingBoxXYZ bb;
            private List<System.Object> lst;
        }

        // List of BoundingBoxXYZs representing node partitictions of scenes that are near each another.
        // Each i-th node in the tree contains node of previous partition
        List<(vim.BoundingBoxXYZ bb, List<IFarScene> partitionIds)> boxes = new List<(vim.BoundingBoxXYZ bb, List<IFarScene> partitionIds)>();

        public CenterFinder(double maxDist = 100000.0)
        {
            this.maxDist = maxDist;
        }
        public void AddBox(vim.BoundingBoxXYZ box, IFarScene id)
        {
            if (box == null) return;
            var center = box.GetCenter();
            var extent = box.GetExtent();
            AddPoint(in center, in extent, id);
        }

        public void AddBox(in UnityEngine.Vector3 vMin, in UnityEngine.Vector3 vMax, IFarScene id)
        {
            var center = (vMin + vMax) * 0.5f;
            var extent = (vMax - vMin) * 0.5f;

            AddPoint(center.ToVimVector3d(), extent.ToVimVector3d(), id);
        }

        /// <summary>
        /// Places one box in the first of up to ten partitions that can absorb it, trying them in
        /// creation order. A slot beyond the current count starts as an empty, invalid box, so it
        /// accepts anything and becomes a new partition. After ten rejections the box is recorded
        /// nowhere, and ProcessPartitions never assigns its id an isFar value.
        /// </summary>
        public void AddPoint(in vim.Vector3d v, in vim.Vector3d extent, IFarScene id)
        {
            int bscan = 0;
            var bscanmax = 10;
            vim.BoundingBoxXYZ singular = new vim.BoundingBoxXYZ();
            singular.SetCenterExtent(v, extent);
            var d = extent.Lengh();

            vim.BoundingBoxXYZ box_tmp = new vim.BoundingBoxXYZ();

            while (bscan < bscanmax)
            {
                // bb refers to the stored box, so Union grows the partition in place; box_tmp
                // keeps the old bounds to restore on rejection.
                var (bb, place_holder) = (bscan < boxes.Count) ? boxes[bscan] : (new BoundingBoxXYZ(), new List<IFarScene>());
                box_tmp.Set(bb);
                bb.Union(singular);
                // The merge is rejected when the merged diagonal goes beyond maxDist plus half of
                // the two diagonals before the merge. A partition that is not yet valid always
                // accepts the box.
                if (box_tmp.IsValid && bb.GetExtent().Lengh() * 2 > maxDist + 0.5 * ((box_tmp.IsValid ? box_tmp.GetExtent().Lengh() : 0) + d))
                {
                   // Example: with maxDist 100000, a partition of diagonal 10 at the origin and a
                   // new box of diagonal 10 centred 200000 away merge to a diagonal near 200010.
                   // That exceeds 100000 + 0.5 * (5 + 5), so the old bounds are put back and the
                   // next partition is tried.
                   bscan++;
                   bb.Set(box_tmp);
                   continue;
                }
                // A null id gets a placeholder, so the member count still reflects this box when
                // ProcessPartitions picks the largest partition.
                if (id == null)
                {
                   id = new FarScenePlaceHolder();
                }
                place_holder.Add(id);
                if (bscan < boxes.Count)
                   boxes[bscan] = (bb, place_holder);
                else
                   boxes.Add((bb, place_holder));
                break;
            }
        }

        /// <summary>
        /// True once any box failed to merge into the first partition.
        /// </summary>
        public bool HasFar => boxes.Count > 1;
        public int CountPartitions => boxes.Count;

        /// <summary>
        /// Picks the main partition as the one with the most members; ties go to the larger extent,
        /// and the earlier one wins on an exact tie. It marks members of every other partition as
        /// far and returns a copy of the main box, so callers can change it without touching the
        /// partition. Example: member counts 3, 5, 5 with extent lengths 10, 20, 30 select the
        /// third partition. Returns null when nothing was added.
        /// </summary>
        public vim.BoundingBoxXYZ ProcessPartitions()
        {
            if (boxes.Count == 0) return null;

            amazon.lib.Log.Write(GlobalConfig.LogFlag.inf1, $"ProcessPartitions: {this.boxes.Count} boxes");

            var bMaxCountPlaceHolder = 0;
            var iMaxCountPlaceHolder = 0;
            for (int i = 0; i < this.boxes.Count; ++i)
            {
                if (bMaxCountPlaceHolder >= this.boxes[i].partitionIds.Count)
                {
                   if (bMaxCountPlaceHolder != this.boxes[i].partitionIds.Count) continue;
                   if (this.boxes[i].bb.GetExtent().Lengh() <= this.boxes[iMaxCountPlaceHolder].bb.GetExtent().Lengh()) continue;
                }
                bMaxCountPlaceHolder = this.boxes[i].partitionIds.Count;
                iMaxCountPlaceHolder = i;
            }
            
            for (int i = 0; i < this.boxes.Count; ++i)
            {
                foreach (var s in this.boxes[i].partitionIds)
                {
                    s.isFar = i != iMaxCountPlaceHolder;
                }
            }

            vim.BoundingBoxXYZ res = new BoundingBoxXYZ();
            res.Set(this.boxes[iMaxCountPlaceHolder].bb);
            return res;
        }

        /// <summary>
        /// Union of all partitions, far ones included; with no partitions this is a fresh default
        /// box.
        /// </summary>
        public vim.BoundingBoxXYZ GetNonFilteredBox()
        {
            vim.BoundingBoxXYZ res = new BoundingBoxXYZ();
            foreach (var (box,l) in this.boxes)
            {
                res.Union(box);
            }
            return res;
        }

        class FarScenePlaceHolder : IFarScene
        {
            public bool isFar { get; set; }
        }
    }

#pragma warning disable CS0649
    public class FarScenesReport
    {
        public class SceneData
        {
            public string Name { get; set; }
            public vim.Vector3d PositionNavisVec { get; set; }
        }
        public class ModelsData
        {
            public string Name { get; set; }
            public List<FarModelData> FarModels { get; } = new List<FarModelData>();
            public List<HugeModelData> HugeModels { get; } = new List<HugeModelData>();
            public bool IsEmpty => FarModels.Count == 0 && HugeModels.Count == 0;
        }
        public class FarModelData
        {
            public string Name { get; set; }
            public vim.Vector3d PositionNavisVec { get; set; }
            public bool IsFar { get; set; }
        }
        public class HugeModelData
        {
            public string Name { get; set; }
            public vim.Vector3d SizeNavisVec { get; set; }
        }
        public int SceneCount { get; set; }
        public List<SceneData> Scenes { get; } = new List<SceneData>();
        public List<ModelsData> Models { get; } = new List<ModelsData>();
        public bool IsEmpty => SceneCount == 0 && Scenes.Count == 0 && (Models.Count == 0 || Models.TrueForAll(m => m.IsEmpty));

        /// <summary>
        /// Builds multi-line text: a header with SceneCount and one entry per scene position. Then,
        /// after a single blank line, it writes a block per model listing far, near and huge
        /// entries in the units chosen by FormatVectorToUnitString.
        /// </summary>
        public string GetLogMessage()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0} scenes are far from each other: ", SceneCount);
            sb.AppendLine();
            foreach (var scene in Scenes)
            {
                sb.Append("  '" + scene.Name + "': pos: " + FormatVectorToUnitString(scene.PositionNavisVec));
                sb.AppendLine();
            }

            var first = true;
            foreach (var sceneModel in Models)
            {
                if (first)
                {
                    sb.AppendLine();
                    first = false;
                }
                sb.Append("  scene '" + sceneModel.Name + "' has far models:");
                sb.AppendLine();
                foreach (var modelData in sceneModel.FarModels)
                {
                    var farType = modelData.IsFar ? "far" : "near";
                    sb.AppendLine("    " + farType + " model: '" + modelData.Name + "': pos: " + FormatVectorToUnitString(modelData.PositionNavisVec));
                }
                foreach (var modelData in sceneModel.HugeModels)
                {
                    sb.AppendLine("    huge model: '" + modelData.Name + "': size: " + FormatVectorToUnitString(modelData.SizeNavisVec));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats each component with the current length units and precision settings, followed by
        /// the unit suffix for a vector. Millimeters are shown as meters instead.
        /// </summary>
        public static string FormatVectorToUnitString(in vim.Vector3d vec)
        {
            var appSet = SettingsServiceBase.Instance.CurrentSettings;
            var units = appSet.LinearUnits.Value;
            if (units == settings.UnitsEnum.Millimeters)
                units = settings.UnitsEnum.Meters;
            return string.Format("({0}; {1}; {2}) {3}",
                UnitsConverter.FormatLengthToString(vec.x, units, (settings.MeterAccuracyEnum)appSet.DecimalPrecision, (settings.FeetAccuracyEnum)appSet.FractionPrecision2, false),
                UnitsConverter.FormatLengthToString(vec.y, units, (settings.MeterAccuracyEnum)appSet.DecimalPrecision, (settings.FeetAccuracyEnum)appSet.FractionPrecision2, false),
                UnitsConverter.FormatLengthToString(vec.z, units, (settings.MeterAccuracyEnum)appSet.DecimalPrecision, (settings.FeetAccuracyEnum)appSet.FractionPrecision2, false),
                UnitsConverter.GetCurrentUnitsSuffix(ralveto.db.AttribBase.ValueType.Vector3, units));
        }
    }
#pragma warning restore CS0649

    public class TreeModelResultAllProps
    {
        public TreeModelResult Result;
        public ralveto.Project.Props5.EntityID EntityID;
        public List<ralveto.Project.Props5.AttribValue> Props;

        /// <summary>
        /// Wraps an exception as a result with only Result filled; EntityID and Props keep their
        /// defaults.
        /// </summary>
        public static TreeModelResultAllProps From(Exception e) => new TreeModelResultAllProps { Result = TreeModelResultFrom(e) };
    }

    public class TreeModelResultCategories
    {
        public TreeModelResult Result;
        public ICollection<ralveto.Project.Props5.Search.PropertyCondition.NameType> Categories;
    }

    public class TreeModelResultAttribs
    {
        public TreeModelResult Result;
        public ralveto.Project.Props5.Search.PropertyCondition.NameType Category;
        public ICollection<ralveto.db.AttribBase> Attribs;
    }

    public class TreeModelResultAttribsByNameContains
    {
        public TreeModelResult Result;
        public string Substring;
        public ICollection<ralveto.db.AttribBase> Attribs;
    }

    public class TreeModelResultAttribValues
    {
        public TreeModelResult Result;
        public ralveto.db.AttribBase Attrib;

        public int Count => _values.Count;

        /// <summary>
        /// Appends up to count values starting at indx to buffer without clearing it, and returns
        /// how many were appended, clamping at the end of the list. Example: with 10 values, indx 8
        /// and count 5 append values 8 and 9 and return 2; an indx of 10 or more returns 0.
        /// </summary>
        public int Get(List<ralveto.Project.Props5.Value> buffer, int indx, int count)
        {
            var size = _values.Count;
            if (indx >= size)
                return 0;
            if (indx + count > size)
                count = size - indx;
            for (int end = indx + count, i = indx; i < end; ++i)
                buffer.Add(_values[i]);
            return count;
        }

        /// <summary>
        /// Copies vals into a new list, so later changes to the passed collection do not reach
        /// Count or Get.
        /// </summary>
        public void Set(ICollection<ralveto.Project.Props5.Value> vals) => _values = new List<ralveto.Project.Props5.Value>(vals);

        private List<ralveto.Project.Props5.Value> _values = new List<ralveto.Project.Props5.Value>();
    }

    public class TreeModelResultQuickAttribValues
    {
        public TreeModelResult Result;
        public List<ralveto.db.AttribBase> AttribsCopy;
        public List<Item> Items;

        /// <summary>
        /// Wraps an exception as a result with only Result filled; AttribsCopy and Items stay null.
        /// </summary>
        public static TreeModelResultQuickAttribValues From(Exception e) => new TreeModelResultQuickAttribValues { Result = TreeModelResultFrom(e) };

        public class Item
        {
            public ralveto.Project.Props5.EntityID EntityID;
            public List<ralveto.Project.Props5.AttribValue> Props;
        }
    }

    public class TreeModelResultCommonAttribValues
    {
        public TreeModelResult Result;
        public List<ralveto.Project.Props5.EntityID> Entities;
        public List<ralveto.Project.Props5.AttribValue> Props;
 
        public static TreeModelResultCommonAttribValues From(Exception e) => new TreeModelResultCommonAttribValues { Result = TreeModelResultFrom(e) };
    }

    public partial class TreeModelCancelToken
    {
        public long busy_count;
    }

    /// <summary>
    /// Forwards cancellation of a CancellationToken to the tree model's RequestCancel for this
    /// token. Dispose unregisters the callback.
    /// </summary>
    public class TreeModelCancelTokenLinked : TreeModelCancelToken, System.IDisposable
    {
        System.Threading.CancellationTokenRegistration registration;

        void OnTokenCanceled()
        {
            // Does nothing when SceneBuilder.Instance is null.
            SceneBuilder.Instance?.TreeModel.RequestCancel(this);
        }

        public TreeModelCancelTokenLinked(CancellationToken token)
        {
            // If token is already cancelled, Register runs OnTokenCanceled at once, inside this
            // constructor.
            registration = token.Register(OnTokenCanceled);
        }

        public void Dispose()
        {
            registration.Dispose();
        }
    }
}
