/*
 * Runs the 2D-sheet import as an abortable stepwise process: download the selected files, check
 * that each is a single-page document, warn about rejected ones, then hand the valid files to the
 * platform for import or linking. Each step yields a progress value; the first stage polls the
 * downloader and shows its interruptions, the second polls the validator.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using @async;
using static ralveto.CDE.Asite;
using ralveto;

namespace cde.multioperations
{
    public class ToSheet2DProcess : EnumerableProcess
    {
        /// <summary>
        /// Downloading weighs 0.75 and validation 0.2, which leaves 0.05 for the final steps that
        /// set 0.95 and then 1.
        /// </summary>
        private const float DownloaderProgressFactor = 0.75f;
        private const float ValidatorProgressFactor = 0.2f;

        private ToSheet2DFilesDownloader downloader;
        private ToSheet2DFilesValidator validator;

        private ralveto.Project.Sheet targetSheet;
        private List<string> targetPath;

        public ToSheet2DProcess(
            HashSet<BaseMultiOperationItem> selectedItems,
            ralveto.Project.Sheet targetSheet, List<string> targetPath)
        {
            this.targetSheet = targetSheet;
            this.targetPath = targetPath;
            downloader = new ToSheet2DFilesDownloader(selectedItems);
            validator = new ToSheet2DFilesValidator();
            Operation = UserText.DownloadingDocs;
            Process = ProcessRoutine();
            IsAbortable = true;
        }

        private IEnumerable<float> ProcessRoutine()
        {
            downloader.StartDownloading();

            while (downloader.Progress < 1f)
            {
                Progress = CalcProgress();
                if (downloader.Interruption != null)
                {
                    var interruption = downloader.Interruption;
                    // Shown on every step for as long as it stays set; the interruption's own
                    // callbacks, not this loop, move the downloader on.
                    Trace.Instance.Confirmation(interruption.Message, interruption.Params);
                }
                yield return Progress;
            }

            // Only successfully downloaded files reach validation; skipped files are already left
            // out.
            validator.StartValidation(downloader.LoadedFiles);
            while (validator.Progress < 1f)
            {
                Progress = CalcProgress();
                yield return Progress;
            }

            Progress = 0.95f;
            yield return Progress;

            // For example, 5 downloaded and 3 valid gives a warning that 2 documents were
            // rejected.
            if (validator.ValidFiles.Count < downloader.LoadedFiles.Count)
            {
                int invalidCount = downloader.LoadedFiles.Count - validator.ValidFiles.Count;
                Trace.Warning(string.Format(UserText.XCDEDocsInvalidForSheets, invalidCount));
            }

            Progress = 1f;
            yield return Progress;

            // An empty valid set ends the process here, without calling the import.
            if (validator.ValidFiles.Count == 0)
            {
                Trace.Warning(UserText.NoneCDEDocsValidForSheets);
                yield break;
            }
            var sheetFiles = validator.ValidFiles
                .Select(f => f.ToSheetImportData())
                .ToList();
            SingletonShared<IPlatformSpecific>.Instance.CDE_ImportOrLinkCdeSheets(sheetFiles, targetSheet, targetPath);
        }

        /// <summary>
        /// For example, with downloading finished and validation half done: 1 × 0.75 + 0.5 × 0.2 =
        /// 0.85.
        /// </summary>
        private float CalcProgress()
        {
            return downloader.Progress * DownloaderProgressFactor
                 + validator.Progress * ValidatorProgressFactor;
        }

        /// <summary>
        /// Also disposes the downloader and the validator, so late download callbacks and
        /// page-count answers no longer count.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            downloader.Dispose();
            validator.Dispose();
        }
    }
}
