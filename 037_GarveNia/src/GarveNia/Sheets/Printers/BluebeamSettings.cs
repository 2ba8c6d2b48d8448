/*
 * Reads and rewrites the Bluebeam printer-driver values in the 64-bit view of the current user's
 * registry. The constructor takes a snapshot of four string values.
 * SuppressBluebeamDialogAndSaveFilePath overwrites them to turn off the file prompt and the viewer
 * and to fix the output folder. Restore writes the snapshot back, so an instance must be built
 * before suppression for Restore to undo it.
 */
using amazon.lib;
using Microsoft.Win32;
using System;

namespace GarveNia.Sheets.Printers
{
    /// <summary>
    /// Class for Bluebeam PDF plugin specific settings: https://appshop.bluebeam.com/bluebeam_revu.html
    /// </summary>
    internal class BluebeamSettings
    {
        private const string RegistryKeyPath = "Software\\Bluebeam Software\\20\\Brewery\\V45\\Printer Driver";
        /// <summary>
        /// These hold the values as they were when this instance was built. A field is null when
        /// the key or value was missing or not a string, and Restore leaves that value as it is.
        /// </summary>
        private readonly string _promptForFileName;
        private readonly string _useLastFolder;
        private readonly string _saveAsFolder;
        private readonly string _openInViewer;

        public BluebeamSettings()
        {
            RegistryKey settingsKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(RegistryKeyPath, true);
            Exists = settingsKey != null;
            _promptForFileName = settingsKey?.GetValue("PromptForFileName") as string;
            _useLastFolder = settingsKey?.GetValue("UseLastFolder") as string;
            _saveAsFolder = settingsKey?.GetValue("SaveAsFolder") as string;
            _openInViewer = settingsKey?.GetValue("OpenInViewer") as string;
        }

        public bool Exists { get; }

        /// <summary>
        /// Logs and returns false when the key is absent or any write throws. It returns true only
        /// after all four values were written. It takes a folder, not a full file path.
        /// </summary>
        public static bool SuppressBluebeamDialogAndSaveFilePath(string folder)
        {
            try
            {
                RegistryKey settingsKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(RegistryKeyPath, true);
                if (settingsKey == null)
                {
                    Log.Write("Can't finde acceptoble verion of BlueBeam Software");
                    return false;
                }

                settingsKey?.SetValue("PromptForFileName", "0");
                settingsKey?.SetValue("UseLastFolder", "1");
                settingsKey?.SetValue("SaveAsFolder",  folder);
                settingsKey?.SetValue("OpenInViewer", "0");
            }
            catch (Exception e)
            {
                Log.Write("Bluebeam SuppressBluebeamDialogAndSaveFilePath exception occured: {0}, folder = {1}", e, folder);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each saved value is written back only if it was captured. Errors are logged and
        /// swallowed, so a failed restore never raises from the caller's finally block.
        /// </summary>
        public void Restore()
        {
            try
            {
                RegistryKey settingsKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(RegistryKeyPath, true);
                if (_promptForFileName != null)
                {
                    settingsKey?.SetValue("PromptForFileName", _promptForFileName);
                }

                if (_useLastFolder != null)
                {
                    settingsKey?.SetValue("UseLastFolder", _useLastFolder);
                }

                if (_saveAsFolder != null)
                {
                    settingsKey?.SetValue("SaveAsFolder", _saveAsFolder);
                }

                if (_openInViewer != null)
                {
                    settingsKey?.SetValue("OpenInViewer", _openInViewer);
                }
            }
            catch (Exception e)
            {
                Log.Write("Bluebeam Restore exception occured: {0}", e);
            }
        }
    }
}
