/*
 * Watches an export output folder and hands each finished file to a follow-up step. One subclass
 * passes each PDF or DWFx file to a preview request; the other passes each DWF file, with a target
 * PDF path, to a DWF-to-PDF request. Create picks the subclass from the export flags. StartAsync
 * first records the files already present so they are skipped, then runs a polling loop on a
 * background task. Each newly ready file is processed once; a separate task then advances the
 * export state file's sheet index and updates a shared progress item under a lock. Stop, also
 * reached through Dispose, ends the loop, and a stopped scanner cannot be started again.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PellaTia;

using static ralveto.Utils;

namespace GarveNia.Sheets
{
    /// <summary>
    /// Scanner that searches in sheets set output folder for ready files and for dwf files it converts
    /// them in pdf and request previews for each file.
    /// </summary>
    abstract class ExportedFilesScanner : IDisposable
    {
        /// <summary>
        /// Holds the full paths already seen. Start fills it on the calling thread before the scan
        /// task exists; after that only the scan task reads and writes it.
        /// </summary>
        private readonly HashSet<string> _processedFiles = new();
        /// <summary>
        /// Progress helper
        /// </summary>
        private ProgressHelper _progress;
        private readonly Func<ProgressHelper> _progressCreator;
        private readonly string _fileMask;
        private readonly int _totalItemsExpected;
        /// <summary>
        /// Volatile, so the scan task sees a Stop issued from another thread on its next loop
        /// check.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Set only by Create; Scan uses it for every processed file.
        /// </summary>
        private vimexp.ExportStateFile _exportStateFile;

        private readonly object lockProgress = new();

        protected string TargetDir { get; }

        private Task _task;

        protected ExportedFilesScanner(string fileMask, string targetDir, int totalItemsExpected,
            Func<ProgressHelper> progressCreator)
        {
            _fileMask = fileMask;
            TargetDir = targetDir;
            _totalItemsExpected = totalItemsExpected;
            _progressCreator = progressCreator;
        }

        /// <summary>
        /// Starts asynchronous scanning
        /// </summary>
        public void StartAsync()
        {
            string taskType = this.GetType().FullName;
            // Once Stop has run, _stop stays set, so a scanner runs at most once and scanning
            // again needs a new instance.
            if (_stop)
            {
                amazon.lib.Log.Write("ExportedFilesScanner: Trying to start {0} while already stopped", taskType);
                return;
            }
            if (_task != null)
            {
                amazon.lib.Log.Write("ExportedFilesScanner: Trying to start {0} while already running", taskType);
                return;
            }
            // Seeding must finish before the task starts; otherwise output left over from an
            // earlier export would be processed and counted as new.
            Start();
            amazon.lib.Log.Write($"ExportedFilesScanner: Starting '{taskType}', " +
                $"processedFiles.Count={_processedFiles.Count}");
            _task = Task.Run(Scan);
        }

        /// <summary>
        /// Creates a scanner for the selected export format
        /// </summary>
        /// <param name="targetDir">Target directory</param>
        /// <param name="progressCreator">Function to request progress item</param>
        /// <param name="totalItemsCount">Total items count for progress</param>
        internal static ExportedFilesScanner Create(vim.ExportParams.ExportFlags exportFlags, string targetDir,
            Func<ProgressHelper> progressCreator, int totalItemsCount, vimexp.ExportStateFile exportStateFile)
        {
            // Any flag combination that contains DWF uses the converter. All other flags go to the
            // preview maker, which picks its own file mask.
            ExportedFilesScanner result = exportFlags.HasFlag(vim.ExportParams.ExportFlags.DWF) ?
                GetDwfConverterAndPreviewMaker(targetDir, progressCreator, totalItemsCount) :
                StartSheetsPreviewMaker(targetDir, progressCreator, totalItemsCount, exportFlags);
            result._exportStateFile = exportStateFile;
            return result;
        }

        protected abstract void ProcessFile(string path);

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            Stop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Check if file is ready by trying to open it exclusively
        /// </summary>
        /// <param name="filePath">File to check</param>
        /// <returns>File is ready for reading (true); otherwise false</returns>
        private static bool IsFileReady(string filePath)
        {
            try
            {
                using var stream =
                    File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                // The exclusive open fails while the exporter still holds the file, and an empty
                // file also counts as not ready. In both cases the file is tried again on the next
                // poll.
                return stream.Length > 0;
            }
            catch (Exception)
            {
                // The file is unavailable because it is:
                // i) still being written to   or;
                // ii) being processed by another thread   or;
                // iii) does not exist (has already been processed)
                return false;
            }
        }

        private static ExportedFilesScanner StartSheetsPreviewMaker(string targetDir,
            Func<ProgressHelper> progressCreator, int totalItemsCount, vim.ExportParams.ExportFlags exportFlags)
            => new SheetsPreviewMaker(targetDir, progressCreator, totalItemsCount, exportFlags);

        private static ExportedFilesScanner GetDwfConverterAndPreviewMaker(string targetDir,
            Func<ProgressHelper> progressCreator, int totalItemsCount)
            => new DwfConverterAndPreviewMaker(targetDir, progressCreator, totalItemsCount);

        private void Start()
        {
            var alreadyExists = Directory.EnumerateFiles(TargetDir, _fileMask);
            foreach (var filePath in alreadyExists)
            {
                // Only ready files are seeded. A file still being written at start is left out,
                // and Scan processes it once it is complete.
                if (!_processedFiles.Contains(filePath) && IsFileReady(filePath))
                    _processedFiles.Add(filePath);
            }
        }
        #endregion Helpers

        /// <summary>
        /// Scan target folder for files. If file is ready puts file to processing
        /// </summary>
        private void Scan()
        {
            while (!_stop)
            {
                var exportedFiles = Directory.EnumerateFiles(TargetDir, _fileMask);
                foreach (var filePath in exportedFiles)
                {
                    // The path is added before ProcessFile, so it is never handed over twice, even
                    // if processing is slow.
                    if (!_processedFiles.Contains(filePath) && IsFileReady(filePath))
                    {
                        _processedFiles.Add(filePath);
                        ProcessFile(filePath);
                        // These values are copied into locals because the background task runs
                        // later while the set keeps growing. The count is the set's size, so it
                        // includes files seeded by Start.
                        int processedItemsCount = _processedFiles.Count;
                        int totalItemsCount = _totalItemsExpected;
                        _ = Task.Run(() => {
                            _exportStateFile.IncrementSheetIndex();

                            lock (lockProgress)
                            {
                                // The progress item is created on the first update and reused
                                // afterwards; the lock keeps parallel update tasks from creating
                                // two.
                                if (_progress == null)
                                {
                                    _progress = _progressCreator?.Invoke();
                                    if (_progress == null) // when invoked from command prompt
                                        return;
                                }
                                _progress.ExMessage =
                                    string.Format(Resources.Revit_Export_ProgressMessage_ProcessedItemsAndTotalItemsCount,
                                        processedItemsCount, totalItemsCount);
                                // Sets the fraction done; for example, 3 processed of 12 expected
                                // gives 0.25.
                                _progress.SetValue((float)processedItemsCount / totalItemsCount, _progress);
                            }
                        });
                    }
                }
                // Polls once a second, so Stop takes effect after the current pass and sleep.
                Thread.Sleep(1000);
            }
        }

        private void Stop()
        {
            _stop = true;
            // Clearing _task does not wait for the running loop; the loop ends on its own when it
            // next checks _stop.
            _task = null;
            amazon.lib.Log.Write("ExportedFilesScanner: Stopped");
        }
    }

    class SheetsPreviewMaker : ExportedFilesScanner
    {
        private const string DwfxFileMask = "*.dwfx";
        private const string PdfFileMask = "*.pdf";

        public SheetsPreviewMaker(string targetDir, Func<ProgressHelper> progressCreator, int totalItemsCount,
            vim.ExportParams.ExportFlags exportFlags)
            : base(GetFileMask(exportFlags), targetDir, totalItemsCount, progressCreator)
        {
        }

        protected override void ProcessFile(string path) =>
            Evvirel.ElveBex.Previews_Request(path);

        private static string GetFileMask(vim.ExportParams.ExportFlags exportFlags)
        {
            // Only the exact PDF flag value selects the PDF mask; PDF combined with any other flag
            // scans for DWFx files.
            return exportFlags == vim.ExportParams.ExportFlags.PDF ?
                PdfFileMask :
                DwfxFileMask;
        }
    }

    /// <summary>
    /// Converts dwf to pdf before making preview
    /// </summary>
    class DwfConverterAndPreviewMaker : ExportedFilesScanner
    {
        private const string DwfFileMask = "*.dwf";

        public DwfConverterAndPreviewMaker(string targetDir, Func<ProgressHelper> progressCreator, int totalItemsCount)
            : base(DwfFileMask, targetDir, totalItemsCount, progressCreator)
        {
        }

        private string GetPdfPath(string sourceFilePath)
        {
            // For example, "A101.dwf" maps to "A101.pdf" in TargetDir. The PDF does not match the
            // "*.dwf" mask, so this scanner never picks it up.
            string justFileName = Path.ChangeExtension(Path.GetFileName(sourceFilePath), ".pdf");
            return Path.Combine(TargetDir, justFileName);
        }

        protected override void ProcessFile(string path) =>
            Evvirel.ElveBex.ConvertDwfToPdf_Request(path, GetPdfPath(path));
    }
}
