/*
 * Exports the sheets of one document as vector files and keeps the progress UI and the saved sheet
 * index in step. In single mode, each sheet is printed on its own with a GUID name inside one
 * transaction that is rolled back at the end. In multithreaded mode, sheets are collected into one
 * ViewSet with their temp paths set, then exported together as PDF, DWF or DWFx, followed by a
 * three-second pause. Sheet data is filled through callbacks given to
 * PlansExporter.EnumerateSheets, and ViewsFoundSt counts the sheets that are done.
 */
namespace GarveNia.Sheets.PlansExport {
    using Autodesk.Revit.DB;
    using PellaTia;
    using System;
    using System.Linq;
    using System.Threading;

    class SheetExportState {

        /// <summary>
        /// Ok advances the saved sheet index, Skip goes on to the next sheet without advancing, and
        /// Abort ends the export.
        /// </summary>
        enum PrintSheetRes {
            Ok,
            Skip,
            Abort
        }

        public vim.ExportParams ExportParams { get; set; }
        public bool MultithreadedExport { get; set; }
        public ralveto.Utils.ProgressHelper ProgressHelper { get; set; }
        /// <summary>
        /// Sheets counted as done across documents; the progress text and
        /// ExportParamsState.sheet_index follow it.
        /// </summary>
        public int ViewsFoundSt { get; set; }
        /// <summary>
        /// Sheets handled in the current multithreaded batch, which ViewsFoundSt does not include
        /// until the batch is printed.
        /// </summary>
        public int MT_SetSheetDataCounter { get; set; }
        public int ViewsCount { get; set; }
        public int PrintedView { get; set; }
        public PlansExporter PlansExporter { get; set; }
        public Evvirel.ProgressBar ProgressBar { get; set; }
        public vimexp.ExportStateFile ExportParamsState { get; set; }

        public vim.ExportParams.ExportFlags ExportFlags { get; set; }
        public int SheetDocumentPrefix { get; set; }

        public void ExportDocSheets(string docPath, System.Collections.Generic.List<SheetInfo> sheetInfos,
            DocHelper docHelper) {
            var exportPdf = ExportFlags.HasFlag(vim.ExportParams.ExportFlags.PdfSheets);
            var document = docHelper.Document;
            // If the helper's document is no longer valid, the first sheet's document is exported
            // instead, so sheetInfos must not be empty in that case.
            var exportDocument = document.IsValidObject ?
                document :
                sheetInfos.First().Document;

            // The hash of the document path is the file name prefix for the DWF/DWFx outputs.
            string prefix = exportDocument.PathName.GetHashCode().ToString();

            var dwfxOpt = PlansExporter.DwfxExportOptions;

            var viewSet = new ViewSet();
            Transaction transaction = null;

            #region get view sheet parameters
            // Callback for EnumerateSheets. It fills sheet data only for sheets that have no
            // SheetImport yet, and returns true to report a stop.
            bool GetViewSheetData(SheetInfo sheetInfo, ViewSheet viewSheet) {
                if (sheetInfo.SheetImport == null) {
                    using (new ralveto.Utils.LogStopwatch("FillSheetData")) {
                        // In multithreaded mode ViewsFoundSt stays fixed during a batch, so the
                        // counter gives the position; with 4 done and 2 in the batch, this shows
                        // 7.
                        var index = ViewsFoundSt + MT_SetSheetDataCounter + 1;
                        ProgressHelper.ExMessage = string.Format(Resources.SheetGettingInfo, index, ViewsCount, sheetInfo.Name);
                        // When the progress step is refused and only sheet binding is wanted, the
                        // method returns true at once, the same value it returns on cancel.
                        if (!ProgressHelper.Inc(1f / ViewsCount, ProgressHelper) && PlansExporter.IsSheetBindingOnly)
                            return true;

                        if (ExportParams == null)
                            throw new System.ArgumentNullException(nameof(ExportParams));

                        var sheet = PlansExporter.FillSheetData(sheetInfo, viewSheet);
                        // A null result is logged and the sheet is left out of Sheets.
                        if (sheet != null) {
                            sheetInfo.SetSheet(sheet, PlansExporter.project);
                            PlansExporter.Sheets.Items.Add(sheet);
                        }
                        else {
                            amazon.lib.Log.Write("FillSheetData returns null");
                            amazon.lib.Log.Warning($"sheet {sheetInfo.Name} not exported (FillSheetData)");
                        }
                    }
                    amazon.lib.Log.Write("Processed view : {0}", ++PrintedView);
                }
                PlansExporter.UpdateGui();
                PlansExporter.PrintSheetInfo(sheetInfo, viewSheet, docHelper.DocId);
                if (MultithreadedExport) {
                    ++MT_SetSheetDataCounter;
                }
                return ProgressBar.isCanceled;
            }
            #endregion

            // Does nothing after cancel; otherwise it advances ViewsFoundSt and stores it in the
            // export state.
            void Update() {
                if (ProgressBar.isCanceled) { return; }
                ExportParamsState.SetSheetIndex(++ViewsFoundSt);
            }

            #region print sheet vector
            bool PrintProgress(SheetInfo sheetInfo) {
                ProgressHelper.ExMessage = string.Format(PellaTia.Resources.SheetPrintingInfo, ViewsFoundSt + 1, ViewsCount, sheetInfo.SheetImport?.name ?? "null");
                return ProgressHelper.Inc(1f / ViewsCount);
            }

            PrintSheetRes RunPrintSheet(SheetInfo sheetInfo, ViewSheet viewSheet) {
                try {
                    var name = Guid.NewGuid().ToString("n");

                    // One transaction is started on the first sheet and shared by all later ones;
                    // the finally block rolls it back.
                    if (transaction == null) {
                        transaction = new Transaction(document, "Print vector sheets");
                        transaction.Start();
                    }
                    var viewSetNow = new ViewSet();
                    viewSetNow.Insert(viewSheet);
                    // A refused progress step aborts the export, and a failed export skips only
                    // this sheet.
                    using (new ralveto.Utils.LogStopwatch($"print {PlansExporter.SheetVectorTypeForLog(ExportFlags, false)}")) {
                        if (!PrintProgress(sheetInfo)) {
                            return PrintSheetRes.Abort;
                        }
                        if (!PlansExporter.ExportSingleVector(document, name, viewSetNow, sheetInfo, dwfxOpt, ExportFlags)) {
                            return PrintSheetRes.Skip;
                        }
                    }
                } catch (Exception ex) {
                    amazon.lib.Log.Write("Sheet not exported : [{0}]", ex.Message);
                    amazon.lib.Log.Warning($"sheet '{viewSheet.Name}' not exported");
                    PlansExporter.RemoveSheet(sheetInfo.ElementId);
                    return PrintSheetRes.Skip;
                }
                return PrintSheetRes.Ok;
            }
            #endregion

            #region update sheet temp paths
            // Sets where the exported file of a sheet is expected.
            void PrintDocumentSheets(SheetInfo sheetInfo, ViewSheet viewSheet) {
                if (exportPdf) {
                    // Matches the PDF naming rule set in PrintViewSet: prefix 7 and sheet id 12345
                    // give 712345.pdf.
                    var name = SheetDocumentPrefix.ToString() + viewSheet.Id.ToString();
                    var path = System.IO.Path.Combine(PlansExporter.ImageOptionsFilePath, name);
                    sheetInfo.SheetImport.TempFilePath = path + ".pdf";
                }
                else {
                    var fileName = ImageExportOptions.GetFileName(exportDocument, sheetInfo.ElementId).Replace(" ", string.Empty);
                    // A single-sheet set uses the bare prefix; a larger set appends the sheet's
                    // file name without spaces.
                    var viewName = (viewSet.Size == 1) ? prefix : prefix + fileName;
                    sheetInfo.SheetImport.TempFilePath = ralveto.Utils.ChangeExtension(System.IO.Path.Combine(PlansExporter.ImageOptionsFilePath, viewName), PlansExporter.ExportedVectorDocumentExtension);
                }
            }
            #endregion

            // Shows the start message at once; disposing the result shows the done message,
            // refreshes the UI and then clears the message.
            IDisposable StartPrinting(string typeStr, int sheetCount) {
                var message = string.Format(Resources.SheetStartPrinting, typeStr, sheetCount);
                ProgressHelper.ExMessage = message;
                ProgressHelper.ForceUpdateUI();
                return new ralveto.Utils.LogStopwatch(message, () => {
                    ProgressHelper.ExMessage = Resources.SheetDonePrinting;
                    ProgressHelper.ForceUpdateUI();
                    ProgressHelper.ExMessage = null;
                });
            }

            #region increment started sheet
            // Adds a printed batch to ViewsFoundSt and rewrites the saved index if it disagrees;
            // does nothing after cancel.
            void IncrementStartedSheet(int sheetsCount) {
                if (!ProgressBar.isCanceled) {
                    ViewsFoundSt += sheetsCount;
                    if (ExportParamsState.sheet_index != ViewsFoundSt) {
                        amazon.lib.Log.Write($"export_params_state.sheet_index({ExportParamsState.sheet_index}) != views_found_ST({ViewsFoundSt})");
                        ExportParamsState.SetSheetIndex(ViewsFoundSt);
                    }
                }
            }
            #endregion

            try {

                SheetInfo firstSheet = null;
                // Multithreaded collection advances this child helper by 1 / sheetInfos.Count per
                // sheet.
                var childHelper = ProgressHelper.Child(0.3f);
                foreach(var (sheetInfo, viewSheet) in PlansExporter.EnumerateSheets(sheetInfos, docHelper.Document, GetViewSheetData, Update, ExportFlags)) {
                    if (MultithreadedExport) {
                        // A refused progress step ends the export before anything is printed.
                        if (!childHelper.Inc(1f / sheetInfos.Count)) return;

                        viewSet.Insert(viewSheet);
                        PrintDocumentSheets(sheetInfo, viewSheet);
                        if (firstSheet == null)
                            firstSheet = sheetInfo;
                        continue;
                    }
                    // Skip falls through without Update, so the saved index does not move for that
                    // sheet.
                    switch(RunPrintSheet(sheetInfo, viewSheet)) {
                        case PrintSheetRes.Ok:
                            Update();
                            break;
                        case PrintSheetRes.Abort:
                            return;
                    }
                }

                if (MultithreadedExport) {
                    #region print documents sheets etc…
                    void PrintViewSet() {
                        if (viewSet.IsEmpty)
                            return;
                        // The first sheet's path was set while the set held one sheet, giving the
                        // bare prefix. Recomputing it with the final size adds its file name when
                        // more sheets followed. The non-PDF branch does not read viewSheet, so
                        // null is passed.
                        if (firstSheet != null && !exportPdf)
                            PrintDocumentSheets(firstSheet, null);

                        #region print on disk
                        try {
                            var dwf = ExportParams.export_dwf_to_pdf;
                            // export_dwf_to_pdf picks DWF, otherwise DWFx is used.
                            var type = exportPdf ? "PDF" :
                                (dwf ? "DWF" : "DWFx");
                            using (StartPrinting(type, viewSet.Size)) {
                                var res = false;
                                if (exportPdf) {
                                    var pdfOpt = new PDFExportOptions {
                                        Combine = false,
                                    };
                                    // The naming rule joins SheetDocumentPrefix and the sheet's
                                    // element id, giving the paths set by PrintDocumentSheets.
                                    var p = TableCellCombinedParameterData.Create();
                                    p.CategoryId = Category.GetCategory(docHelper.Document, BuiltInCategory.OST_Sheets).Id;
                                    p.ParamId = new ElementId(BuiltInParameter.ID_PARAM);
                                    p.Prefix = SheetDocumentPrefix.ToString();
                                    pdfOpt.SetNamingRule(new[] { p });
                                    var c = viewSet.OfType<ViewSheet>().Select(v => v.Id).ToList();
                                    res = exportDocument.Export(PlansExporter.ImageOptionsFilePath, c, pdfOpt);
                                }
                                else {
                                    res = dwf ? PlansExporter.ExportAsDwf(exportDocument, PlansExporter.ImageOptionsFilePath, prefix, viewSet, dwfxOpt) :
                                        PlansExporter.ExportAsDwfx(exportDocument, PlansExporter.ImageOptionsFilePath, prefix, viewSet, dwfxOpt);
                                }

                                // A false result or an exception is only logged; the batch still
                                // counts as started below.
                                if (!res) {
                                    amazon.lib.Log.Write("WARNING sheets from document '{0}' not exported", System.IO.Path.GetFileName(exportDocument.PathName));
                                }
                            }
                        }
                        catch (Exception ex) {
                            amazon.lib.Log.Write("Sheets from document {0} not exported :  [{1}]", System.IO.Path.GetFileName(exportDocument.PathName), ex.ToString());
                        }
                        #endregion

                        // Runs after an export failure as well, so ViewsFoundSt moves past the
                        // batch.
                        IncrementStartedSheet(viewSet.Size);
                    }
                    #endregion
                    
                    PrintViewSet();

                    #region wait to ensure file scanner finished
                    amazon.lib.Log.Write("wait to ensure file scanner finished...");
                    // Pauses three seconds before returning, as the log line says, to let a file
                    // scanner finish.
                    Thread.Sleep(3000);
                    #endregion
                }
            }
            finally {
                // Rolling back discards any document changes made while single sheets were
                // printed.
                if (transaction != null) {
                    transaction.RollBack();
                    transaction.Dispose();
                }
            }
        }
        #region Utils
        /// <summary>
        /// Replaces each of the characters \ / : * ? " &lt; &gt; | with '-', so "a/b:c" becomes
        /// "a-b-c".
        /// </summary>
        internal static string FileName(string name) {
            string correctName = name;
            char[] invalidChars = "\\/:*?\"<>|".ToCharArray();
            int nextInvalidChar = 0;
            // Replace changes every copy of the found character and keeps the length, so the
            // search can resume at the same index.
            while ((nextInvalidChar = correctName.IndexOfAny(invalidChars, nextInvalidChar)) >= 0) {
                correctName = correctName.Replace(correctName[nextInvalidChar], '-');
            }
            return correctName;
        }
        #endregion
    }
}
