/*
 * Works out whether the current folder, or any folder above it, is already selected for the
 * multi-operation, and stores the answer in the base class's flag. The constructor first tests the
 * folder itself without waiting. Only if that fails does it fetch the root folder tree
 * asynchronously, rebuild the path to the folder from its id, and test each folder on that path.
 * The cancellation token source is the only state it keeps. Refreshing the source cancels any
 * earlier load, and Dispose cancels the current one, so a late result is logged as cancelled
 * instead of applied.
 */
using amazon.lib;
using cde.multioperations;
using cde.util;
using UnityEngine;
using System.Threading;
using Folder = amazon.lib.CDE.Asite.Folder;

namespace cde.maingallery
{
    public class AsiteCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        private CancellationTokenSource _cancellationTokenSource;

        public AsiteCurrentFolderSelectionChecker(Folder currentFolder, IMultiOperationDataProvider dataProvider) : base(dataProvider)
        {
            // The base flag already starts false, so this call raises no OnRefresh; only a later
            // change to true notifies listeners.
            SetIsCurrentFolderInSelectionHierarchy(false);
            if (CheckFolderSelected(currentFolder))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
            }
            else
            {
                var tokenSource = RefreshCancellationTokenSource();
                StartLoadingPath(currentFolder?.id, tokenSource.Token);
            }
        }

        /// <summary>
        /// Runs fire-and-forget from the constructor, so its outcome reaches callers only through
        /// the flag setter raising OnRefresh. Each failure case it checks ends in one logged error.
        /// </summary>
        private async void StartLoadingPath(ralveto.CDE.Asite.Id folderId, CancellationToken token)
        {
            string errorMessage = null;

            if (folderId != null)
            {
                var (project, errors, folders) = await AsiteFolderLoader.Instance.GetRootFolders(false);

                // The token is checked only after the await returns, so a cancelled load still
                // completes the fetch but then discards the result.
                if (token.IsCancellationRequested)
                {
                    errorMessage = "MultiOp Hierarchy Selection Checker - cancel loading Asite folder path";
                }
                else if (LoadedProject.Instance != project)
                {
                    errorMessage = "MultiOp Hierarchy Selection Checker - failed to load Asite folder path, wrong project instance";
                }
                else if (folders == null)
                {
                    errorMessage = $"MultiOp Hierarchy Selection Checker - failed to load Asite folder path, reason {errors.res}";
                }
                else
                {
                    var infoProvider = new AsiteFoldersTreeInfoProvider(folders);
                    // Every folder on the path is tested. The first selected one sets the flag to
                    // true, and later matches change nothing because the setter ignores a repeated
                    // value.
                    foreach (Folder item in infoProvider.GetFolderPath(folderId))
                    {
                        if (CheckFolderSelected(item))
                        {
                            SetIsCurrentFolderInSelectionHierarchy(true);
                        }
                    }
                }
            }
            else
            {
                errorMessage = "MultiOp Hierarchy Selection Checker - failed to load Asite folder path, folder id is null";
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                UnityEngine.Debug.LogError(errorMessage);
            }
        }

        /// <summary>
        /// Cancels and disposes the previous source before creating the new one, so at most one
        /// pending load can still act on its result.
        /// </summary>
        private CancellationTokenSource RefreshCancellationTokenSource()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
            return _cancellationTokenSource;
        }

        private bool CheckFolderSelected(Folder folder)
        {
            var flags = AsiteHelper.GetItemFlags(folder);
            AsiteFolderMultiOperationItem item = new AsiteFolderMultiOperationItem(folder, flags);
            return dataProvider.IsItemSelected(item);
        }

        public override void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
