/*
 * Exposes the scheduler's cache master over RPC by forwarding calls to an ICacheMasterWorker. Each
 * numbered wrapper is registered under its id in Register, turns the raw request bytes into a
 * typed argument, calls the matching typed Request method on the static registered instance, and
 * serializes that method's reply back to bytes. The typed methods delegate to the worker set by
 * Initialize, and until then most of them return ServerIsNotInitialized or a default reply. Client
 * subscriptions live in _clients, keyed by source app and guarded by locking that dictionary.
 * Migration and backup requests share Lock, so at most one of them runs at a time.
 */
using System.Collections.Concurrent;
using System.Text;
using amazon.lib;
using DorviLin;
using Scheduler.Library;
using Scheduler.Library.Controller;
using Scheduler.Library.MigrateOldTask;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using Scheduler.Service.Cache;
using vim.AppOp;
using AppCommon = DorviLin.AppCommon;
using Void = amazon.lib.Void;

namespace Scheduler.Service.RpcServices;

public sealed class CacheMasterRpcImplementation : RpcService, ICacheMaster
{
    /// <summary>
    /// Null until Initialize runs, which may happen after the constructor has already registered
    /// the handlers, so every typed method checks it before use.
    /// </summary>
    private ICacheMasterWorker? _master;
    private readonly ISchedulerStateController _stateController;
    /// <summary>
    /// Set once by the first Register call, and every registered wrapper routes through it via
    /// _nninstance, so a later instance never receives RPC traffic.
    /// </summary>
    private static CacheMasterRpcImplementation? _instance;
    /// <summary>
    /// Maps each source app to its one subscribed listener, so the worker can be told to
    /// unsubscribe exactly the listener it was given earlier.
    /// </summary>
    private readonly Dictionary<AppCommon, CacheListener> _clients = new();

    /// <summary>
    /// Shared by the migrate, restore and both backup requests so that these bulk operations never
    /// overlap.
    /// </summary>
    private readonly VerySimpleLocker.LockObject Lock = new VerySimpleLocker.LockObject();

    /// <summary>
    /// Registration happens here, so constructing the first instance is enough to expose every
    /// handler.
    /// </summary>
    public CacheMasterRpcImplementation(ISchedulerStateController stateController)
    {
        _stateController = stateController;
        Register();
    }
    
     public void Initialize(ICacheMasterWorker master)
    {
        _master = master;
    }
     
     /// <summary>
     /// Subscribing is idempotent per source. A repeat request from a source that is already
     /// subscribed leaves the existing listener in place and still reports Ok.
     /// </summary>
     public Task<(RPC.Result result, ResultInfo resultInfo)> RequestSubscribeClient(AppCommon app, AppCommon source,
         Context ctx, Void a)
     {
         if (_master == null)
         {
             return Task.FromResult((RPC.Result.Error, ResultInfo.ServerIsNotInitialized));
         }
         // The key check, Subscribe and Add sit in one locked block, so two concurrent requests
         // from the same source cannot both subscribe a listener.
         lock (_clients)
         {
             if (!_clients.ContainsKey(source))
             {
                 var cacheListener = new CacheListener(this, source);
                 _master.Subscribe(cacheListener);
                 _clients.Add(source, cacheListener);
             }
         }
         return Task.FromResult((RPC.Result.Error, ResultInfo.Ok));
     }

     /// <summary>
     /// Works without the initialization check, so it can run even when _master is null. In that
     /// case only the dictionary entry is dropped, and an unknown client is a no-op.
     /// </summary>
     public void RemoveListener(AppCommon client)
     {
         lock (_clients)
         {
             if (_clients.TryGetValue(client, out var listener))
             {
                 _master?.Unsubscribe(listener);
                 _clients.Remove(client);
             }
         }
     }

     public Task<(RPC.Result result, ResultInfo resultInfo)> RequestUnsubscribeClient(AppCommon app, AppCommon source, Context ctx, Void a)
    {
        if (_master == null)
        {
            return Task.FromResult((RPC.Result.Error, ResultInfo.ServerIsNotInitialized));
        }
        RemoveListener(source);
        return Task.FromResult((RPC.Result.Error, ResultInfo.Ok));
    }

    /// <summary>
    /// Answers false rather than an error while no worker is set, so callers can poll readiness
    /// before Initialize.
    /// </summary>
    public Task<(RPC.Result result, ReadyResponse response)>
       RequestIsReadyAsync(AppCommon app, AppCommon source, Context ctx, Void a)
    {
        var response = new ReadyResponse
        {
            IsReady = _master?.IsReady ?? false
        };
        return Task.FromResult((RPC.Result.Error, response));
    }

    public async Task<(RPC.Result result, ResultInfo resultInfo)>
        RequestApplyTaskDefinitionEventAsync(AppCommon app, AppCommon target,
            Context ctx, TaskDefinitionEventArgs args)
    {
        if (_master == null)
        {
            return (RPC.Result.Error, ResultInfo.ServerIsNotInitialized);
        }
        var info = await _master.OnTaskDefinitionEventAsync(ctx, args).ConfigureAwait(false);
        // Copies the exception text into the info field so the caller receives the failure detail
        // inside the returned ResultInfo.
        if (info.ex != null)
        {
            info.info = info.ex.ToString();
        }
        return (RPC.Result.Error, info);
    }

    public async Task<(RPC.Result result, ResultInfo resultInfo)>
      RequestApplyTaskRunEventAsync(AppCommon app, AppCommon source, Context ctx, TaskRunEventArgs args)
    {
        if (_master == null)
        {
            return (RPC.Result.Error, ResultInfo.ServerIsNotInitialized);
        }
        var info = await _master.OnTaskRunEventAsync(ctx, args).ConfigureAwait(false);
        return (RPC.Result.Error, info);
    }
    
    /// <summary>
    /// Only signals the worker that a run was enqueued. The task name is not passed on, and nothing
    /// happens while _master is null.
    /// </summary>
    public Task ActionNotifyTaskRunEnqueued(AppCommon from, string taskName)
    {
        _master?.NotifyTaskRunEnqueued();
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The using declaration keeps the handle for the whole method, across the await, so Lock stays
    /// held until the migration finishes.
    /// </summary>
    public async Task<(RPC.Result result, Void response)> RequestMigrateOldToNewTasks(AppCommon from, AppCommon to, Context context, Void a)
    {
        using var _ = VerySimpleLocker.TryLock(Lock);
        // A null handle means the method returns at once without migrating, leaving any operation
        // already running under Lock to finish.
        if (_ == null)
        {
            return (RPC.Result.Error, default);
        }

        await MigrateOldTasks.ExecuteAsync(_master, context.CancellationToken);
        return (RPC.Result.Error, default);
    }
    
    public async Task<(RPC.Result result, RestoreTasksResponse? response)> RequestRestoreOldTasksFromBackup(
        AppCommon from,
        AppCommon to, Context context, string pathToBackup)
    {
        using var _ = VerySimpleLocker.TryLock(Lock);
        // When Lock cannot be taken, the caller gets a single InvalidOldTaskInfo result instead of
        // a restore report.
        if (_ == null)
        {
            return (RPC.Result.Error, new RestoreTasksResponse
            {
                Result = 
                {
                    new RestoreResult(RestoreStatus.InvalidOldTaskInfo, null),
                }
            });
        }
        var response = await RestoreOldTasks.ExecuteAsync(pathToBackup);
        return (RPC.Result.Error, new RestoreTasksResponse { Result = response });
    }

    public async Task<(RPC.Result result, Void response)> RequestBackupOldTasks(AppCommon from, AppCommon to, 
        Context context, string pathToBackup)
    {
        using var _ = VerySimpleLocker.TryLock(Lock);
        if (_ == null)
        {
            return (RPC.Result.Error, default);
        }
        await BackUpOldTasks.ExecuteAsync(pathToBackup);
        return (RPC.Result.Error, default);
    }
    
    public async Task<(RPC.Result result, Void response)> RequestBackupNewTasks(AppCommon from, AppCommon to, Context context, string pathToBackup)
    {
        using var _ = VerySimpleLocker.TryLock(Lock);
        // Both the lock handle and the worker must be present, so the export needs no further null
        // checks.
        if (_ == null || _master == null)
        {
            return (RPC.Result.Error, default);
        }
        var taskDefinitions = await _master.GetTaskDefinitionsAsync(context);
        // Item2 holds the proto definitions. OfType drops nulls and anything TryParseProto did not
        // turn into an ISchedulerTask, so unparsable definitions are left out of the export rather
        // than failing it.
        var newTasks = taskDefinitions.Item2
            .Select(p => TaskConverter.TryParseProto(p))
            .OfType<ISchedulerTask>();
        await TasksExporter.ExportTasksAsync(newTasks, pathToBackup, true);
        return (RPC.Result.Error, default);
    }

    public async Task<(RPC.Result result, Void response)> RequestDeleteAllNewTasks(AppCommon from, AppCommon to, Context context, Void input)
    {
        // Unlike the other handlers, this one throws when uninitialized, and the exception message
        // names both apps.
        if (_master == null)
        {
            throw new Exception("RequestDeleteAllNewTasks  "+ from + "   "+to);
        }
        
        var taskDefinitions = await _master.GetTaskDefinitionsAsync(context);
        // Each definition is removed by sending a Delete event through the same path as
        // RequestApplyTaskDefinitionEventAsync. The events run one after another, and their
        // results are not checked. This method does not take Lock.
        foreach (var task in taskDefinitions.Item2)
        {
            await _master.OnTaskDefinitionEventAsync(context,
                new TaskDefinitionEventArgs { Task = task, Operation = TaskDefinitionOperationType.Delete });
        }
        return (RPC.Result.Error, default);
    }
    
    public async Task<(RPC.Result result, Void response)>  RequestClearHistoryAfterDate(AppCommon from,
        AppCommon to, Context context, ClearHistoryArgs clearHistoryArgs)
    {
        if (_master == null)
        {
            return (RPC.Result.Error, default);
        }
        var s = clearHistoryArgs.ClearHistoryDateTime;
        // Hands the cutoff from the request arguments to the worker unchanged, so any
        // interpretation of the date is left to DeleteTaskRunsAsync.
        await _master.DeleteTaskRunsAsync(context, s).ConfigureAwait(false);
        return (RPC.Result.Error, default);
    }
    
    public async Task<(RPC.Result result, byte[] response)> Request6090049921384738557(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         // A null payload leaves the argument at its default instead of failing. The same pattern
         // repeats in every wrapper below.
         Void delsrlzd_arg = default;
         if ((bytes_arg != null))
             delsrlzd_arg = Void.Deserialize(bytes_arg);
         // Goes through the static instance rather than this, so wrappers called on any object
         // reach the registered one.
         var (result, data) = await _nninstance.RequestSubscribeClient(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
         return (result, ResultInfo.SerializeToBytes(data));
     }

     public async Task<(RPC.Result result, byte[] response)> Request1720649401864683123(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         Void delsrlzd_arg = default;
         if ((bytes_arg != null))
             delsrlzd_arg = Void.Deserialize(bytes_arg);
         var (result, data) = await _nninstance.RequestUnsubscribeClient(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
         return (result, ResultInfo.SerializeToBytes(data));
     }

    public async Task<(RPC.Result result, byte[] response)> Request3910886467041309505(AppCommon app, AppCommon source, Context ctx,
        IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
    {
        Void delsrlzd_arg = default;
        if ((bytes_arg != null))
            delsrlzd_arg = Void.Deserialize(bytes_arg);
        var (result, data) = await _nninstance.RequestIsReadyAsync(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
        return (result, ReadyResponse.SerializeToBytes(data));
    }

    public async Task<(RPC.Result result, byte[] response)> Request5515983975859993653(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         // With no payload this argument stays default, so the typed method receives null event
         // args.
         TaskDefinitionEventArgs delsrlzd_arg = default;
         if ((bytes_arg != null))
             delsrlzd_arg = TaskDefinitionEventArgs.Deserialize(bytes_arg);
         var (result, data) = await _nninstance.RequestApplyTaskDefinitionEventAsync(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
         return (result, ResultInfo.SerializeToBytes(data));
     }

     public async Task<(RPC.Result result, byte[] response)> Request6050150159239472487(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         TaskRunEventArgs delsrlzd_arg = default;
         if ((bytes_arg != null))
             delsrlzd_arg = TaskRunEventArgs.Deserialize(bytes_arg);
         var (result, data) = await _nninstance.RequestApplyTaskRunEventAsync(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
         return (result, ResultInfo.SerializeToBytes(data));
     }

    public Task ActionBroadcast873132405372787619(AppCommon source, byte[] bytes_arg)
    {
        // Broadcast payloads are plain UTF-8 strings rather than a serialized message. A null
        // payload gives a null task name.
        string? arg1 = default;
        if ((bytes_arg != null))
            arg1 = Encoding.UTF8.GetString(bytes_arg);
        return _instance.ActionNotifyTaskRunEnqueued(source, arg1);
    }

    public async Task<(RPC.Result result, byte[] response)> Request4138502689682323663(AppCommon app, AppCommon source, Context ctx,
        IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
    {
        Void delsrlzd_arg = default;
        if ((bytes_arg != null))
            delsrlzd_arg = Void.Deserialize(bytes_arg);
        var (result, data) = await _nninstance.RequestMigrateOldToNewTasks(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
        return (result, Void.SerializeToBytes(data));
    }

    /// <summary>
    /// The restore wrapper reads its argument as a UTF-8 backup path.
    /// </summary>
    public async Task<(RPC.Result result, byte[] response)> Request8702230771563137111(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         string? arg1 = default;
         if ((bytes_arg != null))
             arg1 = Encoding.UTF8.GetString(bytes_arg);
         var (result, data) = await _nninstance.RequestRestoreOldTasksFromBackup(app, source, ctx, arg1).ConfigureAwait(false);
         // The typed reply is nullable, so the bytes stay null when there is nothing to serialize
         // instead of serializing a missing object.
         byte[]? arrayResult = null;
         if (data != null)
         {
             arrayResult = RestoreTasksResponse.SerializeToBytes(data);    
         }
         return (result, arrayResult);
     }

     public async Task<(RPC.Result result, byte[] response)> Request10898944099325972149(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         // The backup path arrives as UTF-8 text, just as in the restore wrapper.
         string? arg1 = default;
         if ((bytes_arg != null))
             arg1 = Encoding.UTF8.GetString(bytes_arg);
         var (result, data) = await _nninstance.RequestBackupOldTasks(app, source, ctx, arg1).ConfigureAwait(false);
         return (result, Void.SerializeToBytes(data));
     }

     public async Task<(RPC.Result result, byte[] response)> Request17444314544657499919(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         // The same UTF-8 path decoding is used for the new-task backup.
         string? arg1 = default;
         if ((bytes_arg != null))
             arg1 = Encoding.UTF8.GetString(bytes_arg);
         var (result, data) = await _nninstance.RequestBackupNewTasks(app, source, ctx, arg1).ConfigureAwait(false);
         return (result, Void.SerializeToBytes(data));
     }

     public async Task<(RPC.Result result, byte[] response)> Request10715867414476310607(AppCommon app, AppCommon source, Context ctx,
         IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
     {
         Void delsrlzd_arg = default;
         if ((bytes_arg != null))
             delsrlzd_arg = Void.Deserialize(bytes_arg);
         var (result, data) = await _nninstance.RequestDeleteAllNewTasks(app, source, ctx, delsrlzd_arg).ConfigureAwait(false);
         return (result, Void.SerializeToBytes(data));
     }

    public async Task<(RPC.Result result, byte[] response)> Request7119387651933563583(AppCommon app, AppCommon source, Context ctx,
        IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
    {
        ClearHistoryArgs arg1 = default;
        if ((bytes_arg != null))
            arg1 = ClearHistoryArgs.Deserialize(bytes_arg);
        var (result, data) = await _nninstance.RequestClearHistoryAfterDate(app, source, ctx, arg1).ConfigureAwait(false);
        return (result, Void.SerializeToBytes(data));
    }

    /// <summary>
    /// The early return means only the first instance ever registers. Its handlers stay bound to it
    /// even if later instances are constructed.
    /// </summary>
    public void Register()
     {
         if (_instance != null)
         {
             return;
         }
         lock (RpcService.Mutex)
         {
             // _instance is assigned before the registrations, so a handler invoked as soon as it
             // is registered already finds the static instance through _nninstance.
             _instance = this;

             RPC.RegisterRequestService(6090049921384738557, _instance.Request6090049921384738557);
             RPC.RegisterRequestService(1720649401864683123, _instance.Request1720649401864683123);
             RPC.RegisterRequestService(3910886467041309505, _instance.Request3910886467041309505);
             RPC.RegisterRequestService(5515983975859993653, _instance.Request5515983975859993653);
             RPC.RegisterRequestService(6050150159239472487, _instance.Request6050150159239472487);
             RPC.RegisterActionBroadcastService(873132405372787619, _instance.ActionBroadcast873132405372787619);
             RPC.RegisterRequestService(4138502689682323663, _instance.Request4138502689682323663);
             RPC.RegisterRequestService(8702230771563137111, _instance.Request8702230771563137111);
             RPC.RegisterRequestService(10898944099325972149, _instance.Request10898944099325972149);
             RPC.RegisterRequestService(17444314544657499919, _instance.Request17444314544657499919);
             RPC.RegisterRequestService(10715867414476310607, _instance.Request10715867414476310607);
             RPC.RegisterRequestService(7119387651933563583, _instance.Request7119387651933563583);
         }
     }

    /// <summary>
    /// Throws only if a wrapper is invoked before any instance has run Register. Once the handlers
    /// are registered, _instance is always set.
    /// </summary>
    private static CacheMasterRpcImplementation _nninstance => _instance ?? throw new NullReferenceException();
}
