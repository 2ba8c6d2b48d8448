/*
 * Holds the source model files chosen for an import as a two-level tree: one directory node per
 * folder in MasterCollection, with one child node per file. Files arrive through
 * SelectFilesCommand, which may first ask for an import type, then opens a file dialog and passes
 * the picks to MatchScenes. MatchScenes adds them only after ScenesMergeResolver accepts the
 * combined model set. SetSelectedFiles instead replaces the list directly. Adding, removing and
 * path resolution all recompute the duplicate and missing flags and raise FilesChanged. The
 * collection-changed handler keeps HasFiles and a "select files" validation error under DummyUid
 * in step, and ScenesMergeResolver must be set before matching, removal or resolution run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using PellaTia;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Xaml.Behaviors;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.ScenesMerge;
using SharedGui.Behaviors;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Data;
using SharedGui.Extensions;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.ViewModels;
using ralveto;
using ralveto.DataModels;
using vim;
using vim.AppOp;
using vimexp;
using static vim.AppOp.AsyncUtil;
using ComboBox = SharedGui.CustomControls.ComboBox;
using MessageBox = SharedGui.CustomControls.MessageBox;
using Void = amazon.lib.Void;
using Point = System.Windows.Point;
using System.Runtime.CompilerServices;

namespace SharedGui.Scheduler.ViewModels
{
    /// <summary>
    /// Exposes validation through INotifyDataErrorInfo by delegating to an ErrorsViewModel and
    /// re-raising its ErrorsChanged with this view model as sender.
    /// </summary>
    public class ImportModelsViewModel : BaseViewModel, INotifyDataErrorInfo
    {
        /// <summary>
        /// Stores errors by key. The "no source files" error is kept under DummyUid rather than
        /// under a real property name.
        /// </summary>
        private readonly ErrorsViewModel _errorsVm;
        /// <summary>
        /// Starts as ImportTypes.NONE. It is set from the first file's extension or from the user's
        /// choice, and reset to NONE whenever MasterCollection becomes empty.
        /// </summary>
        private ImportTypes _selectedImportType;
        private bool _notFoundFilesExist;
        private bool _duplicatedFilesExist;
        private bool _isReadOnly;
        private bool _hasFiles;
        
        public bool IsSupportedVersion { get; init; } = true;
        
        /// <summary>
        /// Contains directory nodes only. File paths are the NodeId values of their Children, and
        /// every model query reads those.
        /// </summary>
        public ObservableCollection<FileTreeNodeViewModel> MasterCollection { get; } =
            new ObservableCollection<FileTreeNodeViewModel>();

        /// <summary>
        /// Raised only after MatchScenes has matched scenes successfully and added the files.
        /// </summary>
        public event EventHandler SelectedModels;
        /// <summary>
        /// A subscriber can set Handled to take over file selection, in which case SelectFiles
        /// returns Ok without showing any dialog.
        /// </summary>
        public event EventHandler<HandlerEventArgs> UserWantsToSelectFiles;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        /// <summary>
        /// Raised by ResolveFilesErrorsAsync when path resolution produced a model list different
        /// from the current one.
        /// </summary>
        public event EventHandler FilesErrorsResolved;
        public event EventHandler FilesChanged;

        /// <summary>
        /// True only while ResolveFilesErrorsAsync runs. It is cleared in a finally block, so a
        /// failed resolution still resets it.
        /// </summary>
        public bool ResolvingMissedFiles { get; private set; }


        public ImportModelsViewModel()
        {
            SelectFilesCommand = new AsyncCommand<ResultInfo>((_, _) => SelectFiles());
            RemoveFileTreeNodeCommand = new Command<FileTreeNodeViewModel>(RemoveFileTreeNode);
            ResolveFilesErrorsCommand = new AsyncCommand<Void>((_, _) => ResolveFilesErrorsAsync());

            // Subscribed before _errorsVm is created. This works because nothing can add to the
            // collection until the constructor returns.
            MasterCollection.CollectionChanged += MasterCollection_OnCollectionChanged;

            _errorsVm = new ErrorsViewModel(this);
            _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        }

        public ImportTypes SelectedImportType
        {
            get => _selectedImportType;
            private set => SetField(ref _selectedImportType, value);
        }

        public bool NotFoundFilesExist
        {
            get => _notFoundFilesExist;
            set => SetField(ref _notFoundFilesExist, value);
        }

        public bool DuplicatedFilesExist
        {
            get => _duplicatedFilesExist;
            set => SetField(ref _duplicatedFilesExist, value);
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetField(ref _isReadOnly, value);
        }

        public bool HasFiles
        {
            get => _hasFiles;
            set => SetField(ref _hasFiles, value);
        }

        /// <summary>
        /// A fixed key for the "select source files" error, not a bound property.
        /// </summary>
        public string DummyUid => "DummyUid";
        public IScenesMergeResolverForNewModels ScenesMergeResolver { get; set; }

        public AsyncCommand<ResultInfo> SelectFilesCommand { get; }
        public Command<FileTreeNodeViewModel> RemoveFileTreeNodeCommand { get; }
        public AsyncCommand<Void> ResolveFilesErrorsCommand { get; }

        public bool HasErrors => _errorsVm.HasErrors;

        public void ClearErrors() =>_errorsVm.Clear();

        public IEnumerable GetErrors(string propertyName) => _errorsVm.GetErrors(propertyName);

        /// <summary>
        /// Returns null when the current import type maps to HostApp.Id.Unknown. Otherwise it
        /// returns defaults built without persisting them.
        /// </summary>
        public ExportParams GenerateDefaultExportParams()
        {
            var hostAppId = ImportTypesConverter.GetHostAppIdByImportType(SelectedImportType);
            if (hostAppId == HostApp.Id.Unknown)
                return null;

            return DefaultExportParams.CreateWithoutPersistent(hostAppId);
        }

        /// <summary>
        /// Rebuilds the DummyUid error from the current collection before reading HasErrors. Errors
        /// stored under other keys also make this return false.
        /// </summary>
        public bool IsValid()
        {
            _errorsVm.ClearErrors(DummyUid);
            if (!MasterCollection.Any())
                _errorsVm.AddError(Resources.Scheduler_ImportModels_SelectSourceFilesError, DummyUid);
            return !HasErrors;
        }

        /// <summary>
        /// Replaces the list instead of merging it. Clear fires the collection handler, which
        /// resets the import type to NONE, so FillCollection infers the type again from the first
        /// path's extension.
        /// </summary>
        public void SetSelectedFiles(IEnumerable<string> files)
        {
            MasterCollection.Clear();
            FillCollection(files);
        }

        /// <summary>
        /// Flattens the tree in directory order, then file order. Directory nodes contribute no
        /// models.
        /// </summary>
        public IReadOnlyList<Model> GetSelectedModels() => GetModelsFromFilePaths(
            MasterCollection.SelectMany(s => s.Children,
                (_, c) => c.NodeId));

        /// <summary>
        /// Copies only IsReadOnly and the file paths. The clone has no ScenesMergeResolver and no
        /// event subscribers, and it infers its import type from its first file.
        /// </summary>
        public ImportModelsViewModel Clone()
        {
            var viewModel = new ImportModelsViewModel { IsReadOnly = IsReadOnly };
            var childrenFiles = MasterCollection
                .SelectMany(
                    s => s.Children,
                    (_, c) => c.NodeId);
            viewModel.SetSelectedFiles(childrenFiles);
            
            return viewModel;
        }

        /// <summary>
        /// Null and a different runtime type both give false. Otherwise directory nodes are
        /// compared pairwise in order by TreeNodeComparer, so the same files in a different order
        /// count as different.
        /// </summary>
        public bool IsSameAs(ImportModelsViewModel other)
        {
            if (other == null)
                return false;

            if (GetType() != other.GetType())
                return false;

            if (ReferenceEquals(this, other))
                return true;

            var comparer = new TreeNodeComparer();
            return MasterCollection.SequenceEqual(other.MasterCollection, comparer);
        }


        public async Task<ResultInfo> MatchScenes(IReadOnlyList<string> selectedFiles)
        {
            // Unions existing and new models by path so the resolver judges the full resulting
            // set. For example, if x.ifc is already listed and picked again, it appears once.
            var allSelectedModels= GetSelectedModels()
                .UnionBy(GetModelsFromFilePaths(selectedFiles), item=>item, ModelPathEqualityComparer.Instance)
                .ToArray();

            //match saved and new added models
            var matchResult = await ScenesMergeResolver.MatchTargetScenesAsync(allSelectedModels);

            // Only Ok changes the list. Most rejection codes switch to the UI context before
            // building their result, while InvalidInput and any unlisted code return UserCancel.
            switch (matchResult.ResultCode)
            {
                case MatchSceneAndMergeLogic.MatchScenesResultCode.TargetModelsCrossReferencesTargetScene:
                    await SynchronizationContextUI;
                    return new ResultInfo(Result.SchedulerTargetModelsCrossReferenceTargetScene);
                case MatchSceneAndMergeLogic.MatchScenesResultCode.ModelTargetSceneIncluded:
                    await SynchronizationContextUI;
                    return new ResultInfo(Result.SchedulerModelsCrossReferenceTargetScene);
                case MatchSceneAndMergeLogic.MatchScenesResultCode.MergeTargetSceneIncluded:
                    await SynchronizationContextUI;
                    return new ResultInfo(Result.SchedulerMergeTargetSceneIncluded);
                case MatchSceneAndMergeLogic.MatchScenesResultCode.InvalidInput:
                    return ResultInfo.UserCancel;
                case MatchSceneAndMergeLogic.MatchScenesResultCode.Ok:
                    // Resumes on the UI context before MasterCollection is modified and
                    // SelectedModels is raised.
                    await SynchronizationContextUI;
                    //update selected models
                    FillCollection(selectedFiles);
                    // Passes the merged list after FillCollection, so the resolver sees the stored
                    // tree rather than the raw union.
                    ScenesMergeResolver.SetModels(GetSelectedModels());
                    SelectedModels?.Invoke(this, EventArgs.Empty);
                    return ResultInfo.Ok;
            }

            return ResultInfo.UserCancel;
        }

        /// <summary>
        /// Merges into the existing tree without clearing it. For example, C:\a\x.ifc, C:\a\y.ifc
        /// and C:\b\x.ifc give directory C:\a with x.ifc and y.ifc, and directory C:\b with x.ifc.
        /// Paths already present are skipped.
        /// </summary>
        private void FillCollection(IEnumerable<string> filePaths)
        {
            var files = filePaths.ToList();

            // Only the first file's extension sets the type, and only when no type has been chosen
            // yet.
            if (files.Any() && SelectedImportType == ImportTypes.NONE)
            {
                var extension = Path.GetExtension(files.First());
                SelectedImportType = ImportTypesConverter.GetImportType(extension);
            }

            var fileGroups = files.GroupBy(Path.GetDirectoryName);
            foreach (var fileGroup in fileGroups)
            {
                // Path.GetDirectoryName yields null for a root path, so such files are left out of
                // the tree.
                if (fileGroup.Key == null) continue;

                // Matches directories by exact string equality, so paths that differ only in
                // letter case create separate nodes.
                var parent = MasterCollection.FirstOrDefault(n => n.NodeId.Equals(fileGroup.Key));
                if (parent == null)
                {
                    parent = new FileTreeNodeViewModel(fileGroup.Key, fileGroup.Key, null);
                    MasterCollection.Add(parent);
                }

                foreach (var file in fileGroup)
                    if (!parent.Children.Any(c => c.NodeId.Equals(file)))
                    {
                        var child = new FileTreeNodeViewModel(Path.GetFileName(file), file, parent);
                        parent.Children.Add(child);
                    }

            }

            // Runs after every insert so each file is compared against the complete tree.
            MarkDuplicates();
            NotFoundFilesExist = MasterCollection.Any(n => !n.Exists);
            DuplicatedFilesExist = MasterCollection.Any(n => n.Duplicated);

            FilesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// For each directory node, clears its children's Duplicated flags, then has it compare
        /// itself with every directory node, itself included. FileTreeNodeViewModel.MarkDuplicates
        /// decides what counts as a duplicate.
        /// </summary>
        private void MarkDuplicates()
        {
            foreach (var parent in MasterCollection)
            {
                foreach (var child in parent.Children.OfType<FileTreeNodeViewModel>())
                    child.Duplicated = false;

                foreach (var other in MasterCollection)
                    parent.MarkDuplicates(other);
            }
        }

        /// <summary>
        /// Builds one Model per path in input order, without removing duplicates. CadId comes from
        /// the importer app for the file name, and CadFullId is its string form.
        /// </summary>
        private static IReadOnlyList<Model> GetModelsFromFilePaths(IEnumerable<string> filePaths)
        {
            return filePaths
                .Select(path =>
                {
                    var hostAppId = ralveto.Utils.GetImporterAppIdByFileName(path);
                    return new Model
                    {
                        FilePath = path,
                        ModelName = Path.GetFileName(path),
                        CadId = hostAppId,
                        CadFullId = hostAppId.ToString()
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Resolves paths of models that can't be found, then rebuilds the tree from the resulting
        /// distinct paths, and finally hands the new list to the resolver.
        /// </summary>
        private async Task<Void> ResolveFilesErrorsAsync()
        {
            try
            {
                ResolvingMissedFiles = true;

                var models = GetSelectedModels().ToList();
                var actualAndRepaired = (await models.ResolveNotFoundModelsPaths(false)).Item2.ToList();

                // FilesErrorsResolved fires before the rebuild, so its handlers still see the old
                // tree.
                if (!models.SequenceEqual(actualAndRepaired, new ModelEqualityComparer()))
                    FilesErrorsResolved?.Invoke(this, EventArgs.Empty);

                var allFilePaths = actualAndRepaired.Select(m => m.FilePath)
                    .Distinct();
                // SetSelectedFiles clears first. Models dropped during resolution therefore
                // disappear, and the import type is inferred again.
                SetSelectedFiles(allFilePaths);

                ScenesMergeResolver.UpdateWithDeletedOrRepathedModels(
                    GetSelectedModels());
                return default;
            }
            finally
            {
                ResolvingMissedFiles = false;
            }
        }

        private async Task<ResultInfo> SelectFiles()
        {
            var args = new HandlerEventArgs();
            UserWantsToSelectFiles?.Invoke(this, args);
            if (args.Handled)
                return ResultInfo.Ok;
            
            // Asks for a format only while no import type is set. The combo box starts on IFC.
            if (SelectedImportType == ImportTypes.NONE)
            {
                var comboBoxImportTypes = new ComboBox
                {
                    ItemsSource = ImportTypesConverter.ImportTypeNamesWithExtensions,
                    DisplayMemberPath = "Value",
                    SelectedValuePath = "Key",
                    SelectedValue = ImportTypes.IFC,
                    Style = Application.Current.FindResource("ComboBoxStyle.M") as Style,
                    Margin = new Thickness(0, 0, 0, 16)
                };

                new ComboBoxBehavior().Attach(comboBoxImportTypes);

                var messageBox = new MessageBox
                {
                    Content = Resources.Scheduler_ImportModels_SelectFileFormatDiloagHelpText,
                    Level = MessageLevel.Recommendation
                };

                var dialogContentPanel = new StackPanel();

                dialogContentPanel.Children.Add(comboBoxImportTypes);
                dialogContentPanel.Children.Add(messageBox);

                var dialogTitletext = Resources.Scheduler_ImportModels_SelectFileFormatDiloagTitle;
                var modalDialog = new ModalDialog(null, null)
                {
                    Title = dialogTitletext,
                    InnerContent = dialogContentPanel
                };

                // Any result other than true, including null, cancels and leaves the import type
                // at NONE.
                var result = modalDialog.ShowDialogWithOverlay(false, true);

                if (result != true)
                    return ResultInfo.UserCancel;

                // SelectedValue holds the Key of the chosen ImportTypeNamesWithExtensions entry.
                SelectedImportType = (ImportTypes)comboBoxImportTypes.SelectedValue;
            }
            
            var dlg = new CommonOpenFileDialog
            {
                Title = Resources.Scheduler_SourceModels_SelectFilesDialogName,
                Multiselect = true,
                EnsureFileExists = true
            };
            
            // Restricts the dialog to the extensions of the chosen import type.
            dlg.Filters.Add(new CommonFileDialogFilter(
                ImportTypesConverter.GetFileFormat(SelectedImportType),
                ImportTypesConverter.GetFileExtensions(SelectedImportType)));

            // Show dialog
            var dlgRes = dlg.ShowDialog();
            if (dlgRes != CommonFileDialogResult.Ok)
            {
                //means we couldn't select any source models and we don't have any files in list => we can try to select save import type again.
                if (!MasterCollection.Any())
                    SelectedImportType = ImportTypes.NONE;

                return ResultInfo.UserCancel;
            }

            // Guards against an Ok result that returns no file names.
            if (!dlg.FileNames.Any())
                return ResultInfo.UserCancel;

            //remove duplicates from user selected files.
            var selectedFiles = dlg.FileNames.Distinct().ToArray();
            // The picked files are added only if scene matching succeeds.
            return await MatchScenes(selectedFiles);
        }

        /// <summary>
        /// A node without a FileTreeNodeViewModel parent is a directory and is removed together
        /// with its files. Removing the last file of a directory also removes the directory, which
        /// fires the collection handler.
        /// </summary>
        private void RemoveFileTreeNode(FileTreeNodeViewModel node)
        {
            if (node == null)
                return;

            if (node.Parent is not FileTreeNodeViewModel parent)
                MasterCollection.Remove(node);
            else
            {
                var sibling = parent.Children;
                sibling.Remove(node);

                if (!sibling.Any())
                    MasterCollection.Remove(parent);
            }

            // The resolver is updated before the flags are recomputed, so it works from the list
            // with the node removed.
            ScenesMergeResolver.UpdateWithDeletedOrRepathedModels(
                GetSelectedModels());

            MarkDuplicates();
            NotFoundFilesExist = MasterCollection.Any(c => !c.Exists);
            DuplicatedFilesExist = MasterCollection.Any(n => n.Duplicated);
            FilesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on every change to the top-level list, including Clear. Changes inside a
        /// directory's Children do not trigger it.
        /// </summary>
        private void MasterCollection_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!(sender is ObservableCollection<FileTreeNodeViewModel> collection)) return;

            HasFiles = collection.Any();

            _errorsVm.ClearErrors(DummyUid);
            // An empty list both adds the "select source files" error and resets the import type,
            // so the next selection asks for a format again.
            if (!HasFiles)
            {
                _errorsVm.AddError(Resources.Scheduler_ImportModels_SelectSourceFilesError, DummyUid);
                SelectedImportType = ImportTypes.NONE;
            }
        }

        /// <summary>
        /// Re-raises the event with this view model as sender and notifies bindings that HasErrors
        /// may have changed.
        /// </summary>
        private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            ErrorsChanged?.Invoke(this, e);
            OnPropertyChanged(nameof(HasErrors));
        }
    }
}
