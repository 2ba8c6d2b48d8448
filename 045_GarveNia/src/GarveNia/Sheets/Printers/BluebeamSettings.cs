/*
 * Redirects Bluebeam PDF printing to a folder by editing the per-user printer-driver registry key,
 * and later puts earlier values back. An instance captures four values when it is constructed, so
 * it has to exist before SuppressBluebeamDialogAndSaveFilePath runs; Restore then writes the
 * captured values back. The static suppress method turns off the file-name prompt and the viewer,
 * points SaveAsFolder at the given folder and reports success as a bool.
 */
using amazon.lib;
using Microsoft.Win32;
using System;

namespace GarveNia.Sheets.Printers
{
    class BluebeamSettings
    {
        private const string RegistryKeyPath = @"Software\Bluebeam Software\20\Brewery\V45\Printer Driver";

        private readonly string _promptForFileName;
        private readonly string _useLastFolder;
        private readonly string _saveAsFolder;
        private readonly string _openInViewer;


        public BluebeamSettings()
        {

            // The 64-bit registry view is opened explicitly, so the lookup does not depend on
            // whether the process is 32- or 64-bit; all three methods use the same view.
            var registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
                            .OpenSubKey(RegistryKeyPath, true);
            Exists = registryKey != null;
            // GetValue gives null for a missing value, and the cast gives null for a non-string
            // value; Restore skips any field left null.
            _promptForFileName = registryKey?.GetValue("PromptForFileName") as string;
            _useLastFolder = registryKey?.GetValue("UseLastFolder") as string;
            _saveAsFolder = registryKey?.GetValue("SaveAsFolder") as string;
            _openInViewer = registryKey?.GetValue("OpenInViewer") as string;
        }

        public bool Exists { get; }

        // Перенаправление выходного пдф файла. чтобы каждый раз не приходилось выбирать путь
        public static bool SuppressBluebeamDialogAndSaveFilePath(string folder)
        {
            try
            {
                var registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
                                .OpenSubKey(RegistryKeyPath, true);
                if (registryKey == null)
                {
                    Log.Write("Can't finde acceptoble verion of BlueBeam Software");
                    return false;
                }

                registryKey?.SetValue("PromptForFileName", "0");
                registryKey?.SetValue("UseLastFolder", "1");
                registryKey?.SetValue("SaveAsFolder", folder);
                registryKey?.SetValue("OpenInViewer", "0");

            }
            catch (Exception ex)
            {
                Log.Write("Bluebeam SuppressBluebeamDialogAndSaveFilePath exception occured: {0}, folder = {1}", ex, folder);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only non-null captured values are written back, so a value that was missing before
        /// suppression keeps the suppressed setting; exceptions are logged and not rethrown.
        /// </summary>
        public void Restore()
        {
            try
            {
                var registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
                                            .OpenSubKey(RegistryKeyPath, true);
                if (_promptForFileName != null)
                {
                    registryKey?.SetValue("PromptForFileName", _promptForFileName);
                }
                if (_useLastFolder != null)
                {
                    registryKey?.SetValue("UseLastFolder", _useLastFolder);
                }
                if (_saveAsFolder != null)
                {
                    registryKey?.SetValue("SaveAsFolder", _saveAsFolder);
                }

                if (_openInViewer != null)
                {
                    registryKey?.SetValue("OpenInViewer", _openInViewer);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Bluebeam Restore exception occured: {0}", ex);
            }

        }
    }
}
