/*
 * Adds fields shared by the per-task statistic builders. AddCommonStats records run status,
 * trigger, queue delay and duration from the TaskRun. AddPhaseTimings records per-phase timings
 * and user-facing error messages from the run context. The export, import and clash detection
 * builders call AddCommonStats, and only the export and import builders call AddPhaseTimings,
 * after their own fields.
 */
using Scheduler.Library.Tasks;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Proto;
using ralveto.DataModels;

namespace Scheduler.Library.StatisticEvent.Builders;

internal static class BaseStatisticsBuilder
{
    public static void AddCommonStats(amazon.lib.StatisticEvent.StatisticEventBuilder builder, TaskRun taskRun,
        TaskRunStateEnum state)
    {
        // Status and timing info
        builder.WithTrigger(taskRun.TriggerKind).WithTimeInQueue(taskRun.ActualDelay).WithStatus(state);

        if (taskRun.Duration.HasValue)
        {
            // Milliseconds are truncated to a whole number before the float cast, so 1234.7 ms is
            // recorded as 1234. A run without a Duration gets no duration field at all.
            builder.WithDuration((float)(long)taskRun.Duration.Value.TotalMilliseconds);
        }
    }

    public static void AddPhaseTimings(amazon.lib.StatisticEvent.StatisticEventBuilder builder, ITaskRunContext context)
    {
        // Common timing metrics
        var cadLoadingTime = context.Stats.CadLoadingPhaseEnd - context.Stats.CadLoadingPhaseStart;
        builder.WithCadLoadingTime(cadLoadingTime);

        var commitPhaseStartTime = context.Stats.CommitPhaseEnd - context.Stats.CommitPhaseStart;
        builder.WithCommitTime(commitPhaseStartTime);

        var exportPhaseTime = context.Stats.ExportPhaseEnd - context.Stats.ExportPhaseStart;
        builder.WithExportTime(exportPhaseTime);

        var importPhaseTime = context.Stats.ImportPhaseEnd - context.Stats.ImportPhaseStart;
        builder.WithImportTime(importPhaseTime);

        var launchSceneTime = context.Stats.LaunchSceneProcessorPhaseEnd - context.Stats.LaunchSceneProcessorPhaseStart;
        builder.WithLaunchSceneProcessorTime(launchSceneTime);

        var mergeScenesPhaseTime = context.Stats.MergeScenesPhaseEnd - context.Stats.MergeScenesPhaseStart;
        builder.WithMergeScenesTime(mergeScenesPhaseTime);

        var moveToviewerTime = context.Stats.MoveImportToViewerPhaseEnd - context.Stats.MoveImportToViewerPhaseStart;
        builder.WithMoveImportToViewerTime(moveToviewerTime);

        var updatePhaseTime = context.Stats.UpdatePhaseEnd - context.Stats.UpdatePhaseStart;
        builder.WithUpdateTime(updatePhaseTime);
        
        // Error if any
        var errorMessages = context.UserMessages.Select(m => m.Message.Value).ToList(); 
        builder.WithError(errorMessages);
    }
}
