/*
 * Exports QR codes for a list of items, each paired with a URL, into one PDF file. The two public
 * overloads handle issues or scene objects by supplying a name function and a localized process
 * label to the generic Export. Export asks for a save path, opens a progress state, and inside a
 * guarded interactable run first builds one page per item through the layout, then writes all
 * pages to the PDF. Generation gets 0.75 of the progress and writing gets 0.25. Each stage can be
 * retried by the user after a failure, and a cancel ends the run.
 */
using amazon.lib;
using application.logic;
using aux;
using markup;
using static QR.QrPdfLayout;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using vim.AppOp;
using static ralveto.Project.Props5;
using Vector2 = UnityEngine.Vector2;

namespace QR
{
    public static class QrCodesPdfExportHandler
    {
        /// <summary>
        /// Prepended by both log helpers so these messages can be picked out of the Unity log.
        /// </summary>
        private const string LogPrefix = "Export QR to PDF: ";

        /// <summary>
        /// Turns an item into the display name used in progress text, error results and, for a
        /// single item, the suggested file name.
        /// </summary>
        private delegate string GetNameFor<in T>(T data);

        public static Task<ResultInfo> Export(IReadOnlyList<(Marker issue, string issueUrl)> issues, ILayout<Marker> layout)
        {
            string GetNameForIssue(Marker issue) => issue.Title;
            return Export(issues, layout, GetNameForIssue, "Qr.Export.ProcessingIssues".LocalizeString());
        }

        /// <summary>
        /// Object names come from the scene tree model, with "Unknown" passed as the fallback name.
        /// </summary>
        public static Task<ResultInfo> Export(IReadOnlyList<(EntityID obj, string objectUrl)> objects, ILayout<EntityID> layout)
        {
            string GetNameForObject(EntityID obj) => ((SceneBuilder.ISceneProps)SceneBuilder.Handle.TreeModel).GetEvvirelName(obj, "Unknown");
            return Export(objects, layout, GetNameForObject, "Qr.Export.ProcessingObjects".LocalizeString());
        }

        /// <summary>
        /// The result is Ok for an empty list, UserCancel if the save dialog is dismissed, and
        /// OtherError if progress cannot start. Otherwise it is whatever the guarded run returns.
        /// </summary>
        private static async Task<ResultInfo> Export<T>(IReadOnlyList<(T data, string url)> dataWithUrlList, ILayout<T> layout,
            GetNameFor<T> nameExtractor, string procName)
        {
            int count = dataWithUrlList.Count;
            if (count == 0)
            {
                LogExport("Nothing to QR Export");
                return ResultInfo.Ok;
            }

            (bool okFromDialog, string filePath) = await SheetExport.Handler.OpenSaveAsDialogAsync(GetFileName(
                count == 1 ? nameExtractor(dataWithUrlList[0].data) : null, layout)
                .ReplaceInvalidCharsInFileOrFolderName());
            // Only a single-item export gets the item's name in the suggested file name. With
            // several items, GetFileName receives null and builds a timestamped name instead.
            if (!okFromDialog)
            {
                LogExport("QR Export canceled from Save Dialog");
                return ResultInfo.UserCancel;
            }
            
            ResourceGuard guard = UserInfo.Project.Guard;
            // If the progress state fails to open, the method returns before the guarded run
            // starts, so no pages are generated.
            bool startRes = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync("Export QR to PDF", "", 0, true);
            if (!startRes)
            {
                LogExportError("Progress didn't started");
                return new ResultInfo(Result.OtherError, null, null);
            }
            ResultInfo result = (await guard.RunInteractable("Export QR to PDF", async (ctx, pr) =>
            {
                LogExport($"QR for {count} elements will be exported to {filePath}");
                ProgressHelperShared.ReportOperation(pr, procName);
                ProgressHelperShared.ReportProgress(pr, 0);
                var pages = new List<QrPdfLayout.Page>(count);
                // The two child reporters split the parent progress: 0.75 for QR generation here
                // and 0.25 for PDF writing below.
                IInteractableProgressReporter qrgenProgress = pr.CreateInteractableChild(0.75f);
                while (true)
                {
                    // Each retry runs generation again from the first item, so pages is cleared
                    // first to drop what earlier attempts added.
                    pages.Clear();
                    var resultQr = await GenerateQrPages(dataWithUrlList, layout, nameExtractor, pages, qrgenProgress,
                        ctx.CancellationToken);
                    if (resultQr.IsOk)
                    {
                        LogExport($"Markups successfully generated for {pages.Count} elements");
                        break;
                    }

                    if (resultQr.IsUserCancel)
                    {
                        LogExport("QR Export canceled while QR generation");
                        return resultQr;
                    }

                    // For a generation failure, info is the name of the item that failed, because
                    // GenerateQrPages puts that name into its error result.
                    string message = string.Format("Qr.Export.GenerateQrErrorFormat".LocalizeString(), resultQr.info);
                    if (!await RetryIfFailed(message))
                        return resultQr;
                }
                IInteractableProgressReporter pdfExportProgress = pr.CreateInteractableChild(0.25f);
                while (true)
                {
                    // A PDF retry reuses the pages already built and only runs the write again.
                    var resultPdf = await ExportResult(pages, layout.PageExtentsPoints, filePath, pdfExportProgress, ctx.CancellationToken);
                    if (resultPdf.IsOk)
                    {
                        LogExport($"Successfully finished, file={filePath}");
                        TypeHelperShared.TryShowPathInExplorer(filePath);
                        return resultPdf;
                    }

                    if (resultPdf.IsUserCancel)
                    {
                        LogExport($"QR Export canceled while PDF export");
                        return resultPdf;
                    }

                    string message = string.Format("Qr.Export.ExportToPdfErrorFormat".LocalizeString(), filePath);
                    if (!await RetryIfFailed(message))
                        return resultPdf;
                }

                // Returns true only when the user picks the Retry decision. Any other answer makes
                // the failing stage return its error result.
                async Task<bool> RetryIfFailed(string message)
                {
                    var decision = await pr.RequestUserDecision(message,
                        new @async.InterruptionViewParams { DecisionTitle1 = UserText.Retry });
                    return decision == @async.UserDecisionEnum.Decision1;
                }
            })).result;
            // Runs after the guarded run has finished, whatever result it produced.
            Singleton<FeaturesController>.Instance.RevertState(true);
            return result;
        }
        
        private static async Task<ResultInfo> GenerateQrPages<T>(IReadOnlyList<(T data, string url)> dataWithUrlList,
            ILayout<T> layout, GetNameFor<T> nameExtractor, List<QrPdfLayout.Page> pages, IProgressReporter reporter,
            CancellationToken token)
        {
            // The format receives each item's name before that item's page is built.
            string informationFormat = "Qr.Export.GeneratingQrFormat".LocalizeString();
            
            ProgressHelperShared.ReportProgress(reporter, 0);
            int count = dataWithUrlList.Count;
            for (int i = 0; i < count; i++)
            {
                var (data, url) = dataWithUrlList[i];
                string name = nameExtractor(data);

                string information = string.Format(informationFormat, name);
                ProgressHelperShared.ReportInformation(reporter, information);
                try
                {
                    var markups = await layout.GeneratePdfWithQr(data, url);
                    // Pages are added in input order, one per item, so the PDF page order follows
                    // the input list.
                    pages.Add(new QrPdfLayout.Page(markups));
                }
                catch (Exception exception)
                { 
                    // The first failing item stops generation and leaves pages partly filled. The
                    // caller clears pages before any retry.
                    LogExportError($"Task for {name} failed, url={url}, reason={exception}");
                    return  new ResultInfo(Result.OtherError, name, exception);
                }

                // Cancellation is checked only after an item finishes, so an item already in
                // progress completes before the cancel takes effect.
                if (token.IsCancellationRequested)
                {
                    return ResultInfo.UserCancel;
                }
                // Progress reports i/count after item i. For example, with 4 items it goes 0,
                // 0.25, 0.5, 0.75, and the final 1 comes after the loop.
                ProgressHelperShared.ReportProgress(reporter, i / (float)count);
            }
            ProgressHelperShared.ReportProgress(reporter, 1);
            return ResultInfo.Ok;
        }

        private static async Task<ResultInfo> ExportResult(List<QrPdfLayout.Page> pages, Vector2 pageExtentsPoints, string filePath, IProgressReporter reporter, CancellationToken token)
        {
            ProgressHelperShared.ReportInformation(reporter, "Qr.Export.ExportingToPdf".LocalizeString());
            ProgressHelperShared.ReportProgress(reporter, 0);
            // Makes sure the path has the vector-document file extension before the exporter item
            // is built.
            filePath = VectorDocumentHelper.GetFilePathWithEXT(filePath);
            var item = new VectorDocumentToPdfExporter.Item(filePath, pageExtentsPoints, pages);
            LogExport($"Start Export to {item.filePath}, pages: {item.pages.Count}");
            var simpleProgress = new SimpleFloatProgress();
            var task = VectorDocumentToPdfExporter.DoAsync(item, token, simpleProgress);
            // The export runs as a task while this loop copies its float progress to the reporter
            // every 30 ms until the task completes.
            while (!task.IsCompleted)
            {
                ProgressHelperShared.ReportProgress(reporter, simpleProgress.Value);
                await Task.Delay(30, token);
            }

            // A faulted task becomes OtherError carrying the task's exception. Otherwise the
            // exporter's own result is returned as is.
            if (task.IsFaulted)
            {
                LogExportError($"Export to PDF failed, ex={task.Exception}");
                return new ResultInfo(Result.OtherError, null, task.Exception);
            }
            ProgressHelperShared.ReportProgress(reporter, 1);
            return task.Result;
        }

        private static string GetFileName(string singleItemName, ILayout layout)
        {
            // With no single name, the file is named after the layout plus a timestamp. The
            // timestamp uses a 24-hour clock followed by an AM/PM designator, and contains a
            // space.
            if (string.IsNullOrEmpty(singleItemName))
            {
                var date = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss tt");
                return $"{layout.Name}_{date}";
            }

            int layoutNameLength = layout.Name.Length;
            // Truncation keeps the name at most 250 characters minus the layout name's length. For
            // example, a 300-character name with the layout "A4" is cut to 248 characters, giving
            // 251 characters in total after "_A4".
            int maxName = 250 - layoutNameLength;
            if (singleItemName.Length > maxName)
            {
                singleItemName = singleItemName.Substring(0, maxName);
            }
            return $"{singleItemName}_{layout.Name}";
        }

        private static void LogExport(string message) => Debug.Log(LogPrefix + message);
        private static void LogExportError(string message) => Debug.LogError(LogPrefix + message);
    }
}
