/*
 * Turns a host's capabilities into Visibility values that show or collapse parts of the export
 * settings UI. GetByHost is the only way to create one, and private setters keep the values fixed
 * after that. Most flags come straight from one HostApp query each; the IFC flag can be overridden
 * from object description data, and the line controls are derived from three queries together.
 */
using System.Windows;
using vim;

namespace SharedGui.Helpers
{
    public class VisualSettings
    {
        /// <summary>
        /// Every property here is a Visibility, including those whose names lack that suffix.
        /// </summary>
        public Visibility SheetsBlockVisibility { get; private set; }
        public Visibility OptionsSelect3dModels { get; private set; }
        public Visibility PointCloudBlockVisibility { get; private set; }
        public Visibility ViewpointsCheckBoxVisibility { get; private set; }
        public Visibility TexturesCheckBoxVisibility { get; private set; }
        public Visibility GridsCheckBoxVisibility { get; private set; }
        public Visibility RoomsCheckBoxVisibility { get; private set; }
        public Visibility AreasCheckBoxVisibility { get; private set; }
        public Visibility LinesCheckBoxVisibility { get; private set; }
        public Visibility LinesRadioGroupVisibility { get; private set; }
        public Visibility CurveTriangulationBlockVisibility { get; private set; }
        public Visibility UserPropertiesCheckBoxVisibility { get; private set; }
        public Visibility ExportModelViaIfc { get; private set; }
        public Visibility AdditionalPropertySets { get; private set; }
        public Visibility RevitLanguageBlockVisibility { get; private set; }
        public Visibility LinesBlockVisibility { get; private set; }

        private VisualSettings()
        {
        }

        /// <summary>
        /// objectDescripData is optional; without it, or for hosts other than HostApp.Id.Revit, the
        /// IFC flag comes only from HostApp.
        /// </summary>
        public static VisualSettings GetByHost(HostApp.Id hostId, ObjectDescripData objectDescripData = null)
        {
            var exportByIfc = HostApp.IsPluginSupportExportViaIFC(hostId);
            if (objectDescripData != null && hostId == HostApp.Id.Revit)
            {
                var isExportViaIfc = objectDescripData.GetDesc("IFC_EXPORT_SUPPORT");
                // A present but unparsable IFC_EXPORT_SUPPORT value makes TryParse set exportByIfc
                // to false, hiding the IFC option.
                if (isExportViaIfc != null)
                    bool.TryParse(isExportViaIfc, out exportByIfc);
            }

            #region Lines

            var alwaysExportLines = HostApp.IsPluginAlwaysExportLines(hostId);
            var supportOldLines = HostApp.IsPluginSupportOldLines(hostId);
            var supportNewLines = HostApp.IsPluginSupportNewLines(hostId);
            // The checkbox appears only when lines are optional and at least one line kind is
            // supported; the radio group needs both kinds. Example: a host that always exports
            // lines and supports both kinds shows the radio group and the block but not the
            // checkbox.
            var showCheckBox = !alwaysExportLines && (supportOldLines || supportNewLines);
            var showRadioGroup = supportOldLines && supportNewLines;
            // The block shows whenever either control inside it does.
            var showBlock = showRadioGroup | showCheckBox;

            #endregion

            return new VisualSettings
            {
                OptionsSelect3dModels = GetVisibility(HostApp.IsSupportSelect3dModels(hostId)),
                SheetsBlockVisibility = GetVisibility(HostApp.IsPluginSupportSheets(hostId)),
                PointCloudBlockVisibility = GetVisibility(HostApp.IsPluginSupportPointCloud(hostId)),
                CurveTriangulationBlockVisibility = GetVisibility(HostApp.IsPluginSupporTriangulationQuality(hostId)),
                ViewpointsCheckBoxVisibility = GetVisibility(HostApp.IsPluginSupportViewpoints(hostId)),
                TexturesCheckBoxVisibility = GetVisibility(HostApp.IsPluginSupportRenderAppearence(hostId)),
                GridsCheckBoxVisibility = GetVisibility(HostApp.IsPluginSupportGrids(hostId)),
                RoomsCheckBoxVisibility = GetVisibility(HostApp.IsPluginSupportRooms(hostId)),
                AreasCheckBoxVisibility = GetVisibility(HostApp.IsPluginSupportAreas(hostId)),
                LinesBlockVisibility = GetVisibility(showBlock),
                LinesCheckBoxVisibility = GetVisibility(showCheckBox),
                LinesRadioGroupVisibility = GetVisibility(showRadioGroup),
                UserPropertiesCheckBoxVisibility = GetVisibility(HostApp.IsPluginSupportUserProperties(hostId)),
                ExportModelViaIfc = GetVisibility(exportByIfc),
                AdditionalPropertySets = GetVisibility(HostApp.IsPluginSupportAdditionalPropertySets(hostId)),
                RevitLanguageBlockVisibility = GetVisibility(HostApp.IsPluginSupportLanguages(hostId))
            };
        }

        /// <summary>
        /// Collapsed rather than Hidden, so hidden parts take no layout space.
        /// </summary>
        private static Visibility GetVisibility(bool isVisible)
        {
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
