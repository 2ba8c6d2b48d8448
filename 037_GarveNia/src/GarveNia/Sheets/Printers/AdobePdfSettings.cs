/*
 * Detects an Adobe Acrobat Distiller job-control registry key under the current user and presets
 * the output PDF path in it. The value is written under two names, this process's executable path
 * and a fixed Revit entry, and both get the same full file path.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace GarveNia.Sheets.Printers
{
    /// <summary>
    /// Class for Adobe PDF plugin specific settings:
    /// https://pro7fw.com/operating/Adobe-XI-Manual-Book/source/37_Creation/37.2_Adobe_PDF/37.2.1_What_is_Adobe_PDF.html
    /// </summary>
    public class AdobePdfSettings
    {
        private const string RegistryKeyPath = "Software\\Adobe\\Acrobat Distiller\\PrinterJobControl";

        public AdobePdfSettings()
        {
            // Exists only records whether the key could be opened for writing. The key itself is
            // not kept, and the static method opens it again.
            RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            Exists = settingsKey != null;
        }

        public bool Exists { get; }

        public static void SuppressAdobeDialogAndSaveFilePath(string destFileName)
        {
            string thisAppName = System.Windows.Forms.Application.ExecutablePath;
            RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            settingsKey?.SetValue(thisAppName, destFileName);
            settingsKey?.SetValue("LastPdfPortFolder - Revit.exe", destFileName);
        }
    }
}
