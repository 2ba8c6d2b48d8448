/*
 * Builds export run statistics from the first configured model: common run fields, the CAD, export
 * parameter fields, then phase timings. HostApp capability checks decide which export parameter
 * fields exist for a given CAD id. Several fields appear only when their parent option is on, such
 * as the 3D model details and the sheet details. With no model nothing is added at all, not even
 * the common fields. With null export params the export-specific part is skipped, but phase
 * timings are still added.
 */
using Scheduler.Library.Tasks;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Proto;
using vim;
using HostApp = vim.HostApp;

namespace Scheduler.Library.StatisticEvent.Builders;

public static class ExportStatisticsBuilder
{
    public static void Build(amazon.lib.StatisticEvent.StatisticEventBuilder builder, TaskRun taskRun,
        ITaskRunContext context, RuntimeResources runtime, TaskRunStateEnum state)
    {
        // Only the first model is described; any further models do not affect the CAD fields.
        var model = runtime.Settings.Models.FirstOrDefault();
        if (model is null)
            return;

        // Add base statistics
        BaseStatisticsBuilder.AddCommonStats(builder, taskRun, state);

        // Add export-specific statistics
        builder.WithCad(model.CadPublicId);
        AddExportSpecificStats(builder, model.CadId, runtime);

        // Add common phase timings
        BaseStatisticsBuilder.AddPhaseTimings(builder, context);
    }

    private static void AddExportSpecificStats(amazon.lib.StatisticEvent.StatisticEventBuilder builder, HostApp.Id cadId,
        RuntimeResources runtime)
    {
        // export_params is reached through MoveImportToViewerArgs.import_local, so both must be
        // non-null here even though export_params itself may be null.
        var exportParams = runtime.MoveImportToViewerArgs.import_local.export_params;
        if (exportParams is null)
            return;

        // Add worksets info for supported CADs
        AddWorksetsInfo(builder, cadId, exportParams);

        // Add model publishing info
        AddModelPublishingInfo(builder, cadId, exportParams);

        // Add sheets info if supported
        AddSheetsInfo(builder, cadId, exportParams);

        // Add link info for supported CADs
        builder.WithNumberOfLinks(runtime.Settings.LinksMergeData.Count);

        // Add model info for supported CADs
        if (HostApp.IsSupportSelect3dModels(cadId))
        {
            // The model count is the number of link states, while the link count above comes from
            // LinksMergeData.
            builder.WithNumberOfModels(exportParams.linkStates.Count);
        }

        builder.AddAdvancedSettings(cadId, exportParams);
    }

    private static void AddWorksetsInfo(amazon.lib.StatisticEvent.StatisticEventBuilder builder, HostApp.Id cadId,
        ExportParams exportParams)
    {
        if (!HostApp.IsCadUsingWorksets(cadId))
            return;

        // worksets_load_type is an int compared against cast WorksetsLoadType values; any other
        // value reports All.
        var worksetOption = exportParams.worksets_load_type switch
        {
            (int)WorksetsLoadType.FromRevision => "Previous",
            (int)WorksetsLoadType.OnlySelected => "Selected",
            (int)WorksetsLoadType.Except => "ExceptSelected",
            _ => "All"
        };
        builder.WithWorksetsOption(worksetOption);
    }

    private static void AddModelPublishingInfo(amazon.lib.StatisticEvent.StatisticEventBuilder builder, HostApp.Id cadId,
        ExportParams exportParams)
    {
        var publish3DModel = exportParams.model3d;
        // Publish3DModel is always recorded. The feature fields below appear only when it is true
        // and the CAD passes the matching capability check.
        builder.WithPublish3DModel(publish3DModel);

        if (!publish3DModel)
            return;

        if (HostApp.IsPluginSupportViewpoints(cadId))
        {
            builder.WithViewpoints(exportParams.views);
        }

        if (HostApp.IsPluginSupportRenderAppearence(cadId))
        {
            builder.WithTextures(exportParams.render_appearance);
        }

        if (HostApp.IsPluginSupportGrids(cadId))
        {
            builder.WithGrids(exportParams.grids);
        }

        if (HostApp.IsPluginSupportRooms(cadId))
        {
            builder.WithRooms(exportParams.rooms);
        }

        if (HostApp.IsPluginSupportAreas(cadId))
        {
            builder.WithAreas(exportParams.areas);
        }

        if (HostApp.IsPluginSupportPointCloud(cadId))
        {
            // Invariant culture keeps a dot as the decimal separator whatever the machine locale,
            // so 0.5 is written as 0.5 rather than 0,5.
            builder.WithPointClouds(exportParams.pointCloudDistance.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        }

        if (HostApp.IsPluginSupportOldLines(cadId) || HostApp.IsPluginSupportNewLines(cadId))
        {
            builder.WithLines(exportParams.lines);
            // If LINES_EXPORT_MODE is absent, TryGetValue leaves linesMode at its default value,
            // which is still passed on.
            exportParams.settings_dictionary.TryGetValue("LINES_EXPORT_MODE", out var linesMode);
            builder.WithLinesMode(linesMode);
        }
    }

    private static void AddSheetsInfo(amazon.lib.StatisticEvent.StatisticEventBuilder builder, HostApp.Id cadId,
        ExportParams exportParams)
    {
        if (!HostApp.IsPluginSupportSheets(cadId))
            return;

        var publishSheets = exportParams.sheets;
        // Sheet publishing and the sheet count are recorded even when sheets are off; the detail
        // fields after the return need sheets enabled.
        builder.WithPublishSheets(publishSheets);

        var sheetCount = GetSheetCount(cadId, exportParams);
        builder.WithNumberOfSheets(sheetCount);

        if (!publishSheets)
            return;

        if (HostApp.IsSheetsSupportCategory(cadId))
        {
            // A null sheetGroup passes null for both the sheet-set flag and the group name.
            builder.WithSheetSet(exportParams.sheetGroup?.IsSheetSet);
            builder.WithGroupBy(exportParams.sheetGroup?.name);
        }

        if (HostApp.IsSheetsSupportProceedLinkedDocuments(cadId))
        {
            builder.WithLinkedFiles(exportParams.sheets_from_linked_docs);
        }

        if (HostApp.IsSheetsSupportMultithreadedExport(cadId))
        {
            builder.WithParallelPublish(exportParams.multithreaded_export);
        }

        if (HostApp.IsSheetsSupportExportSheetCoordinatesOnly(cadId))
        {
            builder.WithCoordinatesOnly(exportParams.HasExportFlag(ExportParams.ExportFlags.SHEETS_COORDINATES_ONLY)
                .ToString());
        }

        if (HostApp.IsSheetsSupportExportFormat(cadId))
        {
            const ExportParams.ExportFlags mask = ExportParams.ExportFlags.SHEETS_FORMAT_PDF |
                                                  ExportParams.ExportFlags.SHEETS_FORMAT_DWFX |
                                                  ExportParams.ExportFlags.SHEETS_FORMAT_BOTH;
            // Masking with the three format flags drops every other export flag before the value
            // is turned into text.
            builder.WithPublishMethod((exportParams.exportFlags & mask).ToString());
        }

        if (HostApp.IsSheetsSupportMatch(cadId))
        {
            builder.WithMatchingBy(exportParams.sheet_matching_type);
        }
    }

    private static int GetSheetCount(HostApp.Id cadId, ExportParams exportParams)
    {
        // REVIT and RVT count integer sheets; AUTOCAD sums both lists; ARCHI, IFC, IFC2x3, NWD and
        // DWG count string sheets; other ids report 0. A null list counts as 0, so AUTOCAD with 3
        // int and 2 string sheets gives 5.
        return cadId switch
        {
            HostApp.Id.REVIT or
                HostApp.Id.RVT => exportParams.int_sheets?.Count ?? 0,
            HostApp.Id.AUTOCAD => (exportParams.int_sheets?.Count ?? 0) + (exportParams.string_sheets?.Count ?? 0),
            HostApp.Id.ARCHI or
                HostApp.Id.IFC or
                HostApp.Id.IFC2x3 or
                HostApp.Id.NWD or
                HostApp.Id.DWG => exportParams.string_sheets?.Count ?? 0,
            _ => 0
        };
    }
}
