using System;
using System.Threading.Tasks;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// Thin facade over WorkersQueue; every action it schedules runs on the thread that calls
    /// WorkersQueue.update.
    /// </summary>
    public static class MainThreadActions
    {
        /// <summary>
        /// Добавить в очередь действий, которые будут выполнены в ближайшее время
        /// Выполнение гарантировано в основном потоке
        /// </summary>
        public static void Add(Action action)
        {
            WorkersQueue.AddAnswer(action);
        }

        /// <summary>
        /// Добавить в очередь действие, которое будет выполнено не ранее таймаута
        /// Выполнение гарантировано в основном потоке
        /// </summary>
        public static void Add(double timeout_sec, Action action)
        {
            WorkersQueue.AddTimeout(timeout_sec, action);
        }

        // Forge's retries give the action first and the delay in milliseconds.
        public static void Add(Action action, int timeout_ms) => Add(timeout_ms / 1000.0, action);

        /// <summary>
        /// Удалить действие из очереди действий
        /// </summary>
        public static bool Rem(Action action)
        {
            // Removes only a pending action or timeout; one already moved into execution still
            // runs.
            return WorkersQueue.RemAction(action);
        }

        /// <summary>
        /// Throws InvalidOperationException when called off the main (GUI) thread, the one that set
        /// AsyncUtil.SynchronizationContextUI; before that thread is known nothing is checked.
        /// </summary>
        public static void AssertMainThreadThrow()
        {
            int mainId = vim.AppOp.AsyncUtil.SynchronizationContextManagedThreadId;
            if (mainId != -1 && mainId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("must run on the main thread");
        }

        public static void AddExceptionListener(Action<Exception> listener)
        {
            WorkersQueue.AddExceptionListener(listener);
        }


        /// <summary>
        /// A ticker runs on every update call until removed with RemTicker.
        /// </summary>
        public static void AddTicker(Action ticker)
        {
            WorkersQueue.AddTicker(ticker);
        }

        public static bool RemTicker(Action ticker)
        {
            return WorkersQueue.RemTicker(ticker);
        }

        /// <summary>
        /// Ожидать окончания действий очереди в главном потоке
        /// </summary>
        public static Task AwaitQueue()
        {
            // The task completes only after the queued actions ahead of this marker have run, on
            // the main thread.
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            // Completion happens inside update, so continuations not captured to another context
            // may run on the main thread.
            Add(() => tcs.SetResult(new object()));
            return tcs.Task;
        }
    }
}
