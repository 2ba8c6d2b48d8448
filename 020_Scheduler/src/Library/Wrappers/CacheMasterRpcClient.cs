/*
 * Gives callers a typed handle for asking the running scheduler service to back up, migrate,
 * restore and delete cached tasks and to clear history over RPC. FindService must be called first.
 * It picks the connected service app and pairs it with the ICacheMaster client, and the private
 * constructor offers no other way to build an instance. Each request method forwards its
 * arguments, passing the stored app as both of the first two RPC arguments. It returns the
 * (Result, response) tuple unchanged, so callers check Result themselves.
 */
using amazon.lib;
using Void = amazon.lib.Void;
using DorviLin;
using Scheduler.Library.RpcServices;
using Scheduler.Proto;
using vim.AppOp;
using static DorviLin.RPC;
using Result = DorviLin.RPC.Result;

namespace Scheduler.Library.Wrappers;

public class CacheMasterRpcClient
{
    public static CacheMasterRpcClient? FindService()
    {
        // An app qualifies only if its config type is SchedulerService and it is currently
        // connected; if several match, FindApp decides which one comes back.
        var schedulerService = ServiceClient.Singleton.FindApp(
            app => app.config.type == AppType.SchedulerService && app.IsConnected
        );
        // This returns null instead of throwing, so every caller must check the result before
        // sending requests.
        if (schedulerService is null)
        {
            Log.Write("Cannot find running Scheduler.Service");
            return null;
        }
        var rpcClient = DorviLin.RPC.GetClient<ICacheMaster>();
        return new CacheMasterRpcClient(schedulerService, rpcClient);
    }

    private readonly ICacheMaster _rpcClient;
    private readonly AppCommon _schedulerService;

    private CacheMasterRpcClient(AppCommon schedulerService, ICacheMaster rpcClient)
    {
        _schedulerService = schedulerService;
        _rpcClient = rpcClient;
    }
    
    public Task<(Result result, Void response )> RequestBackupOldTasks(Context context, string path) => _rpcClient.RequestBackupOldTasks(_schedulerService, _schedulerService, context, path);

    public Task<(Result result, Void response)> RequestBackupNewTasks(Context context, string path) => _rpcClient.RequestBackupNewTasks(_schedulerService, _schedulerService, context, path);

    public Task<(Result result, Void response)> RequestMigrateOldToNewTasks(Context context) => _rpcClient.RequestMigrateOldToNewTasks(_schedulerService, _schedulerService, context);

    public Task<(Result result, RestoreTasksResponse response)> RequestRestoreOldTasksFromBackup(Context context, string path) => _rpcClient.RequestRestoreOldTasksFromBackup(_schedulerService, _schedulerService, context, path);

    public Task<(Result result, Void response)> RequestDeleteAllNewTasks(Context context) =>
        _rpcClient.RequestDeleteAllNewTasks(_schedulerService, _schedulerService, context);

    public Task<(Result result, Void response)> RequestClearHistoryAfterDate(
        Context context,
        ClearHistoryArgs clearHistoryArgs
    ) =>
        _rpcClient.RequestClearHistoryAfterDate(_schedulerService,
            _schedulerService, context,
            clearHistoryArgs
        );
}
