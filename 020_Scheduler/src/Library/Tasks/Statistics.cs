/*
 * Reports task-run telemetry through Statistic.Add. One event is sent when a run starts, tagged
 * with its task type, and one when it ends, with its payload filled by a builder chosen by task
 * type. Both methods catch and log any exception, so a reporting failure never propagates to the
 * code that runs the task.
 */
using System;
using amazon.lib;
using amazon.lib.StatisticEvent;
using Scheduler.Library.Tasks.Export;
using Scheduler.Proto;
using vim;

namespace Scheduler.Library.Tasks;

public static class Statistics
{
    public static void ExecutedTaskStarted(TaskRun taskRun)
    {
        try
        {
            Statistic.Add(StatActionType.SchedulerTaskExecuted, builder =>
            {
                builder.WithProperty("taskType", taskRun.TaskType);
            });
        }
        catch (Exception e)
        {
            Log.Write("Add statistic failed: ExecutedTaskStarted");
            Log.Write(e);
        }
    }
    
    /// <summary>
    /// The runtime argument may be null and is passed unchanged to the export and import builders.
    /// </summary>
    public static void ExecuteTaskEnded(
        TaskRun taskRun,
        Library.Tasks.RunContext.ITaskRunContext context,
        TaskRunStateEnum state,
        RuntimeResources? runtime = null)
    {
        try
        {
            // Only Export, Import and ClashDetection produce an end event; any other task type is
            // skipped without logging.
            switch (taskRun.TaskType)
            {
                case TaskType.Export:
                    Statistic.Add(StatActionType.SchedulerExportTask, builder => Library.StatisticEvent.Builders.ExportStatisticsBuilder.Build(builder, taskRun, context, runtime, state));
                    break;
                case TaskType.Import:
                    Statistic.Add(StatActionType.SchedulerImportTask, builder => Library.StatisticEvent.Builders.ImportStatisticsBuilder.Build(builder, taskRun, context, runtime, state));
                    break;
                case TaskType.ClashDetection:
                    // The clash-detection builder receives neither the run context nor runtime
                    // resources.
                    Statistic.Add(StatActionType.SchedulerClashDetectionTask, builder => Library.StatisticEvent.Builders.ClashDetectionStatisticsBuilder.Build(builder, taskRun, state));
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Write("Add statistic failed: ExecuteTaskEnded");
            Log.Write(e);
        }
    }
}
