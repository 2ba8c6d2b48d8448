/*
 * Finds the CutePDF Writer settings under either of two current-user registry paths and presets
 * them to skip the Save As dialog and print to a given file. Only the first path is polled before
 * writing, and the second serves as a fallback target.
 */
using System.Threading;
using Microsoft.Win32;

namespace GarveNia.Sheets.Printers
{
    /// <summary>
    /// Class for CutePDF plugin specific settings: https://www.cutepdf.com/products/cutepdf/writer.asp
    /// </summary>
    internal class CutePdfSettings
    {
        private const string RegistryKeyPath = "Software\\CutePDF Writer";
        private const string RegistryKeyPath_v4 = "Software\\Acro Software Inc\\CPW";

        public CutePdfSettings()
        {
            RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            RegistryKey settingsKey_v4 = Registry.CurrentUser.OpenSubKey(RegistryKeyPath_v4, true);
            Exists = settingsKey != null || settingsKey_v4 != null;
        }

        public bool Exists { get; }

        public static void SuppressCutePdfDialogAndSaveFilePath(string destFileName)
        {
            RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            if (settingsKey != null)
            {
                // Polls once a second until BypassSaveAs reads "0". The limit allows at most six
                // sleeps (5, 4, 3, 2, 1, 0, -1), about six seconds. A missing value is never "0",
                // so in that case it always waits the full time.
                int waitLimit = 5;
                while ((settingsKey.GetValue("BypassSaveAs") as string) != "0")
                {
                    Thread.Sleep(1000);
                    --waitLimit;
                    if (waitLimit < 0) break;
                }
            }

            // When the first key path is absent, the second one is written if it exists;
            // otherwise the first one is created.
            if (settingsKey == null)
            {
                settingsKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath_v4, true)
                    ?? Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            }

            settingsKey?.SetValue("BypassSaveAs", "1");
            settingsKey?.SetValue("OutputFile", destFileName);
        }
    }
}
