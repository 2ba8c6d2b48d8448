/*
 * Bridges incoming RPC requests and broadcasts to the scheduler's workers. Numbered dispatch
 * methods decode UTF-8 or serialized payloads, forward them through the static instance to the
 * typed handler methods, and encode string replies back to UTF-8. The constructor registers these
 * dispatchers under fixed numeric keys before hooking the disconnect event, so calls reach
 * whichever instance was stored first. Cancel and partial-failure reports go to the run worker,
 * task messages go to the cache master, and attach requests go to the progress hub. Both the stop
 * request and a lost connection end the host through the application lifetime.
 */
using System.Runtime.CompilerServices;
using System.Text;
using amazon.lib;
using vim.AppOp;
using Scheduler.Proto;
using Scheduler.Service.Cache;
using Example;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;

namespace Scheduler.Service.RpcServices;

using static DorviLin.RPC;

/// <summary>
/// Exposes scheduler requests and broadcasts over the Evvirel RPC channel and stops the host when
/// that channel drops. Only the first instance created registers the handlers.
/// </summary>
public class SchedulerImplementation : RpcService, ISchedulerService, IHostedService
{
    /// <summary>
    /// Non-null view of the registered instance, used by the request dispatchers; throws
    /// NullReferenceException if Register has not yet stored one.
    /// </summary>
    static SchedulerImplementation _nninstance => _instance ?? throw new NullReferenceException();
    
    readonly IHostApplicationLifetime _hostApplicationLifetime;

    readonly CacheMasterWorker _master;
    readonly RunWorker _runWorker;
    readonly ProgressHub _progressHub;
    
    readonly ILogger<SchedulerImplementation> _logger;
    
    /// <summary>
    /// Window handle reported through the GUI broadcast and stored by ActionSetGuiHwnd.
    /// </summary>
    IntPtr _schedulerGuiHwnd;
    
    #region HostedService
    /// <summary>
    /// There is nothing to start or stop here, because handler registration and the disconnect hook
    /// both happen in the constructor.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
       return Task.CompletedTask;
    }

    #endregion

    public SchedulerImplementation( ILogger<SchedulerImplementation> logger, CacheMasterWorker master, ProgressHub progressHub, RunWorker runWorker, IHostApplicationLifetime hostApplicationLifetime )
    {
        _master = master;
        _runWorker = runWorker;
        _progressHub = progressHub;
        
        _logger = logger;
        _hostApplicationLifetime = hostApplicationLifetime;
        
        
        // Register returns early if an instance is already stored, so a second construction still
        // subscribes to the disconnect event below, but calls are never routed to it.
        Register();
        
        // On disconnect this logs and asks the host to stop, then returns a completed task to
        // satisfy the event's async signature.
        ServiceClient.Singleton.DorviLinDisconnected += () =>
        {
            Log.Write("Connection to DorviLin is lost; close scheduler service");
            CloseApplication();
            
            return Task.CompletedTask;
        };
    }
    
    /// <summary>
    /// Attaches the caller's progress reporter only when the hub reports a running task. Either way
    /// the result is OK, with either the hub's message or "no task".
    /// </summary>
    public async Task<(Result, string)> RequestAttachToTask( AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request )
    {
        if( _progressHub.HasTask )
        {
            var message = await _progressHub.Attach( progress );
            return (Result.OK, message );
        }
        else
            return (Result.OK, "no task" );
    }

    /// <summary>
    /// Cancellation is handed to the run worker and reported as OK at once, without waiting for the
    /// task to actually stop.
    /// </summary>
    public Task<(Result, string)> RequestCancelTask( AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request )
    {
        _runWorker.Cancel();
        return Task.FromResult( (Result.OK, "cancelled") );
    }

    /// <summary>
    /// StopApplication only requests shutdown, so "stopped" is returned before the host has
    /// finished stopping.
    /// </summary>
    public Task<(Result, string)> RequestStopSchedulerService( AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request )
    {
        CloseApplication();
        return Task.FromResult( (Result.OK, "stopped") );
    }

    void CloseApplication()
    {
        _hostApplicationLifetime.StopApplication();
    }
    
    public void ActionReportTaskMessage( AppCommon from, TaskRunMessage message )
    {
        // The returned task is discarded, so the broadcast handler returns at once and exceptions
        // from the update are not observed here. A null sender yields type -1 in the context
        // label.
        _ = _master.OnTaskRunEventAsync( new Context($"Add message from {from?.config.type ?? (AppType)(-1)}"), new TaskRunEventArgs()
        {
            Operation = TaskRunOperationType.SetMessage,
            Message = message
        } );
    }

    public void ActionReportTaskPartialFailure(AppCommon from, string message)
    {
        _runWorker.MarkCurrentTaskAsPartiallyFailed(message);
    }
    
    public void ActionSetGuiHwnd( AppCommon from, Hwnd hwnd )
    {
        _schedulerGuiHwnd = (IntPtr)hwnd.Ptr;
    }

    #region Rpc dispatch
    /// <summary>
    /// Every request dispatcher follows the same pattern. A null payload becomes a null request
    /// string, the typed handler runs through the stored instance, and a null reply becomes a null
    /// byte array. For example, a payload with the bytes of "abc" decodes to "abc", and a reply of
    /// "no task" is re-encoded as its UTF-8 bytes.
    /// </summary>
    public async Task<(Result, byte[])> Request1290787968234055713( AppCommon app, AppCommon source, Context ctx, IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable )
    {
        string? request = bytes_arg != null ? Encoding.UTF8.GetString( bytes_arg ) : null;
        var (result, response) = await ((ISchedulerService)_nninstance).RequestAttachToTask( app, source, ctx, pr, request! ).ConfigureAwait( false );
        byte[]? responseBytes = response != null ? Encoding.UTF8.GetBytes( response ) : null;
        return (result, responseBytes!);
    }

    public async Task<(Result, byte[])> Request4504021260316193581( AppCommon app, AppCommon source, Context ctx, IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable )
    {
        string? request = bytes_arg != null ? Encoding.UTF8.GetString( bytes_arg ) : null;
        var (result, response) = await ((ISchedulerService)_nninstance).RequestCancelTask( app, source, ctx, pr, request! ).ConfigureAwait( false );
        byte[]? responseBytes = response != null ? Encoding.UTF8.GetBytes( response ) : null;
        return (result, responseBytes!);
    }

    public async Task<(Result, byte[])> Request5887792301936155453( AppCommon app, AppCommon source, Context ctx, IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable )
    {
        string? request = bytes_arg != null ? Encoding.UTF8.GetString( bytes_arg ) : null;
        var (result, response) = await ((ISchedulerService)_nninstance).RequestStopSchedulerService( app, source, ctx, pr, request! ).ConfigureAwait( false );
        byte[]? responseBytes = response != null ? Encoding.UTF8.GetBytes( response ) : null;
        return (result, responseBytes!);
    }

    /// <summary>
    /// A null payload leaves the message at its default value and passes it on to the report
    /// handler unchanged.
    /// </summary>
    public void ActionBroadcast16283918732042635649( AppCommon source, byte[] bytes_arg )
    {
        TaskRunMessage message = default!;
        if( bytes_arg != null )
            message = TaskRunMessage.Deserialize( bytes_arg );

        ((ISchedulerService)_instance).ActionReportTaskMessage( source, message );
    }

    public void ActionBroadcast10330316221615550741( AppCommon source, byte[] bytes_arg )
    {
        string? message = null;
        if( bytes_arg != null )
            message = Encoding.UTF8.GetString( bytes_arg );

        ((ISchedulerService)_instance).ActionReportTaskPartialFailure( source, message! );
    }

    public void ActionBroadcast15610262724018948015( AppCommon source, byte[] bytes_arg )
    {
        Hwnd? hwnd = null;
        if( bytes_arg != null )
            hwnd = Hwnd.Deserialize( bytes_arg );

        ((ISchedulerService)_instance).ActionSetGuiHwnd( source, hwnd! );
    }

    /// <summary>
    /// Stores this object as the static instance and binds each numeric key to its dispatcher under
    /// the shared Mutex. Only the first call does anything; later calls, from this or another
    /// instance, return at the null check.
    /// </summary>
    public void Register()
    {
        if( _instance != null )
            return;
        
        lock( Mutex )
        {
            _instance = this;
            RPC.RegisterRequestService( 1290787968234055713ul, new RpcRequest( _instance.Request1290787968234055713 ) );
            RPC.RegisterRequestService( 4504021260316193581ul, new RpcRequest( _instance.Request4504021260316193581 ) );
            RPC.RegisterRequestService( 5887792301936155453ul, new RpcRequest( _instance.Request5887792301936155453 ) );
            RPC.RegisterActionBroadcastService( 16283918732042635649ul, new RpcActionBroadcast( _instance.ActionBroadcast16283918732042635649 ) );
            RPC.RegisterActionBroadcastService( 10330316221615550741ul, new RpcActionBroadcast( _instance.ActionBroadcast10330316221615550741 ) );
            RPC.RegisterActionBroadcastService( 15610262724018948015ul, new RpcActionBroadcast( _instance.ActionBroadcast15610262724018948015 ) );
        }
    }
    #endregion

    /// <summary>
    /// Shared across instances: set once by Register and read by every dispatcher, so all incoming
    /// calls reach the workers of the first registered instance.
    /// </summary>
    static SchedulerImplementation _instance;
}
