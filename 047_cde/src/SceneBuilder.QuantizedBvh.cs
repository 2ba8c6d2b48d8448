/*
 * Stores a bounding volume hierarchy as one array of nodes with 16-bit quantized boxes, builds it
 * from leaf nodes and walks it without a stack, alongside two binary heap queues used for
 * front-to-back traversal. setQuantizationValues must run first, because it fixes the world bounds
 * and scale that quantize, unQuantize and the build all read. buildInternal then splits
 * quantizedLeafNodes recursively into depth-first order, where each internal node records how many
 * slots its subtree spans. Walks can therefore step forward slot by slot, or jump over a subtree
 * that fails a box, ray or plane test. Plane queries classify boxes as INSIDE, PARTIAL or OUTSIDE,
 * and walkFrontToBack uses the queue to visit surviving leaves by a distance-over-size priority.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Debug = UnityEngine.Debug;
using Node = SceneBuilder.QuantizedBvh.Node;

public sealed partial class SceneBuilder {

    public partial class PriorityQueueFB {
        /// <summary>
        /// Queue entry for walkFrontToBack: priority is the sort key it computes, and nodeIndex
        /// holds the slot index with the partial flag in its top bit.
        /// </summary>
        public struct Item {
            public float priority;
            public int nodeIndex;
            public Walker walker;
            // The most significant bit marks a node whose planes still have to be tested.
            public const int INDEX_PARTIAL = unchecked((int)0b10000000_00000000_00000000_00000000);
            // Clear the most significant bit to get the original index.
            public const int INDEX_MASK = int.MaxValue;
        };

        // Remove the root element from the heap tree.
        private void deleteRoot() {
            // An empty or single-element heap is simply emptied; with zero items the last-to-root
            // move below would read slot -1.
            if (_baseHeap.Count <= 1) {
                _baseHeap.Clear();
                return;
            }
            // Moves the last element into the vacated root and drops the tail, so the list stays a
            // complete tree, then sifts the moved element down.
            _baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
            _baseHeap.RemoveAt(_baseHeap.Count - 1);
            heapifyFromBeginningToEnd(0);
        }
        // Heapify from beginning to end.
        private void heapifyFromBeginningToEnd(int pos) {
            // Nothing to do past the end of the heap.
            if (pos >= _baseHeap.Count)
                return;
            // Swap with the appropriate child.
            while (true) {
                // Finds the smallest of the node and its two children; compare > 0 means the first
                // argument sorts after the second. Children of slot p sit at 2p+1 and 2p+2, so
                // slot 1 has children 3 and 4.
                var index = pos;
                var leftChild = 2 * pos + 1;
                var rightChild = 2 * pos + 2;
                if (leftChild < _baseHeap.Count && compare(_baseHeap[index], _baseHeap[leftChild]) > 0)
                    index = leftChild;
                if (rightChild < _baseHeap.Count && compare(_baseHeap[index], _baseHeap[rightChild]) > 0)
                    index = rightChild;
                // Stops once neither child sorts before the node, so one sift-down costs at most
                // the tree height in swaps.
                if (index == pos)
                    break;
                var t = _baseHeap[index];
                _baseHeap[index] = _baseHeap[pos];
                _baseHeap[pos] = t;
                pos = index;
            }
        }
    }

    /// <summary>
    /// Binary min-heap of 8-byte items kept in a List, ordered by priority and then by node index
    /// with the flag bit masked off.
    /// </summary>
    public class PriorityQueueFBLocal {
        /// <summary>
        /// Explicit layout places the float at offset 0 and the int at offset 4, so each item takes
        /// exactly 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct Item {
            [FieldOffset(0)] public float priority;
            [FieldOffset(4)] public int nodeIndex; // QUANTIZED INDEX + MSB TO SAY PARTIAL INSIDE
            public const int INDEX_PARTIAL = unchecked((int)0b10000000_00000000_00000000_00000000);
            public const int INDEX_MASK = int.MaxValue;
        };
        /// <summary>
        /// Array form of the heap: slot 0 holds the smallest item, and slot p's children are at
        /// 2p+1 and 2p+2.
        /// </summary>
        List<Item> _baseHeap;

        public PriorityQueueFBLocal() {
            this._baseHeap = new List<Item>();
        }

        /// <summary>
        /// Preallocates the list so Enqueue does not grow it until more than capacity items are
        /// queued.
        /// </summary>
        public PriorityQueueFBLocal(int capacity) {
            this._baseHeap = new List<Item>(capacity);
        }

        /// <summary>
        /// Returns a negative value when x should come out first. Equal priorities fall back to the
        /// masked node indexes, so the partial flag never changes the order: priorities 2.5 and 2.5
        /// with indexes 7 and 3|INDEX_PARTIAL compare as 7 − 3 = 4, putting the second first. Both
        /// masked values are non-negative, so the subtraction cannot overflow.
        /// </summary>
        private int compare(Item x, Item y) {
            double workerResult;
            workerResult = x.priority - y.priority;
            if (workerResult == 0)
                return (x.nodeIndex & Item.INDEX_MASK) - (y.nodeIndex & Item.INDEX_MASK);
            return (workerResult < 0) ? -1 : 1;
        }
        // This function returns and removes the root element from the heap tree.
        public Item Dequeue() {
            // Copies the root before deleteRoot overwrites slot 0 with the last item.
            if (_baseHeap.Count > 0) {
                var value = _baseHeap[0];
                deleteRoot();
                return value;
            }
            throw new InvalidOperationException("Priority queue is empty");
        }
        /// <summary>
        /// Returns the smallest item without removing it, and throws on an empty heap just as
        /// Dequeue does.
        /// </summary>
        public Item Peek() {
            return _baseHeap.Count > 0 ? _baseHeap[0] : throw new InvalidOperationException("Priority queue is empty");
        }
        // This function changes the priority of an already existing element in the heap tree.
        public void ChangeRoot(Item item) {
            if (_baseHeap.Count > 0) {
                _baseHeap[0] = item;
                heapifyFromBeginningToEnd(0);
            }
            else
                throw new InvalidOperationException("Priority queue is empty");
        }
        public bool IsEmpty => _baseHeap.Count == 0;
        /// <summary>
        /// List.Clear keeps the allocated capacity, so a reused queue does not reallocate.
        /// </summary>
        public void Clear() {
            _baseHeap.Clear();
            peeked = false;
        }
        public int Count => _baseHeap.Count;
        public int Capacity => _baseHeap.Capacity;

        // This function adds the item in the heap tree.
        public void Enqueue(Item item) {
            // Appends at the end, then sifts up while the parent at (pos − 1) / 2 sorts after the
            // new item; an item added at slot 4 is compared with slot 1, then with slot 0.
            _baseHeap.Add(item);
            // Heapify from end to beginning.
            var pos = _baseHeap.Count - 1;
            if (pos >= _baseHeap.Count)
                return;
            while (pos > 0) {
                var parent = (pos - 1) / 2;
                if (compare(_baseHeap[parent], _baseHeap[pos]) > 0) {
                    var t = _baseHeap[parent];
                    _baseHeap[parent] = _baseHeap[pos];
                    _baseHeap[pos] = t;
                }
                else break;
                pos = parent;
            }
        }

        // Remove the root element from the heap tree.
        private void deleteRoot() {
            // Same removal as in PriorityQueueFB: the last item replaces the root and is sifted
            // down.
            if (_baseHeap.Count <= 1) {
                _baseHeap.Clear();
                return;
            }
            _baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
            _baseHeap.RemoveAt(_baseHeap.Count - 1);
            heapifyFromBeginningToEnd(0);
        }
        // Heapify from beginning to end.
        private void heapifyFromBeginningToEnd(int pos) {
            // Nothing to do past the end of the heap.
            if (pos >= _baseHeap.Count)
                return;
            // Swap with the appropriate child.
            while (true) {
                // The smaller child rises; ties go to the node itself, which ends the loop.
                var index = pos;
                var leftChild = 2 * pos + 1;
                var rightChild = 2 * pos + 2;
                if (leftChild < _baseHeap.Count && compare(_baseHeap[index], _baseHeap[leftChild]) > 0)
                    index = leftChild;
                if (rightChild < _baseHeap.Count && compare(_baseHeap[index], _baseHeap[rightChild]) > 0)
                    index = rightChild;
                if (index == pos)
                    break;
                var t = _baseHeap[index];
                _baseHeap[index] = _baseHeap[pos];
                _baseHeap[pos] = t;
                pos = index;
            }
        }


        public bool peeked;
    }

    // BVH using quantization.
    public partial class QuantizedBvh {
        /// <summary>
        /// Tree bounds after the margin is added; queries are clamped to them, and quantized
        /// coordinates are offsets from m_bvhAabbMin.
        /// </summary>
        internal Vector3 m_bvhAabbMin;
        internal Vector3 m_bvhAabbMax;
        /// <summary>
        /// Per-axis scale from world units to quantized units, with its reciprocal below for the
        /// way back.
        /// </summary>
        internal Vector3 m_bvhQuantization;
        internal Vector3 m_bvhQuantizationInv;
        /// <summary>
        /// After buildInternal this is the number of filled slots, and every walk stops there
        /// rather than at the array length.
        /// </summary>
        internal int m_curNodeIndex;
        /// <summary>
        /// Nodes in depth-first order: each internal node is followed by its left subtree and then
        /// its right subtree, and stores as escape index the slot count of its subtree. Ex leaves
        /// take two slots, and the second slot holds extra triangle indices.
        /// </summary>
        internal Node[] m_quantizedContiguousNodes;

        /// <summary>
        /// Largest queue size seen during the last walkFrontToBack.
        /// </summary>
        public int stackMaxCount;
        /// <summary>
        /// Input leaves, filled before buildInternal; buildTree reorders them in place and
        /// buildInternal drops the array afterwards.
        /// </summary>
        public Node[] quantizedLeafNodes;

        public Vector3 QuantizationInv => m_bvhQuantizationInv;

        public bool isLeafNode(int nodeIndex) {
            return m_quantizedContiguousNodes[nodeIndex].isLeafNode();
        }
        /// <summary>
        /// Forwards to the node's getInfo, which for ex leaves also yields the count of extra
        /// triangles read by the walks.
        /// </summary>
        public void getNodeInfo(int nodeIndex, out int part, out int triangleIndex, out int exTriangles) {
            m_quantizedContiguousNodes[nodeIndex].getInfo(out part, out triangleIndex, out exTriangles);
        }
        /// <summary>
        /// The left child always sits directly after its parent in the depth-first layout.
        /// </summary>
        public int getLeftNode(int nodeIndex) {
            return nodeIndex + 1;
        }
        /// <summary>
        /// The right child starts after the left subtree: one slot on when the left child is a
        /// leaf, otherwise after its escape span. A parent at 5 whose left child at 6 spans 7 slots
        /// has its right child at 13. Every leaf counts as one slot here.
        /// </summary>
        public int getRightNode(int nodeIndex) {
            Node n = m_quantizedContiguousNodes[nodeIndex + 1];
            if (n.isLeafNode()) {
                return nodeIndex + 2;
            }
            return nodeIndex + 1 + n.getEscapeIndex();
        }
        /// <summary>
        /// Like getRightNode, but also steps over the second slot of an ex leaf: under parent 5, a
        /// left ex leaf at 6 puts the right child at 8.
        /// </summary>
        public int getRightNodeEx(int nodeIndex) {
            Node n1 = m_quantizedContiguousNodes[nodeIndex + 1];
            if (n1.isLeafNode()) {
                if (n1.isExNode())
                    return nodeIndex + 3;
                return nodeIndex + 2;
            }
            return nodeIndex + 1 + n1.getEscapeIndex();
        }
        
        /// <summary>
        /// Reports every leaf in the tree without any bounds test.
        /// </summary>
        public void reportNodex(NodeCallback nodeCallback) {
            walkStacklessQuantizedTree(nodeCallback, 0, m_curNodeIndex);
        }
        /// <summary>
        /// Steps through the slots in order; internal nodes only advance the index, and the slot
        /// after an ex leaf is skipped because it holds triangle indices rather than a node.
        /// </summary>
        private void walkStacklessQuantizedTree(NodeCallback nodeCallback, int startNodeIndex, int endNodeIndex) {
            for (int i = startNodeIndex; i < endNodeIndex;) {
                Node n = m_quantizedContiguousNodes[i];
                bool isLeafNode = n.isLeafNode();
                bool isExNode = isLeafNode && n.isExNode();
            
                if (isLeafNode) {
                    if (isExNode) {
                        // An ex leaf reports its first triangle, then count more read from the
                        // following slot, all with the same part.
                        n.getInfo(out var part, out var t0, out var count);
                        var t = t0;
                        nodeCallback.Invoke(i, ref n, part, t);
                        var n2 = m_quantizedContiguousNodes[i + 1];
                        for (int j = 0; j < count; j++) {
                            nodeCallback.Invoke(i, ref n, part, n2.getExTriangleIndex(j));
                        }
                    } else {
                        int part = n.getPartId();
                        int t = n.getTriangleIndex();
                        nodeCallback.Invoke(i, ref n, part, t);
                    }
                }

                ++i;
                if (isExNode) {
                    ++i;
                }
            }
        }

        /// <summary>
        /// Intersects the query with the tree bounds first; an empty result means no leaf can
        /// overlap, and the clamp also keeps quantize within its 16-bit range.
        /// </summary>
        public void reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 aabbMin, Vector3 aabbMax) {
            aabbMin = aabbMin.max(ref m_bvhAabbMin);
            aabbMax = aabbMax.min(ref m_bvhAabbMax);
            if (aabbMin.x > aabbMax.x ||
                aabbMin.y > aabbMax.y ||
                aabbMin.z > aabbMax.z) {
                return;
            }

            AabbV quantizedQueryAabbMin = default;
            AabbV quantizedQueryAabbMax = default;
            // Min rounds down to an even value and max rounds up to an odd one, so the quantized
            // query covers at least the real box and no overlap is lost to rounding.
            quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
            quantize(ref quantizedQueryAabbMax, ref aabbMax, true);

            walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
        }

        /// <summary>
        /// Treats the point as a zero-size box; a point outside the tree bounds on any axis leaves
        /// min above max, and the method returns early.
        /// </summary>
        public void reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 point) {
            var aabbMin = point.max(ref m_bvhAabbMin);
            var aabbMax = point.min(ref m_bvhAabbMax);
            if (aabbMin.x > aabbMax.x ||
                aabbMin.y > aabbMax.y ||
                aabbMin.z > aabbMax.z) {
                return;
            }

            AabbV quantizedQueryAabbMin = default;
            AabbV quantizedQueryAabbMax = default;
            // Even for a point the two quantized corners differ: a scaled coordinate of 5.0
            // becomes min 4 and max 7.
            quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
            quantize(ref quantizedQueryAabbMax, ref aabbMax, true);

            walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
        }
        
        /// <summary>
        /// Stackless walk: an overlapping node or any leaf advances to the next slot (two for an ex
        /// leaf), while a non-overlapping internal node jumps by its escape index past its whole
        /// subtree to the next sibling. Only leaves that overlap are reported.
        /// </summary>
        private void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, ref AabbV quantizedQueryAabbMin, ref AabbV quantizedQueryAabbMax, int startNodeIndex, int endNodeIndex) {
            for (int i = startNodeIndex; i < endNodeIndex;) {
                Node n = m_quantizedContiguousNodes[i];
                bool isAabbOverlapping = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref n.aabbMin, ref n.aabbMax);
                bool isLeafNode = n.isLeafNode();
                bool isExNode = isLeafNode && n.isExNode();

                if (isLeafNode && isAabbOverlapping) {
                    if (isExNode) {
                        n.getInfo(out var part, out var t, out var count);
                        nodeCallback.Invoke(part, t);
                        var n2 = m_quantizedContiguousNodes[i + 1];
                        for (int j = 0; j < count; j++) {
                            nodeCallback.Invoke(part, n2.getExTriangleIndex(j));
                        }
                    } else {
                        nodeCallback.Invoke(n.getPartId(), n.getTriangleIndex());
                    }
                }

                if (isAabbOverlapping || isLeafNode) {
                    ++i;
                    if (isExNode) {
                        ++i;
                    }
                } else {
                    int escapeIndex = n.getEscapeIndex();
                    i += escapeIndex;
                }
            }
        }

        /// <summary>
        /// Point query like the one above, except that the callback also receives the slot index
        /// and the node.
        /// </summary>
        public void reportAabbOverlappingNodex(NodeCallback nodeCallback, Vector3 point) {
            var aabbMin = point.max(ref m_bvhAabbMin);
            var aabbMax = point.min(ref m_bvhAabbMax);
            if (aabbMin.x > aabbMax.x ||
                aabbMin.y > aabbMax.y ||
                aabbMin.z > aabbMax.z) {
                return;
            }

            AabbV quantizedQueryAabbMin = default;
            AabbV quantizedQueryAabbMax = default;
            quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
            quantize(ref quantizedQueryAabbMax, ref aabbMax, true);

            walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
        }
        /// <summary>
        /// Same escape-index walk as the overlap version, passing the slot index and the node to
        /// the callback.
        /// </summary>
        private void walkStacklessQuantizedTree(NodeCallback nodeCallback, ref AabbV quantizedQueryAabbMin, ref AabbV quantizedQueryAabbMax, int startNodeIndex, int endNodeIndex) {
            for (int i = startNodeIndex; i < endNodeIndex;) {
                Node n = m_quantizedContiguousNodes[i];
                bool isAabbOverlapping = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref n.aabbMin, ref n.aabbMax);
                bool isLeafNode = n.isLeafNode();
                bool isExNode = isLeafNode && n.isExNode();

                if (isLeafNode && isAabbOverlapping) {
                    if (isExNode) {
                        n.getInfo(out var part, out var t, out var count);
                        nodeCallback.Invoke(i, ref n, part, t);
                        var n2 = m_quantizedContiguousNodes[i + 1];
                        for (int j = 0; j < count; j++) {
                            nodeCallback.Invoke(i, ref n, part, n2.getExTriangleIndex(j));
                        }
                    } else {
                        int part = n.getPartId();
                        int t = n.getTriangleIndex();
                        nodeCallback.Invoke(i, ref n, part, t);
                    }
                }

                if (isAabbOverlapping || isLeafNode) {
                    ++i;
                    if (isExNode) {
                        ++i;
                    }
                } else {
                    int escapeIndex = n.getEscapeIndex();
                    i += escapeIndex;
                }
            }
        }

        /// <summary>
        /// Reports the nodes whose bounds are hit by the segment between two points.
        /// Pass the end point of the ray rather than its direction.
        /// </summary>
        /// <param name="raySource">Start point of the ray.</param>
        /// <param name="rayTarget">End point of the ray.</param>
        public void reportBoxCastOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget)
        {
            walkStacklessQuantizedTreeAgainstRay(nodeCallback, raySource, rayTarget, 0, m_curNodeIndex);
        }

        // Walks the tree, skipping subtrees whose bounds the ray does not hit.
        private void walkStacklessQuantizedTreeAgainstRay(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget, int startNodeIndex, int endNodeIndex) {
            // The ray test runs only on nodes that first pass the cheaper quantized test against
            // the segment's bounding box.
            var rayAabb = new RayAabb(raySource, rayTarget);

            // quantize query AABB
            var aabbMin = raySource;
            // Bounding box of the segment, clamped to the tree bounds; a segment wholly outside
            // them returns before any node is read.
            var aabbMax = raySource;
            aabbMin = aabbMin.min(ref rayTarget);
            aabbMax = aabbMax.max(ref rayTarget);
            aabbMin = aabbMin.max(ref m_bvhAabbMin);
            aabbMax = aabbMax.min(ref m_bvhAabbMax);
            if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z)
                return;
            AabbV quantizedQueryAabbMin = default;
            AabbV quantizedQueryAabbMax = default;
            quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
            quantize(ref quantizedQueryAabbMax, ref aabbMax, true);
            
            for (int i = startNodeIndex; i < endNodeIndex;) {
                Node n = m_quantizedContiguousNodes[i];
                bool doesRayIntersect = false;
                
                bool isAabbOverlapping = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref n.aabbMin, ref n.aabbMax);
                bool isLeafNode = n.isLeafNode();
                bool isExNode = isLeafNode && n.isExNode();

                if (isAabbOverlapping) {
                    // Node bounds are turned back into world units, because the ray test works on
                    // float boxes.
                    doesRayIntersect = rayAabb.Test(unQuantize(ref n.aabbMin), unQuantize(ref n.aabbMax));
                }

                if (isLeafNode && doesRayIntersect) {
                    if (isExNode) {
                        n.getInfo(out var part, out var t, out var count);
                        nodeCallback.Invoke(part, t);
                        var n2 = m_quantizedContiguousNodes[i + 1];
                        for (int j = 0; j < count; j++) {
                            nodeCallback.Invoke(part, n2.getExTriangleIndex(j));
                        }
                    } else {
                        int part = n.getPartId();
                        int t = n.getTriangleIndex();
                        nodeCallback.Invoke(part, t);
                    }
                }

                // Descends only into internal nodes that pass both tests; failing either one skips
                // the subtree by its escape index.
                if (doesRayIntersect || isLeafNode) {
                    ++i;
                    if (isExNode) {
                        ++i;
                    }
                } else {
                    int escapeIndex = n.getEscapeIndex();
                    i += escapeIndex;
                }
            }
        }


        /// <summary>
        /// Plane query in which each reported leaf is tagged INSIDE or PARTIAL; the walk returns
        /// early once the token is cancelled.
        /// </summary>
        public void reportPlanesOverlappingNodex(NodeOverlapTypeCallback nodeCallback, Plane[] planes, CancellationToken token = default) {
            walkStacklessQuantizedTreeNoEx(nodeCallback, planes, 0, m_curNodeIndex, token);
        }
        /// <summary>
        /// Variant with a yes/no plane test per node: it reports leaves whose boxes are not wholly
        /// behind any plane, using the same escape-index skipping.
        /// </summary>
        private void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex) {
            for (int i = startNodeIndex; i < endNodeIndex;) {
                Node n = m_quantizedContiguousNodes[i];
                bool isAabbIntersecting = testPlanes(ref n, planes);
                bool isLeafNode = n.isLeafNode();
                bool isExNode = isLeafNode && n.isExNode();

                if (isLeafNode && isAabbIntersecting) {
                    if (isExNode) {
                        n.getInfo(out var part, out var t, out var count);
                        nodeCallback.Invoke(part, t);
                        var n2 = m_quantizedContiguousNodes[i + 1];
                        for (int j = 0; j < count; j++) {
                            nodeCallback.Invoke(part, n2.getExTriangleIndex(j));
                        }
                    } else {
                        nodeCallback.Invoke(n.getPartId(), n.getTriangleIndex());
                    }
                }

                if (isAabbIntersecting || isLeafNode) {
                    ++i;
                    if (isExNode) {
                        ++i;
                    }
                } else {
                    int escapeIndex = n.getEscapeIndex();
                    i += escapeIndex;
                }
            }
        }
        /// <summary>
        /// A box fails as soon as one plane has it entirely on the negative side, and passes only
        /// if no plane does.
        /// </summary>
        private bool testPlanes(ref Node node, Plane[] planes) {
            var leftBottomBack = unQuantize(ref node.aabbMin);
            var rightTopForward = unQuantize(ref node.aabbMax);

            for (int i = 0; i < planes.Length; i++) {
                var plane = planes[i];
                var normal = plane.normal;
                // Takes the box corner farthest along the normal; if even that corner is not on
                // the positive side, the whole box lies behind the plane.
                var dot = new Vector3(
                    normal.x > 0f ? rightTopForward.x : leftBottomBack.x,
                    normal.y > 0f ? rightTopForward.y : leftBottomBack.y,
                    normal.z > 0f ? rightTopForward.z : leftBottomBack.z);
                if (!plane.GetSide(dot)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Classifies each node against the planes; an INSIDE internal node lets its whole subtree
        /// be reported without further tests.
        /// </summary>
        private void walkStacklessQuantizedTreeNoEx(NodeOverlapTypeCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex, CancellationToken token = default) {
            int i = startNodeIndex;
            Code code = Code.PARTIAL;
            while (i < endNodeIndex) {
                // Cancellation is checked once per outer step, so a large INSIDE range is finished
                // before the next check.
                if (token.IsCancellationRequested) return;
                Node node = m_quantizedContiguousNodes[i];
                code = TestPlanesCodeSide(ref node, planes);
                bool isLeafNode = node.isLeafNode();
                // Every leaf in the slot range of an INSIDE node is reported as INSIDE, and the
                // index ends at the escape slot. Each slot in the range is read as a single node,
                // without skipping any ex slot.
                if (code == Code.INSIDE && !isLeafNode) {
                    int escapeIndex = node.getEscapeIndex();
                    int end = i + escapeIndex;
                    i++;
                    while (i < end) {
                        node = m_quantizedContiguousNodes[i];
                        if (node.isLeafNode()) {
                            nodeCallback.Invoke(node.getPartId(), node.getTriangleIndex(), Code.INSIDE);
                        }
                        i++;
                    }
                } else {
                    // An OUTSIDE internal node skips its subtree, and a PARTIAL one is descended,
                    // with its leaves reported as PARTIAL.
                    bool isAabbOverlapping = (code != Code.OUTSIDE);
                    if (isLeafNode && isAabbOverlapping) {
                        int part = node.getPartId();
                        int t = node.getTriangleIndex();
                        nodeCallback.Invoke(part, t, Code.PARTIAL);
                    }
                    if (isAabbOverlapping || isLeafNode) {
                        ++i;
                    } else {
                        int escapeIndex = node.getEscapeIndex();
                        i += escapeIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Visits leaves in the order the queue yields them, culling subtrees against the planes;
        /// nodeFunc returning false ends the walk.
        /// </summary>
        public void reportFrontToBack(NodeOverlapFunc nodeFunc, PriorityQueueFB stack, Vector3 camPos, Plane[] planes) {
            walkFrontToBack(nodeFunc, stack, camPos, planes, 0);
        }

        private void walkFrontToBack(NodeOverlapFunc nodeFunc, PriorityQueueFB stack, Vector3 camPos, Plane[] planes, int startNodeIndex) {
            Node node = default;
            PriorityQueueFB.Item item = default;
            int nodeIndex = startNodeIndex;
            stackMaxCount = 0;

            var code = Code.INSIDE;
            // The lambda captures node, nodeIndex, code and item as locals and reads their values
            // at the moment it is called, so each call must follow the setting of all three for
            // that child. item still holds the last dequeued entry, so fields set nowhere here,
            // such as walker, carry over to the child.
            var AddChildCandidate = new Action(() => {
                var aabbMin = unQuantize(ref node.aabbMin);
                var aabbMax = unQuantize(ref node.aabbMax);
                var avgAABB = (aabbMax + aabbMin) / 2f;
                var distance = avgAABB - camPos;
                // Priority is the squared distance from camPos to the box centre over the squared
                // box diagonal, so a larger box at the same distance gets a lower value: a centre
                // 10 units away with diagonal 2 gives 100 / 4 = 25, while diagonal 20 gives 0.25.
                item.priority = distance.sqrMagnitude;
                item.priority /= (aabbMax - aabbMin).sqrMagnitude;
                item.nodeIndex = nodeIndex;
                // Only children that straddle a plane keep the flag, so the plane tests stop below
                // INSIDE subtrees.
                if (code == Code.PARTIAL) {
                    item.nodeIndex |= PriorityQueueFB.Item.INDEX_PARTIAL;
                }
                stack.Enqueue(item);
            });

            stack.Clear();
            // The root enters with priority 0 and the partial flag, so its children are tested
            // against the planes.
            stack.Enqueue(new PriorityQueueFB.Item { nodeIndex = nodeIndex | PriorityQueueFB.Item.INDEX_PARTIAL });
            while (!stack.IsEmpty) {
                // The peak size is sampled before each dequeue.
                if (stackMaxCount < stack.Count) {
                    stackMaxCount = stack.Count;
                }
                // remove the first element from the heap and get the index back out finally.
                item = stack.Dequeue();
                nodeIndex = item.nodeIndex & PriorityQueueFB.Item.INDEX_MASK;
                // get stored quantized bbox min and max from the input quantized bvh
                bool hasPlanesToTest = (item.nodeIndex & PriorityQueueFB.Item.INDEX_PARTIAL) != 0;
                node = m_quantizedContiguousNodes[nodeIndex];
                // Leaves are reported when they leave the queue, not when their parent enqueues
                // them.
                if (node.isLeafNode()) {
                    if (!nodeFunc.Invoke(node.getPartId(), node.getTriangleIndex())) {
                        // user can cancel to leave early.
                        return;
                    }
                    continue;
                }
                // The left child is at parent + 1.
                nodeIndex += 1;
                node = m_quantizedContiguousNodes[nodeIndex];
                // Planes are tested only when the parent straddled one; children of a parent that
                // was fully inside become INSIDE without a test, and a null planes array turns
                // culling off.
                if (planes != null && hasPlanesToTest) {
                    code = TestPlanesCodeSide(ref node, planes);
                } else {
                    code = Code.INSIDE;
                }
                if (code != Code.OUTSIDE) {
                    AddChildCandidate();
                }

                // The right child follows the left subtree: one slot past a leaf, otherwise past
                // the leaf's escape span.
                if (node.isLeafNode()) {
                    nodeIndex += 1;
                } else {
                    nodeIndex += node.getEscapeIndex();
                }
                node = m_quantizedContiguousNodes[nodeIndex];
                if (planes != null && hasPlanesToTest) {
                    code = TestPlanesCodeSide(ref node, planes);
                } else {
                    code = Code.INSIDE;
                }
                if (code != Code.OUTSIDE) {
                    AddChildCandidate();
                }
            }
        }

        /// <summary>
        /// Combines the far-corner test of testPlanes with a near-corner test, to tell a straddling
        /// box from one that is fully in front of every plane.
        /// </summary>
        public Code TestPlanesCodeSide(ref Node node, Plane[] planes) {
            var leftBottomBack = unQuantize(ref node.aabbMin);
            var rightTopForward = unQuantize(ref node.aabbMax);
            bool anyPartialPush = false;
            for (int i = 0; i < planes.Length; i++) {
                var plane = planes[i];
                var normal = plane.normal;
                var dot = new Vector3(
                    normal.x > 0f ? rightTopForward.x : leftBottomBack.x,
                    normal.y > 0f ? rightTopForward.y : leftBottomBack.y,
                    normal.z > 0f ? rightTopForward.z : leftBottomBack.z);
                if (!plane.GetSide(dot)) {
                    return Code.OUTSIDE;
                }
                // The opposite corner is the one nearest along the normal; if it is behind while
                // the far corner is in front, the box straddles this plane. With normal (1,0,0)
                // through the origin, a box from x −1 to 2 is PARTIAL, one from 1 to 2 is INSIDE
                // and one from −3 to −1 is OUTSIDE.
                var dot2 = new Vector3(
                    -normal.x > 0f ? rightTopForward.x : leftBottomBack.x,
                    -normal.y > 0f ? rightTopForward.y : leftBottomBack.y,
                    -normal.z > 0f ? rightTopForward.z : leftBottomBack.z);
                if (!plane.GetSide(dot2)) {
                    anyPartialPush = true;
                }
            }
            // INSIDE needs the whole box on the positive side of every plane, whereas OUTSIDE
            // already returned at the first plane that had it wholly behind.
            if (anyPartialPush) {
                return Code.PARTIAL;
            } else {
                return Code.INSIDE;
            }
        }


        
        /// <summary>
        /// Interval test on the integer coordinates: two boxes overlap unless one lies entirely
        /// beyond the other on some axis, and touching faces count as overlap.
        /// </summary>
        internal bool testQuantizedAabbAgainstQuantizedAabb(ref AabbV aabbMin1, ref AabbV aabbMax1, ref AabbV aabbMin2, ref AabbV aabbMax2) {
            if (aabbMin1.x > aabbMax2.x)
                return false;
            if (aabbMax1.x < aabbMin2.x)
                return false;
            if (aabbMin1.y > aabbMax2.y)
                return false;
            if (aabbMax1.y < aabbMin2.y)
                return false;
            if (aabbMin1.z > aabbMax2.z)
                return false;
            if (aabbMax1.z < aabbMin2.z)
                return false;
            return true;
        }

        /// <summary>
        /// Maps a world point into 16-bit grid units; the point must lie within the tree bounds, as
        /// the callers clamp it first, or the unsigned casts go out of range.
        /// </summary>
        public void quantize(ref AabbV res, ref Vector3 point, bool isMax) {
            Vector3 v = point - m_bvhAabbMin;
            v.x *= m_bvhQuantization.x;
            v.y *= m_bvhQuantization.y;
            v.z *= m_bvhQuantization.z;
            if (isMax) {
                // For max, one is added before truncating and the low bit is set, so 11.2 becomes
                // 13; for min, the value is truncated and the low bit cleared, so 11.2 becomes 10.
                res.x = (ushort) (((ushort) (v.x + 1f)) | 1);
                res.y = (ushort) (((ushort) (v.y + 1f)) | 1);
                res.z = (ushort) (((ushort) (v.z + 1f)) | 1);
            } else {
                res.x = (ushort) (((ushort) v.x) & 0xfffe);
                res.y = (ushort) (((ushort) v.y) & 0xfffe);
                res.z = (ushort) (((ushort) v.z) & 0xfffe);
            }
        }
        /// <summary>
        /// Clamps into the tree bounds first, so the offset given to quantize is never negative or
        /// above the scaled range.
        /// </summary>
        private void quantizeWithClamp(ref AabbV res, ref Vector3 point2, bool isMax) {
            Vector3 v = point2;
            v = v.max(ref m_bvhAabbMin);
            v = v.min(ref m_bvhAabbMax);
            quantize(ref res, ref v, isMax);
        }
        /// <summary>
        /// Inverse of quantize up to rounding: with m_bvhAabbMin at 0 and a scale of 2 per unit,
        /// the value 10 maps back to 5.
        /// </summary>
        public Vector3 unQuantize(ref AabbV vecIn) {
            return new Vector3(
                (vecIn.x) * m_bvhQuantizationInv.x,
                (vecIn.y) * m_bvhQuantizationInv.y,
                (vecIn.z) * m_bvhQuantizationInv.z) + m_bvhAabbMin;
        }

        /// <summary>
        /// Must run before building or querying, because every quantize and unQuantize call reads
        /// the bounds and scales set here.
        /// </summary>
        public void setQuantizationValues(Vector3 bvhAabbMin, Vector3 bvhAabbMax, float quantizationMargin = 1.0f) {
            // enlarge the AABB to avoid division by zero when initializing the quantization values
            var clampValue = new Vector3(quantizationMargin, quantizationMargin, quantizationMargin);
            m_bvhAabbMin = bvhAabbMin - clampValue;
            m_bvhAabbMax = bvhAabbMax + clampValue;
            var aabbSize = m_bvhAabbMax - m_bvhAabbMin;
            // With x bounds 0 to 100 and a margin of 1, the box becomes −1 to 101 with size 102,
            // so the scale is 65533 / 102 ≈ 642.5 per unit. The top edge quantizes to 65533, which
            // becomes 65535 as a max, the ushort limit.
            m_bvhQuantization = new Vector3(65533.0f, 65533.0f, 65533.0f).div(ref aabbSize);
            m_bvhQuantizationInv = new Vector3(1.0f / m_bvhQuantization.x, 1.0f / m_bvhQuantization.y, 1.0f / m_bvhQuantization.z);
        }

        public void buildInternal() {
            int numLeafNodes = quantizedLeafNodes.Length;
            // A binary tree over N leaves needs 2N − 1 single slots, and an ex group spends two
            // slots on at most nine leaves that would otherwise need more, so 2N slots are enough.
            m_quantizedContiguousNodes = new Node[2 * numLeafNodes];
            m_curNodeIndex = 0;
            // Needs quantizedLeafNodes to be filled first; afterwards m_curNodeIndex is the count
            // of used slots.
            buildTree(0, numLeafNodes);
            quantizedLeafNodes = null;
        }
        /// <summary>
        /// Writes the subtree for leaves startIndex to endIndex − 1 at m_curNodeIndex and advances
        /// it past every slot used.
        /// </summary>
        private void buildTree(int startIndex, int endIndex) {
            int numNodes = endIndex - startIndex;
            int firstNode = m_curNodeIndex;

            // A single leaf is copied unchanged and takes one slot.
            if (numNodes == 1) {
                assignInternalNodeFromLeafNode(m_curNodeIndex, startIndex);
                m_curNodeIndex++;
                return;
            }
            // A small range may be packed into one ex leaf of two slots if
            // assignInternalNodeFromLeafNodeEx accepts it; otherwise the range is split as usual.
            if (useExNode && numNodes <= 9) {
                if (assignInternalNodeFromLeafNodeEx(m_curNodeIndex, startIndex, numNodes)) {
                    m_curNodeIndex += 2;
                    return;
                }
            }
            // splitIndex always lies strictly inside the range, so both recursive calls get at
            // least one leaf and the recursion ends.
            int splitIndex = sortAndCalcSplittingIndex(startIndex, endIndex);
            int curIndex = m_curNodeIndex;

            // start from an inverted AABB and grow it over all leaves of the range
            setInternalNodeAabbMin(m_curNodeIndex, ref m_bvhAabbMax);
            setInternalNodeAabbMax(m_curNodeIndex, ref m_bvhAabbMin);
            for (int i = startIndex; i < endIndex; i++) {
                mergeInternalNodeAabb(m_curNodeIndex, getAabbMin(i), getAabbMax(i));
            }
            //set the child nodes
            m_curNodeIndex++;
            // The children are written right after this node, left subtree first, which is the
            // layout getLeftNode and the escape jumps rely on.
            buildTree(startIndex, splitIndex);
            buildTree(splitIndex, endIndex);
            // The escape index is the slot count of the whole subtree including this node; two
            // single leaves under one parent give 3.
            int escapeIndex = m_curNodeIndex - firstNode;
            setInternalNodeEscapeIndex(firstNode, escapeIndex);
        }

        /// <summary>
        /// Partitions the leaves around the mean centre on the axis of widest spread and returns
        /// the first index of the second half.
        /// </summary>
        private int sortAndCalcSplittingIndex(int startIndex, int endIndex) {
            int i;
            int splitIndex = startIndex;
            int numIndices = endIndex - startIndex;
            // average of all centers
            Vector3 means = Vector3.zero;
            for (i = startIndex; i < endIndex; i++) {
                Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
                means += center;
            }
            // numIndices is at least 2 here, because buildTree handles a single leaf itself, so
            // neither divisor in this method is zero.
            means *= (1.0f / (numIndices));

            // variance
            Vector3 variance = Vector3.zero;
            for (i = startIndex; i < endIndex; i++) {
                Vector3 means2 = 0.5f * (getAabbMax(i) + getAabbMin(i)) - means;
                means2 = means2.mul(ref means2);
                variance += means2;
            }
            variance *= (1.0f / (numIndices - 1));

            // Splits along the axis where the leaf centres spread the most.
            int axis = variance.maxAxis(); // get best splitting plane
            float splitValue = means[axis];
            // Moves leaves whose centres lie above the mean to the front of the range; splitIndex
            // counts them.
            for (i = startIndex; i < endIndex; i++) {
                if ((0.5f * (getAabbMax(i) + getAabbMin(i)))[axis] > splitValue) {
                    swapLeafNodes(i, splitIndex);
                    splitIndex++;
                }
            }

            // if the splitIndex causes unbalanced trees, fix this by using the center in between startIndex and endIndex
            // otherwise the tree-building might fail due to stack-overflows in certain cases.
            int rangeBalancedIndices = numIndices / 3;
            // Rejects splits in the outer thirds: for 9 leaves starting at 0 the band is 3, so
            // only a split of 4 is kept, and for 2 leaves every split is replaced by the midpoint
            // start + 1.
            bool unbalanced = ((splitIndex <= (startIndex + rangeBalancedIndices)) || (splitIndex >= (endIndex - 1 - rangeBalancedIndices)));

            if (unbalanced) {
                // The midpoint start + n / 2 leaves both halves non-empty for n ≥ 2.
                splitIndex = startIndex + (int) (numIndices >> 1);
            }

            return splitIndex;
        }

        /// <summary>
        /// Swaps two input leaves during the partition; the order within each half is not
        /// preserved.
        /// </summary>
        private void swapLeafNodes(int i, int splitIndex) {
            var tmp = quantizedLeafNodes[i];
            quantizedLeafNodes[i] = quantizedLeafNodes[splitIndex];
            quantizedLeafNodes[splitIndex] = tmp;
        }
        /// <summary>
        /// Copies the input leaf into its final slot with all of its fields.
        /// </summary>
        private void assignInternalNodeFromLeafNode(int internalNode, int leafNodeIndex) {
            m_quantizedContiguousNodes[internalNode] = quantizedLeafNodes[leafNodeIndex];
        }
    }
}
