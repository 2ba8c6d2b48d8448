/*
 * Listens for RPC calls from a web simulator. A ping request echoes its message back, a
 * task-definition notification is only logged, and a cloud-ready notification passes its flag to
 * the cache master. Numbered dispatchers decode each payload and forward it through the static
 * instance to the typed handler. The constructor registers those dispatchers once under a shared
 * lock, and the hosted-service hooks do nothing.
 */
using System.Text;
using amazon.lib;
using vim.AppOp;
using Scheduler.Proto;
using Scheduler.Proto.Web;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLin;
using Scheduler.Service.Cache;
using Scheduler.Library;

namespace Scheduler.Service.RpcServices;

using static DorviLin.RPC;

public class SchedulerWebSimulatorListenerImplementation : RpcService, IHostedService, ISchedulerWebSimulatorListener
{
    /// <summary>
    /// Throws if no instance is registered yet. Only the request dispatcher uses it; the action
    /// dispatchers read _instance directly.
    /// </summary>
    static SchedulerWebSimulatorListenerImplementation _nninstance => _instance ?? throw new NullReferenceException();
    
    readonly CacheMasterWorker _master;

    readonly ILogger<SchedulerWebSimulatorListenerImplementation> _logger;

    public SchedulerWebSimulatorListenerImplementation( ILogger<SchedulerWebSimulatorListenerImplementation> logger, CacheMasterWorker master )
    {
        _master = master;
        _logger = logger;

        Register();
    }
  
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
    
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Echoes with a prefix: message "x" yields "hello world x", and a null message gives "hello
    /// world " because concatenation treats null as empty.
    /// </summary>
    public Task<(Result, string)> RequestPingFromWeb( AppCommon @from, AppCommon to, Context context, string message )
    {
        return Task.FromResult( (Result.OK, "hello world " + message) );
    }

    public Task ActionNotifyAboutTaskDefinitionEvents( AppCommon from, AppCommon to, Ping message )
    {
        Log.Write( $"Пришло сообщение от симулятора веба о новом таск дефинишен ивенте" );

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Only the IsReady flag of the response reaches the cache master.
    /// </summary>
    public Task ActionNotifyAboutCloudReady(AppCommon from, AppCommon to, ReadyResponse message)
    {
        _master.OnNotifierReady(message.IsReady);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null payload decodes to null, the reply string is re-encoded to UTF-8, and a null reply
    /// becomes a null byte array.
    /// </summary>
    public async Task<(Result, byte[])> Request13247693143740043753( AppCommon app, AppCommon source, Context ctx, IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable )
    {
        string? message = bytes_arg != null ? Encoding.UTF8.GetString( bytes_arg ) : null;
        var (result, response) = await ((ISchedulerWebSimulatorListener)_nninstance).RequestPingFromWeb( app, source, ctx, message! ).ConfigureAwait( false );
        byte[]? responseBytes = response != null ? Encoding.UTF8.GetBytes( response ) : null;
        return (result, responseBytes!);
    }

    /// <summary>
    /// Action dispatchers return the handler's task instead of awaiting it, so the caller observes
    /// its completion and any exception.
    /// </summary>
    public Task Action2570434569793086347( AppCommon app, AppCommon source, byte[] bytes_arg )
    {
        Ping? message = null;
        if( bytes_arg != null )
            message = Ping.Deserialize( bytes_arg );

        return ((ISchedulerWebSimulatorListener)_instance).ActionNotifyAboutTaskDefinitionEvents( app, source, message! );
    }

    public Task Action5866051453294559743( AppCommon app, AppCommon source, byte[] bytes_arg )
    {
        ReadyResponse message = default!;
        if( bytes_arg != null )
            message = ReadyResponse.Deserialize( bytes_arg );

        return ((ISchedulerWebSimulatorListener)_instance).ActionNotifyAboutCloudReady( app, source, message );
    }
    
    /// <summary>
    /// Only the first call registers the one request dispatcher and the two action dispatchers
    /// under the shared Mutex; later calls return at the null check.
    /// </summary>
    public void Register()
    {
        if( _instance != null )
            return;
        
        lock( Mutex )
        {
            _instance = this;
            RPC.RegisterRequestService( 13247693143740043753ul, new RpcRequest( _instance.Request13247693143740043753 ) );
            RPC.RegisterActionService( 2570434569793086347ul, new RpcActionAsync( _instance.Action2570434569793086347 ) );
            RPC.RegisterActionService( 5866051453294559743ul, new RpcActionAsync( _instance.Action5866051453294559743 ) );
        }
    }
    
    /// <summary>
    /// Set once by Register. Every dispatcher routes through it, so the master of any later
    /// instance is never reached.
    /// </summary>
    static SchedulerWebSimulatorListenerImplementation _instance;
}
