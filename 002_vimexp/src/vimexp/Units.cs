using System;
using vim;

namespace vimexp
{
    /// <summary>
    /// Custom units
    /// </summary>
    /// <param name="Linear">Linear units</param>
    /// <param name="Area">Area units</param>
    /// <param name="Volume">Volume units</param>
    public record CustomUnits(Units Linear, Units Area, Units Volume);

    public static class DefaultExportParams
    {
        /// <summary>
        /// Creates default export params for specific CAD version. Used for standalone export
        /// </summary>
        /// <param name="cadId">CAD id</param>
        /// <param name="project">Project for export</param>
        /// <param name="sceneExternalUuid">Desired scene external uuid for export</param>
        /// <param name="useNewScheduler">Use new worksets scheduled import (if available)</param>
        /// <returns>Default export params for specific CAD version</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when the CAD id is undefined</exception>
        public static ExportParams Create(HostApp.Id cadId, ralveto.Project project, string sceneExternalUuid,  bool useNewScheduler = true)
        {
            // Without a project only the per-application defaults are returned, with no persistent
            // options or line mode.
            var ep = Create(cadId, useNewScheduler);
            if (project == null)
            {
                return ep;
            }

            ep.persistent_options = project.Prj5_GetPersistentExportOptions (sceneExternalUuid);

            // New line export is enabled only for projects from version 5.13 or later and only for
            // applications whose plugin supports it.
            if (project.IsCreatedInVersionOrLater(ralveto.Project.Beldelin_13))
            {
                if (HostApp.IsPluginSupportNewLines(cadId))
                    ep.LinesExportMode = LinesExportMode.New;
            }

            return ep;
        }

        /// <summary>
        /// Creates default export params for specific CAD version. Used for standalone export
        /// Doesn't have default persistent options
        /// </summary>
        /// <param name="cadId">CAD id</param>
        /// <returns>Default export params for specific CAD version</returns>
        public static ExportParams CreateWithoutPersistent(HostApp.Id cadId) =>
            Create(cadId, project: null!, sceneExternalUuid: null!);

        private static ExportParams Create(HostApp.Id cadId, bool useNewScheduler)
        {
            // Undefined has no defaults to apply, so it is rejected before any flags are looked
            // up.
            if (cadId == HostApp.Id.Undefined)
                throw new ArgumentOutOfRangeException(nameof(cadId), "Please provide valid CadId");

            var ep = new ExportParams
            {
                model3d = true, // backward compatible (it is true by default on server)
                render_appearance = cadId == HostApp.Id.Sketchup, // default AND backward compatible
                sheets = HostApp.IsPluginSupportSheets(cadId), // default
                all_sheets = HostApp.IsPluginSupportSheets(cadId), // default
                sheet_format = HostApp.IsPluginSupportSheetsDwf(cadId) ? ExportParams.SheetFormat.Dwf : ExportParams.SheetFormat.Png, // default
                views = false, // default and backward compatible
                rooms = HostApp.IsPluginSupportRooms(cadId), // default
                areas = HostApp.IsPluginSupportAreas(cadId), // backward compatible
                grids = HostApp.IsPluginSupportGrids(cadId), // default
                lines = HostApp.IsPluginAlwaysExportLines(cadId),
                levels = true, // backward compatible
                overwrite_sheets_with_same_name = HostApp.IsPluginSupportSheets(cadId), // default
                rotationVector = new Vector3d(0.0, 0.0, 1.0),  // backward compatible 
                night_suppress_all_popups = cadId == HostApp.Id.CatiaV5, // backward compatible

                settings_dictionary = new System.Collections.Generic.Dictionary<string, string>(), // default
                file_descrip = new ObjectDescripData(), // default (empty)
                worksets_load_type = HostApp.IsCadUsingWorksets(cadId) && useNewScheduler ? 1 : 0, // 0 - none, 1 - default

                int_sheets = [],
                string_sheets = [],
                night_worksets = [],
                docs_sheets = [],
                int_sheets_doc_id = [],
                linkStates = []
            };

            // Applications whose plugin handles positioning keep the default positioning; among
            // the rest, only the listed ones get an explicit shared type.
            if (!HostApp.IsPluginSupportPositioning(cadId))
            {
                switch (cadId)
                {
                    //need only for a short time backward compatibility workaround(Prev 4.0 version need this)
                    //later always return null positioning on server for plugin that doesnt support positioning 
                    case HostApp.Id.Sketchup:
                    case HostApp.Id.Tekla:
                    case HostApp.Id.Ada:
                    case HostApp.Id.SpecLocation:
                    case HostApp.Id.TeklaPower:
                    case HostApp.Id.BimVision:
                        const vim.PositioningType positioningType = vim.PositioningType.Shared;
                        ep.positioning_type = positioningType;
                        // The name is set from the enum so that the two fields never disagree.
                        ep.positioning_name = positioningType.ToString();
                        break;
                    case HostApp.Id.Rizzip:
                        const vim.PositioningType spacePositioningType = vim.PositioningType.SpaceShared;
                        ep.positioning_type = spacePositioningType;
                        ep.positioning_name = spacePositioningType.ToString();
                        break;
                }
            }
            return ep;
        }

        // prevent not desired export parameters for CAD that is not currently supports it
        public static void Fix(HostApp.Id cadId, ExportParams ep)
        {
            // Only turns sheets off; it never enables them, and the related sheet settings are
            // left as they are.
            if (ep.sheets && !HostApp.IsPluginSupportSheets(cadId))
                ep.sheets = false;
        }
    }
}
