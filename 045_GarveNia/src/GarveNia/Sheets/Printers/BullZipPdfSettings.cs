/*
 * Makes Bullzip PDF Printer print silently to a given file by replacing global.ini in its shared
 * application-data folder, and later undoes that. SuppressBullZipPdf snapshots the original file
 * once and then writes a new one; RemoveBullZipPdfGlobal deletes the written file and restores the
 * snapshot. Both methods do nothing when the folder is missing.
 */
using System;
using System.IO;

namespace GarveNia.Sheets.Printers
{
    class BullZipPdfSettings
    {
        readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PDF Writer", "Bullzip PDF Printer");

        public bool Exists => Directory.Exists(_folder);

        private byte[] _previousConfig;
        private bool _suppressed;

        // Перенаправление выходного пдф файла. чтобы каждый раз не приходилось выбирать путь
        public void SuppressBullZipPdf(string printToFileName)
        {
            if (!Exists)
            {
                return;
            }

            var globalIniFilePath = Path.Combine(_folder, "global.ini");
            // The snapshot is taken only on the first call after a restore, so repeated calls in a
            // print loop keep the user's original file rather than the generated one; null records
            // that no file existed.
            if (!_suppressed)
            {
                _previousConfig = File.Exists(globalIniFilePath) ? File.ReadAllBytes(globalIniFilePath) : null;
                _suppressed = true;
            }
            if (File.Exists(globalIniFilePath))
            {
                File.Delete(globalIniFilePath);
            }

            // The generated ini turns off the option, save-as and settings dialogs, turns off
            // opening the result and sets Output to the target path.
            using (var sw = File.CreateText(globalIniFilePath))
            {
                sw.WriteLine("[PDF Printer]");
                sw.WriteLine("DisableOptionDialog=yes");
                sw.WriteLine("ShowSaveAS=never");
                sw.WriteLine("ShowSettings=never");
                sw.WriteLine("Output=" + printToFileName);
                sw.WriteLine("ShowPDF=no");
            }
        }

        /// <summary>
        /// Deletes global.ini and puts back the one that was there before SuppressBullZipPdf, if
        /// any.
        /// </summary>
        public void RemoveBullZipPdfGlobal()
        {
            if (!Exists)
            {
                return;
            }

            var globalIniFilePath = Path.Combine(_folder, "global.ini");
            if (File.Exists(globalIniFilePath))
            {
                File.Delete(globalIniFilePath);
            }
            if (_suppressed)
            {
                if (_previousConfig != null) File.WriteAllBytes(globalIniFilePath, _previousConfig);
                _previousConfig = null;
                _suppressed = false;
            }
        }
    }
}
