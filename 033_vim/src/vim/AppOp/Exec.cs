/*
 * Wraps an asynchronous operation so it runs only while a ResourceGuard subscription is held. Some
 * variants first win a slot in an AppOpQueue, and some also show a progress display. Each core
 * Async overload creates or takes a Context, subscribes it to the guard and puts a cancellation
 * token on the Context. It then runs the work and disposes the queue slot and the subscription in
 * reverse order. Exceptions raised inside the try blocks are logged and handed to the caller's
 * converter, so they do not escape unless the converter itself throws. The Project, App and
 * Foreground methods only pick the guard and queue, and ExecBuilder gathers the same arguments
 * step by step.
 */
using amazon.lib;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace vim.AppOp
{
    /// <summary>
    /// Overloads fall into three groups. Guard-only ones return T. Guard-plus-queue ones return
    /// (started, result), where started tells whether the work was reached. Guard, queue and
    /// progress ones also hand the work a reporter.
    /// </summary>
    public static class Exec
    {
        /// <summary>
        /// Project variants use the current project's guard. When UserInfo.Project is null the
        /// guard is null, guard.Subscribe then throws inside the try, and defResultFunc receives
        /// that exception instead of a closed-resource one.
        /// </summary>
        public static Task<T> Project<T>(CancellationToken token, string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc)
            => Async(token, UserInfo.Project?.Guard, appOpName, appOp, defResultFunc);

        public static Task<T> App<T>(CancellationToken token, string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc)
            => Async(token, ResourceGuard.App, appOpName, appOp, defResultFunc);

        /// <summary>
        /// The operation sees a token linked from the caller's token and the guard's token, so
        /// either one cancels it. The linked source is disposed when appOp's task completes, before
        /// the subscription is released.
        /// </summary>
        public static async Task<T> Async<T>(CancellationToken token, ResourceGuard guard, string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc)
        {
            var ctx = new Context(appOpName);
            try
            {
                var (resourceCanceled, resourceSubscribe) = guard.Subscribe(ctx);
                // A null subscription means the guard refused the Context. The caller gets this as
                // an OperationCanceledException, and appOp never runs.
                if (resourceSubscribe == null)
                    return defResultFunc(new OperationCanceledException($"Resurce {guard.Name} closed"));
                using (resourceSubscribe)
                using (var anyCancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(token, resourceCanceled))
                {
                    ctx.CancellationToken = anyCancellationTokenSource.Token;
                    // Awaiting inside the using blocks keeps the subscription and linked source
                    // alive for the whole operation, not just until appOp returns its task.
                    return await appOp(ctx);
                }
            }
            catch (Exception e)
            {
                // Cancellations are logged and converted here too, so callers tell them apart only
                // by the exception type passed to defResultFunc.
                Log.Write($"Exec.Async({appOpName}) exception: {e}");
                return defResultFunc(e);
            }
        }

        public static Task<T> Project<T>(string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc)
            => Async(UserInfo.Project?.Guard, appOpName, appOp, defResultFunc);

        public static Task<T> App<T>(string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc)
            => Async(ResourceGuard.App, appOpName, appOp, defResultFunc);

        /// <summary>
        /// Same as the token-taking overload but with no caller token. Only closing the guard
        /// cancels the operation, so no linked source is needed.
        /// </summary>
        public static async Task<T> Async<T>(ResourceGuard guard, string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc)
        {
            var ctx = new Context(appOpName);
            try
            {
                var (resourceCanceled, resourceSubscribe) = guard.Subscribe(ctx);
                if (resourceSubscribe == null)
                    return defResultFunc(new OperationCanceledException($"Resurce {guard.Name} closed"));
                using (resourceSubscribe)
                {
                    ctx.CancellationToken = resourceCanceled;
                    return await appOp(ctx);
                }
            }
            catch (Exception e)
            {
                Log.Write($"Exec.Async({appOpName}) exception: {e}");
                return defResultFunc(e);
            }
        }

        /// <summary>
        /// Foreground helpers send the work through AppOpQueue.Foreground. EnableDublicate and
        /// Priority pass straight to the queue's StartAsync.
        /// </summary>
        public static Task<(bool started, T result)> ProjectForeground<T>(
           string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc,
           bool EnableDublicate = true, int Priority = 0)
           => Async(UserInfo.Project?.Guard, AppOpQueue.Foreground,
               appOpName, appOp, defResultFunc, EnableDublicate, Priority);
        public static Task<(bool started, T result)> AppForeground<T>(
            string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc,
            bool EnableDublicate = true, int Priority = 0)
            => Async(ResourceGuard.App, AppOpQueue.Foreground,
                appOpName, appOp, defResultFunc, EnableDublicate, Priority);
        public static Task<(bool started, T result)> Foreground<T>(ResourceGuard guard,
            string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc,
            bool EnableDublicate = true, int Priority = 0)
            => Async(guard, AppOpQueue.Foreground,
                appOpName, appOp, defResultFunc, EnableDublicate, Priority);
        /// <summary>
        /// The guard subscription is taken before waiting in the queue, so closing the resource
        /// cancels the wait as well as the work. On the way out, the queue slot is released before
        /// the subscription.
        /// </summary>
        public static async Task<(bool started, T result)> Async<T>(ResourceGuard guard, AppOpQueue queue,
            string appOpName, Func<Context, Task<T>> appOp, Func<Exception, T> defResultFunc,
            bool enableDublicate = true, int priority = 0)
        {
            var ctx = new Context(appOpName);

            // Stays false on every early return and becomes true just before appOp runs. So an
            // exception thrown by appOp yields (true, converted result), while a refusal or a
            // failure while queuing yields (false, converted result).
            var started = false;

            try
            {
                var (resourceCanceled, resourceSubscribe) = guard.Subscribe(ctx);
                if (resourceSubscribe == null)
                    return (started, defResultFunc(new OperationCanceledException($"Resurce {guard.Name} closed")));
                using (resourceSubscribe)
                {
                    ctx.CancellationToken = resourceCanceled;

                    using (var queueGuard = await queue.StartAsync(ctx.CancellationToken, ctx,
                           enableDublicate, priority).ConfigureAwait(false))
                    {
                        // A null guard from StartAsync means no slot was granted.
                        if (queueGuard == null)
                        {
                            // The message depends on the cause. If enableDublicate is false and
                            // the resource is still open, the null slot is reported as a
                            // duplicate. If the resource was canceled, or duplicates were allowed,
                            // it is reported as the resource closing.
                            if (!resourceCanceled.IsCancellationRequested && !enableDublicate)
                                return (started, defResultFunc(new OperationCanceledException($"Operation {appOpName} dublicated")));
                            else
                                return (started, defResultFunc(new OperationCanceledException($"Resurce {guard.Name} closed")));
                        }
                        else
                        {
                            // After ConfigureAwait(false) the continuation may be on any thread.
                            // Execution resumes through AsyncUtil.SynchronizationContextUI before
                            // appOp is called, so appOp starts wherever that awaitable continues
                            // rather than where the queue wait finished.
                            await AsyncUtil.SynchronizationContextUI;
                            started = true;
                            return (started, await appOp(ctx));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write($"Exec.Async({appOpName}) exception: {e}");
                return (started, defResultFunc(e));
            }
        }

        /// <summary>
        /// Takes the Context from the caller instead of creating one. The token already on ctx is
        /// linked with the guard's token and written back, so the work sees either cancellation.
        /// Unlike the overload above, it does not await the UI context before the work, and it
        /// awaits with ConfigureAwait(false). ExecBuilder runs through this overload.
        /// </summary>
        public static async Task<(bool started, T result)> Async<T>(ResourceGuard guard, AppOpQueue queue,
            Context ctx, Func<Context, Task<T>> operation, Func<Exception, T> onException,
            bool enableDublicate = true, int priority = 0)
        {
            var started = false;

            try
            {
                var (resourceCanceled, resourceSubscribe) = guard.Subscribe(ctx);
                if (resourceSubscribe == null)
                    return (started, onException(new OperationCanceledException($"Resurce {guard.Name} closed")));
                using (resourceSubscribe)
                using (var anyCancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken, resourceCanceled))
                {
                    ctx.CancellationToken = anyCancellationTokenSource.Token;

                    using (var queueGuard = await queue.StartAsync(ctx.CancellationToken, ctx,
                           enableDublicate, priority).ConfigureAwait(false))
                    {
                        if (queueGuard == null)
                        {
                            // The duplicate check tests resourceCanceled, not the linked token. So
                            // with enableDublicate false, a null slot caused only by ctx's own
                            // earlier token is reported as a duplicate.
                            if (!resourceCanceled.IsCancellationRequested && !enableDublicate)
                                return (started, onException(new OperationCanceledException($"Operation {ctx.AppOpName} dublicated")));
                            else
                                return (started, onException(new OperationCanceledException($"Resurce {guard.Name} closed")));
                        }
                        else
                        {
                            started = true;
                            // With ConfigureAwait(false), the result tuple is built on whatever
                            // thread the operation finished on.
                            return (started, await operation(ctx).ConfigureAwait(false));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write($"Exec.Async({ctx.AppOpName}) exception: {e}");
                return (started, onException(e));
            }
        }

        /// <summary>
        /// In the progress-based overloads, progressCreator builds the progress display and its
        /// cancel token once a queue slot is won, and the task receives a reporter from it. The
        /// interactive variants differ only in the reporter type the task asks for.
        /// </summary>
        public static Task<(bool started, T result)> ProjectForeground<T>(
            Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator, string operationName,
            Func<Context, IProgressReporter, Task<T>> task, Func<Exception, T> exeption2result,
            bool EnableDublicate = true, int priority = 0) =>
            Foreground(UserInfo.Project?.Guard, progressCreator, operationName,
                task, exeption2result, EnableDublicate, priority);

        public static Task<(bool started, T result)> ProjectForeground<T>(
            Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator, string operationName,
            Func<Context, IInteractableProgressReporter, Task<T>> task, Func<Exception, T> exeption2result,
            bool EnableDublicate = true, int priority = 0) =>
            Foreground(UserInfo.Project?.Guard, progressCreator, operationName,
                task, exeption2result, EnableDublicate, priority);

        public static Task<(bool started, T result)> AppForeground<T>(
            Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator, string operationName,
            Func<Context, IProgressReporter, Task<T>> task, Func<Exception, T> exeption2result,
            bool EnableDublicate = true, int priority = 0) =>
            Foreground(ResourceGuard.App, progressCreator, operationName, task, exeption2result, EnableDublicate, priority);

        public static Task<(bool started, T result)> AppForeground<T>(
            Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator, string operationName,
            Func<Context, IInteractableProgressReporter, Task<T>> task, Func<Exception, T> exeption2result,
            bool EnableDublicate = true, int priority = 0) =>
            Foreground(ResourceGuard.App, progressCreator, operationName, task, exeption2result, EnableDublicate, priority);

        public static Task<(bool started, T result)> Foreground<T>(
            ResourceGuard guard, Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator,
            string operationName, Func<Context, IProgressReporter, Task<T>> task, Func<Exception, T> exeption2result,
            bool EnableDublicate = true, int priority = 0) =>
            Async(guard, AppOpQueue.Foreground, progressCreator,
                operationName, task, exeption2result, EnableDublicate, priority);

        /// <summary>
        /// The adapter casts the reporter with as, so a reporter that is not an
        /// IInteractableProgressReporter reaches task as null.
        /// </summary>
        public static Task<(bool started, T result)> Foreground<T>(
            ResourceGuard guard, Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator,
            string operationName, Func<Context, IInteractableProgressReporter, Task<T>> task, Func<Exception, T> exeption2result,
            bool EnableDublicate = true, int priority = 0) =>
            Async(guard, AppOpQueue.Foreground, progressCreator,
                operationName, (context, reporter) => task(context, reporter as IInteractableProgressReporter),
                exeption2result, EnableDublicate, priority);

        /// <summary>
        /// Passes CancellationToken.None, leaving the guard and the progress display as the only
        /// sources of cancellation.
        /// </summary>
        public static async Task<(bool started, T result)> Async<T>(ResourceGuard guard, AppOpQueue queue,
            Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator,
            string operationName, Func<Context, IProgressReporter, Task<T>> task,
            Func<Exception, T> exeption2result, bool EnableDublicate = true, int priority = 0) =>
            await Async(CancellationToken.None, guard, queue,
                progressCreator, operationName, task, exeption2result, EnableDublicate, priority);

        /// <summary>
        /// Three tokens end up combined: the caller's token, the guard's token and the one returned
        /// by progressCreator. The queue wait, however, is canceled only by the guard's token,
        /// since the composite is built after the slot is won.
        /// </summary>
        public static async Task<(bool started, T result)> Async<T>(CancellationToken token, ResourceGuard guard, AppOpQueue queue,
            Func<Context, Task<(CancellationToken, IProgressMiddle)>> progressCreator,
            string operationName, Func<Context, IProgressReporter, Task<T>> task,
            Func<Exception, T> exeption2result, bool EnableDublicate = true, int priority = 0)
        {
            var ctx = new Context(operationName);

            var started = false;

            try
            {
                var (resourceCanceled, resourceSubscribe) = guard.Subscribe(ctx);
                if (resourceSubscribe == null)
                    return (started, exeption2result(new OperationCanceledException($"Resurce {guard.Name} closed")));
                using (resourceSubscribe)
                {
                    ctx.CancellationToken = resourceCanceled;

                    using (var queueGuard = await queue.StartAsync(ctx.CancellationToken, ctx, EnableDublicate, priority).ConfigureAwait(false))
                    {
                        if (queueGuard == null)
                        {
                            if (!resourceCanceled.IsCancellationRequested && !EnableDublicate)
                                return (started, exeption2result(new OperationCanceledException($"Operation {operationName} dublicated")));
                            else
                                return (started, exeption2result(new OperationCanceledException($"Resurce {guard.Name} closed")));
                        }
                        else
                        {
                            await AsyncUtil.SynchronizationContextUI;

                            // progressCreator runs after the UI-context await and after the slot
                            // is won, so no progress is created for work that never starts. A null
                            // progress is treated as a closed resource, and the slot is released
                            // without running task.
                            var (progressCanceled, progress) = await (progressCreator?.Invoke(ctx));
                            if (progress == null)
                                return (started, exeption2result(new OperationCanceledException($"Resurce {guard.Name} closed")));

                            // On return, disposal runs in this order: progress, then the composite
                            // source, then the queue slot, then the subscription.
                            using (var compositeCancellationTokenSource =
                                        CancellationTokenSource.CreateLinkedTokenSource(token, progressCanceled, ctx.CancellationToken))
                            {
                                ctx.CancellationToken = compositeCancellationTokenSource.Token;
                                using (progress)
                                {
                                    // started is set before CreateReporter, so an exception thrown
                                    // while creating the reporter is also returned with started
                                    // true.
                                    started = true;
                                    var reporter = progress.CreateReporter(null, 1f);
                                    return (started, await task(ctx, reporter));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write($"Exec.Async({operationName}) exception: {e}");
                return (started, exeption2result(e));
            }
        }
    }

    /// <summary>
    /// A staged builder. With fixes the guard, queue and Context, Do sets the work, and OnException
    /// sets the converter. Only after those steps can RunAsync be reached, because each step
    /// returns the next interface and one instance implements all three.
    /// </summary>
    public class ExecBuilder<T> : ExecBuilder<T>.IExecContext, ExecBuilder<T>.IExecWorker, ExecBuilder<T>.IExecResulter
    {
        /// <summary>
        /// Each field is filled by one step and read on run. The builder stays mutable, and every
        /// RunAsync call starts a new Exec.Async run with the stored values.
        /// </summary>
        ResourceGuard _guard;
        AppOpQueue _queue;
        Context _context;
        Func<Context, Task<T>> _work;
        Func<Exception, T> _onException;

        public static IExecContext With(ResourceGuard guard, AppOpQueue queue, Context context)
            => new ExecBuilder<T> { _guard = guard, _queue = queue, _context = context };

        public IExecWorker Do(Func<Context, Task<T>> func)
        {
            _work = func;
            return this;
        }

        /// <summary>
        /// Wraps a synchronous function that runs at the point where Exec invokes the work. An
        /// exception from it is thrown at that call, inside Exec's try, so OnException still
        /// converts it.
        /// </summary>
        public IExecWorker Do(Func<Context, T> func)
        {
            _work = context => Task.FromResult(func(context));
            return this;
        }

        public IExecResulter OnException(Func<Exception, T> onException)
        {
            _onException = onException;
            return this;
        }

        /// <summary>
        /// Uses the defaults enableDublicate true and priority 0, since the builder has no step to
        /// set them.
        /// </summary>
        public Task<(bool started, T result)> RunAsync()
            => Exec.Async(_guard, _queue, _context, _work, _onException);

        /// <summary>
        /// Drops the started flag, so a refused or failed run can be told from a completed one only
        /// by the value OnException produced.
        /// </summary>
        public async Task<T> RunAsyncResultOnly()
            => (await Exec.Async(_guard, _queue, _context, _work, _onException)).result;

        /// <summary>
        /// Interfaces nested in the generic builder share its T, so the result type chosen at With
        /// carries through every step.
        /// </summary>
        public interface IExecContext
        {
            IExecWorker Do(Func<Context, Task<T>> func);
            IExecWorker Do(Func<Context, T> func);
        }

        public interface IExecWorker
        {
            IExecResulter OnException(Func<Exception, T> onException);
        }

        public interface IExecResulter
        {
            Task<(bool started, T result)> RunAsync();
            Task<T> RunAsyncResultOnly();
        }
    }
}
