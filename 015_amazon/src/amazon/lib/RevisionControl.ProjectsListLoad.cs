// Written for the build: what RevisionControl.ProjectsListAndTeamRequests's LoadProjectsListAsync/loadProjectsListPrivate call and
// no file of the tree declares: the lock that lets concurrent callers share one load
// (ralveto.Utility.TaskRetryLockAsync), the Start/End pair that grants one list operation at a time, and
// Worker.Join, which blocks until a WorkersQueue worker has left the queue.
using System.Threading;
using ralveto.Utility;
using vim;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        static readonly TaskRetryLockAsync _loadingRetryLocker = new TaskRetryLockAsync();

        static int s_operationBusy;

        /// <summary>Grants the operation when no other granted one is running (logged like the other Start calls); false otherwise.</summary>
        static bool Start(string operation)
        {
            if (Interlocked.CompareExchange(ref s_operationBusy, 1, 0) != 0)
            {
                Log.Write("RevisionControl.Start '{0}' refused: another operation runs", operation);
                return false;
            }
            Start(operation, null);
            return true;
        }

        /// <summary>Ends the operation a successful Start granted.</summary>
        static void End() => Interlocked.Exchange(ref s_operationBusy, 0);
    }

    public static class WorkersQueueWorkerJoin
    {
        /// <summary>Blocks the calling thread while the worker is queued or running (the WorkersQueue update loop moves it on;
        /// called on that loop's own thread, it moves the queue while it waits).</summary>
        public static void Join(this WorkersQueue.Worker worker)
        {
            while (worker.state == WorkersQueue.Worker.State.Queue || worker.state == WorkersQueue.Worker.State.Busy
                || worker.state == WorkersQueue.Worker.State.Starting || worker.state == WorkersQueue.Worker.State.Active)
            {
                // On the thread that moves the queue (the UI context's, e.g. the command line's only thread) the wait
                // moves it itself, else the worker would never leave the queue; the works' awaits then go on on the
                // pool (as in the hub, which has no UI context), the UI context's thread being the one that waits.
                if (vim.AppOp.AsyncUtil.SynchronizationContextManagedThreadId == Thread.CurrentThread.ManagedThreadId)
                {
                    var ui = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(null);
                    try { WorkersQueue.update(); }
                    finally { SynchronizationContext.SetSynchronizationContext(ui); }
                }
                Thread.Sleep(10);
            }
        }
    }
}
