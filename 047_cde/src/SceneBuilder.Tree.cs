/*
 * Keeps a scene's acceleration trees: a quantized bounding volume hierarchy and a point-cloud
 * tree. Each 16-byte BVH node either packs a triangle index, an extra-triangle count and a part
 * id, or holds a negated escape offset, next to two 16-bit quantized box corners. The BVH array is
 * depth-first: an internal node's left child comes right after it, and its right child comes after
 * the left subtree, whose size is the left child's escape offset. Two walkers expand that array
 * through a shared priority queue. They cull children by frustum planes and by a
 * distance-over-size cutoff, one of them also by a native occlusion test, and report leaves to a
 * callback whose false result ends the walk. The point-cloud tree rebuilds each node's box from a
 * 3-bits-per-level path and answers segment and point queries with an explicit stack starting at
 * node 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using Ray = UnityEngine.Ray;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
    public partial class QuantizedBvh
    {
        public bool useExNode = true;

        /// <summary>
        /// Tries to collapse a run of consecutive leaves starting at leafNodeIndex into one
        /// internal node plus an extension node at internalNode+1. It fails, having written
        /// nothing, unless every leaf in the run shares the first leaf's part id. The first
        /// triangle goes in the internal node and the others go into extension slots 0..7, so a run
        /// holds at most nine leaves and each extra index must fit in 16 bits.
        /// </summary>
        private bool assignInternalNodeFromLeafNodeEx(int internalNode, int leafNodeIndex, int numIndices)
        {
            // From here numIndices counts only the leaves after the first; a run of 3 leaves
            // compares and stores 2 extras.
            numIndices--;
            int part = quantizedLeafNodes[leafNodeIndex].getPartId();
            for (int i = 0; i < numIndices; i++)
            {
                if (part != quantizedLeafNodes[leafNodeIndex+1+i].getPartId())
                {
                    return false;
                }
            }

            // The box starts from the first leaf's quantized corners copied as they are; only the
            // following leaves go through the unQuantize and quantize round trip in
            // mergeInternalNodeAabb.
            m_quantizedContiguousNodes[internalNode].aabbMin = quantizedLeafNodes[leafNodeIndex].aabbMin;
            m_quantizedContiguousNodes[internalNode].aabbMax = quantizedLeafNodes[leafNodeIndex].aabbMax;
            for (int i = 0; i < numIndices; i++)
            {
                // getAabbMin and getAabbMax read from quantizedLeafNodes, not from
                // m_quantizedContiguousNodes.
                mergeInternalNodeAabb(internalNode, getAabbMin(leafNodeIndex+1+i), getAabbMax(leafNodeIndex + 1 + i));
            }
            // Packs part, first triangle and the number of extras; a nonzero extras count is what
            // isExNode reports.
            m_quantizedContiguousNodes[internalNode].setInfo(part, quantizedLeafNodes[leafNodeIndex].getTriangleIndex(), numIndices);
            // Starts zeroed because setExTriangleIndex ORs slots 0 and 1 into
            // m_escapeIndexOrTriangleIndex. Its box fields end up holding triangle indices, not
            // coordinates.
            Node Ex =  new Node();
            for (int i = 0; i < numIndices; i++)
            {
                int tr = quantizedLeafNodes[leafNodeIndex + 1 + i].getTriangleIndex();
                Ex.setExTriangleIndex(i, tr);
            }
            // Overwrites the node directly after internalNode, so the caller must have reserved
            // that slot for the extension.
            m_quantizedContiguousNodes[internalNode+1] = Ex;

            return true;
        }

        /// <summary>
        /// Converts a leaf's stored quantized corner back to world-space floats.
        /// </summary>
        private Vector3 getAabbMin(int nodeIndex)
        {
            return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMin);
        }
        private Vector3 getAabbMax(int nodeIndex)
        {
            return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMax);
        }

        /// <summary>
        /// The flag passed to quantize is false for min corners and true for max corners, the same
        /// pairing mergeInternalNodeAabb uses.
        /// </summary>
        private void setInternalNodeAabbMin(int nodeIndex, ref Vector3 aabbMin)
        {
            quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMin, ref aabbMin, false);
        }

        private void setInternalNodeAabbMax(int nodeIndex, ref Vector3 aabbMax)
        {
            quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMax, ref aabbMax, true);
        }

        /// <summary>
        /// Stores the offset negated so isLeafNode (value &gt;= 0) sees an internal node; an escape
        /// of 5 is stored as -5 and getEscapeIndex returns 5.
        /// </summary>
        private void setInternalNodeEscapeIndex(int nodeIndex, int escapeIndex)
        {
            m_quantizedContiguousNodes[nodeIndex].m_escapeIndexOrTriangleIndex = -escapeIndex;
        }

        /// <summary>
        /// Grows the node's box to enclose the given float box, comparing axis by axis in quantized
        /// units after quantizing the new corners.
        /// </summary>
        private void mergeInternalNodeAabb(int nodeIndex, Vector3 newAabbMin, Vector3 newAabbMax)
        {
            AabbV quantizedAabbMin = new AabbV();
            AabbV quantizedAabbMax = new AabbV();
            quantize(ref quantizedAabbMin, ref newAabbMin, false);
            quantize(ref quantizedAabbMax, ref newAabbMax, true);

            // Node is a struct, so this is a copy; the store back into the array at the end is
            // what makes the changes stick.
            Node node = m_quantizedContiguousNodes[nodeIndex];
            if (node.aabbMin.x > quantizedAabbMin.x)
            {
                node.aabbMin.x = quantizedAabbMin.x;
            }
            if (node.aabbMax.x < quantizedAabbMax.x)
            {
                node.aabbMax.x = quantizedAabbMax.x;
            }
            if (node.aabbMin.y > quantizedAabbMin.y)
            {
                node.aabbMin.y = quantizedAabbMin.y;
            }
            if (node.aabbMax.y < quantizedAabbMax.y)
            {
                node.aabbMax.y = quantizedAabbMax.y;
            }
            if (node.aabbMin.z > quantizedAabbMin.z)
            {
                node.aabbMin.z = quantizedAabbMin.z;
            }
            if (node.aabbMax.z < quantizedAabbMax.z)
            {
                node.aabbMax.z = quantizedAabbMax.z;
            }
            m_quantizedContiguousNodes[nodeIndex] = node;
        }

        /// <summary>
        /// Three 16-bit quantized coordinates in 6 bytes; two of these plus a 4-byte int give Node
        /// the 16-byte size DeSerialize checks against.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct AabbV
        {
            public ushort x;
            public ushort y;
            public ushort z;
            /// <summary>
            /// Component-wise minimum of two quantized points; Max below is the component-wise
            /// maximum.
            /// </summary>
            public static AabbV Min(AabbV a, AabbV b)
            {
                return new AabbV
                {
                    x = (a.x < b.x) ? a.x : b.x,
                    y = (a.y < b.y) ? a.y : b.y,
                    z = (a.z < b.z) ? a.z : b.z
                };
            }
            public static AabbV Max(AabbV a, AabbV b)
            {
                return new AabbV
                {
                    x = (a.x > b.x) ? a.x : b.x,
                    y = (a.y > b.y) ? a.y : b.y,
                    z = (a.z > b.z) ? a.z : b.z
                };
            }
        }

        /// <summary>
        /// A leaf keeps m_escapeIndexOrTriangleIndex &gt;= 0, with the triangle in bits 0..15, the
        /// extras count in bits 16..19 and the part from bit 20. 11 part bits plus 4 plus 16 make
        /// 31, so the sign bit stays clear for leaves, while internal nodes hold a negative escape
        /// value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct Node
        {
            public const int MAX_NUM_PARTS_IN_BITS = 11;
            public const int MAX_NUM_CLUSTER_IN_BITS = 4;

            public int m_escapeIndexOrTriangleIndex;
            public AabbV aabbMin;
            public AabbV aabbMax;

            public bool isLeafNode()
            { 
                return m_escapeIndexOrTriangleIndex >= 0;
            }

            public int getEscapeIndex()
            {
                return -m_escapeIndexOrTriangleIndex;
            }

            /// <summary>
            /// The mask is the complement of 0xFFFF0000, so only the low 16 bits remain; 3276900
            /// gives 100.
            /// </summary>
            public int getTriangleIndex()
            {
                uint x = 0x0;
                uint y = (~(x & 0)) << (32-16);
                return (int) (m_escapeIndexOrTriangleIndex & ~(y));
            }

            /// <summary>
            /// An arithmetic shift by 20 drops the triangle and count bits; 3276900 &gt;&gt; 20 is
            /// 3. On an internal node the negative value sign-extends, giving a negative result.
            /// </summary>
            public int getPartId()
            {
                int encodedTriangleIndex = m_escapeIndexOrTriangleIndex;
                return (int)(encodedTriangleIndex >> (32 - 16 + MAX_NUM_CLUSTER_IN_BITS));
            }
            /// <summary>
            /// True when the 4-bit extras count in bits 16..19 is nonzero; ~(all ones &lt;&lt; 4)
            /// is 0xF.
            /// </summary>
            public bool isExNode()
            {
                int i = m_escapeIndexOrTriangleIndex >> (32 - 16);
                uint x = 0x0;
                uint y = (~(x & 0)) << (MAX_NUM_CLUSTER_IN_BITS);
                return (i & ~(y)) != 0;
            }

            /// <summary>
            /// Decodes the three fields setInfo packs, with the same masks as getTriangleIndex and
            /// isExNode.
            /// </summary>
            public void getInfo(out int part, out int triangleIndex, out int exTriangles)
            {
                uint x = 0x0;
                uint y = (~(x & 0)) << (32 - 16);
                triangleIndex = (int)(m_escapeIndexOrTriangleIndex & ~(y));
                int tmp = m_escapeIndexOrTriangleIndex >> (32 - 16);
                part = tmp >> (MAX_NUM_CLUSTER_IN_BITS);
                y = (~(x & 0)) << (MAX_NUM_CLUSTER_IN_BITS);
                exTriangles = (int)(tmp & ~(y));
            }

            /// <summary>
            /// Part 3, extras 2, triangle 100 give (((3 &lt;&lt; 4) | 2) &lt;&lt; 16) | 100 =
            /// 3276900. Inputs are not masked, so a triangle above 16 bits or a count above 4 bits
            /// runs into the next field.
            /// </summary>
            public void setInfo(int part, int triangleIndex, int exTriangles)
            {
                m_escapeIndexOrTriangleIndex =
                    (((part << MAX_NUM_CLUSTER_IN_BITS) | exTriangles) << (32 - 16)) | triangleIndex;
            }

            /// <summary>
            /// Reads the slots in the layout setExTriangleIndex writes: slots 0 and 1 are the low
            /// and high halves of the int field, and slots 2..7 are the six box coordinates. The
            /// mask on slot 1 removes sign extension from the shift.
            /// </summary>
            public int getExTriangleIndex(int i)
            {
                switch (i)
                {
                    case 0: return m_escapeIndexOrTriangleIndex & 0xFFFF;
                    case 1: return (m_escapeIndexOrTriangleIndex >> 16) & 0xFFFF;
                    case 2: return aabbMin.x;
                    case 3: return aabbMin.y;
                    case 4: return aabbMin.z;
                    case 5: return aabbMax.x;
                    case 6: return aabbMax.y;
                    case 7: return aabbMax.z;
                }

                // not reach, 'i' must be from 0 to 7
                return 0;
            }
            /// <summary>
            /// Slots 0 and 1 are ORed in, so they need a zero field and 16-bit values; slots 2..7
            /// keep the low 16 bits through the cast.
            /// </summary>
            public void setExTriangleIndex(int i, int triangleIndex)
            {
                switch (i)
                {
                    case 0: m_escapeIndexOrTriangleIndex |= triangleIndex; break;
                    case 1:  m_escapeIndexOrTriangleIndex |= triangleIndex << 16; break;
                    case 2: aabbMin.x = (ushort)triangleIndex; break;
                    case 3: aabbMin.y = (ushort)triangleIndex; break;
                    case 4: aabbMin.z = (ushort)triangleIndex; break;
                    case 5: aabbMax.x = (ushort)triangleIndex; break;
                    case 6: aabbMax.y = (ushort)triangleIndex; break;
                    case 7: aabbMax.z = (ushort)triangleIndex; break;
                }
            }
        };

        /// <summary>
        /// Segment-against-box test by the slab method; the constructor precomputes everything per
        /// segment, so many boxes can be tested cheaply.
        /// </summary>
        public struct RayAabb
        {
            Vector3 rayFrom;	// ray source
            Vector3 rayInvDirection; // ray direction's reciprocal
            float lambda_max;   // length of the source-to-target segment, lambda_min = 0
            uint signx;
            uint signy;
            uint signz;

            /// test against single precision AABB
            public bool Test(Vector3 boundAA, Vector3 boundBB)
            {
                // Picks the corner for an axis: sign 0 takes boundAA for entry and boundBB for
                // exit, and sign 1 swaps them, so boundAA must be the min corner.
                Vector3 bounds(uint indx)
                {
                    if (indx != 0)
                    {
                        return boundBB;
                    }
                    return boundAA;
                }
                float tmin, tmax, tymin, tymax, tzmin, tzmax;

                float lambda_min = 0.0f;
                // Entry and exit distances along x and y, measured in world units because the
                // direction was normalized.
                tmin = (bounds(signx).x - rayFrom.x) * rayInvDirection.x;
                tmax = (bounds(1 - signx).x - rayFrom.x) * rayInvDirection.x;
                tymin = (bounds(signy).y - rayFrom.y) * rayInvDirection.y;
                tymax = (bounds(1 - signy).y - rayFrom.y) * rayInvDirection.y;

                // If the x and y intervals do not overlap, the line misses the box; otherwise the
                // interval narrows to their intersection.
                if ((tmin > tymax) || (tymin > tmax))
                    return false;
                if (tymin > tmin)
                    tmin = tymin;
                if (tymax < tmax)
                    tmax = tymax;

                // The same rejection and narrowing on the z slab.
                tzmin = (bounds(signz).z - rayFrom.z) * rayInvDirection.z;
                tzmax = (bounds(1 - signz).z - rayFrom.z) * rayInvDirection.z;
                if ((tmin > tzmax) || (tzmin > tmax))
                    return false;
                if (tzmin > tmin)
                    tmin = tzmin;
                if (tzmax < tmax)
                    tmax = tzmax;
                // A hit needs the remaining interval to meet [0, lambda_max]. For a segment from
                // (0,0,0) to (10,0,0) against x 2..3 and y, z -1..1: tmin is 2 and tmax is 3, so 2
                // < 10 and 3 > 0 pass.
                return ((tmin < lambda_max) && (tmax > lambda_min));

            }

            /// <summary>
            /// ray AABB constructor
            /// </summary>
            /// <param name="source">ray source</param>
            /// <param name="target">ray target</param>
            public RayAabb(Vector3 source, Vector3 target)
            {
                // Zero-length segments normalize to a zero direction, giving lambda_max 0.
                rayFrom = source;
                rayInvDirection = target - rayFrom;
                rayInvDirection.Normalize();
                // After normalizing, the dot product with the raw segment is its length; (0,0,0)
                // to (3,4,0) gives 5.
                lambda_max = Vector3.Dot(rayInvDirection, target - rayFrom);
                // ray direction is inverted, with safety check
                rayInvDirection.x = rayInvDirection.x == 0 ? 1e18f : 1 / rayInvDirection.x;
                rayInvDirection.y = rayInvDirection.y == 0 ? 1e18f : 1 / rayInvDirection.y;
                rayInvDirection.z = rayInvDirection.z == 0 ? 1e18f : 1 / rayInvDirection.z;
                // Sign 1 marks a negative direction and makes Test swap near and far corners on
                // that axis. Zero components were replaced by 1e18, so they count as sign 0.
                signx = ((rayInvDirection.x < 0) ? 1u : 0u);
                signy = ((rayInvDirection.y < 0) ? 1u : 0u);
                signz = ((rayInvDirection.z < 0) ? 1u : 0u);
            }
        }

        /// <summary>
        /// Expands one node per Step from the shared priority queue, culling children by the
        /// planes, by limitPriority and by the native occlusion test. Leaves go to nodeFunc with a
        /// null context. Set must run before PushRoot.
        /// </summary>
        public class WalkerMOCFrontToBackPlanes : Walker
        {
            private QuantizedBvh bvh;
            public NodeOverlapContextFunc nodeFunc;

            private Vector3 camPos;
            private Plane[] planes;
            private bool perspective;
            private float limitPriority;

            /// <summary>
            /// Static state shared by every instance: a single six-float argument array pinned once
            /// so its address can be passed to the native call.
            /// </summary>
            private static bool _MOC_AABB_HandleInited;

            /// <summary>
            /// Native box query in the StreamVIM library. It receives the pinned array's address
            /// (min xyz, then max xyz), and both callers treat a zero result as passing.
            /// </summary>
            [DllImport("StreamVIM")]
            static extern int SceneBuilder_MOC_TestAABB(IntPtr args);

            private static float[] _MOC_AABB_ArgsP = new float[6];

            private struct MOC_AABB_Args
            {
                public float[] floats;
            }

            private static MOC_AABB_Args _MOC_AABB_Args;
            private static GCHandle _MOC_AABB_Handle;

            /// <summary>
            /// Scratch fields: Step fills node, nodeIndex and code before each pushItem call, and
            /// pushItem reads them instead of taking parameters.
            /// </summary>
            private Code code;
            private int nodeIndex;
            private Node node;

            /// <summary>
            /// planes may be null to skip frustum tests; limitPriority is the cutoff applied in
            /// pushItem.
            /// </summary>
            public void Set(QuantizedBvh bvh, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes,
                bool perspective, float limitPriority)
            {
                this.bvh = bvh;
                this.nodeFunc = nodeFunc;
                this.camPos = camPos;
                this.planes = planes;
                this.perspective = perspective;
                this.limitPriority = limitPriority;
            }

            /// <summary>
            /// The root item is node 0 with the top bit set; that bit means the node is only partly
            /// inside the planes, so its children still get plane tests.
            /// </summary>
            public override void PushRoot(PriorityQueueFB stack)
            {
                base.PushRoot(stack);
                stack.Enqueue(new PriorityQueueFB.Item
                    {nodeIndex = int.MinValue, priority = 0, walker = this});
            }

            /// <summary>
            /// Runs the occlusion test for the box in the node field by writing its corners into
            /// the shared static array. Because all instances use that array, calls from several
            /// threads at once would mix arguments.
            /// </summary>
            private bool testAABB(PriorityQueueFB.Item item)
            {
                Vector3 min = bvh.unQuantize(ref node.aabbMin);
                Vector3 max = bvh.unQuantize(ref node.aabbMax);
                _MOC_AABB_ArgsP[0] = min.x;
                _MOC_AABB_ArgsP[1] = min.y;
                _MOC_AABB_ArgsP[2] = min.z;
                _MOC_AABB_ArgsP[3] = max.x;
                _MOC_AABB_ArgsP[4] = max.y;
                _MOC_AABB_ArgsP[5] = max.z;
                var code = SceneBuilder_MOC_TestAABB(_MOC_AABB_Handle.AddrOfPinnedObject());
                if (code == 0)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Priority is the squared camera-to-centre distance over the squared diagonal
            /// (perspective), or 1 over the squared diagonal (orthographic). Lower values mean
            /// nearer or larger boxes: a centre 10 away (r2 100) with diagonal 5 (d2 25) scores 4.
            /// A zero-size box scores infinity.
            /// </summary>
            private void pushItem(PriorityQueueFB.Item item)
            {
                Vector3 min = bvh.unQuantize(ref node.aabbMin);
                Vector3 max = bvh.unQuantize(ref node.aabbMax);
                float d2;
                
                float r2 = ((max + min) * 0.5f - camPos).sqrMagnitude;

                if (perspective)
                {
                    item.priority = r2;
                }
                else
                {
                    item.priority = 1;
                }

                d2 = (max - min).sqrMagnitude;
                item.priority /= d2;
                
                // test whether camPos inside the AABB or not
                if (r2 > d2)
                {
                    // Reached when the centre is farther than the diagonal length, treated as the
                    // camera being outside. The child is dropped above the cutoff, or when the
                    // native test returns nonzero.
                    if (item.priority > limitPriority)
                    {
                        return;
                    }
                    _MOC_AABB_ArgsP[0] = min.x;
                    _MOC_AABB_ArgsP[1] = min.y;
                    _MOC_AABB_ArgsP[2] = min.z;
                    _MOC_AABB_ArgsP[3] = max.x;
                    _MOC_AABB_ArgsP[4] = max.y;
                    _MOC_AABB_ArgsP[5] = max.z;
                    if (SceneBuilder_MOC_TestAABB(_MOC_AABB_Handle.AddrOfPinnedObject()) != 0)
                    {
                        return;
                    }
                }
                else
                {
                    // Camera near or inside the box: no cutoff and no occlusion test, and the
                    // negative priority later makes Step skip the leaf test as well.
                    item.priority = -item.priority;
                }

                item.nodeIndex = nodeIndex;
                // PARTIAL sets the top bit so the child's children are plane-tested; INSIDE leaves
                // it clear and those tests are skipped.
                if (code == Code.PARTIAL)
                {
                    item.nodeIndex |= int.MinValue;
                }
                
                stack.Enqueue(item);
            }

            /// <summary>
            /// A leaf reaches nodeFunc after the occlusion test, unless its priority is negative; a
            /// false from nodeFunc makes Step return false. An internal node has both children
            /// plane-tested and pushed.
            /// </summary>
            public override bool Step(PriorityQueueFB.Item item)
            {
                // The low 31 bits are the node index; the top bit is the plane-test flag.
                nodeIndex = item.nodeIndex & int.MaxValue;
                var testCode = (item.nodeIndex & int.MinValue) != 0;
                node = bvh.m_quantizedContiguousNodes[nodeIndex];

                if (node.isLeafNode())
                {
                    if ((item.priority < 0 || testAABB(item)) && !nodeFunc.Invoke(null, node.getPartId(), node.getTriangleIndex()))
                        return false;
                }
                else
                {
                    nodeIndex++;
                    node = bvh.m_quantizedContiguousNodes[nodeIndex];
                    // The non-short-circuit & evaluates both sides but gives the same result as
                    // &&.
                    if (planes != null & testCode)
                    {
                        code = bvh.TestPlanesCodeSide(ref node, planes);
                    }
                    else
                    {
                        code = Code.INSIDE;
                    }

                    if (code != Code.OUTSIDE)
                    {
                        pushItem(item);
                    }

                    // The right child sits directly after a leaf left child, or past the left
                    // subtree. An internal node at 10 whose left child at 11 has escape 4 puts the
                    // right child at 15.
                    if (node.isLeafNode())
                    {
                        nodeIndex++;
                    }
                    else
                    {
                        nodeIndex += node.getEscapeIndex();
                    }

                    node = bvh.m_quantizedContiguousNodes[nodeIndex];
                    if (planes != null & testCode)
                    {
                        code = bvh.TestPlanesCodeSide(ref node, planes);
                    }
                    else
                    {
                        code = Code.INSIDE;
                    }

                    if (code != Code.OUTSIDE)
                    {
                        pushItem(item);
                    }
                }

                return true;
            }

            /// <summary>
            /// The first instance pins the static array; later instances reuse the same handle.
            /// </summary>
            public WalkerMOCFrontToBackPlanes()
            {
                if (false == _MOC_AABB_HandleInited)
                {
                    _MOC_AABB_Args.floats = _MOC_AABB_ArgsP;
                    _MOC_AABB_Handle = GCHandle.Alloc(_MOC_AABB_ArgsP, GCHandleType.Pinned);
                    _MOC_AABB_HandleInited = true;
                }
            }
        }
        
        /// <summary>
        /// The same traversal without occlusion, passing context to nodeFunc. Each Step expands
        /// internal nodes through a private queue until that queue empties or a leaf turns up; such
        /// a leaf is handed back to the shared queue. Only a leaf taken straight from the shared
        /// queue is reported.
        /// </summary>
        public class WalkerFrontToBackPlanes : Walker
        {
            private QuantizedBvh bvh;
            private Object context;
            public NodeOverlapContextFunc nodeFunc;

            private Vector3 camPos;
            private Plane[] planes;
            private bool perspective;
            private float limitPriority;

            private Code code;
            private int nodeIndex;
            private Node node;
            /// <summary>
            /// Holds children found during Steps; PushRoot clears it.
            /// </summary>
            private PriorityQueueFBLocal stackLocal = new PriorityQueueFBLocal();

            public void Set(QuantizedBvh bvh, Object context, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes,
                bool perspective, float limitPriority)
            {
                this.bvh = bvh;
                this.context = context;
                this.nodeFunc = nodeFunc;
                this.camPos = camPos;
                this.planes = planes;
                this.perspective = perspective;
                this.limitPriority = limitPriority;
            }

            public override void PushRoot(PriorityQueueFB stack)
            {
                base.PushRoot(stack);
                stackLocal.Clear();
                stack.Enqueue(new PriorityQueueFB.Item{nodeIndex = int.MinValue, priority = 0, walker = this});
            }

            /// <summary>
            /// The same priority and cutoff as the occlusion walker, without the inside test. When
            /// the local root is the item being expanded (peeked), the first child replaces it
            /// through ChangeRoot instead of a dequeue plus enqueue, and the second child is
            /// enqueued normally.
            /// </summary>
            private void pushItem(PriorityQueueFB.Item item)
            {
                Vector3 min = bvh.unQuantize(ref node.aabbMin);
                Vector3 max = bvh.unQuantize(ref node.aabbMax);
                float d;

                if (perspective)
                {
                    var center = (max + min) * 0.5f;  
                    var radius = (center - camPos).sqrMagnitude;
                    item.priority = radius;
                }
                else
                {
                    item.priority = 1;
                }

                d = (max - min).sqrMagnitude;
                item.priority /= d;
                if (item.priority > limitPriority)
                {
                    return;
                }

                item.nodeIndex = nodeIndex;
                if (code == Code.PARTIAL)
                {
                    item.nodeIndex |= int.MinValue;
                }

                var localItem = new PriorityQueueFBLocal.Item{nodeIndex = item.nodeIndex, priority = item.priority};
                if (stackLocal.peeked)
                {
                    stackLocal.peeked = false;
                    stackLocal.ChangeRoot(localItem);
                }
                else
                {
                    stackLocal.Enqueue(localItem);
                }
            }

            public override bool Step(PriorityQueueFB.Item item)
            {
                // Counts loop passes; a count of 1 means the item came from the shared queue.
                int local = 0;
                while (true)
                {
                    local++;
                    nodeIndex = item.nodeIndex & int.MaxValue;
                    var testCode = (item.nodeIndex & int.MinValue) != 0;
                    
                    node = bvh.m_quantizedContiguousNodes[nodeIndex];
                    if (node.isLeafNode())
                    {
                        // A leaf from the local queue goes back into the shared queue so it is
                        // ordered against other walkers' items. If the shared root is the peeked
                        // item, it is replaced rather than added to.
                        if (local != 1)
                        {
                            // bypass the node if local queue is not empty
                            if (stack.peeked)
                            {
                                stack.peeked = false;
                                stack.ChangeRoot(item);
                            }
                            else
                            {
                                stack.Enqueue(item);
                            }

                            return true;
                        }

                        // A false result ends the walk immediately, with the local queue left as
                        // it is.
                        if (false == nodeFunc.Invoke(context,  node.getPartId(), node.getTriangleIndex()))
                            return false;
                        // Continues with the best local item: a root still marked peeked was
                        // consumed, so it is removed first, then the next item is peeked, kept in
                        // place and marked so pushItem can overwrite it.
                        if (stackLocal.IsEmpty == false)
                        {
                            if (stackLocal.peeked)
                            {
                                stackLocal.Dequeue();
                                stackLocal.peeked = false;
                                if (stackLocal.IsEmpty)
                                {
                                    return true;
                                }
                            }

                            var localItem = stackLocal.Peek();
                            stackLocal.peeked = true;
                            item.priority = localItem.priority;
                            item.nodeIndex = localItem.nodeIndex;
                            continue;
                        }

                        return true;
                    }

                    nodeIndex++;
                    node = bvh.m_quantizedContiguousNodes[nodeIndex];
                    if (planes != null & testCode)
                    {
                        code = bvh.TestPlanesCodeSide(ref node, planes);
                    }
                    else
                    {
                        code = Code.INSIDE;
                    }

                    if (code != Code.OUTSIDE)
                    {
                        pushItem(item);
                    }

                    if (node.isLeafNode())
                    {
                        nodeIndex++;
                    }
                    else
                    {
                        nodeIndex += node.getEscapeIndex();
                    }

                    node = bvh.m_quantizedContiguousNodes[nodeIndex];
                    if (planes != null & testCode)
                    {
                        code = bvh.TestPlanesCodeSide(ref node, planes);
                    }
                    else
                    {
                        code = Code.INSIDE;
                    }

                    if (code != Code.OUTSIDE)
                    {
                        pushItem(item);
                    }

                    // Nothing is left to expand locally, so control returns to the shared queue.
                    if (stackLocal.IsEmpty)
                    {
                        return true;
                    }

                    // If neither child was pushed, the expanded item is still the local root and
                    // is removed here; otherwise pushItem has already replaced it.
                    if (stackLocal.peeked)
                    {
                        stackLocal.Dequeue();
                        stackLocal.peeked = false;
                        if (stackLocal.IsEmpty)
                        {
                            return true;
                        }
                    }

                    // The best remaining local item becomes the node expanded on the next pass.
                    var nextItem = stackLocal.Peek();
                    stackLocal.peeked = true;
                    item.priority = nextItem.priority;
                    item.nodeIndex = nextItem.nodeIndex;
                }
            }
        }

        public delegate void NodeOverlapCallback(int subPart, int triangleIndex);

        public delegate void NodeOverlapTypeCallback(int subPart, int triangleIndex, Code aabbOverlapType);

        public delegate bool NodeOverlapFunc(int subPart, int triangleIndex);

        /// <summary>
        /// The walkers stop and Step returns false when this returns false;
        /// reportBoxCastOverlappingNodex ignores the result.
        /// </summary>
        public delegate bool NodeOverlapContextFunc(Object context, int subPart, int triangleIndex);

        public delegate void NodeCallback(int nodeIndex, ref Node node, int subPart, int triangleIndex);

        /// <summary>
        /// Writes a 40-byte header (min, max and quantization as nine floats, then the node count),
        /// then 16 bytes per node, then 16 zero bytes. DeSerialize reads in exactly this order.
        /// </summary>
        public void Serialize(BinaryWriter st)
        {
            st.Write(m_bvhAabbMin.x);
            st.Write(m_bvhAabbMin.y);
            st.Write(m_bvhAabbMin.z);

            st.Write(m_bvhAabbMax.x);
            st.Write(m_bvhAabbMax.y);
            st.Write(m_bvhAabbMax.z);

            st.Write(m_bvhQuantization.x);
            st.Write(m_bvhQuantization.y);
            st.Write(m_bvhQuantization.z);

            // Only the first m_curNodeIndex slots are written, so the count is also the number of
            // used slots.
            st.Write(m_curNodeIndex);
            for (int i = 0; i < m_curNodeIndex; i++)
            {
                Node node = m_quantizedContiguousNodes[i];

                st.Write(node.m_escapeIndexOrTriangleIndex);

                st.Write(node.aabbMin.x);
                st.Write(node.aabbMin.y);
                st.Write(node.aabbMin.z);

                st.Write(node.aabbMax.x);
                st.Write(node.aabbMax.y);
                st.Write(node.aabbMax.z);
            }
            // pad with 16 zero bytes because of SIMD
            for (int i = 0; i < 16; i++)
            {
                st.Write((byte)0);
            }
        }

        /// <summary>
        /// lenght must cover the header, 16 bytes per node and the 16 pad bytes; 100 nodes need 40
        /// + 1616 = 1656. The pad bytes are not read, so the reader stops just before them.
        /// </summary>
        public void DeSerialize(BinaryReader st, int lenght)
        {
            m_bvhAabbMin = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
            m_bvhAabbMax = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
            m_bvhQuantization = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
            // The inverse scale is derived, not stored; a zero quantization component makes it
            // infinite.
            m_bvhQuantizationInv = new Vector3(1.0f / m_bvhQuantization.x, 1.0f / m_bvhQuantization.y, 1.0f / m_bvhQuantization.z);

            // Throws when Extension.MaxAbs of the max corner exceeds 1e8, unless the config
            // ignores invalid bounding boxes.
            float max = Extension.MaxAbs(in m_bvhAabbMax);
            if (max > 1e8f && false == GlobalConfig.IgnoreSceneError(GlobalConfig.ConfigFile.IgnoreErrors.IGNORE_INVALID_BB))
            {
                string mess = $"Error data of QuantizedBvh. Tree is too large: {m_bvhAabbMax}";
                throw new InvalidDataException(mess);
            }

            m_curNodeIndex = st.ReadInt32();

            lenght -= 40; //size of AABBs and Quantization

            // The +1 reserves room for the 16 pad bytes, which are the size of one node.
            if (m_curNodeIndex < 0 || (m_curNodeIndex + 1) * 16 > lenght)
            {
                throw new Exception("Error data of QuantizedBvh");
            }

            // One extra zeroed slot beyond the last node read.
            m_quantizedContiguousNodes = new Node[m_curNodeIndex + 1];
            for (int i = 0; i < m_curNodeIndex; i++)
            {
                Node node = new Node();

                node.m_escapeIndexOrTriangleIndex = st.ReadInt32();

                node.aabbMin.x = st.ReadUInt16();
                node.aabbMin.y = st.ReadUInt16();
                node.aabbMin.z = st.ReadUInt16();

                node.aabbMax.x = st.ReadUInt16();
                node.aabbMax.y = st.ReadUInt16();
                node.aabbMax.z = st.ReadUInt16();

                m_quantizedContiguousNodes[i] = node;
            }
        }
    };

    public partial class PointCloudTree
    {
        /// <summary>
        /// The box of the whole cloud; getNodeAABB subdivides it for every non-root node.
        /// </summary>
        internal Vector3 m_AabbMin;
        internal Vector3 m_AabbMax;

        internal double scale;

        /// <summary>
        /// root and childs, sorted DFS nodes
        /// </summary>
        internal Node[] nodes;
        /// <summary>
        /// The box comes from six values, min xyz then max xyz. With convertX, X is mirrored and
        /// its ends swapped to stay ordered, so x -2..5 becomes -5..2.
        /// </summary>
        internal PointCloudTree(vim.PointCloudJS point_cloud_js)
        {
            m_AabbMin = new Vector3((float)point_cloud_js.boundingBox[0], (float)point_cloud_js.boundingBox[1], (float)point_cloud_js.boundingBox[2]);
            m_AabbMax = new Vector3((float)point_cloud_js.boundingBox[3], (float)point_cloud_js.boundingBox[4], (float)point_cloud_js.boundingBox[5]);
            if (convertX)
            {
                float max = m_AabbMax.x;
                m_AabbMax.x = -m_AabbMin.x;
                m_AabbMin.x = -max;
            }

            scale = point_cloud_js.scale;
        }

        /// <summary>
        /// see https://github.com/potree/potree/blob/9f0e07c13e71c663cdda8d8a0c54a5174e85e257/src/modules/loader/2.0/pointdata.glsl#L51 <br/>
        /// </summary>
        internal void getNodeAABB(Node node, out Vector3 min, out Vector3 max)
        {
            // The root keeps the whole box.
            min = m_AabbMin;
            max = m_AabbMax;
            if (node.IsRoot)
            {
                return;
            }

            {
                // Level is 0 for the root's children, so a node needs Level + 1 subdivisions, one
                // per 3-bit path digit from level 0 upward. Level 1 with digits 5 then 2 narrows
                // into child 5, then into that child's child 2.
                int depth = node.Level + 1;
                for (int k = 0; k < depth; ++k)
                {
                    int nodeAtLevel = node.indexAtLevel(k);
                    Vector3 pmin = min;
                    Vector3 pmax = max;
                    // cs is the parent's size, passed with the parent corners to Node.childAABB.
                    Vector3 cs = pmax - pmin;
                    Node.childAABB(ref pmin, ref pmax, ref cs, nodeAtLevel, out min, out max);
                }
            }


        }

        /// <summary>
        /// Reports each leaf whose box the segment touches, passing a null context, FragmentIndex
        /// as subPart and FragmentCount as triangleIndex. The callback's result is ignored, so it
        /// cannot stop the walk.
        /// </summary>
        public void reportBoxCastOverlappingNodex(NodeOverlapContextFunc nodeCallback, Vector3 raySource, Vector3 rayTarget)
        {
            QuantizedBvh.RayAabb rayAabb = new QuantizedBvh.RayAabb(raySource, rayTarget);
            // The segment's own box is clipped to the cloud's box; if any axis comes out empty,
            // the segment misses the cloud and nothing is reported.
            Vector3 rayAabbMin = raySource;
            Vector3 rayAabbMax = raySource;
            rayAabbMin = Extension.min(rayAabbMin, ref rayTarget);
            rayAabbMax = Extension.max(rayAabbMax, ref rayTarget);
            rayAabbMin = Extension.max(rayAabbMin, ref m_AabbMin);
            rayAabbMax = Extension.min(rayAabbMax, ref m_AabbMax);
            if (rayAabbMin.x > rayAabbMax.x || rayAabbMin.y > rayAabbMax.y || rayAabbMin.z > rayAabbMax.z)
            {
                return;
            }

            // Depth-first from node 0, the root; a node's children are contiguous from
            // FirstChildIndex.
            Stack<int> stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int nodeIndex = stack.Pop();
                Node node = nodes[nodeIndex];
                getNodeAABB(node, out Vector3 min, out Vector3 max);
                if (rayAabb.Test(min, max))
                {
                    if (!node.HasChild)
                    {
                        nodeCallback.Invoke(null, (int)node.FragmentIndex, (int)node.FragmentCount);
                    }
                    else
                    {
                        for (uint i = 0u; i < node.ChildsCount; i++)
                        {
                            nodeIndex = (int)(node.FirstChildIndex + i);
                            stack.Push(nodeIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields, parent before child, each node whose box contains point, starting at
        /// startNode and descending only into containing nodes. Nothing runs until enumeration
        /// starts.
        /// </summary>
        internal IEnumerable<(int, Node)> FindNodesWithPoint(Vector3 point, int startNode = 0)
        {
            Stack<int> stack = new Stack<int>();
            stack.Push(startNode);
            while (stack.Count > 0)
            {
                int nodeIndex = stack.Pop();
                Node curNode = nodes[nodeIndex];
                getNodeAABB(curNode, out Vector3 min, out Vector3 max);
                if (Extension.PointInBox(in point, in min, in max))
                {
                    yield return (nodeIndex, curNode);
                    if (curNode.HasChild)
                    {
                        for (uint i = 0u; i < curNode.ChildsCount; i++)
                        {
                            nodeIndex = (int)(curNode.FirstChildIndex + i);
                            stack.Push(nodeIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When true, the constructor mirrors the X axis of the cloud's box.
        /// </summary>
        internal static bool convertX = false;

        /// <summary>
        /// The number of 3-bit path digits in node_address; static and writable, and both
        /// ROOT_NODE_BIT and Level depend on it.
        /// </summary>
        internal static int MAX_NODE_LEVEL = 7;
        private const int NODE_LEVELS_BITS = 3;
        private const int NODE_LEVEL_MASK = 7;
        private const int NODE_COUNT_BITS = 24;
        /// <summary>
        /// The low 24 bits of childs_index hold the first child index; bits 24..26 hold the child
        /// count.
        /// </summary>
        private const int NODE_COUNT_MASK = (1 << NODE_COUNT_BITS) - 1;
        /// <summary>
        /// With 7 levels, 3 * 7 + 3 = 24, the bit just above the 3-bit level field in bits 21..23.
        /// </summary>
        private static int ROOT_NODE_BIT => (NODE_LEVELS_BITS * MAX_NODE_LEVEL + NODE_LEVELS_BITS);
        private const int NODE_ADDRES_BITS = 3;
        private const int NODE_ADDRES_MASK = (1 << NODE_ADDRES_BITS) - 1;
        private const int FRAGMENT_PER_NODE_BITS = 2; // 0 to 3 points in the bounding box
        private const int FRAGMENT_PER_NODE_MASK = (1 << FRAGMENT_PER_NODE_BITS) - 1;
        /// <summary>
        /// fragment_index_and_count keeps the index in its low 26 bits and the 0..3 count in bits
        /// 26..27.
        /// </summary>
        private const int FRAGMENTS_BITS = 26;
        private const int FRAGMENTS_INDEX_MASK = (1 << FRAGMENTS_BITS) - 1;

        public class Potree
        {
            public static int pointBudget = 1000000;
        }

        public class pointcloud
        {
            public static float minimumNodePixelSize = 100f;
        }

        /// <summary>
        /// like 3 level in 8-tree
        /// https://github.com/potree/potree/blob/9f0e07c13e71c663cdda8d8a0c54a5174e85e257/src/modules/loader/2.0/shaders/pointcloud.vs#L765
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal partial struct Node
        {
            /// <summary>
            /// 7-tree path encoded in 21-bit (as in first bits)
            /// </summary>
            private uint node_address;

            /// <summary>
            /// This is a range in the shared fragment table: up to 3 points. MSB is first bit
            /// </summary>
            private uint fragment_index_and_count;

            /// <summary>
            /// This is a range in the array, MSB is first bit.
            /// </summary>
            private uint childs_index;

            /// <summary>
            /// Clears the fragment and child fields; an address of 0 leaves the root bit clear.
            /// </summary>
            internal Node(uint node_address = 0)
            {
                this.node_address = node_address;
                fragment_index_and_count = 0u;
                childs_index = 0u;
            }

            /// <summary>
            /// Reads 12 bytes in field order, matching the Pack = 4 layout.
            /// </summary>
            internal void Read(BinaryReader reader)
            {
                node_address = reader.ReadUInt32();
                fragment_index_and_count = reader.ReadUInt32();
                childs_index = reader.ReadUInt32();
            }

            internal uint FirstChildIndex => (childs_index & NODE_COUNT_MASK);

            /// <summary>
            /// Three bits cannot hold 8, so 0 stands for 8. (3 &lt;&lt; 24) | 100 has children
            /// 100..102, while 100 alone means 100..107.
            /// </summary>
            internal uint ChildsCount
            {
                get
                {
                    var childCount = 7u & childs_index >> NODE_COUNT_BITS;
                    if (childCount != 0u)
                    {
                        return childCount;
                    }
                    else
                    {
                        return 8u;
                    }
                }
            }

            internal uint FragmentIndex => fragment_index_and_count & FRAGMENTS_INDEX_MASK;

            /// <summary>
            /// from 0 to 3
            /// </summary>
            internal uint FragmentCount
            {
                get
                {
                    return 3u & (fragment_index_and_count >> FRAGMENTS_BITS);
                }
            }

            /// <summary>
            /// Level in the 7-tree
            /// </summary>
            internal int Level => (int)(7u & node_address >> (3 * MAX_NODE_LEVEL));

            /// <summary>
            /// Depth from the root: 0 for the root, Level + 1 otherwise.
            /// </summary>
            internal int AbsLevel => IsRoot ? 0 : Level + 1;

            /// <summary>
            /// The node's own digit, the one stored at its Level.
            /// </summary>
            internal int Index => (int)(7u & node_address >> (Level * 3));

            /// <summary>
            /// Index 0 is the root, which is never anyone's child, so 0 means no children.
            /// </summary>
            internal bool HasChild => FirstChildIndex != 0u;

            /// <summary>
            /// The root flag sits at bit 24 when MAX_NODE_LEVEL is 7.
            /// </summary>
            internal bool IsRoot => (node_address & (1u << (ROOT_NODE_BIT))) != 0;

            /// <summary>
            /// index in the 7-tree
            /// </summary>
            /// <returns></returns>
            internal int indexAtLevel(int level)
            {
                // >> binds tighter than &, so the address is shifted first and then masked to one
                // 3-bit digit.
                return (int)(7u & node_address >> (level * 3));
            }
        }
    }

}
