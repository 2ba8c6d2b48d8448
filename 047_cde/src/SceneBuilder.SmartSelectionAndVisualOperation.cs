/*
 * Keeps the editable selection as a chain of include and exclude blocks, and packs visual
 * operations to and from their vim.SearchProto messages. It also holds the per-thread state that
 * the scene's step and load loops share, and a binary heap that orders objects by priority.
 * SmartSelectionRW edits its Items list in place and hands out SmartSelection copies through
 * Clone. VisualOperation and VisualOpData pair an operation with an RGBA colour. ThreadData's load
 * list is guarded by locking the list itself, and every add signals LoadListEvent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using Debug = UnityEngine.Debug;
using ralveto.ProjectExtensions.CadParts;


public sealed partial class SceneBuilder
{
    private partial class SmartSelectionRW : SmartSelection
    {
        /// <summary>
        /// Removes a batch of ids in the same way as Unselect. The ids that the last Or can absorb
        /// are taken from it, and only the rest go into a Not block.
        /// </summary>
        public void UnselectRange(List<EntityID> entityIds)
        {
            if (Items.Count == 0) return;
            // The loop stops two short of the end, so with one or two conditions only the tail
            // logic below applies.
            for (int i = 0; i < Items.Count - 2; i++)
                if (Items[i] is SelectionCondition earlier && earlier.Operation == SelectionCondition.OperationEnum.Add) earlier.TryRemoveRange(entityIds, out _);
            SelectionCondition select = null;

            // Selection edits merge into the last one or two conditions (earlier Ors only lose the
            // ids), so the list stays a short chain of alternating Or and Not blocks. For example
            // [Or{a,b}] after UnselectRange{b,c} becomes [Or{a}, Not{c}].
            if (Items[Items.Count - 1] as SelectionCondition is SelectionCondition prevSelect)
            {
                // The chain already ends in a Not, so that Not is reused. The ids are first
                // subtracted from an Or just before it, if there is one.
                if (prevSelect.Operation == SelectionCondition.OperationEnum.Remove)
                {
                    select = prevSelect;
                    if(Items.Count > 1)
                    {
                        // Only the ids this Or did not hold (rest) still need an exclusion, and an
                        // Or that empties is dropped. For example, Or{a,b} and Not{x} with ids
                        // {b,c} become Or{a} and Not{x,c}.
                        if (Items[Items.Count - 2] as SelectionCondition is SelectionCondition last && last.Operation == SelectionCondition.OperationEnum.Add) // try subtract
                        {
                            if (last.TryRemoveRange(entityIds, out var rest))
                            {
                                entityIds = rest;
                                if (last.Count == 0) Items.RemoveAt(Items.Count - 2);
                            }
                        }
                    }                    
                }
                else
                {
                    // The chain ends in an Or, so ids found there are simply removed and only the
                    // leftovers need a new Not block.
                    if(prevSelect.TryRemoveRange(entityIds, out var rest))
                    {
                        entityIds = rest;
                        if (prevSelect.Count == 0) Items.RemoveAt(Items.Count - 1);
                    }
                }
            }

            // Every id was absorbed by the subtractions above, so no Not block is appended.
            if(entityIds.Count == 0) return;

            // A new Remove block is also created when the last item is not a SelectionCondition,
            // so the ids are never merged into a foreign condition.
            if (select == null)
            {
                select = new SelectionCondition(SelectionCondition.OperationEnum.Remove, new List<EntityID>());
                Items.Add(select);
            }

            select.TryAddRange(entityIds, out var _);
        }

        /// <summary>
        /// Adds one id with the fewest chain changes. A duplicate in the trailing Or does nothing.
        /// If a Not holds the id, the id is dropped from that Not instead of being added. Otherwise
        /// the id goes into the trailing Or, or into a new one.
        /// </summary>
        public void Select(EntityID entityId)
        {
            SelectionCondition select = null;
            if (Items.Count > 0)
            {
                if (Items[Items.Count - 1] as SelectionCondition is SelectionCondition prevSelect)
                {
                    if (prevSelect.Operation == SelectionCondition.OperationEnum.Add)
                    {
                        select = prevSelect;
                        // The id is already in the trailing Or, so the chain stays as it is.
                        if (select.Contains(entityId)) return;

                        if(Items.Count > 1)
                        {
                            // If the Not before the trailing Or holds the id, the id is dropped
                            // from it and nothing is added, and a Not that empties is removed. For
                            // example, Not{b} and Or{a} after Select b become Or{a}.
                            if (Items[Items.Count - 2] as SelectionCondition is SelectionCondition last && last.Operation == SelectionCondition.OperationEnum.Remove) // try subtract
                            {
                                if (last.Remove(entityId))
                                {
                                    if (last.Count == 0) Items.RemoveAt(Items.Count - 2);
                                    return;
                                }
                            }
                        }
                    }
                    else if (prevSelect.Remove(entityId))
                    {
                        // The trailing Not held the id. Dropping it there undoes the exclusion,
                        // and an emptied Not is removed, so Or{a} and Not{b} after Select b become
                        // Or{a}.
                        if (prevSelect.Count == 0) Items.RemoveAt(Items.Count - 1);
                        return;
                    }
                }
            }

            // This is reached when the chain is empty, or when the trailing block could not absorb
            // the id. In that case a fresh Or is appended.
            if (select == null)
            {
                select = new SelectionCondition(SelectionCondition.OperationEnum.Add, new List<EntityID>());
                Items.Add(select);
            }
            select.Add(entityId);
        }

        /// <summary>
        /// Mirror of Select. Every earlier Or loses the id, then the trailing Or or its preceding
        /// Or absorbs the removal if it can. Otherwise the id goes into a trailing Not.
        /// </summary>
        public void Unselect(EntityID entityId)
        {
            if (Items.Count == 0) return;
            // AND binds tighter than OR, so a Not narrows only the Or just before it; the Ors
            // before the last two conditions drop the id themselves.
            for (int i = 0; i < Items.Count - 2; i++)
                if (Items[i] is SelectionCondition earlier && earlier.Operation == SelectionCondition.OperationEnum.Add) earlier.Remove(entityId);

            SelectionCondition select = null;
            // A trailing item that is not a SelectionCondition leaves select null, so a new Not is
            // appended after it.
            if(Items[Items.Count - 1] as SelectionCondition is SelectionCondition prevSelect)
            {
                if(prevSelect.Operation == SelectionCondition.OperationEnum.Remove)
                {
                    select = prevSelect;
                    // The id is already excluded by the trailing Not.
                    if (select.Contains(entityId)) return;

                    if(Items.Count > 1) 
                    {
                        // If the Or just before the trailing Not holds the id, removing it there
                        // is enough and no exclusion is recorded. An Or that empties is removed.
                        if (Items[Items.Count - 2] as SelectionCondition is SelectionCondition last && last.Operation == SelectionCondition.OperationEnum.Add) // try subtract
                        {
                            if (last.Remove(entityId))
                            {
                                if (last.Count == 0) Items.RemoveAt(Items.Count - 2);
                                return;
                            }
                        }
                    }
                }
                else if (prevSelect.Remove(entityId))
                {
                    // The trailing Or lost the id, so no Not is needed. When that Or becomes empty
                    // the whole block goes, so Or{a} after Unselect a leaves an empty chain.
                    if (prevSelect.Count == 0) Items.RemoveAt(Items.Count - 1);
                    return;
                }
            }

            // For example, Or{a} after Unselect b has no block holding b, so it becomes Or{a} and
            // Not{b}.
            if(select == null)
            {
                select = new SelectionCondition(SelectionCondition.OperationEnum.Remove, new List<EntityID>());
                Items.Add(select);
            }
            select.Add(entityId);
        }


        /// <summary>
        /// Builds a read-only SmartSelection from a fresh list. The caller can keep editing this
        /// instance without touching the conditions the copy owns.
        /// </summary>
        public SmartSelection Clone()
        {
            var items = new List<Condition>(Items.Count);
            foreach (var condition in Items)
            {
                // SelectionConditions are cloned because this class mutates them in place. Other
                // condition types are never edited here, so the same instances are shared.
                if (condition is SelectionCondition sCondition) items.Add(sCondition.Clone());
                else items.Add(condition);
            }

            // Only Mode and ExecLinkFoundStatus are carried over besides the items.
            var cloned = new SmartSelection(Mode, items)
            {
                ExecLinkFoundStatus = ExecLinkFoundStatus,
            };
            return cloned;
        }

        public SmartSelectionRW()
        {
            Items = new List<Condition>();
        }
    }


    /// <summary>
    /// An operation kind, a colour and an optional selection, with conversion to and from the
    /// vim.SearchProto message.
    /// </summary>
    public class VisualOperation
    {
        public VisualOperationEnum Op { get; private set; }
        public Color32 Color { get; private set; }
        public SmartSelection Selection { get; private set; }


        public vim.SearchProto.VisualOperation createForAppearSet()
        {
            // The colour is packed as RGBA with red in the top byte. For example, r=255, g=0, b=0,
            // a=128 gives 0xFF000080. A null Selection produces a null selection field.
            return new vim.SearchProto.VisualOperation{op = (int)Op, color = Color.r << 24 | Color.g << 16 | Color.b << 8 | Color.a, selection = Selection?.createForAppearSet()};
        }

        public vim.SearchProto.VisualOperation create()
        {
            // This differs from createForAppearSet only in how the selection is serialised, here
            // through create(false).
            return new vim.SearchProto.VisualOperation { op = (int)Op, color = Color.r << 24 | Color.g << 16 | Color.b << 8 | Color.a, selection = Selection?.create(false) };
        }

        public VisualOperation(vim.SearchProto.VisualOperation s)
        {
            Op = (VisualOperationEnum)s.op;
            // The colour is unpacked in the same RGBA byte order used by create. Each shift is
            // masked with 0xff, so a sign bit set by red ≥ 128 does not leak into the other bytes.
            Color = new Color32((byte)(s.color >> 24 & 0xff), (byte)(s.color >> 16 & 0xff), (byte)(s.color >> 8 & 0xff), (byte)(s.color & 0xff));
            if (s.selection != null) Selection = new SmartSelection(s.selection);
        }

        private VisualOperation(VisualOperationEnum op, SmartSelection Selection, Color32 Color)
        {
            this.Op = op;
            this.Color = Color;
            this.Selection = Selection;
        }

        public static VisualOperation CreateNone(SmartSelection smartSelection)
        {
            return new VisualOperation(VisualOperationEnum.None, smartSelection, new Color32());
        }

        /// <summary>
        /// Unlike SafeCreate, this does not strip a selection from a global operation.
        /// </summary>
        public static VisualOperation UnsafeCreate(VisualOperationEnum op, SmartSelection Selection, Color32 Color)
        {
            return new VisualOperation(op, Selection, Color);
        }

        /// <summary>
        /// For operations in globalVisualOpertaions the selection is dropped, with an error logged,
        /// so the result always carries a null Selection.
        /// </summary>
        public static VisualOperation SafeCreate(SmartSelection Selection, VisualOpData data) // selection cannot be set for global operations
        {
            if (globalVisualOpertaions.Contains(data.op) && Selection != null)
            {
                Debug.LogError("creation global operation with selection!");
                Selection = null;
            }
            return new VisualOperation(data.op, Selection, data.color);
        }

        /// <summary>
        /// Same check as the VisualOpData overload, taking the operation and colour separately.
        /// </summary>
        public static VisualOperation SafeCreate(SmartSelection Selection, VisualOperationEnum op, Color32 color) // selection cannot be set for global operations
        {
            if (globalVisualOpertaions.Contains(op) && Selection != null)
            {
                Debug.LogError("creation global operation with selection!");
                Selection = null;
            }
            return new VisualOperation(op, Selection, color);
        }

        /// <summary>
        /// Keeps Op and Color and swaps only the selection. No global-operation check is applied.
        /// </summary>
        public VisualOperation CopyWithOtherSelection(SmartSelection Selection)
        {
            return new VisualOperation(Op, Selection, Color);
        }

    }

    /// <summary>
    /// Operation kind plus colour, without a selection. The factory methods pick the colour, and
    /// for the transparency kinds it comes from TransparencyV5.Level2Color.
    /// </summary>
    public struct VisualOpData
    {
        public readonly VisualOperationEnum op;
        public readonly Color32 color;

        private VisualOpData(VisualOperationEnum op, Color32 color)
        {
            this.op = op;
            this.color = color;
        }

        public static VisualOpData CreateFromOP(VisualOperation vop) => new VisualOpData(vop.Op, vop.Color);
        public static VisualOpData CreateTransparency(TransparencyV5.Level level) => new VisualOpData(VisualOperationEnum.Transparent, TransparencyV5.Level2Color(level));
        public static VisualOpData CreateColor(Color32 color) => new VisualOpData(VisualOperationEnum.Color, color);
        public static VisualOpData CreateIsolateInTransparency(TransparencyV5.Level level) => new VisualOpData(VisualOperationEnum.IsolateInTransparency, TransparencyV5.Level2Color(level));
        public static VisualOpData DefaultIsolateInTransparency() => CreateIsolateInTransparency(TransparencyV5.Level.T_75);
        public static VisualOpData NONE => new VisualOpData(VisualOperationEnum.None, new Color32());

        /// <summary>
        /// Meant for operations that take no colour argument. The kinds that need one still get a
        /// value, after an error is logged.
        /// </summary>
        public static VisualOpData CreateParametless(VisualOperationEnum op)
        {
            Color32 color;
            switch (op)
            {
                case VisualOperationEnum.None:
                case VisualOperationEnum.Color:
                    // None and Color fall back to a default Color32.
                    Debug.LogError($"Exception: use specific constructor for {op}");
                    color = new Color32();
                    break;
                case VisualOperationEnum.Transparent:
                case VisualOperationEnum.IsolateInTransparency:
                    Debug.LogError($"Exception: use specific constructor for {op}");
                    // The transparency kinds fall back to the T_75 level, the same one
                    // DefaultIsolateInTransparency uses.
                    color = TransparencyV5.Level2Color(TransparencyV5.Level.T_75);
                    break;
                default:
                    color = new Color32();
                    break;
            }

            return new VisualOpData(op, color);
        }

    }

    /// <summary>
    /// Per-key vertex and index totals kept next to a FragmentCombine in ThreadData.combineMap.
    /// </summary>
    private class ThreadCombineSlot
    {
        public FragmentCombine fragmentCombine;
        public int verticesCount;
        public int indicesCount;
    } 
    /// <summary>
    /// State shared between the scene builder and its step and load loops. Flags that cross threads
    /// are volatile, the events wake the loops, and LoadList is guarded by locking on the list
    /// object.
    /// </summary>
    private struct ThreadData
    {
        public Thread thread;
        public volatile bool Run;
        public AutoResetEvent threadEvent;
        public volatile bool threadWakeuped;
        public volatile bool threadStepActive;
        public volatile bool threadLoadingActive;
        public volatile bool threadLoadingBusy;
        /// <summary>
        /// Created signalled in init, so waiting on it does not block until something resets it.
        /// </summary>
        public ManualResetEvent threadNotPausedEvent;

        public bool CameraOrtho;
        public UnityEngine.Vector3 CameraPos;
        public float NearClipPlane;
        public float LimitPriority;
        public float MaxDistance; 
        public int env_revision; 
        public int env_revision_combined;
        public bool breakByWalkCount;
        public UnityEngine.Plane[] FrustumPlanesClip;
        public UnityEngine.Plane[] FrustumPlanesClip1; 
        public UnityEngine.Plane[] FrustumPlanesClip6;
        public PriorityQueueFB priorityStackFB;
        public WalkerRoot walkerRoot;
        public bool requeredStep;
        /// <summary>
        /// Guard and GuardLock are static, so one instance is shared by every ThreadData rather
        /// than one per thread.
        /// </summary>
        public static int Guard;
        public static object GuardLock = new object();
        public QuantizedBvh.NodeOverlapContextFunc BvhFProcessObject;
        public PointCloudTree.NodeOverlapContextFunc PointCloudTreeFProcessObject;
        public PriorityQueueGC priorityStackGC;
        public int WalkFragments;

        public AutoResetEvent LoadListEvent;
        public CycleListStruct<FragmentLoad> LoadList;
        public CycleListStruct<FragmentLoad> LoadingList; 
        public CycleListStruct<FragmentLoad> PreLoadingList; 
        public CycleList<FragmentLoad> NativeTexturesWorkList;
        public int GCworkExecCounter;
        public Dictionary<long, ThreadCombineSlot> combineMap;  

        /// <summary>
        /// Sets threadWakeuped before signalling, so the woken loop can tell an explicit wake-up
        /// from a plain _wakeup.
        /// </summary>
        public void wakeup()
        {
            threadWakeuped = true;
            threadEvent.Set();
        }

        /// <summary>
        /// Signals the event without marking threadWakeuped. The AutoResetEvent releases one waiter
        /// and then resets.
        /// </summary>
        public void _wakeup()
        {
            threadEvent.Set();
        }

        /// <summary>
        /// Takes the same lock as loadLoopAdd, so a clear cannot interleave with an add.
        /// </summary>
        public void loadLoopReset()
        {
            lock(LoadList)
            {
                LoadList.Clear();
            }
        }

        /// <summary>
        /// Queues a fragment for loading only if it is still not loaded. The check and the append
        /// happen under one lock.
        /// </summary>
        public void loadLoopAdd(CadPart cadPart, Fragment fragment)
        {
            lock (LoadList)
            {
                if (fragment.IsNotLoaded)
                {
                    LoadList.AddLast(new FragmentLoad { cadPart = cadPart, fragment = fragment });
                }
            }
            // Set after the lock is released, and even when nothing was queued, so the load loop
            // is woken either way.
            LoadListEvent.Set();
        }

        /// <summary>
        /// Overload taking a ready-made FragmentLoad, with the same not-loaded check and wake-up.
        /// </summary>
        public void loadLoopAdd(FragmentLoad fragmentLoad)
        {
            lock (LoadList)
            {
                if (fragmentLoad.fragment.IsNotLoaded)
                {
                    LoadList.AddLast(fragmentLoad);
                }
            }
            LoadListEvent.Set();
        }


        /// <summary>
        /// The events, lists and queues the step and load loops work on, made before threadStart starts them; the
        /// loops run unpaused.
        /// </summary>
        public void init(SceneBuilder builder)
        {
            // AutoResetEvents start unsignalled, so the loops wait until the first wakeup or
            // loadLoopAdd.
            threadEvent = new AutoResetEvent(false);
            threadNotPausedEvent = new ManualResetEvent(true);
            LoadListEvent = new AutoResetEvent(false);
            LoadList = new CycleListStruct<FragmentLoad>();
            LoadingList = new CycleListStruct<FragmentLoad>();
            PreLoadingList = new CycleListStruct<FragmentLoad>();
            NativeTexturesWorkList = new CycleList<FragmentLoad>();
            combineMap = new Dictionary<long, ThreadCombineSlot>();
            priorityStackFB = new PriorityQueueFB();
            walkerRoot = new WalkerRoot();
            priorityStackGC = new PriorityQueueGC();
            FrustumPlanesClip1 = new Plane[7];
            FrustumPlanesClip6 = new Plane[12];
            BvhFProcessObject = builder.threadBvhFuncObject;
            PointCloudTreeFProcessObject = builder.threadPointCloudTreeFProcessObject;
        }

        /// <summary>
        /// Nulls the queues, lists and the BVH callback, so later calls that use them, such as
        /// loadLoopAdd locking LoadList, must not run after this.
        /// </summary>
        public void clear()
        {
            priorityStackFB = null;
            walkerRoot = null;
            BvhFProcessObject = null;
            priorityStackGC = null;
            LoadList = null;
            LoadingList = null;
            PreLoadingList = null;
            NativeTexturesWorkList = null;
            combineMap = null;
        }
    }

    /// <summary>
    /// Binary min-heap stored in a list. The root is the item that compare ranks lowest, and an
    /// optional MaxCount caps the size.
    /// </summary>
    private class PriorityQueueGC
    {
        public struct Item
        {
            public ObjID objId;
            public float priority;
            /// <summary>
            /// Besides its own role, this field decides the order before priority in compare.
            /// </summary>
            public int requered;
        }
        private List<Item> _baseHeap;
        public PriorityQueueGC()
        {
            _baseHeap = new List<Item>();
        }
        public PriorityQueueGC(int capacity)
        {
            _baseHeap = new List<Item>(capacity);
        }

        /// <summary>
        /// Returns a positive value when x should sit below y. When requered differs, x.requered
        /// itself is returned. With values 0 and 1, x=1 against y=0 gives 1, so x sinks below y,
        /// while x=0 against y=1 gives 0.
        /// </summary>
        private int compare(Item x, Item y)
        {
            if (x.requered != y.requered)
                return x.requered;

            // Equal priorities fall back to IndxObj, so of two items at 2.5 the one with index 3
            // comes before the one with index 7.
            double d = x.priority - y.priority;
            if (d == 0)
                return x.objId.IndxObj - y.objId.IndxObj;
            else if (d < 0)
                return -1;
            return 1;
        }

        public void Enqueue(Item item)
        {
            insert(item);
        }

        public Item Dequeue()
        {
            if (!this.IsEmpty)
            {
                Item result = _baseHeap[0];
                deleteRoot();
                return result;
            }
            throw new InvalidOperationException("Priority queue is empty");
        }

        public Item Peek()
        {
            if (!this.IsEmpty)
            {
                Item result = _baseHeap[0];
                return result;
            }
            throw new InvalidOperationException("Priority queue is empty");
        }

        public bool IsEmpty
        {
            get { return _baseHeap.Count == 0; }
        }

        public void Clear()
        {
            _baseHeap.Clear();
        }
        /// <summary>
        /// Zero or less means unbounded. Otherwise insert trims the heap back to this size after
        /// each add.
        /// </summary>
        public int MaxCount { get; set; }
        public int Count { get { return _baseHeap.Count; } }
        public int Capacity { get { return _baseHeap.Capacity; } }

        private void exchangeElements(int pos1, int pos2)
        {
            var val = _baseHeap[pos1];
            _baseHeap[pos1] = _baseHeap[pos2];
            _baseHeap[pos2] = val;
        }

        // insert an element in the heap 
        private void insert(Item item)
        {
            _baseHeap.Add(item);      
            heapifyFromEndToBeginning(_baseHeap.Count-1);
            // The last slot is always a leaf, so dropping it keeps the heap valid. After a sift-up
            // it holds either the new item, if the item did not rise, or the parent it displaced.
            if (MaxCount > 0 && _baseHeap.Count> MaxCount)
            {
                _baseHeap.RemoveAt(_baseHeap.Count-1);
            }
        }

        // heapify after insertion 
        private int heapifyFromEndToBeginning(int pos)
        {
            if (pos >= _baseHeap.Count)
                return -1;

            // Sift-up: swap with the parent at (pos-1)/2 while the parent compares greater. For
            // example, pos 5 goes to 2 and then to 0.
            while (pos > 0)
            {
                var parentPos = (pos - 1) / 2;
                if (compare(_baseHeap[parentPos], _baseHeap[pos]) > 0)
                {
                    exchangeElements(parentPos, pos);
                    pos = parentPos;
                }
                else break;
            }
            return pos;
        }

        // removes the root which is the minimum element 
        private void deleteRoot()
        {
            // With one item left, clearing is enough. Moving the last item to the root would only
            // copy it onto itself.
            if (_baseHeap.Count <= 1)
            {
                _baseHeap.Clear();
                return;
            }
            // The last item fills the root and then sifts down toward the smaller child until
            // neither child compares lower.
            _baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
            _baseHeap.RemoveAt(_baseHeap.Count - 1);
            heapifyFromBeginningToEnd(0);
        }

        // heapify after deletion 
        private void heapifyFromBeginningToEnd(int pos)
        {
            if (pos >= _baseHeap.Count) return;

            // heap[2*pos + 1] 左子节点; heap[2 * pos + 2] 右子节点
            while (true)
            { 
                int minIndex = pos;
                var l = 2 * pos + 1;
                if (l < _baseHeap.Count && compare(_baseHeap[minIndex], _baseHeap[l]) > 0)
                    minIndex = l;

                var r = 2 * pos + 2;
                if (r < _baseHeap.Count && compare(_baseHeap[minIndex], _baseHeap[r]) > 0)
                    minIndex = r;

                if (minIndex == pos) break;
                exchangeElements(minIndex, pos);
                pos = minIndex;
            }
        }
    }

    /// <summary>
    /// Immutable holder of a zone's entity id, name and linked objects. The objectsLink list is
    /// stored by reference as passed in.
    /// </summary>
    public class ZoneData // API
    {
        public EntityID EntityId { get; }
        public string Name { get; }
        public List<ObjID> ObjectsLink { get;}
        public ZoneData(EntityID entityId, string name, List<ObjID> objectsLink) { this.EntityId = entityId; this.Name = name; this.ObjectsLink = objectsLink; }
    }
}
