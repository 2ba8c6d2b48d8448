// Written from its callers in 029 (the hub): ralveto.Utils.GetImporterIdByFileName (the importer's
// CAD id of a model file), RequestGetUNCPath (a mapped-drive path as the network path) and
// Utils.Debug (the debug switches read from the registry). Only the members the callers use.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>
        /// The CAD id (the registry key name under the CADs branch) of the importer that reads this
        /// file; null when no importer reads it.
        /// </summary>
        public static string GetImporterIdByFileName(string fileName)
        {
            var id = GetImporterAppIdByFileName(fileName);
            return id == global::vim.HostApp.Id.Unknown ? null : id.ToString();
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Answers with the path on its network share when it lies on a mapped drive (\\server\share\rest),
        /// else with the path as given.
        /// </summary>
        public static void RequestGetUNCPath(string path, Action<string> answer)
        {
            string res = path;
            try
            {
                if (!string.IsNullOrEmpty(path) && path.Length >= 2 && path[1] == ':' && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var sb = new StringBuilder(512);
                    int len = sb.Capacity;
                    if (WNetGetConnection(path.Substring(0, 2), sb, ref len) == 0)
                        res = sb.ToString().TrimEnd('\\') + path.Substring(2);
                }
            }
            catch (Exception e)
            {
                LogLines.Write($"RequestGetUNCPath '{path}': {e.Message}");
            }
            answer(res);
        }

        /// <summary>The device link's (005) form: the flag is passed on by its callers and changes nothing here.</summary>
        public static void RequestGetUNCPath(string path, Action<string> answer, bool dialog) => RequestGetUNCPath(path, answer);

        /// <summary>
        /// Debug switches: DWORD values under the product's Debug registry key.
        /// </summary>
        public static class Debug
        {
            public enum RegistryFlag
            {
                DebugPointCloudUploader,
                Topmost,
                UseNewSchedulerGui,
            }

            public enum RegistryValue
            {
                DbgCloudDelaySec,
            }

            public static bool GetFlag(RegistryFlag flag, bool defaultValue) => (RegGetDword("Debug", flag.ToString()) ?? (defaultValue ? 1 : 0)) != 0;

            /// <summary>The GUI windows (042, 034: the project picker after sign-in) stay on top while debugging (off unless set).</summary>
            public static bool Topmost => GetFlag(RegistryFlag.Topmost, false);

            /// <summary>The share GUI (042) publishes through its scheduler-aware Publish flow (off unless set).</summary>
            public static bool UseNewSchedulerGui => GetFlag(RegistryFlag.UseNewSchedulerGui, false);

            public static int GetValue(RegistryValue value) => RegGetDword("Debug", value.ToString()) ?? 0;
        }
    }
}
