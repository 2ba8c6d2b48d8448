/*
 * Drives a CDE export as an enumerable process. It polls ExportFromCdeDownloader until every file
 * is downloaded or skipped, showing interruptions as confirmations, then copies the downloaded
 * files to the user's target. Progress runs from 0 to 0.8 while downloading and from 0.8 to 1
 * while copying. For a single file path the first downloaded file overwrites that path; for a
 * folder the files go into a new subfolder named from the current time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using aux;
using UnityEngine;
using @async;

namespace cde.multioperations
{
    public class ExportFromCdeProcess : EnumerableProcess
    {
        /// <summary>
        /// Share of the progress bar given to downloading; copying fills the rest.
        /// </summary>
        private const float DownloaderProgressCoeff = 0.8f;
        /// <summary>
        /// Copy progress stops being reported once it reaches this value.
        /// </summary>
        private const float AlmostDoneProgressCoeff = 0.99f;

        private ExportFromCdeDownloader downloader;
        private string selectedPath;
        private bool isFilePath;

        public ExportFromCdeProcess(HashSet<BaseMultiOperationItem> selectedItems, string path, bool isFilePath)
        {
            selectedPath = path;
            this.isFilePath = isFilePath;
            downloader = new ExportFromCdeDownloader(selectedItems);
            Operation = UserText.DownloadingDocs;
            IsAbortable = true;

            Process = ProcessRoutine();
        }

        private IEnumerable<float> ProcessRoutine()
        {
            downloader.StartDownloading();
            while (downloader.Progress < 1)
            {
                Progress = downloader.Progress * DownloaderProgressCoeff;
                // Each iteration that finds an interruption passes its text and decision buttons
                // to the confirmation UI; the downloader only moves on once a decision reaction
                // runs.
                if (downloader.Interruption != null)
                {
                    var exInterruption = downloader.Interruption;
                    string text = exInterruption.GenerateWarningText();
                    Trace.Instance.Confirmation(text, exInterruption.Params);
                }

                yield return Progress;
            }

            Progress = DownloaderProgressCoeff;

            if (downloader.ExportFinishedFilesToCopy.Any())
            {
                if (isFilePath)
                {
                    // Overwrites the chosen file, and only the first downloaded entry is used.
                    File.Copy(downloader.ExportFinishedFilesToCopy[0].Value, selectedPath, true);
                }
                else
                {
                    // A timestamped subfolder keeps each export apart from earlier ones in the
                    // same folder.
                    selectedPath = Path.Combine(selectedPath, TypeHelperShared.ConvertNowToFolderName());
                    Directory.CreateDirectory(selectedPath);
                    float lastStepTime = Time.realtimeSinceStartup;
                    for (int i = 0; i < downloader.ExportFinishedFilesToCopy.Count; i++)
                    {
                        var pair = downloader.ExportFinishedFilesToCopy[i];
                        string filename = Path.GetFileName(pair.Key);
                        string path = pair.Value;
                        string destinationPath = Path.Combine(selectedPath, filename);
                        // File names from the CDE that are empty or would resolve outside the
                        // export folder are skipped, and the same check runs again after renaming.
                        if (string.IsNullOrEmpty(filename) || !IsInsideFolder(destinationPath, selectedPath))
                        {
                            continue;
                        }
                        destinationPath = DocumentHelperShared.GenerateNewNameForFile(destinationPath);
                        if (!IsInsideFolder(destinationPath, selectedPath))
                        {
                            continue;
                        }
                        File.Copy(path, destinationPath);
                        float currentTime = Time.realtimeSinceStartup;
                        // Yields at most about once a second, so the UI is updated without a yield
                        // per file; for example, with 5 files and i = 2 progress becomes 0.8 + 0.2
                        // * 0.4 = 0.88.
                        if (currentTime - lastStepTime > 1f && Progress < AlmostDoneProgressCoeff)
                        {
                            Progress = 
                                DownloaderProgressCoeff + (1 - DownloaderProgressCoeff) * ((float) i / downloader.ExportFinishedFilesToCopy.Count);
                            lastStepTime = currentTime;
                            yield return Progress;
                        }
                    }
                }
            }

            TypeHelperShared.TryShowPathInExplorer(selectedPath);
            Progress = 1;
            yield return Progress;
        }

        /// <summary>
        /// The trailing separator stops a sibling folder that shares a prefix, such as out2 for
        /// folder out, from matching; the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string folderFull = Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folderFull, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
