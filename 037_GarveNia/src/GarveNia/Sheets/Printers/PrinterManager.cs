/*
 * Prints Revit sheets to PDF through a virtual PDF printer chosen from export flags. The
 * constructor resolves the printer name and, for a named printer, caches its paper sizes in
 * millimetres; when the driver's settings are not found it falls back to plain SheetPdf flags with
 * no printer. DoExportToPdf prints each sheet on its own: it selects the driver, puts the sheet in
 * a temporary view sheet set, applies a shared print setting, picks paper by matching the title
 * block size, prepares the driver-specific settings and waits for the file. Driver settings
 * changed for Bluebeam and Bullzip are put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using amazon.lib;
using static vim.ExportParams;
using PaperSize = Autodesk.Revit.DB.PaperSize;

namespace GarveNia.Sheets.Printers
{
    internal class PrinterManager
    {
        /// <summary>
        /// This names the Revit print setting reused across exports, which is created on first use
        /// in a document.
        /// </summary>
        private const string EvvirelPrinterSettings = "Evvirel Settings";

        private readonly string _printerName;
        /// <summary>
        /// Holds the result of the most recent sheet's print, which DoExportToPdf returns.
        /// </summary>
        private bool _resLastPrint;

        /// <summary>
        /// Maps paper name to size in mm for the selected printer, keeping the first entry when
        /// names repeat. It is empty when no printer was resolved or the printer is not installed.
        /// </summary>
        private readonly Dictionary<string, PrinterPage> _pagesSupport = new Dictionary<string, PrinterPage>();

        public PrinterManager(ExportFlags exportFlags)
        {
            (_printerName, ExportFlags) = GetPrinterNameOrFlags(exportFlags);
            if (_printerName != null) GetAvailablePrinterPaper(_printerName);
        }

        public ExportFlags ExportFlags { get; }

        /// <summary>
        /// Returns true only when the file from the last sheet exists after the wait. An empty vs
        /// returns false, and any exception is logged and returns false. Every sheet prints to the
        /// same folder/fileName.pdf, so each later sheet replaces the earlier file.
        /// </summary>
        public bool DoExportToPdf(Document docForExport, string folder, string fileName, ViewSet vs)
        {
            ViewSheetSetting viewSheetSetting = null;
            _resLastPrint = false;
            PrintManager printManager = docForExport.PrintManager;
            // Both settings objects are built before anything changes, because Bluebeam's
            // constructor takes the snapshot that the finally block restores.
            var bluebeamSettings = new BluebeamSettings();
            var bullZippdfSettings = new BullZipPdfSettings();
            try
            {
                const string strTemp = "EvvirelExportViewSet" /* Имя создаваемого временного набора листов */;
                foreach (ViewSheet viewSheet in vs)
                {
                    printManager.SelectNewPrintDriver(_printerName);
                    printManager.Apply();
                    printManager.PrintRange = PrintRange.Select;
                    // The previous sheet's temporary set is deleted before the next one is saved
                    // under the same name.
                    viewSheetSetting?.Delete();
                    viewSheetSetting = printManager.ViewSheetSetting;

                    var viewSetTmp = new ViewSet();
                    viewSetTmp.Insert(viewSheet);
                    viewSheetSetting.CurrentViewSheetSet.Views = viewSetTmp;
                    viewSheetSetting.SaveAs(strTemp);
                    printManager.CombinedFile = true;

                    // Reuses the named print setting if the document already has it, otherwise
                    // saves the current setup under that name.
                    var evvirelSettings = GetEvvirelSettings(docForExport, EvvirelPrinterSettings) as PrintSetting;
                    if (evvirelSettings == null) printManager.PrintSetup.SaveAs(EvvirelPrinterSettings);
                    else printManager.PrintSetup.CurrentPrintSetting = evvirelSettings;
                    printManager.Apply();

                    string extension = ".pdf";
                    string filename = fileName + extension;
                    printManager.PrintToFileName = Path.Combine(folder, filename);

                    // Paper is chosen after the print setting is applied, because it changes that
                    // setting's parameters. The bool result is ignored, so an unmatched sheet
                    // keeps whatever paper the setting had.
                    FindPaper(printManager, viewSheet);

                    printManager.PrintSetup.CurrentPrintSetting.PrintParameters.PaperPlacement = PaperPlacementType.LowerLeft;
                    printManager.PrintSetup.CurrentPrintSetting.PrintParameters.MarginType = MarginType.NoMargin;
                    printManager.PrintSetup.CurrentPrintSetting.PrintParameters.ZoomType = ZoomType.Zoom;
                    printManager.PrintSetup.CurrentPrintSetting.PrintParameters.Zoom = 100;
                    printManager.Apply();
                    try
                    {
                        // Saves the adjusted parameters under a fresh unique name. A failure here
                        // is logged and printing goes on.
                        printManager.PrintSetup.SaveAs(Guid.NewGuid().ToString());
                    }
                    catch (Exception exc)
                    {
                        Log.Write("Exception : can't save PrinterManager Setup {0}", exc);
                    }

                    // The driver-specific preparation is chosen by a substring of the printer
                    // name. Adobe, CutePDF and Bullzip receive the full path, while Bluebeam
                    // receives only the folder.
                    if (_printerName.Contains("Adobe PDF"))
                    {
                        AdobePdfSettings.SuppressAdobeDialogAndSaveFilePath(printManager.PrintToFileName);
                    }
                    else if (_printerName.Contains("Bluebeam PDF"))
                    {
                        BluebeamSettings.SuppressBluebeamDialogAndSaveFilePath(folder);
                    }
                    else if (_printerName.Contains("CutePDF"))
                    {
                        CutePdfSettings.SuppressCutePdfDialogAndSaveFilePath(printManager.PrintToFileName);
                    }
                    else if (_printerName.Contains("Bullzip PDF Printer"))
                    {
                        bullZippdfSettings.SuppressBullZipPdf(printManager.PrintToFileName);
                    }
                    // Deleting any old file first makes the later File.Exists check reflect this
                    // print rather than a leftover.
                    if (File.Exists(printManager.PrintToFileName)) File.Delete(printManager.PrintToFileName);
                    printManager.SubmitPrint();

                    WaitForPrinted(printManager.PrintToFileName);
                    _resLastPrint = File.Exists(printManager.PrintToFileName);
                }
            }
            catch (Exception exc)
            {
                Log.Write("Exception occurred during ExportToPDF: {0}", exc);
                _resLastPrint = false;
            }
            finally
            {
                // This runs even after an exception, so the temporary sheet set is removed and the
                // Bullzip or Bluebeam settings are restored.
                viewSheetSetting?.Delete();
                if (_printerName.Contains("Bullzip PDF Printer"))
                {
                    bullZippdfSettings.RemoveBullZipPdfGlobal();
                }
                else if (_printerName.Contains("Bluebeam PDF"))
                {
                    bluebeamSettings.Restore();
                }
            }

            return _resLastPrint;
        }

        /// <summary>
        /// Tries to open the file for reading up to 20 times, one second apart, and the first
        /// successful open ends the wait. Otherwise it returns after about 20 seconds without
        /// reporting failure, and the caller's File.Exists decides the result.
        /// </summary>
        private static void WaitForPrinted(string sFilename)
        {
            int numTries = 20;
            while (numTries > 0)
            {
                try
                {
                    using (var output = new StreamReader(sFilename))
                    {
                        // Confirmed - not locked - break out of loop
                        break;
                    }
                }
                catch
                {
                    // If it hasn't been flushed to disk - hang around 1 sec and then try again    
                    Thread.Sleep(1000);
                    numTries--;
                }
            }
        }

        /// <summary>
        /// Searches the document's print settings by name and returns the first match, or null.
        /// </summary>
        private static Element GetEvvirelSettings(Document doc, string evvirelPrinterSettings)
        {
            foreach (ElementId pInstalledPrintId in doc.GetPrintSettingIds())
            {
                Element pInstalledPrint = doc.GetElement(pInstalledPrintId);
                if (pInstalledPrint.Name == evvirelPrinterSettings) return pInstalledPrint;
            }

            return null;
        }

        /// <summary>
        /// Picks the printer paper whose size matches the sheet's first title block within 2 mm in
        /// either orientation, then sets the orientation from the title block's aspect. The first
        /// match in dictionary order wins.
        /// </summary>
        private bool FindPaper(PrintManager pm, ViewSheet vs)
        {
            PaperSize paperSize = pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize;
            Element titleBlock = new FilteredElementCollector(vs.Document, vs.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .FirstElement();
            if (titleBlock != null)
            {
                // Revit lengths are in feet, and 12 × 25.4 = 304.8 converts them to mm. A title
                // block 1.378 ft wide becomes about 420 mm.
                const double Koef = 12 * 25.4;
                double titleBlockWidth = titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH).AsDouble() * Koef;
                double titleBlockHeight = titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT).AsDouble() * Koef;

                Log.Write("ViewSheet size is: {0} x {1}", titleBlockWidth, titleBlockHeight);
                foreach (var pageSupport in _pagesSupport)
                {
                    // For example, an A3 title block of 420 × 297 mm matches a 297 × 420 paper
                    // through the swapped comparison. A 419 mm side passes and a 417 mm side
                    // fails.
                    if ((Math.Abs(pageSupport.Value.Width - titleBlockWidth) < 2 && Math.Abs(pageSupport.Value.Height - titleBlockHeight) < 2) ||
                        (Math.Abs(pageSupport.Value.Width - titleBlockHeight) < 2 && Math.Abs(pageSupport.Value.Height - titleBlockWidth) < 2))
                    {
                        Log.Write("Appropriate paper was found {0}", pageSupport.Key);
                        // The cached paper must also exist among Revit's paper sizes under exactly
                        // the same name. Otherwise the search moves on to the next cached paper.
                        foreach (PaperSize paperSize1 in pm.PaperSizes)
                        {
                            if (paperSize1.Name == pageSupport.Key)
                            {
                                pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize = paperSize1;
                                // Landscape is used when the sheet is wider than tall, and a
                                // square sheet gets Portrait.
                                pm.PrintSetup.CurrentPrintSetting.PrintParameters.PageOrientation = (titleBlockWidth > titleBlockHeight) ? PageOrientationType.Landscape : PageOrientationType.Portrait;
                                Log.Write("Paper {0} was setted up, PageOrientation: {1}", pageSupport.Key, pm.PrintSetup.CurrentPrintSetting.PrintParameters.PageOrientation.ToString());
                                return true;
                            }
                        }
                    }
                }
            }
            Log.Write("Appropriate paper was not found");
            return false;
        }

        /// <summary>
        /// Finds the printer among the installed ones by exact name and caches each paper size that
        /// has a name.
        /// </summary>
        private void GetAvailablePrinterPaper(string printerName)
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer.ToString() == printerName)
                {
                    Log.Write("Printer: {0} Found ", printerName);
                    var settings = new PrinterSettings();
                    settings.PrinterName = printerName;

                    foreach (System.Drawing.Printing.PaperSize pkInfo in settings.PaperSizes)
                    {
                        if (!string.IsNullOrEmpty(pkInfo.PaperName))
                        {
                            var pageParam = new PrinterPage(pkInfo);
                            if (!_pagesSupport.ContainsKey(pkInfo.PaperName))
                                _pagesSupport.Add(pkInfo.PaperName, pageParam);
                        }
                    }

                    return;
                }
            }

            Log.Write("Printer: {0}  Not Found ", printerName);
        }

        /// <summary>
        /// Keeps only the bits of exportFlags under the PdfDefaultNull mask and maps them to a
        /// driver name, but only when that driver's settings are detected. Otherwise it logs a
        /// warning and returns SheetPdf with no printer. Flags matching no PDF printer pass through
        /// unchanged, also with no printer.
        /// </summary>
        private static (string, ExportFlags) GetPrinterNameOrFlags(ExportFlags exportFlags)
        {
            switch (exportFlags &  ExportFlags.PdfDefaultNull)
            {
                case ExportFlags.PdfDefaultAdobePdf:
                    var adobePdfSettings = new AdobePdfSettings();
                    if (adobePdfSettings.Exists) return ("Adobe PDF", exportFlags);
                    Log.Write("WARNING: Adobe PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportFlags.SheetPdf);

                case ExportFlags.PdfDefaultBlueBeamPdf:
                    var bluebeamSettings = new BluebeamSettings();
                    if (bluebeamSettings.Exists) return ("Bluebeam PDF", exportFlags);
                    Log.Write("WARNING: Bluebeam PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportFlags.SheetPdf);

                case ExportFlags.PdfDefaultCutePdf:
                    var cutePdfSettings = new CutePdfSettings();
                    if (cutePdfSettings.Exists) return ("CutePDF Writer", exportFlags);
                    Log.Write("WARNING: CutePDF PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportFlags.SheetPdf);

                case ExportFlags.PdfDefaultBullZip:
                    var bullZipPdfSettings = new BullZipPdfSettings();
                    if (bullZipPdfSettings.Exists) return ("Bullzip PDF Printer", exportFlags);
                    Log.Write("WARNING: Bullzip PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportFlags.SheetPdf);

                default:
                    return (null, exportFlags);
            }
        }
    }

    internal class PrinterPage
    {
        public PrinterPage(System.Drawing.Printing.PaperSize paperSize)
        {
            // System.Drawing paper sizes are in hundredths of an inch, so a Letter width of 850
            // becomes 850 × 25.4 / 100 = 215.9 mm.
            Width = paperSize.Width * 25.4 / 100;   // in mm
            Height = paperSize.Height * 25.4 / 100; // in mm
        }

        public double Width { get; }

        public double Height { get; }
    }
}
