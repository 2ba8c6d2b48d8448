/*
 * RPC actor contract for the cache master. Each request returns the RPC outcome beside the answer,
 * and CacheClientWorker uses the answer only when that outcome is Ok. Clients subscribe or
 * unsubscribe, ask whether the master is ready, and submit task definition and task run events to
 * apply. The remaining requests migrate old tasks to new ones, back up and restore tasks, delete
 * all new tasks and clear history after a date. One action reports an enqueued task run by name.
 */
using DorviLin;
using System.Threading.Tasks;
using vim.AppOp;
using amazon.lib;
using Void = amazon.lib.Void;
using Scheduler.Proto;

namespace Scheduler.Library.RpcServices;

[RpcActor]
public interface ICacheMaster
{
    /// <summary>
    /// Void arguments carry no data; callers pass default.
    /// </summary>
    Task<(RPC.Result result, ResultInfo resultInfo)> RequestSubscribeClient(AppCommon app, AppCommon target, Context ctx, Void p3);
    Task<(RPC.Result result, ResultInfo resultInfo)> RequestUnsubscribeClient(AppCommon app, AppCommon target, Context ctx, Void p3);
    
    Task<(RPC.Result result, ReadyResponse response)> RequestIsReadyAsync(AppCommon app, AppCommon target, Context ctx, Void p3);
    
    Task<(RPC.Result result, ResultInfo resultInfo)> RequestApplyTaskDefinitionEventAsync(AppCommon app, AppCommon target, Context ctx, TaskDefinitionEventArgs args);
    Task<(RPC.Result result, ResultInfo resultInfo)> RequestApplyTaskRunEventAsync(AppCommon app, AppCommon target, Context ctx, TaskRunEventArgs args);

    Task ActionNotifyTaskRunEnqueued(AppCommon from, string taskName);

    Task<(RPC.Result result, Void response)
            > RequestMigrateOldToNewTasks(AppCommon from, AppCommon to, Context context, Void p3 = default);
    Task<(RPC.Result result, RestoreTasksResponse response)
            > RequestRestoreOldTasksFromBackup(AppCommon from, AppCommon to, Context context, string pathToBackup);
    Task<(RPC.Result result, Void response)
            > RequestBackupOldTasks(AppCommon from, AppCommon to, Context context, string pathToBackup);
    Task<(RPC.Result result, Void response)
            > RequestBackupNewTasks(AppCommon from, AppCommon to, Context context, string pathToBackup);
    Task<(RPC.Result result, Void response)
            > RequestDeleteAllNewTasks(AppCommon from, AppCommon to, Context context, Void p3 = default);
    Task<(RPC.Result result, Void response)
            > RequestClearHistoryAfterDate(AppCommon from, AppCommon to, Context context, ClearHistoryArgs clearHistoryArgs);
}
