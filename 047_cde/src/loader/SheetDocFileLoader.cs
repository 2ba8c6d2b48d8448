/*
 * Loads a sheet document's body content and reports one ICdeFileResult to the handler. Load checks
 * the document and its body synchronously and reports those errors at once. Only when a body
 * exists does LoadAsync run a project operation that requests the content, reads the CDE sync date
 * and passes the converted result on.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using System;
using UnityEngine;
using vim;

namespace loader
{
    public class SheetDocFileLoader : ILoader<ICdeFileResult>
    {
        ralveto.Project.Sheet sheetDocument;
        ralveto.Project.Sheet sheet;
        private ralveto.ProgressAsync progress;

        public SheetDocFileLoader(ralveto.Project.Sheet sheetDocument, ralveto.ProgressAsync progress = null)
        {
            this.sheetDocument = sheetDocument;
            this.progress = progress;
        }

        void ILoader<ICdeFileResult>.Load(Action<ICdeFileResult> loadHandler)
        {
            Load(loadHandler);
        }

        private void Load(Action<ICdeFileResult> loadHandler)
        {
            if (sheetDocument != null)
            {
                if (SheetsHelper.IsExistBody(sheetDocument))
                {
                    LoadAsync(loadHandler);
                }
                else
                {
                    // A missing body is reported with a null path and SHEET_BODY_NULL.
                    loadHandler?.Invoke(new CdePathResult(null, CdeResult.SHEET_BODY_NULL));
                }
            }
            else
            {
                Debug.LogError("Exception: [SheetDocLoader] sheetDocument is null");
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError().Convert2CdeResult());
            }
        }

        /// <summary>
        /// The bridge supplies both the cancellation token and the reporter; the finally block
        /// disposes it whether the operation completes or throws.
        /// </summary>
        private async void LoadAsync(Action<ICdeFileResult> loadHandler)
        {
            var pb = new ProgressMiddleBridge(string.Empty, progress);
            try
            {
                await vim.AppOp.Exec.Project<ResultInfo>(pb.ctx.CancellationToken, "LoadSheet", async ctx =>
                {
                    var (result, path) = await RevisionControl.RequestContentAsync(ctx,
                        pb.CreateReporter(), sheetDocument.Body,
                                ralveto.Project.ContentSubtype.Sheet);
                    // The handler is invoked inside the operation, before the result is returned
                    // to Exec.Project, using the sync date read from the body link's cache file
                    // extension.
                    var cdeSyncDate = CdeHelper.GetSyncDate(sheetDocument.GetBodyCDELinkCacheFileExt());
                    loadHandler?.Invoke(new AmazonFileResult(result, path, cdeSyncDate).Convert2CdeResult());
                    return result;
                },  RevisionControl.ProcessAsyncExceptionInfo);
            }
            finally
            {
                if (pb != null)
                    pb.Dispose();
            }
        }
    }
}
