/*
 * Runs named scene operations one at a time. Every Enqueue overload funnels into ExecuteInQueue,
 * which puts a token in a static queue and yields until that token is at the head and the tree
 * model is not busy. The head call then subscribes to the project's resource guard and starts on
 * the foreground app-op queue. It runs its work through one of the Run helpers, which publish
 * currentOperation while the work is pending so CancelCurrentOp can reach it. Clearing the queue,
 * directly or on scene close or project unload, makes waiting calls return their default result
 * instead of running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using UnityEngine;

public partial class SceneOperationsQueue
{
    /// <summary>
    /// Hooks project unload and scene close so that queued calls are abandoned when either event
    /// fires.
    /// </summary>
    public SceneOperationsQueue()
    {
        LoadedProject.OnProjectWillUnloaded += LoadedProject_OnProjectWillUnloaded;
        SceneLoader.Instance.SceneClosed += HandleSceneClosed;
    }

    public static SceneOperationsQueue Instance { get { return aux.LSingleton<SceneOperationsQueue>.Instance; } }

    /// <summary>
    /// Set by the Run helpers only while a started task is still pending, and reset to null when it
    /// finishes.
    /// </summary>
    public IOperation currentOperation { get; private set; }

    
    public bool IsOperationInProgress()
    {
        return currentOperation != null && currentOperation.InProgress;
    }
    
    public bool IsOperationInProgressOrTreeModelBuzy()
    {
        return TreeModelIsBusy || IsOperationInProgress();
    }
    
    /// <summary>
    /// Identity marker for one ExecuteInQueue call; the name is used only in log output.
    /// </summary>
    class QueueToken
    {
        public readonly string name;
        public QueueToken(string name)
        {
            this.name = name;    
        }
    }
    
    /// <summary>
    /// Static, so all instances share one queue. Its head is the call allowed to run, and tokens
    /// leave it through the running call's finally or through Clear.
    /// </summary>
    static Queue<QueueToken> queue = new Queue<QueueToken>();

    /// <summary>
    /// ExecuteInQueue's wait loop also checks this, so even the head call waits while the tree
    /// model is busy; false when no SceneBuilder instance exists.
    /// </summary>
    static bool TreeModelIsBusy => SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.IsBusy;
    /// <summary>
    /// Waiting calls that resume and find the queue empty fall out of their wait loop and return
    /// their default result. A call that has already passed its last queue check keeps running.
    /// </summary>
    public void Clear()
    {
        queue.Clear();
    }
    private void HandleSceneClosed()
    {
        queue.Clear();
    }
    void LoadedProject_OnProjectWillUnloaded(ralveto.Project proj, bool onAppQuit)
    {
        queue.Clear();
    }
    /// <summary>
    /// These convenience overloads only choose the default-result function for the generic
    /// versions. That function gets null when the operation is skipped and the exception when it
    /// throws.
    /// </summary>
    public Task<ResultInfo> EnqueueThreadingOperation(string name, Func<CancellationToken, Task<ResultInfo>> RunTask)
    {
        return EnqueueThreadingOperation(name, RunTask, RevisionControl.ProcessAsyncExceptionInfo);
    }
    public Task<ResultInfo> EnqueueThreadingAppOp(string name, Func<vim.AppOp.Context, Task<ResultInfo>> RunTask)
    {
        return EnqueueThreadingAppOp(name, RunTask, RevisionControl.ProcessAsyncExceptionInfo);
    }
    public Task<Result> EnqueueThreadingOperation(string name, Func<CancellationToken, Task<Result>> RunTask)
    {
        return EnqueueThreadingOperation(name, RunTask, RevisionControl.ProcessAsyncException);
    }
    public Task<Result> EnqueueThreadingAppOp(string name, Func<vim.AppOp.Context, Task<Result>> RunTask)
    {
        return EnqueueThreadingAppOp(name, RunTask, RevisionControl.ProcessAsyncException);
    }
    public Task<SceneBuilder.TreeModelResult> EnqueueThreadingOperation(string name,
        Func<CancellationToken, Task<SceneBuilder.TreeModelResult>> RunTask)
    {
        return EnqueueThreadingOperation(name, RunTask, SceneBuilder.TreeModelResultFrom);
    }

    /// <summary>
    /// RunTask gets a CancellationToken linked to the app-op context token, so either
    /// CancelCurrentOp or the context can cancel it.
    /// </summary>
    public async Task<T> EnqueueThreadingOperation<T>(string name,
        Func<CancellationToken, Task<T>> RunTask, Func<Exception, T> defResultFunc)
    {
        return await ExecuteInQueue(name, ctx => RunThreadingOperationTask(ctx, RunTask), defResultFunc);
    }
    
    /// <summary>
    /// Same as above, but RunTask receives the whole context, whose CancellationToken has already
    /// been replaced by the linked one.
    /// </summary>
    public async Task<T> EnqueueThreadingAppOp<T>(string name,
        Func<vim.AppOp.Context, Task<T>> RunTask, Func<Exception, T> defResultFunc)
    {
        return await ExecuteInQueue(name, ctx => RunThreadingAppOpTask(ctx, RunTask), defResultFunc);
    }

    public Task<SceneBuilder.TreeModelResult> EnqueueTreeModelOperation(string name,
        Func<SceneBuilder.TreeModelCancelToken, Task<SceneBuilder.TreeModelResult>> RunTask,
        SceneBuilder.TreeModelCancelToken cancelToken = null)
    {
        return EnqueueTreeModelOperation(name, RunTask, SceneBuilder.TreeModelResultFrom, cancelToken);
    }
    /// <summary>
    /// A caller-supplied cancelToken lets the caller keep its own handle on the tree model work;
    /// without one, a fresh token is made for each run.
    /// </summary>
    public async Task<T> EnqueueTreeModelOperation<T>(string name,
        Func<SceneBuilder.TreeModelCancelToken, Task<T>> RunTask, Func<Exception, T> defResultFunc,
        SceneBuilder.TreeModelCancelToken cancelToken = null)
    {
        return await ExecuteInQueue(name, ctx => RunTreeModelOperation(ctx, RunTask, cancelToken), defResultFunc);
    }
    public Task<Result> EnqueueTreeModelOperation(string name, Func<Task<Result>> RunTask)
    {
        return EnqueueTreeModelOperation(name, RunTask, RevisionControl.ProcessAsyncException);
    }
    public Task<SceneBuilder.TreeModelResult> EnqueueTreeModelOperation(string name, Func<Task<SceneBuilder.TreeModelResult>> RunTask)
    {
        return EnqueueTreeModelOperation(name, RunTask, SceneBuilder.TreeModelResultFrom);
    }
    public async Task<T> EnqueueTreeModelOperation<T>(string name,
        Func<Task<T>> RunTask, Func<Exception, T> defResultFunc)
    {
        return await ExecuteInQueue(name, ctx => RunTreeModelOperation(ctx, RunTask), defResultFunc);
    }

    
    /// <summary>
    /// Fire-and-forget: async void, so callers can't await it, and ExecuteInQueue catches any
    /// exception from RunTask and replaces it with default(FakeResult).
    /// </summary>
    public async void EnqueueThreadingOperation(string name, Func<CancellationToken, Task> RunTask)
    {
        await ExecuteInQueue<FakeResult>(name, async ctx => await RunThreadingOperationTask<FakeResult>(ctx, async (token) =>
                {
                    await RunTask(token);
                    return default(FakeResult);
                }), e => default(FakeResult));
    }

    /// <summary>
    /// As above; onDone runs once RunTask has ended.
    /// </summary>
    public async void EnqueueThreadingOperation(string name, Func<CancellationToken, Task> RunTask, Action onDone)
    {
        await EnqueueThreadingOperation<FakeResult>(name, async token =>
                {
                    await RunTask(token);
                    return default(FakeResult);
                }, e => default(FakeResult));
        // Runs once the queued call returns. This includes when RunTask threw, or never started
        // because the queue was cleared or no guard was available.
        onDone();
    }

    /// <summary>
    /// Cancels only the operation now running; calls still waiting in the queue run later.
    /// </summary>
    public void CancelCurrentOp()
    {
        currentOperation?.Cancel();
    }

    private async Task<T> RunTreeModelOperation<T>(vim.AppOp.Context ctx, Func<Task<T>> RunTask)
    {
        // Cancelling the context token forwards to whatever operation is current at that moment.
        using (ctx.CancellationToken.Register(() => currentOperation?.Cancel())) 
        {
            var RunTaskTask = RunTask();
            // A task that is already complete never becomes currentOperation, so it is never
            // reported as in progress or cancellable.
            if (!RunTaskTask.IsCompleted)
            {
                currentOperation = new TreeModelOperation(ctx.AppOpName);
            }
            
            var result = await RunTaskTask;
            currentOperation = null;
            return result;
        }
    }

    private async Task<T> RunTreeModelOperation<T>(vim.AppOp.Context ctx, Func<SceneBuilder.TreeModelCancelToken, Task<T>> RunTask, 
        SceneBuilder.TreeModelCancelToken cancelToken = null)
    {
        using (ctx.CancellationToken.Register(() => currentOperation?.Cancel())) 
        {
            if (cancelToken == null)
            {
                // Made before RunTask so that the same token goes to the work and to the
                // TreeModelOperation that CancelCurrentOp cancels.
                cancelToken = new SceneBuilder.TreeModelCancelToken();
            }
            var RunTaskTask = RunTask(cancelToken);
            if (!RunTaskTask.IsCompleted)
            {
                currentOperation = new TreeModelOperation(ctx.AppOpName, cancelToken);
            }

            var result = await RunTaskTask;
            currentOperation = null;
            return result;
        }
    }
    
    async Task<T> RunThreadingOperationTask<T>(vim.AppOp.Context ctx, Func<CancellationToken, Task<T>> RunTask)
    {
        // The linked source lets the ThreadingOperation cancel this run alone, while cancelling
        // the outer context token still cancels it. Disposing the source at the end unlinks it
        // from the context token.
        using (var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken))
        {
            // Written back to the shared context so that code reading ctx afterwards sees the
            // linked token.
            ctx.CancellationToken = cancelSource.Token;
            var RunTaskTask = RunTask(ctx.CancellationToken);
            if (!RunTaskTask.IsCompleted)
            {
                var operation = new ThreadingOperation(ctx.AppOpName);
                operation.SetInProgress(cancelSource);
                currentOperation = operation;
                
                try
                {
                    // The finally clears currentOperation and marks the operation finished,
                    // whether the task completes, faults or is cancelled.
                    return await RunTaskTask;
                }
                finally
                {
                    currentOperation = null;
                    operation.SetFinished();
                }
            }
            else
            {
                // The task finished synchronously. Reading Result rethrows any fault wrapped in
                // AggregateException, which ExecuteInQueue's catch handles.
                return RunTaskTask.Result;
            }
        }
    }
    /// <summary>
    /// Twin of RunThreadingOperationTask for work that takes the whole context instead of a bare
    /// token.
    /// </summary>
    async Task<T> RunThreadingAppOpTask<T>(vim.AppOp.Context ctx, Func<vim.AppOp.Context, Task<T>> RunTask)
    {
        using (var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken))
        {
            ctx.CancellationToken = cancelSource.Token;
            var RunTaskTask = RunTask(ctx);
            if (!RunTaskTask.IsCompleted)
            {
                var operation = new ThreadingOperation(ctx.AppOpName);
                operation.SetInProgress(cancelSource);
                currentOperation = operation;
                
                try
                {
                    return await RunTaskTask;
                }
                finally
                {
                    currentOperation = null;
                    operation.SetFinished();
                }
            }
            else
            {
                return RunTaskTask.Result;
            }
        }
    }

    private static async Task<T> ExecuteInQueue<T>(string name, Func<vim.AppOp.Context, Task<T>> RunTask,
        Func<Exception, T> defResultFunc)
    {
        // Only logs; the call still queues behind the current head.
        if (queue.Count != 0)
        {
            UnityEngine.Debug.Log($"enqueue: \"{name}\", other opertaion ({queue.Peek().name}) is in progress");
        }

        var queueToken = new QueueToken(name);
        queue.Enqueue(queueToken);
        // Polls once per Task.Yield instead of awaiting a signal. For example, with tokens A and B
        // queued, B loops until A's finally dequeues A, and then keeps looping while the tree
        // model is busy.
        while ((queue.Count > 0 && queue.Peek() != queueToken) || TreeModelIsBusy)
        {
            await Task.Yield();
        }

        // An empty queue here means Clear ran during the wait, so the call is skipped with
        // defResultFunc(null).
        if (queue.Count == 0)
        {
            return defResultFunc(null);
        }

        try
        {
            // With no loaded project there is no guard and the call is skipped. Because this is
            // inside the try, the finally still dequeues the token.
            var resourceGuard = vim.UserInfo.Project?.Guard;
            if (resourceGuard == null)
            {
                return defResultFunc(null);
            }

            var ctx = new vim.AppOp.Context(name);
            // A null disposable means the subscription did not happen. Otherwise its token becomes
            // the context token, and the subscription lasts until the work ends.
            var (token, subscribeDis) = resourceGuard.Subscribe(ctx);
            if (subscribeDis == null)
            {
                return defResultFunc(null);
            }

            using (subscribeDis)
            {
                ctx.CancellationToken = token;
                // Waits to start on the foreground app-op queue; a null result means the start did
                // not happen, and the default result is returned.
                var startDisposable = await vim.AppOp.AppOpQueue.Foreground.StartAsync(ctx.CancellationToken, ctx, true);
                if (startDisposable == null)
                {
                    return defResultFunc(null);
                }

                using (startDisposable)
                {
                    // Checked again because Clear can run during the awaits above.
                    if (queue.Count == 0)
                    {
                        return defResultFunc(null);
                    }

                    Stopwatch watch = new Stopwatch();
                    watch.Start();

                    // Elapsed time is logged only when RunTask completes; an exception skips
                    // straight to the catch.
                    var result = await RunTask(ctx);
                    watch.Stop();
                    UnityEngine.Debug.Log($"Operation \"{name}\" took: {watch.Elapsed.TotalMilliseconds} ms");
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and turned into the caller's
            // default result instead of propagating.
            UnityEngine.Debug.LogError("EX" + ex);
            return defResultFunc(ex);
        }
        finally
        {
            if (queue.Count > 0 && queue.Peek() == queueToken)
            {
                // Removes this call's token from the head even if this call returned early. If
                // Clear already removed it, nothing is removed.
                queue.Dequeue();
            }
        }
    }
}
