/*
 * Checks the downloaded files by asking VectorDocumentProcessor for each file's page count and
 * keeps those with exactly one page. StartValidation starts every request at once; each answer
 * raises checkedCount and may add the file to ValidFiles, and Progress is the share of answers
 * received. Dispose unsubscribes, so answers that arrive later no longer count.
 */
using System;
using System.Collections.Generic;

namespace cde.multioperations
{
    public class ToSheet2DFilesValidator
    {
        private class Loadable
        {
            public event Action<ToSheet2DFileData, bool> OnComplete;

            private ToSheet2DFileData file;
            public Loadable(ToSheet2DFileData file)
            {
                this.file = file;
            }

            public void Load()
            {
                // Needs file.Path, so only files the downloader finished may be passed in.
                VectorDocumentProcessor.Instance.AsyncGetDocumentPagesCount(file.Path, HandlePageCountRequestDone);
            }

            private void HandlePageCountRequestDone(int? count)
            {
                // A file is valid only for a count of exactly 1: null, 0 or 2 and more pages all
                // count as invalid.
                OnComplete?.Invoke(file, count == 1);
            }
        }

        /// <summary>
        /// Stays 0 until StartValidation supplies the list; with 3 of 4 answers received it reads
        /// 0.75.
        /// </summary>
        public float Progress => loadedFiles == null ?
            0f : (checkedCount / (float) loadedFiles.Count);

        public HashSet<ToSheet2DFileData> ValidFiles { get; }

        private List<ToSheet2DFileData> loadedFiles;

        private List<Loadable> loadables;
        private int checkedCount;

        public ToSheet2DFilesValidator()
        {
            ValidFiles = new HashSet<ToSheet2DFileData>();
            loadables = new List<Loadable>();
        }

        /// <summary>
        /// Keeps the downloader's list by reference and resets checkedCount and ValidFiles before
        /// any request starts.
        /// </summary>
        public void StartValidation(List<ToSheet2DFileData> loadedFiles)
        {
            this.loadedFiles = loadedFiles;
            checkedCount = 0;
            ValidFiles.Clear();
            foreach (ToSheet2DFileData file in loadedFiles)
            {
                var loadable = new Loadable(file);
                loadables.Add(loadable);
                loadable.OnComplete += HandleLoadableComplete;
                loadable.Load();
            }
        }

        private void HandleLoadableComplete(ToSheet2DFileData file, bool isValid)
        {
            checkedCount++;
            if (isValid)
                ValidFiles.Add(file);
        }

        /// <summary>
        /// Unsubscribing stops late page-count answers from changing ValidFiles after the process
        /// ends.
        /// </summary>
        public void Dispose()
        {
            foreach (Loadable loadable in loadables)
            {
                loadable.OnComplete -= HandleLoadableComplete;
            }
            loadables.Clear();
            ValidFiles.Clear();
        }
    }
}
