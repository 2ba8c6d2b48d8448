/*
 * Builds clash detection run statistics: common run fields, then label and test counts and a clash
 * option derived from them. The task-specific fields are skipped when the settings are not
 * ClashDetectionTaskData.
 */
using Scheduler.Library.Tasks;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Proto;

namespace Scheduler.Library.StatisticEvent.Builders;

public static class ClashDetectionStatisticsBuilder
{
    public static void Build(amazon.lib.StatisticEvent.StatisticEventBuilder builder, TaskRun taskRun,
        TaskRunStateEnum state)
    {
        // Add base statistics
        BaseStatisticsBuilder.AddCommonStats(builder, taskRun, state);

        if (taskRun.Settings is not ClashDetectionTaskData clashSettings)
            return;

        int labels = clashSettings.Labels?.Count ?? 0;
        if (labels != 0)
        {
            builder.WithNumberOfLabels(labels);
        }

        int tests = clashSettings.Tests?.Count ?? 0;
        if (tests != 0)
        {
            builder.WithNumberOfClashTests(tests);
        }

        // Labels take precedence. With 2 labels and 5 tests the option is Labels, with 0 labels
        // and 5 tests it is ClashTests, and with neither it is All.
        var option = labels != 0 ? "Labels" : tests != 0 ? "ClashTests" : "All";
        builder.WithClashOption(option);
        builder.WithClashAction(clashSettings.OperationType);
    }
}
