/*
 * Manages a temporary global.ini in the machine-wide Bullzip PDF Printer data folder, and Exists
 * only checks that the folder is there. Suppression saves the bytes of any existing global.ini
 * once and then writes a new file. Removal deletes the written file and puts the saved bytes back,
 * so both calls must be made on the same instance.
 */
using System;
using System.IO;

namespace GarveNia.Sheets.Printers
{
    /// <summary>
    /// Class for BullZip PDF plugin specific settings: https://www.bullzip.com/help_7/registry_printing_options.html
    /// </summary>
    internal class BullZipPdfSettings
    {
        private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PDF Writer", "Bullzip PDF Printer");

        public bool Exists => Directory.Exists(_folder);

        /// <summary>
        /// This is a backup of the original global.ini, and it is null when there was none.
        /// _suppressed marks that a backup was taken and not yet restored.
        /// </summary>
        private byte[] _previousConfig;
        private bool _suppressed;

        /// <summary>
        /// Replaces any existing global.ini with one that hides every dialog and fixes the output
        /// file; it is later deleted by RemoveBullZipPdfGlobal, which puts back any previous one.
        /// </summary>
        public void SuppressBullZipPdf(string printToFileName)
        {
            if (!Exists) return;
            string configFileName = Path.Combine(_folder, "global.ini");
            // Only the first call in a suppression period takes the backup. Calling again for each
            // sheet therefore does not replace the original with the file written below.
            if (!_suppressed)
            {
                _previousConfig = File.Exists(configFileName) ? File.ReadAllBytes(configFileName) : null;
                _suppressed = true;
            }
            if (File.Exists(configFileName)) File.Delete(configFileName);
            using (var settingFileCreator = File.CreateText(configFileName))
            {
                settingFileCreator.WriteLine(@"[PDF Printer]");
                settingFileCreator.WriteLine(@"DisableOptionDialog=yes");
                settingFileCreator.WriteLine(@"ShowSaveAS=never");
                settingFileCreator.WriteLine(@"ShowSettings=never");
                settingFileCreator.WriteLine(@"Output=" + printToFileName);
                settingFileCreator.WriteLine(@"ShowPDF=no");
            }
        }

        public void RemoveBullZipPdfGlobal()
        {
            if (!Exists) return;
            string configFileName = Path.Combine(_folder, "global.ini");
            if (File.Exists(configFileName)) File.Delete(configFileName);
            // Without an earlier suppression the file is only deleted. After one, the original is
            // restored, or the file stays absent if there was none.
            if (_suppressed)
            {
                if (_previousConfig != null) File.WriteAllBytes(configFileName, _previousConfig);
                _previousConfig = null;
                _suppressed = false;
            }
        }
    }
}
