/*
 * Static tables that map export option values to display strings, each built once when the class
 * is first used. The point-cloud table takes its keys from PointCloudDistance and its names after
 * refreshing them from the registered units, so later changes to the units setting do not reach
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using SharedGui.Helpers;
using PellaTia;
using vim;

namespace SharedGui.Data
{
    public static class ExportSettingsData
    {
        public static Dictionary<double, string> PointCloudDistances { get; } = GetPointCloudDistances();

        private static Dictionary<double, string> GetPointCloudDistances()
        {
            // Must run first: until the names are built, GetName returns empty strings.
            PointCloudDistance.UpdateNames();

            return PointCloudDistance.Get()
                .Select(distance =>
                {
                    // The float cast followed by the nearest-index search maps each preset back to
                    // its own index, e.g. 0.05 to index 2, so each name matches its key.
                    var name = PointCloudDistance.GetName(
                        PointCloudDistance.GetClosestDistanceIndex((float) distance));
                    return new KeyValuePair<double, string>(distance, name);
                }).ToDictionary(p => p.Key, p => p.Value);
        }

        public static Dictionary<ExportParams.TriangQual, string> PerformanceTriangulationOptions { get; } =
            GetTriangulationPerformanceOptions();

        private static Dictionary<ExportParams.TriangQual, string> GetTriangulationPerformanceOptions()
        {
            return new Dictionary<ExportParams.TriangQual, string>
            {
                {ExportParams.TriangQual.HighQuality, Resources.HighqualityTriangulation},
                {ExportParams.TriangQual.Balanced, Resources.BalancedTriangulation},
                {ExportParams.TriangQual.HighPerformance, Resources.HighPerformanceTriangulation}
            };
        }

        public static Dictionary<ExportType, string> ExportModelTypeOptions { get; } = GetExportModelTypeOptions();

        private static Dictionary<ExportType, string> GetExportModelTypeOptions()
        {
            return new Dictionary<ExportType, string>
            {
                {ExportType.Direct, Resources.Direct_Export},
                {ExportType.VIA_IFC2X3, Resources.Export_via_IFC},
                {ExportType.VIA_IFC4, Resources.Export_via_IFC4}
            };
        }
    }
}
