// Written for the build: the log folder and category listing the Revit plug-in (037) and the export supervisor (016) call.
using System.Collections.Generic;
using System.IO;
using Log = ralveto.Utils.LogLines;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>The exporters' log folder (working folder/logs), made if missing; the export state file of a failed run goes there.</summary>
        public static string MakeLogDirPath()
        {
            var dir = Path.Combine(GlobalConfig.WorkingFolder, "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Logs a host's clash categories when the Collisions log flag is on.</summary>
        public static void PrintCollisionCats(string name, List<string> categories)
        {
            if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.Collisions))
                Log.Write($"{name}: collision categories ({categories?.Count ?? 0}): {string.Join(", ", categories ?? new List<string>())}");
        }
    }
}
