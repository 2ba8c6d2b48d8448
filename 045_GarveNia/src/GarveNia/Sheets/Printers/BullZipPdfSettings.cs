using System;
using System.IO;

namespace GarveNia.Sheets.Printers
{
    class BullZipPdfSettings
    {
        /// <summary>
        /// Shared per-machine data folder; its presence alone is what counts as Bullzip being
        /// installed.
        /// </summary>
        readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PDF Writer", "Bullzip PDF Printer");

        public bool Exists => Directory.Exists(_folder);

        // Перенаправление выходного пдф файла. чтобы каждый раз не приходилось выбирать путь
        public void SuppressBullZipPdf(string printToFileName)
        {
            if (!Exists)
            {
                return;
            }

            var globalIniFilePath = Path.Combine(_folder, "global.ini");
            if (File.Exists(globalIniFilePath))
            {
                // Deleted first so that File.CreateText writes a fresh file without keeping any
                // earlier settings.
                File.Delete(globalIniFilePath);
            }

            using (var sw = File.CreateText(globalIniFilePath))
            {
                sw.WriteLine("[PDF Printer]");
                sw.WriteLine("DisableOptionDialog=yes");
                // Disables the option and save dialogs and sets a fixed output file, so printing
                // runs without any user input.
                sw.WriteLine("ShowSaveAS=never");
                sw.WriteLine("ShowSettings=never");
                sw.WriteLine("Output=" + printToFileName);
                sw.WriteLine("ShowPDF=no");
            }
        }

        /// <summary>
        /// Deleting global.ini is the whole restore step; earlier contents of that file are not
        /// kept.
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
        }
    }
}
