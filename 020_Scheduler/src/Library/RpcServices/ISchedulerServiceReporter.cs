/*
 * RPC actor contract for one-way reports of task progress and finish, by task name.
 */
using DorviLin;

namespace Scheduler.Library.RpcServices;

[RpcActor]
public interface ISchedulerServiceReporter
{
    void ActionReportTaskProgress(AppCommon from, string taskName);
    void ActionReportTaskFinish(AppCommon from, string taskName);
}
