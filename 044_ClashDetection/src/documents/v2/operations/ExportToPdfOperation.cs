/*
 * Exports the selected document nodes to PDF in two confirmation steps. Run first opens the export
 * options dialog through a task wrapper and stops quietly if it is closed without options. It then
 * removes nodes lacking export rights for themselves or their children from the shared
 * selectedFiles list and lists all nodes in a results popup. If the user confirms, the remaining
 * sheets go to the export handler and the statistics builder is finished, while a decline cancels
 * it. The statistics builder is supplied by the caller.
 */
using System.Collections.Generic;
using issue;
using issue.filter;
using System.Threading.Tasks;
using ui7;
using documents.v2.operationResults;

namespace documents.v2.operations
{
    public class ExportToPdfOperation
    {
        private List<DocumentNode> selectedFiles;
        private Export2PDFController exportToPdfMsg;
        private IssueFilteringHost issueFilteringHost;
        private OperationResultsPopup operationResPopup;
        private IGetEventedProperty<bool> galleryVisibleProp;
        private StatisticController.StatsExportBuilder stats;

        
        public ExportToPdfOperation(List<DocumentNode> selectedFiles,
            Export2PDFController exportToPdfMessage, 
            IssueFilteringHost issueFilteringHost,
            OperationResultsPopup operationResPopup,
            IGetEventedProperty<bool> galleryVisibleProp,
            StatisticController.StatsExportBuilder stats)
        {
            this.stats = stats;
            this.selectedFiles = selectedFiles;
            this.exportToPdfMsg = exportToPdfMessage;
            this.issueFilteringHost = issueFilteringHost;
            this.operationResPopup = operationResPopup;
            this.galleryVisibleProp = galleryVisibleProp;
        }
        
        /// <summary>
        /// Async void, so the caller is not told when the export ends; leaving the options dialog
        /// without options calls neither Cancel nor Finish on stats.
        /// </summary>
        public async void Run()
        {
            var options = await OpenExportToPDFPopup();

            if (options == null)
                return;

            // Rights filtering runs only after options are chosen, so the options dialog's single
            // or multiple mode reflects the unfiltered selection.
            if (await ShowResultsPopupAndWaitDecision() == false)
            {
                stats.Cancel();
                return;
            }
            
            HandleExportToPdf(selectedFiles, options);
            stats.Finish();
        }
        
        private void HandleExportToPdf(List<DocumentNode> selectedFiles, ExportToPdfOptions options)
        {
            // When the gallery is hidden nothing is exported or written to stats here, and Run
            // still calls stats.Finish afterwards.
            if (!galleryVisibleProp.Value)
                return;
            
            stats.SetPinSize(options.issuePinSize);
            stats.SetIncludeIssues(options.issuesIncluded);
            stats.SetPrintIssues(options.issuesFormat);

            // Each node's Sheet is taken directly, so this relies on the filtered nodes being
            // sheets.
            var listOfSheets = selectedFiles.ConvertAll(file => file.Sheet);

            var handler = new SheetExport.Handler();
            // A single sheet uses the single-sheet overload; any other count, including zero, goes
            // to the list overload.
            if (listOfSheets.Count == 1)
                handler.Export(listOfSheets[0], options);
            else
                handler.Export(listOfSheets, options);
        }
        
        
        /// <summary>
        /// Mutates the caller's selectedFiles list, leaving only exportable nodes for
        /// HandleExportToPdf.
        /// </summary>
        private Task<bool> ShowResultsPopupAndWaitDecision()
        {
            var resultsItems = new List<OperationResultsPopup.ResultItem>();
            var initialCount = selectedFiles.Count;
            for (int n = 0; n < selectedFiles.Count; n++)
            {
                var _file = selectedFiles[n];
                if (_file.HasRightsForOperationWithSelfAndChildren(SheetsHelper.eSheetActions.EXPORT))
                {
                    resultsItems.Add(new OperationResultsPopup.ResultItem(_file.GetSprite(), _file.GetNameAndDescription(), true));
                }
                else
                {
                    selectedFiles.RemoveAt(n);
                    resultsItems.Add(new OperationResultsPopup.ResultItem(_file.GetSprite(), _file.GetNameAndDescription(), "DocumentsGallery.Export.HasntRights".LocalizeString()));
                    // Stepping the index back keeps the next item from being skipped. For example,
                    // with A, B, C where B fails, B is removed at 1, n becomes 0 then 1, and C is
                    // checked next.
                    n--;

                    stats.AddError(StatisticController.ExportErrors.Rights);
                    
                }
            }

            string successTitle = "DocumentsGallery.Export.WillExport".LocalizeString().FormatString(selectedFiles.Count);
            // The fail count is the original size minus the survivors, such as 3 - 2 = 1.
            string failTitle = "DocumentsGallery.Export.CannotExport".LocalizeString().FormatString(initialCount - selectedFiles.Count);
            
            OperationResultsPopup.Config cfg = new()
            {
                Title = "Export to PDF".LocalizeString(),
                ApplyButtonText = "OK".LocalizeString(),
                SuccessGroupName = successTitle,
                FailGroupName = failTitle,
                Items = resultsItems
            };

            return operationResPopup.OpenAsTask(cfg);
        }
        
        /// <summary>
        /// Turns the dialog's two callbacks into one task: the first completes with the chosen
        /// options, the second with null, which Run treats as a cancel.
        /// </summary>
        private Task<ExportToPdfOptions> OpenExportToPDFPopup()
        {
            var completedSource = new TaskCompletionSource<ExportToPdfOptions>();

            // The export dialog gets a copy of the current issue filter presets together with the
            // index of the active one.
            var pluginPluginDefsCopy = issueFilteringHost.GetCopyOfCurrentPresets(out var activePluginDefIndex);
            var multipleSheets = selectedFiles.Count > 1;
            
            exportToPdfMsg.Open(pluginPluginDefsCopy, activePluginDefIndex, multipleSheets,
                result => 
                {
                    completedSource.SetResult(result);
                }, 
                ()=>
                {
                    completedSource.SetResult(null);
                }
            );
            
            return completedSource.Task;
        }
    }
}
