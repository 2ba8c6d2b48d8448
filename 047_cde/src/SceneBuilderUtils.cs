/*
 * Geometry and traversal helpers. The first is a 3D segment kept in both end-point and
 * center-direction-extent form. The second is a priority-driven walk in which WalkerRoot
 * repeatedly peeks the lowest item of a shared PriorityQueueFB and hands it to that item's walker.
 * Walkers add work through PushRoot, and Step returns false to halt the walk. The queue is a
 * binary min-heap in a List, ordered by priority, then walker index, then node index.
 */
using System.Collections.Generic;
public sealed partial class SceneBuilder
{
    public struct Segment3
    {
        public UnityEngine.Vector3 P0;
        public UnityEngine.Vector3 P1;
        public UnityEngine.Vector3 Center;
        public UnityEngine.Vector3 Direction;
        public float Extent;

        public Segment3(UnityEngine.Vector3 p0, UnityEngine.Vector3 p1)
        {
            P0 = p0;
            P1 = p1;
            // For example, P0 (0,0,0) and P1 (4,0,0) give Center (2,0,0), Extent 2 and, after
            // normalizing, Direction (1,0,0). Equal ends leave a zero direction and a zero extent.
            Center = 0.5f * (P0 + P1);
            Direction = P1 - P0;
            Extent = 0.5f * Direction.magnitude;

            Direction.Normalize();
        }
        /// <summary>
        /// Rebuilds P0 and P1 after Center, Direction or Extent has been changed.
        /// </summary>
        public void ComputeEndPoints()
        {
            P0 = Center - Extent * Direction;
            P1 = Center + Extent * Direction;
        }
        public UnityEngine.Vector3 Line_Origin
        {
            get { return Center; }
        }

        public UnityEngine.Vector3 Line_Direction
        {
            get { return Direction; }
        }
    }

        public class Walker
        {
            /// <summary>
            /// Each walker gets the next number, which gives a fixed tie-break order in the queue.
            /// </summary>
            private static int global_index = 0;
            public int index;
            public PriorityQueueFB stack;
            public virtual void PushRoot(PriorityQueueFB stack) { this.stack = stack; }
            public virtual bool Step(PriorityQueueFB.Item item) { return false; }
            public Walker()
            {
                this.index = global_index++;
            }
        };

        public class WalkerRoot
        {
            /// <summary>
            /// Largest queue size seen during Process since the last Reset.
            /// </summary>
            public int stackMaxCount = 0;

            private PriorityQueueFB stack;

            public void Set(PriorityQueueFB stack) { this.stack = stack; }
            public void Reset()
            {
                stackMaxCount = 0;
                stack.Clear();
            }
            public void PushRoot(Walker walker) { walker.PushRoot(stack); }
            public void Process()
            {
                while (!stack.IsEmpty)
                {
                    if (stackMaxCount < stack.Count)
                    {
                        stackMaxCount = stack.Count;
                    }
                    // The root handed to a walker on the previous pass is removed only now, after
                    // its Step has run; if that empties the queue, the walk ends.
                    if (stack.peeked)
                    {
                        stack.Dequeue();
                        stack.peeked = false;
                        if (stack.IsEmpty)
                        {
                            break;
                        }
                    }
                    PriorityQueueFB.Item item = stack.Peek();
                    stack.peeked = true;
                    if (!item.walker.Step(item))
                    {
                        // A false Step stops at once and leaves the current root and peeked set,
                        // so a later Process removes that root first.
                        return;
                    }
                }
            }
        }

        public partial class PriorityQueueFB
        {
            // Private members.
            private List<Item> _baseHeap;

            public bool peeked;

            public PriorityQueueFB()
            {
                _baseHeap = new List<Item>();
            }
            public PriorityQueueFB(int capacity)
            {
                _baseHeap = new List<Item>(capacity);
            }

            /// <summary>
            /// Lower priority sorts first, with the double difference reduced to its sign. Equal
            /// priorities fall back to walker index, then to node index with its top bit cleared.
            /// </summary>
            private int compare(Item x, Item y)
            {
                double cmp = x.priority - y.priority;
                if (cmp == 0)
                {
                    if (x.walker.index != y.walker.index)
                    {
                        return x.walker.index - y.walker.index;
                    }
                    return (x.nodeIndex & 0x7fffffff) - (y.nodeIndex & 0x7fffffff);
                }
                return cmp < 0 ? -1 : 1;
            }

            public Item Dequeue()
            {
                if (_baseHeap.Count > 0)
                {
                    Item item = _baseHeap[0];
                    this.deleteRoot();
                    return item;
                }
                throw new System.InvalidOperationException("Priority queue is empty");
            }

            public Item Peek()
            {
                if (_baseHeap.Count > 0)
                {
                    return _baseHeap[0];
                }
                throw new System.InvalidOperationException("Priority queue is empty");
            }

            /// <summary>
            /// Replaces the root in place and calls heapifyFromBeginningToEnd(0) instead of doing a
            /// dequeue plus an enqueue.
            /// </summary>
            public void ChangeRoot(Item item)
            {
                if (_baseHeap.Count > 0)
                {
                    _baseHeap[0] = item;
                    heapifyFromBeginningToEnd(0);
                }
                else
                {
                    throw new System.InvalidOperationException("Priority queue is empty");
                }
            }

            public bool IsEmpty { get { return _baseHeap.Count == 0; } }

            /// <summary>
            /// Also clears peeked, so Process does not drop an item from a fresh queue.
            /// </summary>
            public void Clear()
            {
                _baseHeap.Clear();
                this.peeked = false;
            }

            public int Count { get { return _baseHeap.Count; } }


            public int Capacity { get { return _baseHeap.Capacity; } }



            public void Enqueue(Item item)
            {
                _baseHeap.Add(item);

                int ci = _baseHeap.Count - 1, pi;

                if (ci >= _baseHeap.Count) { return; }

                // Sift up: with priorities [1, 5], a new 0 at index 2 compares with its parent at
                // (2-1)/2 = 0, swaps, and stops at the root.
                while (ci > 0)
                {
                    pi = (ci - 1) / 2;
                    if (compare(_baseHeap[pi], _baseHeap[ci]) <= 0) { break; } // child item is larget than (or equal) parent so we're done
                    Item tmp = _baseHeap[pi]; _baseHeap[pi] = _baseHeap[ci]; _baseHeap[ci] = tmp;
                    ci = pi;
                }
            }
        }

}
