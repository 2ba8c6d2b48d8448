/*
 * Extension methods that add task-specific properties to a statistic event builder and return the
 * same builder for chaining: model and folder counts for an export task, and clash option, count
 * and action for a clash detection task.
 */
using System.IO;
using System.Linq;
using amazon.lib;
using StatisticEvent = amazon.lib.StatisticEvent;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Export;

namespace Scheduler.Gui.Extensions;

public static class StatisticEventHelper
{
    public static StatisticEvent.StatisticEventBuilder WithImportTaskProperties(
        this StatisticEvent.StatisticEventBuilder builder,
        ExportTask task)
    {
        var models = task.ExportData.Models;
        var totalNumberOfFiles = models.Count;
        // Folders are counted as distinct directory paths, so models at A/x, A/y and B/z give
        // three models and two folders.
        var totalNumberOfFolders = models.Select(m => Path.GetDirectoryName(m.FilePath))
            .Distinct()
            .Count();

        builder.WithProperty("numberOfModels", totalNumberOfFiles)
            .WithProperty("numberOfFolders", totalNumberOfFolders);
        return builder;
    }

    public static StatisticEvent.StatisticEventBuilder WithClashDetectionTaskProperties(
        this StatisticEvent.StatisticEventBuilder builder,
        ClashDetectionTask cdTask)
    {
        // Labels win over tests when both are present; a null or empty list counts as absent, and
        // with neither no clashOption is added. Test counts are reported under the same
        // numberOfLabels key.
        if (cdTask.CdData.Labels?.Count > 0)
        {
            builder.WithProperty("clashOption", "Labels")
                .WithProperty("numberOfLabels", cdTask.CdData.Labels.Count);
        }
        else if (cdTask.CdData.Tests?.Count > 0)
        {
            builder.WithProperty("clashOption", "Tests")
                .WithProperty("numberOfLabels", cdTask.CdData.Tests.Count);
        }

        switch (cdTask.CdData.OperationType)
        {
            case Evvirel.Clashes.ClashDetectionOperation.ClashDetection:
                builder.WithProperty("clashAction", "CD");
                break;
            case Evvirel.Clashes.ClashDetectionOperation.ClashingDataSync:
                builder.WithProperty("clashAction", "SyncIT");
                break;
            case Evvirel.Clashes.ClashDetectionOperation.ClashDetectionAndClashingDataSync:
                builder.WithProperty("clashAction", "CD + SyncIT");
                break;
            // Any other operation type adds no clashAction.
            default:
                break;
        }

        return builder;
    }
}
