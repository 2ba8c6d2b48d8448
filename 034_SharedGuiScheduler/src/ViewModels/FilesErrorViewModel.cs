/*
 * Holds one folder's group of missing files and lets the user resolve them in one of three ways:
 * point to a new folder, mark all for removal, or undo back to unresolved. Each command updates
 * ResolveType, the status text and _resolvedFiles, which holds the names the chosen action applies
 * to. GetResolvedData packs these values for the caller. When a new folder holds only some of the
 * files, ErrorResolved reports the rest as full paths under the old folder so the owner can list
 * them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PellaTia;
using Microsoft.WindowsAPICodePack.Dialogs;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Data;
using SharedGui.Extensions;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Data.Type;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels
{
    public class FilesErrorViewModel : BaseViewModel
    {
        /// <summary>
        /// Names as given, joined to OldPath or to the chosen folder with Path.Combine; copied once
        /// and never changed.
        /// </summary>
        private readonly ICollection<string> _filenames;
        private readonly List<string> _resolvedFiles = new List<string>();
        private string _newPath = string.Empty;
        /// <summary>
        /// Starts as None, which StatusBoxLevel shows as an error.
        /// </summary>
        private FilesErrorsResolveType _resolveType;

        public FilesErrorViewModel(string oldPath, IEnumerable<string> filenames)
        {
            _filenames = filenames.ToList();
            OldPath = oldPath;
            FilesStatusString = string.Format(Resources.Scheduler_FilesErrors_MissingCount, _filenames.Count);
            FilesList = GetDisplayFilesList(_filenames);

            SelectNewFolderCommand = new Command(_ => SelectNewFolder());
            DeleteFilesCommand = new Command(_ => DeleteFiles());
            UndoCommand = new Command(_ => Undo());
        }

        public event EventHandler<FilesErrorResolveArgs> ErrorResolved;

        public FilesErrorsResolveType ResolveType
        {
            get => _resolveType;
            set
            {
                SetField(ref _resolveType, value);
                // StatusBoxLevel is derived from ResolveType, so its change is raised by hand.
                OnPropertyChanged(nameof(StatusBoxLevel));
            }
        }

        private string _filesStatusString = string.Empty;

        public string FilesStatusString
        {
            get => _filesStatusString;
            private set => SetField(ref _filesStatusString, value);
        }

        private string _filesList = string.Empty;

        public string FilesList
        {
            get => _filesList;
            set => SetField(ref _filesList, value);
        }

        private string _resolveStatus = string.Empty;

        public string ResolveStatus
        {
            get => _resolveStatus;
            set => SetField(ref _resolveStatus, value);
        }

        public string OldPath { get; }

        public Status StatusBoxLevel
        {
            get
            {
                // None maps to Error, SelectNewPath to Ok and DeleteAll to Warning; any other
                // value throws.
                return ResolveType switch
                {
                    FilesErrorsResolveType.None => Status.Error,
                    FilesErrorsResolveType.SelectNewPath => Status.Ok,
                    FilesErrorsResolveType.DeleteAll => Status.Warning,
                    _ => throw new ArgumentOutOfRangeException(nameof(ResolveType), ResolveType, "Unknown value")
                };
            }
        }

        public Command SelectNewFolderCommand { get; }

        public Command DeleteFilesCommand { get; }

        public Command UndoCommand { get; }

        /// <summary>
        /// Meant to be read after a command ran; the owning FilesErrorsViewModel skips groups whose
        /// ResolveType is None.
        /// </summary>
        public FilesErrorsResolveData GetResolvedData()
        {
            return new FilesErrorsResolveData
            {
                ResolveType = ResolveType,
                NewPath = _newPath,
                OldPath = OldPath,
                Filenames = _resolvedFiles
            };
        }

        private static string GetDisplayFilesList(IEnumerable<string> filenames)
        {
            // Joins names with ", ": ["a.txt", "b.txt"] gives "a.txt, b.txt", and no names give an
            // empty string.
            return filenames.Aggregate(string.Empty, (sum, curr) =>
                string.IsNullOrEmpty(sum) ? curr ?? string.Empty : $"{sum}, {curr}");
        }

        private void SelectNewFolder()
        {
            var dialog = new CommonOpenFileDialog
            {
                Title = Resources.Scheduler_FilesErrors_SelectNewFolderDialogName,
                IsFolderPicker = true,
                EnsurePathExists = true
            };

            // A cancelled dialog leaves all state unchanged.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }
            var newPath = dialog.FileNames.FirstOrDefault();
            if (string.IsNullOrEmpty(newPath))
            {
                return;
            }
            // Accepts the folder if it holds at least one of the names; otherwise the error dialog
            // below is shown and nothing changes.
            if (_filenames.Any(f => File.Exists(Path.Combine(newPath, f))))
            {
                ResolveType = FilesErrorsResolveType.SelectNewPath;
                ResolveStatus = newPath;
                _newPath = newPath;
                // Deferred query over _newPath, enumerated by AddRange only after the list has
                // been cleared.
                var foundFiles = _filenames
                    .Where(f => File.Exists(Path.Combine(_newPath, f)));
                // Each success replaces the previously found names with those in the chosen folder.
                _resolvedFiles.Clear();
                _resolvedFiles.AddRange(foundFiles);
                // Example: three names, two of them present in the new folder, give a found count
                // of 2 and a list of those two names.
                FilesStatusString = string.Format(Resources.Scheduler_FilesErrors_FoundCount, _resolvedFiles.Count);
                FilesList = GetDisplayFilesList(_resolvedFiles);
                // In the same example, the one absent name is reported as OldPath combined with
                // it; the event is raised even when that list is empty, and again on every
                // successful pick.
                var args = new FilesErrorResolveArgs
                {
                    UnresolvedFiles = _filenames
                        .Where(f => !File.Exists(Path.Combine(_newPath, f)))
                        .Select(f => Path.Combine(OldPath, f)).ToList()
                };
                ErrorResolved?.Invoke(this, args);
            }
            else
            {
                // The dialog's command runs this method again, so the user can pick another
                // folder.
                var tryAgainCommand = new Command(_ => SelectNewFolder());
                var dialogHeader = Resources.Scheduler_FilesErrors_FilesNotFoundDialogName;
                var dialogMessage = string.Format(Resources.Scheduler_FilesErrors_FilesNotFoundInNewPath, newPath, OldPath);
                var modalDialog = new ModalDialog(tryAgainCommand)
                {
                    Title = dialogHeader,
                    InnerContent = dialogMessage,
                    MessageLevel = ralveto.MessageLevel.Error
                };
                modalDialog.ShowDialogWithOverlay(false);
            }
        }

        private void DeleteFiles()
        {
            ResolveType = FilesErrorsResolveType.DeleteAll;
            ResolveStatus = Resources.Scheduler_FilesErrors_RemovedFromTaskMessage;
            // The whole group is marked for removal, whatever it held before.
            _resolvedFiles.Clear();
            _resolvedFiles.AddRange(_filenames);
            // FilesList is not changed here, so it still shows the names listed last.
            FilesStatusString = string.Format(Resources.Scheduler_FilesErrors_DeletedCount, _resolvedFiles.Count);
        }

        private void Undo()
        {
            // Returns to the unresolved state; _newPath keeps its last value, but the owner's
            // GetResolveData skips groups in None.
            ResolveType = FilesErrorsResolveType.None;
            ResolveStatus = string.Empty;
            _resolvedFiles.Clear();
            FilesStatusString = string.Format(Resources.Scheduler_FilesErrors_MissingCount, _filenames.Count);
        }
    }
}
