/*
 * Adds CAD-specific export option fields to a statistic event, picking a per-tool routine by
 * HostApp.Id. NAVIS and NAVIS2024 share one routine, and any id not listed in the switch adds
 * nothing. Most routines read boolean options and add a field only when the option is true. As a
 * result, a false option and a missing one look the same in the event.
 */
using Scheduler.Library.Tasks.Export;
using vim;
using ralveto.DataModels;
using HostApp = vim.HostApp;

namespace Scheduler.Library.StatisticEvent.Builders;

internal static class CadAdvancedSettingsBuilder
{
    public static void AddAdvancedSettings(this amazon.lib.StatisticEvent.StatisticEventBuilder builder,
        HostApp.Id cadId, ExportParams exportParams)
    {
        switch (cadId)
        {
            case HostApp.Id.REVIT:
                AddRevitSettings(builder, exportParams);
                break;
            case HostApp.Id.NAVIS or HostApp.Id.NAVIS2024:
                AddNavisworksSettings(builder, exportParams);
                break;
            case HostApp.Id.AUTOCAD:
                AddAutoCadSettings(builder, exportParams);
                break;
            case HostApp.Id.ARCHI:
                AddArchiCadSettings(builder, exportParams);
                break;
            case HostApp.Id.RVM5:
                AddRvmSettings(builder, exportParams);
                break;
        }
    }

    private static void AddRevitSettings(amazon.lib.StatisticEvent.StatisticEventBuilder builder,
        ExportParams exportParams)
    {
        PersistentExportOptions options = exportParams.persistent_options;
        // Revit returns early when the persistent options are missing, while the other tools skip
        // only the flags read from them.
        if (options == null)
            return;

        // Only true flags are added, so each With call in this block receives true.
        if (options.write_submeshes_as_nodes)
        {
            builder.WithObjectParts(options.write_submeshes_as_nodes);
        }

        // A nonzero rvt_double_props_version is reported as the boolean true; the version number
        // itself is not recorded.
        if (options.rvt_double_props_version != 0)
        {
            builder.WithCompatibilityMode(options.rvt_double_props_version != 0);
        }

        if (options.rvt_no_nested_link_instancing)
        {
            builder.WithDuplicateNestedLinks(options.rvt_no_nested_link_instancing);
        }

        if (exportParams.night_suppress_all_popups)
        {
            builder.WithErrorsSuppression(exportParams.night_suppress_all_popups);
        }

        // Unlisted RevitLinksSetting values map to an empty string, and WithMissingLinks is still
        // called for them.
        var skipSetting = exportParams.RevitLinksSkipSetting switch
        {
            RevitLinksSetting.Skip => "Skip",
            RevitLinksSetting.PartiallyFail => "PartiallyFail",
            RevitLinksSetting.Fail => "Fail",
            _ => string.Empty
        };
        builder.WithMissingLinks(skipSetting);

        // The language field appears only when the settings dictionary holds the
        // REVIT_LANGUAGE_CODE key.
        if (exportParams.settings_dictionary.TryGetValue("REVIT_LANGUAGE_CODE", out var languageCode))
        {
            builder.WithRevitLanguage(languageCode);
        }
    }

    private static void AddNavisworksSettings(amazon.lib.StatisticEvent.StatisticEventBuilder builder,
        ExportParams exportParams)
    {
        PersistentExportOptions options = exportParams.persistent_options;

        if (exportParams.force_export_ignore_skip_link)
        {
            builder.WithNoChanges(exportParams.force_export_ignore_skip_link);
        }

        if (options != null && options.nw_alternative_evvirelid_for_ifc)
        {
            builder.WithIfcGuid(options.nw_alternative_evvirelid_for_ifc);
        }

        // The license field is added on every NAVIS run, whatever night_license holds.
        builder.WithNavisLicense(exportParams.night_license);
    }

    private static void AddAutoCadSettings(amazon.lib.StatisticEvent.StatisticEventBuilder builder,
        ExportParams exportParams)
    {
        var options = exportParams.persistent_options;
        // AUTOCAD records write_submeshes_as_nodes under the block-reference field, while REVIT
        // and RVM5 record the same option as object parts.
        if (options != null && options.write_submeshes_as_nodes)
        {
            builder.WithBlockReference(options.write_submeshes_as_nodes);
        }
    }

    private static void AddArchiCadSettings(amazon.lib.StatisticEvent.StatisticEventBuilder builder,
        ExportParams exportParams)
    {
        var options = exportParams.persistent_options;
        if (options != null && options.archicad_export_user_properties_only)
        {
            builder.WithBlockReference(options.archicad_export_user_properties_only);
        }
    }

    private static void AddRvmSettings(amazon.lib.StatisticEvent.StatisticEventBuilder builder,
        ExportParams exportParams)
    {
        var options = exportParams.persistent_options;
        if (options != null && options.write_submeshes_as_nodes)
        {
            builder.WithObjectParts(options.write_submeshes_as_nodes);
        }
    }
}
