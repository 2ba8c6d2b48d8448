// Written for the build: the log folder and category listing the Revit plug-in (037) and the export supervisor (016) call.
using System;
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

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>Where the export supervisor (016) looks up its CAD settings, in order: the user's key, then the machine's.</summary>
        public static System.Collections.Generic.IEnumerable<(UIntPtr hive, string path)> GetCadPathSearchSequence()
        {
            yield return (HKEY_CURRENT_USER, @"Software\Evvirel SA\Beldelin\CADs");
            yield return (HKEY_LOCAL_MACHINE, @"Software\Evvirel SA\Beldelin\CADs");
        }

        /// <summary>RegGetString that logs a failed read unless silent (a missing value is no failure).</summary>
        public static string RegGetString(UIntPtr hKey, string subKey, string valueName, bool silent)
        {
            var value = RegGetString(hKey, subKey, valueName);
            if (value == null && !silent)
                Log.Write($"RegGetString: no value '{valueName}' under '{subKey}'");
            return value;
        }

        /// <summary>Writes a string value (HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE); false when the key cannot be written.</summary>
        public static bool RegSetString(UIntPtr hKey, string subKey, string valueName, string value)
        {
            try
            {
                var root = hKey == HKEY_LOCAL_MACHINE ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                using (var key = root.CreateSubKey(subKey))
                    key.SetValue(valueName, value);
                return true;
            }
            catch (Exception e)
            {
                Log.Write($"RegSetString '{subKey}\\{valueName}': {e.Message}");
                return false;
            }
        }
    }
}
