/*
 * Detects the per-user Adobe Distiller job-control registry key and, before a print, writes the
 * destination PDF path into it under two value names.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace GarveNia.Sheets.Printers
{
    public class AdobePdfSettings
    {
        private const string RegistryKeyPath = @"Software\Adobe\Acrobat Distiller\PrinterJobControl";

        public AdobePdfSettings()
        {
            var registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            Exists = registryKey != null;
        }

        public bool Exists { get; }

        // Перенаправление выходного пдф файла. чтобы каждый раз не приходилось выбирать путь
        public static void SuppressAdobeDialogAndSaveFilePath(string destFileName)
        {

            // Application.ExecutablePath is the full path of the host process's executable and
            // serves as the registry value name.
            var appName = Application.ExecutablePath;

            var registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            registryKey?.SetValue(appName, destFileName);
            if (registryKey == null)
            {
                return;
            }
            // The same path is also stored under this fixed value name; with no key, neither value
            // is written.
            registryKey.SetValue("LastPdfPortFolder - Revit.exe", destFileName);
        }
    }
}
