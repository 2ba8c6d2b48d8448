/*
 * Receives scheduler service broadcasts about task progress and task finish, and re-raises them as
 * TaskRun and TaskFinish events carrying the sender and the task name. Register stores the first
 * constructed instance in a static field and binds two numeric broadcast ids to byte-level
 * wrappers. Each wrapper decodes its payload as UTF-8, or passes null if the payload is null, and
 * forwards through that stored instance.
 */
using System;
using DorviLin;
using Scheduler.Library.RpcServices;

namespace Scheduler.Gui;

public class SchedulerServiceReporterListener : RpcService, ISchedulerServiceReporter
{
    private static SchedulerServiceReporterListener? _instance;

    /// <summary>
    /// Non-null view of _instance; it throws NullReferenceException if a broadcast arrives before
    /// any instance has registered.
    /// </summary>
    private static SchedulerServiceReporterListener _nninstance
    {
        get => _instance ?? throw new NullReferenceException();
    }

    public event TaskEventHandler? TaskRun;
    public event TaskEventHandler? TaskFinish;

    public SchedulerServiceReporterListener(SchedulerGuiMaster appMaster, ISchedulerService serviceClient)
    {
        Register();
    }

    public void ActionReportTaskProgress(AppCommon from, string taskName)
    {
        TaskRun?.Invoke(from, taskName);
    }

    public void ActionReportTaskFinish(AppCommon from, string taskName)
    {
        TaskFinish?.Invoke(from, taskName);
    }

    public void ActionBroadcast1096142000488466195(AppCommon source, byte[] bytes_arg)
    {
        string? cast_arg1 = null;
        if (bytes_arg != null)
            cast_arg1 = System.Text.Encoding.UTF8.GetString(bytes_arg);
        _nninstance.ActionReportTaskProgress(source, cast_arg1);
    }

    public void ActionBroadcast11697967110159740681(AppCommon source, byte[] bytes_arg)
    {
        string? cast_arg1 = null;
        if (bytes_arg != null)
            cast_arg1 = System.Text.Encoding.UTF8.GetString(bytes_arg);
        _nninstance.ActionReportTaskFinish(source, cast_arg1);
    }

    public void Register()
    {
        // Only the first instance registers; later instances return here, and broadcasts keep
        // routing to the first one's events.
        if (_instance != null)
            return;

        lock (Mutex)
        {
            _instance = this;

            // wrapper for "report_task_progress"
            RPC.RegisterActionBroadcastService(1096142000488466195ul, _instance.ActionBroadcast1096142000488466195);
            // wrapper for "report_task_finish"
            RPC.RegisterActionBroadcastService(11697967110159740681ul, _instance.ActionBroadcast11697967110159740681);
        }
    }
}
