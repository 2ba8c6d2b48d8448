/*
 * Builds the fixed catalogue of advanced options for each host application and the lookup from
 * host app id to its list. Each entry pairs a resource label and tooltip with a property on
 * ExportParams or on its persistent_options object. The lists are built once by static
 * initializers. ForceImportAdvancedOption is one shared instance placed in several lists, and
 * several ids map to the same list instance.
 */
using System.Collections.Generic;
using System.Reflection;
using PellaTia;
using vim;

namespace vimexp
{
    // We can not define them in Publish since we need to transfer Advanced options from import component.
    public static class AdvancedPublishOptions
    {
        /// <summary>
        /// Declared before the lists on purpose. Static initializers run in textual order, so
        /// moving this below a list that includes it would put null into that list.
        /// </summary>
        public static AdvancedPublishOption ForceImportAdvancedOption { get; } = new AdvancedPublishOption(
            Resources.OptionForceExport,
            Resources.OptionForceExport_Tooltip,
            typeof(ExportParams).GetProperty(nameof(ExportParams.force_export_ignore_skip_link))!,
            ep => ep
        );

        /// <summary>
        /// Holds the shared force-export option followed by one flag on persistent_options.
        /// </summary>
        public static readonly IReadOnlyList<AdvancedPublishOption> NavisworksImportAdvancedOptions = new[]
        {
            ForceImportAdvancedOption,
            new AdvancedPublishOption(
                Resources.NwOption_EvvirelIdForIFC,
                Resources.NwOption_EvvirelIdForIFC_Tooltip,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.nw_alternative_evvirelid_for_ifc))!,
                ep => ep.persistent_options)
        };

        /// <summary>
        /// Does not include the force-export option. It mixes bindings on persistent_options with
        /// one binding directly on ExportParams.
        /// </summary>
        public static readonly IReadOnlyList<AdvancedPublishOption> RevitImportAdvancedOptions = new[]
        {
            new AdvancedPublishOption(
                Resources.RvtWriteSubmeshesAsNodes,
                Resources.RvtWriteSubmeshesAsNodes_Tooltip,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.write_submeshes_as_nodes))!,
                ep => ep.persistent_options),
            new AdvancedPublishOption(
                Resources.RvtDoublePropsCompatibilityFormat,
                Resources.RvtDoublePropsCompatibilityFormat_Tooltip,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.rvt_double_props_version))!,
                ep => ep.persistent_options,
                new PersistentExportOptions.RvtDoublePropsVersionConverter(),
                true),
            new AdvancedPublishOption(
                Resources.RvtNoNestedLinkInstancing,
                Resources.RvtNoNestedLinkInstancing_Tooltip,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.rvt_no_nested_link_instancing))!,
                ep => ep.persistent_options),
            new AdvancedPublishOption(
                Resources.AutoCloseDialogs,
                Resources.AutoCloseDialogs_Tooltip,
                typeof(ExportParams).GetProperty(nameof(ExportParams.night_suppress_all_popups))!,
                ep => ep,
                schedulerOnly: true)
        };

        public static readonly IReadOnlyList<AdvancedPublishOption> RVMImportAdvancedOptions = new[]
        {
            ForceImportAdvancedOption,
            new AdvancedPublishOption(Resources.RVMWriteSubmeshesAsNodes, Resources.RVMWriteSubmeshesAsNodes_Tooltip,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.write_submeshes_as_nodes))!,
                ep => ep.persistent_options)
        };

        public static readonly IReadOnlyList<AdvancedPublishOption> AutoCADAdvancedOptions = new[]
        {
            new AdvancedPublishOption(Resources.AutoCADWriteSubmeshesAsNodes, Resources.AutoCADWriteSubmeshesAsNodes_Tooltip,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.write_submeshes_as_nodes))!,
                ep => ep.persistent_options)
        };

        public static readonly IReadOnlyList<AdvancedPublishOption> ArchiCADAdvancedOptions = new[]
        {
            new AdvancedPublishOption(Resources.ArchiCADExportUserPropertiesOnly, Resources.ArchiCADExportUserPropertiesOnly,
                typeof(PersistentExportOptions).GetProperty(nameof(PersistentExportOptions.archicad_export_user_properties_only))!,
                ep => ep.persistent_options)
        };

        /// <summary>
        /// Used by hosts whose only advanced option is forcing the export.
        /// </summary>
        public static readonly IReadOnlyList<AdvancedPublishOption> SkipImportAdvancedOptions = new[]
        {
            ForceImportAdvancedOption
        };

        /// <summary>
        /// Both Navisworks ids share one list instance. Ids missing here make the indexer throw
        /// KeyNotFoundException, so callers that may see other ids should use TryGetValue.
        /// </summary>
        public static readonly IReadOnlyDictionary<HostApp.Id, IReadOnlyList<AdvancedPublishOption>> AdvancedImportOptionsByHostAppId = new Dictionary<HostApp.Id, IReadOnlyList<AdvancedPublishOption>>()
        {
            { HostApp.Id.Navisworks, NavisworksImportAdvancedOptions },
            { HostApp.Id.NavisworksWorker, NavisworksImportAdvancedOptions },
            { HostApp.Id.REVIT, RevitImportAdvancedOptions },
            { HostApp.Id.RVM, RVMImportAdvancedOptions },
            { HostApp.Id.AutoCAD, AutoCADAdvancedOptions },
            { HostApp.Id.Archicad, ArchiCADAdvancedOptions },
            { HostApp.Id.PROCADPRO, SkipImportAdvancedOptions },
            { HostApp.Id.CatiaLegacy, SkipImportAdvancedOptions },
            { HostApp.Id.DDLT, SkipImportAdvancedOptions },
            { HostApp.Id.Solidworks, SkipImportAdvancedOptions },
            { HostApp.Id.StandAlone, SkipImportAdvancedOptions },
            { HostApp.Id.VectorworksNative, SkipImportAdvancedOptions }
        };
    }
}
