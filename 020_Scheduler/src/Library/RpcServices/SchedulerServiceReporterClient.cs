/*
 * Encodes task progress and task finish reports as UTF-8 bytes and broadcasts each over the app's
 * RPC layer under its own fixed key and method name. A null string goes out as a null payload.
 */
using System.Text;


namespace Scheduler.Library.RpcServices;

public class SchedulerServiceReporterClient : DorviLin.RpcClient, ISchedulerServiceReporter
{
    public void ActionReportTaskProgress(DorviLin.AppCommon app, string? arg)
    {
        var bytes = arg == null ? null : Encoding.UTF8.GetBytes(arg);
        app.rpc.actionBroadcastT(1096142000488466195, bytes, "ActionReportTaskProgress");
    }

    public void ActionReportTaskFinish(DorviLin.AppCommon app, string? arg)
    {
        var bytes = arg == null ? null : Encoding.UTF8.GetBytes(arg);
        app.rpc.actionBroadcastT(11697967110159740681, bytes, "ActionReportTaskFinish");
    }
}
