/*
 * Forwards cache events (readiness changes, task definition events and task run events) to one
 * remote app through the cache RPC client. Each handler first calls GetConnectedClient. If the app
 * reports itself disconnected, that call unregisters it from the master implementation and clears
 * it, and every later event is then dropped. The async calls are started and never awaited.
 */
namespace Scheduler.Service.Cache;

using Library.Cache;
using Library.RpcServices;
using Proto;
using RpcServices;
using DorviLin;

internal class CacheListener :ICacheListener
{
    private readonly ICacheClient _cacheClient = RPC.GetClient<ICacheClient>();
    private readonly CacheMasterRpcImplementation _cacheMasterRpcImplementation;
    private AppCommon? _listenerApp;

    public CacheListener(CacheMasterRpcImplementation cacheMasterRpcImplementation, AppCommon listenerApp)
    {
        _cacheMasterRpcImplementation = cacheMasterRpcImplementation;
        _listenerApp = listenerApp;
    }

    private AppCommon? GetConnectedClient()
    {
        var app = _listenerApp;
        // `IsConnected == false` holds only for a non-null, disconnected app, so a null app skips
        // this block. Clearing the field makes the removal happen at most once.
        if (app?.IsConnected == false)
        {
            _cacheMasterRpcImplementation.RemoveListener(_listenerApp!);
            _listenerApp = null;
        }
        return _listenerApp;
    }

    void ICacheListener.ReadyChanged(bool ready)
    {
        var app = GetConnectedClient();
        if (app != null)
            _cacheClient.ActionOnReadyAsync(app, app, new ReadyResponse { IsReady = ready });
    }

    void ICacheListener.TaskDefinitionEvent(TaskDefinitionEventArgs taskDefinitionEventArgs)
    {
        var app = GetConnectedClient();
        if (app != null)
            _cacheClient.ActionOnTaskDefinitionEventAsync(app, app, taskDefinitionEventArgs);
    }

    void ICacheListener.TaskRunEvent(TaskRunEventArgs taskRunEventArgs)
    {
        var app = GetConnectedClient();
        if (app != null)
            _cacheClient.ActionOnTaskRunEventAsync(app, app, taskRunEventArgs);
    }
}
