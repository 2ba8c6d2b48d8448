/*
 * Six point-cloud spacing presets, ordered from finest to coarsest, whose list position is the
 * index every lookup here uses. Callers read spacings in feet, snap a spacing to the nearest
 * preset or its index, and fetch display names. Names are cached by UpdateNames from the
 * linear-units registry value, so GetName returns empty strings until it has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using PellaTia;
using vim;

namespace SharedGui.Helpers
{
    public static class PointCloudDistance
    {
        /// <summary>
        /// Index of HighQuality, returned when no preset is within 1000 feet of the input.
        /// </summary>
        public const int DefaultIndex = 1;
        private static readonly LocalizedPointCloud BestQuality = new LocalizedPointCloud
        {
            Title = nameof(BestQuality), LocalizationTitle = Resources.ExportOptions_PointCloudQuality_BestQuality, Feets = 0.01, Millimeters = 3
        };
        private static readonly LocalizedPointCloud HighQuality = new LocalizedPointCloud
        {
            Title = nameof(HighQuality), LocalizationTitle = Resources.ExportOptions_PointCloudQuality_HighQuality, Feets = 0.02, Millimeters = 6
        };
        private static readonly LocalizedPointCloud GoodQuality = new LocalizedPointCloud
        {
            Title = nameof(GoodQuality), LocalizationTitle = Resources.ExportOptions_PointCloudQuality_GoodQuality, Feets = 0.05, Millimeters = 15
        };
        private static readonly LocalizedPointCloud Normal = new LocalizedPointCloud
        {
            Title = nameof(Normal), LocalizationTitle = Resources.ExportOptions_PointCloudQuality_Normal, Feets = 0.1, Millimeters = 30
        };
        private static readonly LocalizedPointCloud HighPerformance = new LocalizedPointCloud
        {
            Title = nameof(HighPerformance), LocalizationTitle = Resources.ExportOptions_PointCloudQuality_HighPerformance, Feets = 0.2, Millimeters = 60
        };
        private static readonly LocalizedPointCloud BestPerformance = new LocalizedPointCloud
        {
            Title = nameof(BestPerformance), LocalizationTitle = Resources.ExportOptions_PointCloudQuality_BestPerformance, Feets = 0.5, Millimeters = 150
        };

        /// <summary>
        /// Order here fixes the indices and matches the order of the cached names.
        /// </summary>
        private static List<LocalizedPointCloud> Distances { get; } = new()
        {
            BestQuality,
            HighQuality,
            GoodQuality,
            Normal,
            HighPerformance,
            BestPerformance
        };

        private static string[] MakePointCloudNames(Units units)
        {
            return Distances.Select(d => d.GetLocalized(units)).ToArray();
        }

        private static string[] CurrentPointCloudNames { get; set; }

        public static IEnumerable<double> Get()
        {
            return Distances.Select(a => a.Feets);
        }
        
        public static void UpdateNames()
        {
            var unit = Register.GetIntRegistryValue(Register.LinearUnitsKey);
            // Registry values 0 and 3 select imperial, 1 and 2 metric, anything else imperial too;
            // a missing key reads as 0.
            var linearUnits = unit switch
            {
                0 or 3 => Units.IMPERIAL,
                1 or 2 => Units.METRIC,
                _ => Units.IMPERIAL
            };
            CurrentPointCloudNames = MakePointCloudNames(linearUnits);
        }

        /// <summary>
        /// Same nearest-preset search, returning the preset's feet value rather than its index.
        /// </summary>
        public static float GetClosestDistance(float pointCloudMinSpacing)
        {
            return GetByIndex(GetClosestDistanceIndex(pointCloudMinSpacing));
        }

        public static string GetName(int index)
        {
            // Null before UpdateNames, giving an empty name; an index outside 0 to 5 still throws
            // once names exist.
            return CurrentPointCloudNames?[index] ?? "";
        }

        public static float GetByIndex(int index)
        {
            if (index >= 0 && index < Distances.Count)
                return (float) Distances[index].Feets;
            
            // An invalid index is logged and answered with the 0.02 feet spacing instead of
            // throwing.
            Log.Warning($"{nameof(PointCloudDistance)}.{nameof(GetByIndex)} : invalid index {index}");
            return 0.02f; // HighQuality
        }

        /// <summary>
        /// Linear scan for the smallest absolute difference in feet; the strict comparison keeps
        /// the earlier preset on a tie. Example: 0.04 gives differences 0.03, 0.02, 0.01, 0.06 and
        /// more, so index 2.
        /// </summary>
        public static int GetClosestDistanceIndex(float pointCloudMinSpacing)
        {
            var closestIndex = DefaultIndex;
            var minDiff = 1000.0;
            for (var index = 0; index < Distances.Count; index++)
            {
                var distance = Distances[index].Feets;
                var diff = Math.Abs(distance - pointCloudMinSpacing);
                if (diff >= minDiff) {continue;}
                minDiff = diff;
                closestIndex = index;
            }

            return closestIndex;
        }
    }
}
