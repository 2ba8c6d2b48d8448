/*
 * Prints Revit sheets to PDF through an installed PDF printer driver. The constructor turns the
 * export flags into a printer name, or falls back to DWFx with no printer when the chosen driver
 * is not installed, and caches that printer's paper sizes in millimetres. DoExportToPdf prints one
 * sheet at a time: it configures Revit's PrintManager, picks the paper matching the title block,
 * redirects driver output through the Adobe, Bluebeam, CutePDF or Bullzip settings classes,
 * submits the print, waits for the file, and finally undoes the Bullzip and Bluebeam changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;
using PrintRange = Autodesk.Revit.DB.PrintRange;

namespace GarveNia.Sheets.Printers
{
    class PrinterManager
    {
        private const string EvvirelPrinterSettings = "Evvirel Settings";
        private readonly string _printerName;
        private bool _resLastPrint;

        /// <summary>
        /// Paper sizes of the selected printer, keyed by paper name with sides in millimetres;
        /// filled once in the constructor and searched by FindPaper for each sheet, and left empty
        /// when there is no printer name.
        /// </summary>
        private readonly Dictionary<string, PrinterPage> _pagesSupport = new Dictionary<string, PrinterPage>();

        public PrinterManager(ExportParams.ExportFlags exportFlags)
        {
            // Item2 can differ from exportFlags: when the requested PDF driver is missing it
            // becomes PdfViaDwfx and Item1 is null.
            var printerNameOrFlags = GetPrinterNameOrFlags(exportFlags);
            _printerName = printerNameOrFlags.Item1;
            ExportFlags = printerNameOrFlags.Item2;

            if (_printerName != null)
            { 
                GetAvailablePrinterPaper(_printerName);
            }
        }

        public ExportParams.ExportFlags ExportFlags { get; }

        /// <summary>
        /// Returns true only if the output file of the last sheet exists after waiting; an
        /// exception in the loop is logged and gives false. Every sheet in vs is printed to the
        /// same folder/fileName.pdf path.
        /// </summary>
        public bool DoExportToPdf(Document docForExport, string folder, string fileName, ViewSet vs)
        {
            ViewSheetSetting viewSheetSetting = null;
            _resLastPrint = false;

            var pm = docForExport.PrintManager;
            // Created before any suppression, so Restore in the finally block writes back the
            // user's own Bluebeam values.
            var bluebeamPrinterManager = new BluebeamSettings();
            var bullZipPrinterManager = new BullZipPdfSettings();
            var cutePdfPrinterManager = new CutePdfSettings();
            var adobePrinterManager = new AdobePdfSettings();
            try
            {

                var viewSetName = "EvvirelExportViewSet";
                foreach (ViewSheet viewSheet in vs)
                {
                    var viewSheetNumber = viewSheet.SheetNumber;
                    
                    pm.SelectNewPrintDriver(_printerName);
                    pm.Apply();
                    pm.PrintRange = PrintRange.Select;
                    viewSheetSetting?.Delete();
                    viewSheetSetting = pm.ViewSheetSetting;
                    // A fresh ViewSet holding only the current sheet limits this print to that
                    // sheet under PrintRange.Select.
                    var s = new ViewSet();
                    s.Insert(viewSheet);
                    viewSheetSetting.CurrentViewSheetSet.Views = s;

                    
                    
                    
                    // SaveAs stores the one-sheet selection under a fixed name; the next pass and
                    // finally delete it so it does not stay in the document.
                    viewSheetSetting.SaveAs(viewSetName);



                    pm.CombinedFile = true;
                    // The named print setting is created from the current setup on first use and
                    // selected on later passes and exports.
                    var printSetting = GetEvvirelSettings(docForExport, EvvirelPrinterSettings) as PrintSetting;
                    if (printSetting == null)
                    {
                        pm.PrintSetup.SaveAs(EvvirelPrinterSettings);
                    }
                    else
                    {
                        pm.PrintSetup.CurrentPrintSetting = printSetting;
                    }
                    pm.Apply();

                    var printToFileName = fileName + ".pdf";
                    pm.PrintToFileName = Path.Combine(folder, printToFileName);

                    // If no paper matches, the paper size already in the print setting is kept.
                    FindPaper(pm, viewSheet);

                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperPlacement = PaperPlacementType.Center;
                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.MarginType = MarginType.NoMargin;
                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.ZoomType = ZoomType.Zoom;
                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.Zoom = 100;
                    pm.Apply();
                    
                    try
                    {
                        // The finished setup is also stored under a new GUID name; a failure here
                        // is only logged and printing goes on.
                        pm.PrintSetup.SaveAs(Guid.NewGuid().ToString());
                    }
                    catch (Exception exx)
                    {
                        Log.Write("Exception : can't save PrinterManager Setup {0}", exx);
                    }


                    
                    // The driver is recognised by substring; Adobe and CutePDF get the full output
                    // path, Bluebeam only the folder, and Bullzip the full path through its
                    // instance, which keeps the first global.ini snapshot.
                    if (_printerName.Contains("Adobe PDF"))
                    {
                        AdobePdfSettings.SuppressAdobeDialogAndSaveFilePath(pm.PrintToFileName);
                    }
                    else if (_printerName.Contains("Bluebeam PDF"))
                    {
                        BluebeamSettings.SuppressBluebeamDialogAndSaveFilePath(folder);
                    }
                    else if (_printerName.Contains("CutePDF"))
                    {
                        CutePdfSettings.SuppressCutePdfDialogAndSaveFilePath(pm.PrintToFileName);
                    }
                    else if (_printerName.Contains("Bullzip PDF Printer"))
                    {
                        bullZipPrinterManager.SuppressBullZipPdf(pm.PrintToFileName);
                    }


                    pm.SubmitPrint();
                    // Success is judged by the file existing once WaitForPrinted returns, whether
                    // it stopped on an openable file or ran out of attempts.
                    WaitForPrinted(pm.PrintToFileName);
                    _resLastPrint = File.Exists(pm.PrintToFileName);
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception occurred during ExportToPDF: {0}", e);
                _resLastPrint = false;
            }
            finally
            {
                // Runs after success or failure: the one-sheet set from the last pass is deleted,
                // and only the Bullzip ini and Bluebeam registry edits are undone, while Adobe and
                // CutePDF values stay as written.
                if (viewSheetSetting != null)
                {
                    viewSheetSetting.Delete();
                }
                if (_printerName.Contains("Bullzip PDF Printer"))
                {
                    bullZipPrinterManager.RemoveBullZipPdfGlobal();
                }
                else if (_printerName.Contains("Bluebeam PDF"))
                {
                    bluebeamPrinterManager.Restore();
                }
            }

            return _resLastPrint;
        }

        /// <summary>
        /// Makes up to 20 attempts one second apart to open the file for reading; opening fails
        /// while the file is missing or locked, and the first successful open ends the wait. A
        /// timeout after about 20 seconds is not reported.
        /// </summary>
        private static void WaitForPrinted(string sFilename)
        {
            int iTime = 20;
            while (iTime > 0)
            {
                try
                {
                    using (StreamReader srText = new StreamReader(sFilename))
                    {
                        break;
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                    iTime--;
                }
            }
        }

        /// <summary>
        /// Returns the first print setting whose element name matches, or null, in which case the
        /// caller creates it.
        /// </summary>
        private static Element GetEvvirelSettings(Document doc, string evvirelPrinterSettings)
        {
            ICollection<ElementId> collid = doc.GetPrintSettingIds();
            foreach (var id in collid)
            {
                var el = doc.GetElement(id);
                if (el.Name == evvirelPrinterSettings)
                {
                    return el;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the sheet's first title block against the cached papers within 2 mm per side, in
        /// either orientation, then selects the Revit paper of the same name and sets the
        /// orientation. Returns false when there is no title block or no match.
        /// </summary>
        private bool FindPaper(PrintManager pm, ViewSheet vs)
        {
            const double good_percentage = 2d;
            var currentPaperSize = pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize;
            var element = new FilteredElementCollector(
                                    vs.Document,
                                    vs.Id)
                                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                    .FirstElement();
            if (element != null)
            {
                // Revit lengths are in feet and are converted to millimetres here. Example: a 420
                // x 297 mm sheet matches a paper of 1169 x 1654 hundredths of an inch (296.93 x
                // 420.12 mm) through the swapped test and gets Landscape.
                var currentViewSheetWidth = element.get_Parameter(BuiltInParameter.SHEET_WIDTH).AsDouble() * SharedRevitHelper.OneFootMillimeters; //304.8
                var currentViewSheetHeight = element.get_Parameter(BuiltInParameter.SHEET_HEIGHT).AsDouble() * SharedRevitHelper.OneFootMillimeters;
                Log.Write("ViewSheet size is: {0} x {1}", currentViewSheetWidth, currentViewSheetHeight);
                foreach (var pageSup in _pagesSupport)
                {
                    if ((Math.Abs(pageSup.Value.Width - currentViewSheetWidth) < good_percentage && Math.Abs(pageSup.Value.Height - currentViewSheetHeight) < good_percentage) ||
                        (Math.Abs(pageSup.Value.Width - currentViewSheetHeight) < good_percentage && Math.Abs(pageSup.Value.Height - currentViewSheetWidth) < good_percentage))
                    {
                        Log.Write("Appropriate paper was found {0}", pageSup.Key);
                        // The cached sizes come from System.Drawing, so the Revit paper is found
                        // by name; if none has that name, the next cached paper is tried.
                        foreach (Autodesk.Revit.DB.PaperSize paperSize in pm.PaperSizes)
                        {
                            if (paperSize.Name == pageSup.Key)
                            {
                                pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize = paperSize;
                                pm.PrintSetup.CurrentPrintSetting.PrintParameters.PageOrientation = currentViewSheetWidth > currentViewSheetHeight ? PageOrientationType.Landscape : PageOrientationType.Portrait;
                                Log.Write("Paper {0} was setted up, PageOrientation: {1}", pageSup.Key, pm.PrintSetup.CurrentPrintSetting.PrintParameters.PageOrientation.ToString());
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
        /// Finds the printer by exact name among installed printers and caches each named paper
        /// size; for a duplicate name the first size is kept, and unnamed sizes are skipped.
        /// </summary>
        private void GetAvailablePrinterPaper(string printerName)
        {
            foreach (var installPrinter in PrinterSettings.InstalledPrinters)
            {
                if (installPrinter.ToString() == printerName)
                {
                    Log.Write("Printer: {0} Found ", printerName);
                    var printerSetting = new PrinterSettings();
                    printerSetting.PrinterName = printerName;
                    foreach (System.Drawing.Printing.PaperSize paperSize in printerSetting.PaperSizes)
                    {
                        if (!string.IsNullOrEmpty(paperSize.PaperName))
                        {
                            var page = new PrinterPage(paperSize);
                            if (!_pagesSupport.ContainsKey(paperSize.PaperName))
                            {
                                _pagesSupport.Add(paperSize.PaperName, page);
                            }
                        }
                    }
                    return;
                }
            }
            Log.Write("Printer: {0}  Not Found ", printerName);
        }

        /// <summary>
        /// A case matches only when exactly one of the listed bits is set; DWF, DWFx or Revit
        /// alone, several bits or none reach the default, which returns a null name and unchanged
        /// flags. For the four drivers, a missing installation returns PdfViaDwfx alone, dropping
        /// any other bits.
        /// </summary>
        private static (string, ExportParams.ExportFlags) GetPrinterNameOrFlags(ExportParams.ExportFlags exportFlags)
        {
            switch(exportFlags & (ExportParams.ExportFlags.PdfViaDwf
                                   | ExportParams.ExportFlags.PdfViaDwfx
                                   | ExportParams.ExportFlags.PdfViaAdobe
                                   | ExportParams.ExportFlags.PdfViaBluebeam
                                   | ExportParams.ExportFlags.PdfViaCutePdf
                                   | ExportParams.ExportFlags.PdfViaBullZip
                                   | ExportParams.ExportFlags.PdfViaRevit))
            {
                case ExportParams.ExportFlags.PdfViaAdobe:
                {

                    var adobePrinterManager = new AdobePdfSettings();
                    if (adobePrinterManager.Exists)
                    {
                        return ("Adobe PDF", exportFlags);
                    }
                    Log.Write("WARNING: Adobe PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.PdfViaDwfx);

                }
                case ExportParams.ExportFlags.PdfViaBluebeam:
                {

                    var bluebeamPrinterManager = new BluebeamSettings();
                    if (bluebeamPrinterManager.Exists)
                    {
                        return ("Bluebeam PDF", exportFlags);
                    }
                    Log.Write("WARNING: Bluebeam PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.PdfViaDwfx);
                }
                case ExportParams.ExportFlags.PdfViaCutePdf:
                {
                    
                    var cutePdfPrinterManager = new CutePdfSettings();
                    if (cutePdfPrinterManager.Exists)
                    {
                        return ("CutePDF Writer", exportFlags);
                    }
                    Log.Write("WARNING: CutePDF PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.PdfViaDwfx); 
                }
                case ExportParams.ExportFlags.PdfViaBullZip:
                {
                    var bullzipPrinterManager = new BullZipPdfSettings();
                    if (bullzipPrinterManager.Exists)
                    {
                        return ("Bullzip PDF Printer", exportFlags);
                    }
                    Log.Write("WARNING: Bullzip PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.PdfViaDwfx);
                }
            }

            return (null, exportFlags);
        }
    }

    /// <summary>
    /// Stores paper sides in millimetres: System.Drawing measures paper in hundredths of an inch,
    /// so for example 827 becomes 827 * 25.4 / 100 = 210.058.
    /// </summary>
    class PrinterPage
    {
        public PrinterPage(System.Drawing.Printing.PaperSize paperSize)
        {
            Width = paperSize.Width * 25.4 / 100;
            Height = paperSize.Height * 25.4 / 100;
        }

        public double Width { get; }
        public double Height { get; }
    }
}
