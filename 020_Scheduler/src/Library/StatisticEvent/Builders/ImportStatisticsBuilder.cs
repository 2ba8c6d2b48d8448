/*
 * Builds import run statistics, starting with the common run fields. When the first model has a
 * CAD id, it then adds the file type, model count and import-related export parameter fields,
 * followed by phase timings. A missing model or CAD id stops right after the common fields, so no
 * phase timings are added in that case.
 */
using Scheduler.Library.Tasks;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Proto;
using HostApp = vim.HostApp;

namespace Scheduler.Library.StatisticEvent.Builders;

public static class ImportStatisticsBuilder
{
    public static void Build(amazon.lib.StatisticEvent.StatisticEventBuilder builder, TaskRun taskRun,
        ITaskRunContext context, RuntimeResources runtime, TaskRunStateEnum state)
    {
        // Add base statistics
        BaseStatisticsBuilder.AddCommonStats(builder, taskRun, state);

        // Add import-specific statistics
        if (runtime.Settings.Models.FirstOrDefault()?.CadId is not { } cadId)
            return;

        builder.WithFileType(cadId);
        // The model count here comes from LinksMergeData, which the export builder reports as the
        // link count instead.
        builder.WithNumberOfModels(runtime.Settings.LinksMergeData.Count);

        var exportParams = runtime.MoveImportToViewerArgs.import_local.export_params;
        AddImportSpecificStats(builder, cadId, exportParams);

        // Add common phase timings
        BaseStatisticsBuilder.AddPhaseTimings(builder, context);
    }

    private static void AddImportSpecificStats(amazon.lib.StatisticEvent.StatisticEventBuilder builder, HostApp.Id cadId,
        vim.ExportParams exportParams)
    {
        if (HostApp.IsSupportEfHiResTextures(cadId))
        {
            const vim.ExportParams.ExportFlags efHiTexturesFlag = vim.ExportParams.ExportFlags.EF_HI_RES_TEXTURES;
            // The test is true only when every bit of EF_HI_RES_TEXTURES is set in exportFlags.
            var hiResTextures = (exportParams.exportFlags & efHiTexturesFlag) == efHiTexturesFlag;
            builder.WithFeHiTextures(hiResTextures);
        }

        if (HostApp.IsPluginSupportRenderAppearence(cadId))
        {
            builder.WithTextures(exportParams.render_appearance);
        }

        if (HostApp.IsPluginSupportPointCloud(cadId))
        {
            builder.WithPointClouds(exportParams.pointCloudDistance.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        }

        if (HostApp.IsPluginSupportOldLines(cadId) || HostApp.IsPluginSupportNewLines(cadId))
        {
            builder.WithLines(exportParams.lines);
            exportParams.settings_dictionary.TryGetValue("LINES_EXPORT_MODE", out var linesMode);
            builder.WithLinesMode(linesMode);
        }

        // No-changes is added only when force_export_ignore_skip_link is true, as in the NAVIS
        // settings routine.
        if (exportParams.force_export_ignore_skip_link)
        {
            builder.WithNoChanges(exportParams.force_export_ignore_skip_link);
        }
    }
}
