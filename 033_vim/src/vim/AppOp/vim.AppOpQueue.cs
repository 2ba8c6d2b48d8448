/*
 * Admits named operations into a bounded number of concurrent slots. StartAsync enqueues an entry
 * and awaits its semaphore, and the handle it returns must be disposed when the work finishes so
 * that End can free the slot and wake waiting entries. All entries share one linked list guarded
 * by _mutex, and waiting entries are placed by priority. TryBlock adds a block entry that holds
 * back every entry queued after it until it is disposed. A null result means the operation was not
 * admitted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace vim.AppOp
{
    public class AppOpQueue
    {
        public readonly string Name;
        /// <summary>
        /// Upper bound on entries marked executing at once; End promotes waiting entries only while
        /// _executing stays below it.
        /// </summary>
        public readonly int MaxConcurentExecute;
        /// <summary>
        /// Count of entries marked executing, changed only under _mutex; a block entry counts as
        /// one.
        /// </summary>
        private int _executing;
        /// <summary>
        /// Incremented in End only for running entries released through their handle, not for
        /// failed or cancelled waits.
        /// </summary>
        private long _allExecuted;

        /// <summary>
        /// One above PriorityMax, so no priority passed through StartAsync can equal it; only
        /// TryBlock creates entries with it, and isExistBlock and End recognise a block by this
        /// value.
        /// </summary>
        public readonly int PriorityBlock = 101;
        public readonly int PriorityMax = 100;
        public readonly int PriorityDefault= 0;
        public readonly int PriorityMin = -100;

        public bool IsBlocked { get; private set; }

        static readonly AppOpQueue _foreground;
        public static AppOpQueue Foreground => _foreground;

        public int Executing => _executing;
        public long AllExecuted => _allExecuted;

        public int Count
        {
            get
            {
                lock (_mutex)
                {
                    return _queue.Count;
                }
            }
        }

        /// <summary>
        /// Clamps Priority into PriorityMin..PriorityMax, e.g. 500 becomes 100, which keeps
        /// PriorityBlock reserved. Returns null for a queued duplicate name when EnableDublicate is
        /// false or when the wait fails.
        /// </summary>
        public async Task<IDisposable> StartAsync(CancellationToken waitCancellationToken, Context AppOpContext, bool EnableDublicate = true, int Priority = 0)
        {
            if (Priority > PriorityMax) Priority = PriorityMax;
            if (Priority < PriorityMin) Priority = PriorityMin;
            return await startAsync(waitCancellationToken, AppOpContext, EnableDublicate, Priority).ConfigureAwait(true);
        }
        

        /// <summary>
        /// Succeeds only when the queue is completely empty, so the block runs alone; it takes a
        /// slot without waiting and returns null instead of queuing when anything is present.
        /// </summary>
        public IDisposable TryBlock(Context AppOpContext)
        {
            lock (_mutex)
            {
                if (_queue.Count == 0)
                {
                    var item = new Item()
                    {
                        Priority = PriorityBlock,
                        AppOpContext = AppOpContext,
                        executing = true,
                        Semaphore = new SemaphoreSlim(1),
                    };
                    var node = _queue.AddLast(item);
                    _executing++;
                    IsBlocked = true;
                    return new AppOpEnded(this, node);
                }
                else
                    return null;
            }
        }
      
        
        /// <summary>
        /// Lists the names of all entries, running and waiting, in queue order, one per line.
        /// </summary>
        public string DumpOperationsInQueue()
        {
            if (_executing == 0)
                return string.Empty;
            var sb = new StringBuilder();
            lock (_mutex)
            {
                foreach (var it in _queue)
                {
                    var item = it;
                    sb.AppendLine(item.AppOpContext.AppOpName);
                }
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// A struct, so changing a field of a queued entry means copying node.Value, editing the
        /// copy and writing it back, as End does when promoting.
        /// </summary>
        struct Item
        {
            public int Priority;
            public bool executing;
            public SemaphoreSlim Semaphore;
            public Context AppOpContext;
        }

        private bool isExistBlock()
        {
            bool res = false;
            var cur = _queue.First;
            while (cur != null)
            {
                if (cur.Value.Priority == PriorityBlock)
                {
                    res = true;
                    break;
                }
                cur = cur.Next;
            }

            return res;
        }

        private async Task<IDisposable> startAsync(CancellationToken waitCancellationToken, Context AppOpContext, bool EnableDublicate, int Priority)
        {
            var item = new Item()
            {
                Priority = Priority,
                AppOpContext = AppOpContext,
            };


            LinkedListNode<Item> node;
            lock (_mutex)
            {
                // The duplicate check covers running and waiting entries alike.
                if (!EnableDublicate)
                {
                    var cur = _queue.First;
                    while (cur != null)
                    {
                        if (cur.Value.AppOpContext.AppOpName == item.AppOpContext.AppOpName)
                        {
                            return null;
                        }
                        cur = cur.Next;
                    }
                }
                // An entry starts at once only if a slot is free and no block entry is queued;
                // otherwise it waits for End to promote it.
                if (_executing < MaxConcurentExecute)
                {
                    if (!isExistBlock())
                        item.executing = true;
                }
                if (item.executing)
                    _executing++;
                // An initial count of 1 lets WaitAsync complete immediately for a running entry; 0
                // leaves it waiting until End calls Release.
                item.Semaphore = new SemaphoreSlim(item.executing ? 1 : 0);

                if (_queue.Count == 0)
                {
                    node = _queue.AddLast(item);
                }
                else
                {
                    // Walks back from the tail past waiting entries of lower priority and inserts
                    // after the first entry that is running or not lower. Example: with [running
                    // A, waiting 5, waiting -10], a priority 0 entry lands between 5 and -10; if
                    // every entry is passed it goes to the front.
                    var cur = _queue.Last;
                    while (cur != null && !cur.Value.executing && cur.Value.Priority < Priority)
                        cur = cur.Previous;
                   
                    if (cur != null)
                        node = _queue.AddAfter(cur, item);
                    else
                        node = _queue.AddBefore(_queue.First, item);
                }
            }

            try
            {
                await item.Semaphore.WaitAsync(waitCancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any failure of the wait, including cancellation, undoes the enqueue so the entry
                // neither holds a slot nor blocks promotion; a slot it was given goes to the next entry.
                lock (_mutex)
                {
                    // Reads node.Value rather than the local copy, because End may have promoted
                    // this entry while it waited.
                    if (node.Value.executing)
                        End(node, false);
                    else
                        _queue.Remove(node);
                }
                item.Semaphore.Dispose();
                return null;
            }

            return new AppOpEnded(this, node);
        }

        /// <summary>
        /// With ran false the slot is freed without counting toward AllExecuted. Promotion walks
        /// from the front, starting waiting entries until slots run out, and stops at a block entry
        /// so nothing behind it starts.
        /// </summary>
        private void End(LinkedListNode<Item> node, bool ran = true)
        {
            lock (_mutex)
            {
                node.Value.Semaphore.Dispose();
                _queue.Remove(node);
                if (node.Value.executing)
                {
                    if (ran)
                        _allExecuted++;
                    _executing--;

                    if (node.Value.Priority == PriorityBlock)
                        IsBlocked = false;

                    var cur = _queue.First;
                    while (cur != null && _executing < MaxConcurentExecute)
                    {
                        if (!cur.Value.executing)
                        {
                            var item = cur.Value;
                            item.executing = true;
                            cur.Value = item;
                            _executing++;
                            item.Semaphore.Release();
                        }
                        if (cur.Value.Priority == PriorityBlock)
                        {
                            IsBlocked = true;
                            break;
                        }
                        cur = cur.Next;
                    }
                }
            }
        }

        private readonly object _mutex = new object();

        private readonly LinkedList<Item> _queue = new LinkedList<Item>();

        public AppOpQueue(string Name, int MaxConcurentExecute = 1)
        {
            this.Name = Name;
            this.MaxConcurentExecute = MaxConcurentExecute;
        }

        static AppOpQueue()
        {
            _foreground = new AppOpQueue("Foreground",  1);
        }

        /// <summary>
        /// Handle for one admitted entry; Dispose nulls THIS before calling End, so a second
        /// Dispose does nothing.
        /// </summary>
        class AppOpEnded : IDisposable
        {
            private AppOpQueue THIS;
            private readonly LinkedListNode<Item> node;
            
            public void Dispose()
            {
                var q = THIS;
                if (q != null)
                {
                    THIS = null;
                    q.End(node);
                }
            }
            
            public AppOpEnded(AppOpQueue THIS, LinkedListNode<Item> node)
            {
                this.THIS = THIS;
                this.node = node;
            }
        }
    }
}
