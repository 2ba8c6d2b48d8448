/*
 * Keeps a local task cache in step with the scheduler service over RPC and signals when it becomes
 * ready or stops. A start runs under the inherited ready lock: it finds the connected
 * SchedulerService app, subscribes to the cache master (retrying each second), and asks whether
 * the master is ready. Only then does it open the local database and a fresh resource guard, and
 * Stop closes both under the same lock. Host start, app connect and disconnect events, and the
 * server ready notice all lead to TryStart, Stop or ServerOnReadyAsync. Task events are forwarded
 * to the master only once the cache is ready.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PellaTia;
using Microsoft.Extensions.Hosting;
using DorviLin;
using Scheduler.Library.Database;
using Scheduler.Library.RpcServices;
using SQLite;
using vim;
using vim.AppOp;
using amazon.lib;
using Scheduler.Proto;
using DbTaskRun = Scheduler.Library.Database.Tables1.TaskRun;

namespace Scheduler.Library.Cache;

public class CacheClientWorker : AbstractCacheWorker, IHostedService
{
    /// <summary>
    /// Master proxy; the calls below pass the scheduler service as both sender and target.
    /// </summary>
    private readonly ICacheMaster _master = RPC.GetClient<ICacheMaster>();
    /// <summary>
    /// Set by a start or by the server ready notice; cleared when a start gives up, or when Stop
    /// finds the service disconnected.
    /// </summary>
    private AppCommon? _schedulerService;
    private readonly CacheClientRpcImplementation _rpcImplementation;

    /// <summary>
    /// Tries a start only when no service is held; the result stays null if that start gives up.
    /// </summary>
    private async Task<AppCommon?> GetSchedulerService()
    {
        if (_schedulerService == null)
            await TryStart();
        return _schedulerService;
    }

    /// <summary>
    /// Fails on the client side when there is no service or the cache is not ready. Any RPC outcome
    /// other than Ok replaces the master's result with a disconnected error.
    /// </summary>
    public override async Task<ResultInfo> OnTaskDefinitionEventAsync(Context ctx, TaskDefinitionEventArgs args)
    {
        var service = await GetSchedulerService();
        if (service == null || !IsReady)
            return ResultInfo.ErrorClientSide(Resources.Scheduler_CacheIsNotReady);

        var (rpcResult, res) = await _master.RequestApplyTaskDefinitionEventAsync(service, service, ctx, args).ConfigureAwait(false);
        
        if (rpcResult != RPC.Result.Ok)
            res = ResultInfo.ErrorRpc(Resources.Scheduler_CacheDisconnected);
        
        return res;
    }
    
    public override async Task<ResultInfo> OnTaskRunEventAsync(Context ctx, TaskRunEventArgs args)
    {
        var service = await GetSchedulerService();
        if (service == null || !IsReady)
            return ResultInfo.ErrorClientSide(Resources.Scheduler_CacheIsNotReady);
        
        var (rpcResult, res) = await _master.RequestApplyTaskRunEventAsync(service, service, ctx, args).ConfigureAwait(false);

        if (rpcResult != RPC.Result.Ok)
            res = ResultInfo.ErrorRpc(Resources.Scheduler_CacheDisconnected);
        
        return res;
    }

    public void OnRpcTaskDefinitionEvent(TaskDefinitionEventArgs taskDefinitionEventArgs)
    {
        OnTaskDefinitionEventInternal(taskDefinitionEventArgs);
    }
    
    public void OnRpcTaskRunEvent(TaskRunEventArgs taskRunEventArgs)
    {
        OnTaskRunEventInternal(taskRunEventArgs);
    }

    /// <summary>
    /// Decides whether a queued-run notification can be dropped, reading run states from the queue
    /// database inside a transaction. Returns true when nothing is Running or every Running run has
    /// the given Uuid (Running {A}, argument A: skip), or when nothing is Queued; Running {B} with
    /// Queued {C} gives false. A failed connection check, cancellation or an exception gives false,
    /// so the notification is not skipped.
    /// </summary>
    public async Task<bool> ShouldSkipQueuedNotification(Context ctx, Scheduler.Proto.TaskRun argsTaskRun)
    {
        if (!CheckConnections().IsOk)
            return false;

        return await ExecBuilder<bool>.With(Guard, QueueDB, ctx)
            .Do((Context context) =>
            {
                var shouldSkip = false;
                // The result is a non-short-circuit & of the transaction result and the flag the
                // callback sets, so a cancelled or failed transaction yields false even when the
                // flag is set.
                return DB.TryTransactionRollback((SQLiteConnection dbc) =>
                {
                    if (context.CancellationToken.IsCancellationRequested)
                        return ResultInfo.UserCancel;

                    var running = dbc.Table<DbTaskRun>().Where(r => r.StateEnum == TaskRunStateEnum.Running);
                    var queued = dbc.Table<DbTaskRun>().Where(r => r.StateEnum == TaskRunStateEnum.Queued);

                    if (running.All(r => r.Uuid == argsTaskRun.Uuid))
                    {
                        shouldSkip = true;
                        return ResultInfo.Ok;
                    }

                    if (!queued.Any())
                    {
                        shouldSkip = true;
                        return ResultInfo.Ok;
                    }

                    if (!running.Any() && queued.All(q => q.Uuid == argsTaskRun.Uuid))
                    {
                        shouldSkip = true;
                        return ResultInfo.Ok;
                    }

                    return ResultInfo.Ok;
                }, false).IsOk & shouldSkip;
            })
            .OnException(ex =>
            {
                Log.Write(ex.ToString());
                return false;
            })
            .RunAsyncResultOnly();
    }

    /// <summary>
    /// The database object is created here but opened only by openDB, once the master reports
    /// ready.
    /// </summary>
    public CacheClientWorker(CacheClientRpcImplementation rpcImplementation)
    {
        _rpcImplementation = rpcImplementation;
        DB = new TasksDatabase(false);
    }

    /// <summary>
    /// Hands this worker to the RPC implementation and hooks app connect and disconnect before the
    /// first start attempt, so a service that connects later still triggers a start.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _rpcImplementation.Initialize(this);
        
        ServiceClient.Singleton.appMaster.ActionOnConnected += AppConnected;
        ServiceClient.Singleton.appMaster.ActionOnDisconnected += AppDisconnected;
        
        return TryStart();
    }
    
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await ResourceGuard.App.Close();
    }

    /// <summary>
    /// Only the scheduler service app matters here; TryStart is started but not awaited, so the
    /// handler returns at once.
    /// </summary>
    private void AppConnected(AppClient appClient)
    {
        if (appClient.config.type == AppType.SchedulerService)
            TryStart().ConfigureAwait(false);
    }

    private void AppDisconnected(AppClient appClient)
    {
        if (appClient.config.type == AppType.SchedulerService)
            Stop().ConfigureAwait(false);
    }
    
    /// <summary>
    /// On ready, repeats the tail of TryStart under the ready lock (without subscribing or querying
    /// readiness) and raises the ready event after the lock is released. On not ready, runs Stop.
    /// </summary>
    public async Task ServerOnReadyAsync(bool ready)
    {
        if (ready)
        {
            var ctx = ResourceGuard.App.NewContext("ClientProtoCacheServerOnReady");
            using (var access = await AccessReadyLock(ctx).ConfigureAwait(false))
            {
                if (!access.IsLocked) return;
                if (IsReady) return;
            
                // a start that ran before the service was ready cleared it: the calls made once ready need it again
                _schedulerService ??= ServiceClient.Singleton.FindApp(client => client.config.type == AppType.SchedulerService);
                openDB();
            }

            if (IsReady)
                OnReadyEventInternal(true);
        }
        else
        {
            await Stop();
        }
    }

    /// <summary>
    /// Opens the database and, only on success, replaces Guard with a new guard under the
    /// application guard, which Stop later closes. On failure it logs and leaves Guard unchanged.
    /// </summary>
    private bool openDB()
    {
        var result = DB.Open(true);
        if (!result.IsOk)
        {
            Log.Write($"Db Open result: {result}, TODO: kill app ???");
            return false;
        }

        Guard = new ResourceGuard(ResourceGuard.App, "CacheClient");
        
        return true;
    }

    /// <summary>
    /// Does nothing when the lock is not obtained, the cache is already ready, or no connected
    /// scheduler service exists.
    /// </summary>
    private async Task TryStart()
    {
        var ctx = ResourceGuard.App.NewContext("ClientProtoCacheStart");
        
        using (var access = await AccessReadyLock(ctx).ConfigureAwait(false))
        {
            if (!access.IsLocked) return;
            if (IsReady) return;
        
            var server = ServiceClient.Singleton.FindApp(client => client.config.type == AppType.SchedulerService);
            if (server == null || !server.IsConnected)
                return;

            _schedulerService = server;

            RPC.Result result;
            ReadyResponse readyResponse;
        
            // Subscription is retried once a second with no limit. The loop ends only on success,
            // cancellation or the service disconnecting, and the last two drop the service
            // reference.
            while (true)
            {
                var (registerResult, _) = await _master.RequestSubscribeClient(_schedulerService, _schedulerService, ctx, default).ConfigureAwait(false);
            
                if (ctx.CancellationToken.IsCancellationRequested || !_schedulerService.IsConnected)
                {
                    _schedulerService = null;
                    return;
                }
            
                if (registerResult == RPC.Result.Ok) break;
            
                Log.Write($"ClientProtoCache.Start Register Result: {registerResult}, waiting");
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        
            (result, readyResponse) = await _master.RequestIsReadyAsync(_schedulerService, _schedulerService, ctx, default).ConfigureAwait(false);
            
            // A failed or negative ready answer drops the service reference, so
            // GetSchedulerService tries again on its next call; nothing is logged when the cause
            // is cancellation.
            if (ctx.CancellationToken.IsCancellationRequested || result != RPC.Result.Ok || !readyResponse.IsReady)
            {
                if (!ctx.CancellationToken.IsCancellationRequested)
                    Log.Write($"ClientProtoCache.Start IsReady Result: {result} - {readyResponse.IsReady}");

                _schedulerService = null;
                return;
            }

            if (readyResponse.IsReady)
                openDB();
        }
        
        // The event is raised after the using block releases the lock, so handlers do not run
        // while the lock is held.
        if (IsReady)
            OnReadyEventInternal(true);
    }

    /// <summary>
    /// Checks login, then that a scheduler service app exists, then readiness. When not ready it
    /// calls Reconnect without awaiting it and checks IsReady once more, so a start that has not
    /// finished still reports NotReady.
    /// </summary>
    public override ResultInfo CheckConnections()
    {
        if (!UserInfo.IsLogin)
            return ResultInfo.ErrorClientSide(Resources.Scheduler_NotLoggedin);

        var server = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerService);
        if (server == null)
            return ResultInfo.ErrorServerSide(Resources.Scheduler_ServiceIsNotRunningError);

        if (!IsReady)
            Reconnect();

        if (!IsReady)
            return new ResultInfo(Result.NotReady, Resources.Scheduler_CacheIsNotReady, null);

        return ResultInfo.Ok;
    }

    /// <summary>
    /// Tears down only a ready cache, and raises the not-ready event after the lock is released.
    /// The service reference is kept while the service is still connected.
    /// </summary>
    private async Task Stop()
    {
        var ctx = ResourceGuard.App.NewContext("ClientProtoCacheStop");

        using (var access = await AccessReadyLock(ctx).ConfigureAwait(false))
        {
            if (!access.IsLocked)
                return;

            if (!IsReady) return;
        
            if (Guard != null)
            {
                await Guard.Close();
            }
        
            DB.Close();

            if (_schedulerService is { IsConnected: false })
                _schedulerService = null;
        }

        OnReadyEventInternal(false);
    }
    public Task Reconnect()
    {
        return TryStart();
    }
}
