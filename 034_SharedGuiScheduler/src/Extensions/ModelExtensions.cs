/*
 * Checks that each model's file exists and, if any are missing, guides the user through modal
 * dialogs to repair their paths. ResolveNotFoundModelsPaths switches to the UI context and can ask
 * for confirmation first. It then shows a FilesErrorsControl bound to a FilesErrorsViewModel that
 * lists the missing paths. The choices read back from that view model drive
 * GetResolvedPathsModels, which keeps, moves or drops each model, and the counts are recorded as
 * an import statistic.
 */
using System.IO;
using System.Windows;
using amazon.lib;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using ralveto;
using ralveto.DataModels;
using vim;
using static vim.AppOp.AsyncUtil;

namespace SharedGui.Scheduler.Extensions
{
    public static class ModelExtensions
    {
        public static async Task<(ResultInfo, ICollection<Model>)> ResolveNotFoundModelsPaths(this ICollection<Model> models, bool showAdditionalDialog = true)
        {
            // Dialogs are built and shown below, so the rest of the method has to run on the UI
            // context.
            await SynchronizationContextUI;
            // When every file is present, the same collection comes back with Ok and no dialog is
            // shown.
            if (models.All(m => System.IO.File.Exists(m.FilePath)))
            {
                return (ResultInfo.Ok, models);
            }

            var notFoundFilePathsDialog = new ModalDialog { MessageLevel = MessageLevel.Alert, Title = PellaTia.Resources.Scheduler_Import_SourceFilesNotFound, InnerContent = PellaTia.Resources.Scheduler_Import_SomeFilesNotFound, ProceedButtonContent = PellaTia.Resources.Scheduler_ImportModels_ResolveErrorsButton };
            // If showAdditionalDialog is false, this confirmation is skipped and the resolve
            // dialog opens directly. A null or false result cancels.
            if (showAdditionalDialog && !notFoundFilePathsDialog.ShowDialogWithOverlay().GetValueOrDefault())
            {
                return (ResultInfo.UserCancel, models);
            }

            var notFoundFilePaths = models.Select(m => m.FilePath).Where(p => !System.IO.File.Exists(p)).ToList();
            var viewModel = new FilesErrorsViewModel(notFoundFilePaths);
            var control = new FilesErrorsControl { DataContext = viewModel };
            var dialog = new ModalDialog { Title = PellaTia.Resources.Scheduler_SourceModels_ResolveFilesErrorsDialogName, InnerContent = control, Width = 950, Height = 600, SizeToContent = SizeToContent.Manual };
            var dialogResult = dialog.ShowDialogWithOverlay();
            // Cancelling returns the original models unchanged, tagged UserCancel.
            if (dialogResult is not true)
            {
                return (ResultInfo.UserCancel, models);
            }

            var filesErrorsData = viewModel.GetResolveData().ToList();
            // These count file names rather than entries: two SelectNewPath entries holding 3 and
            // 2 names give 5.
            var newFolderCount = filesErrorsData.Where(d=> d.ResolveType == FilesErrorsResolveType.SelectNewPath).SelectMany(d=> d.Filenames).Count();
            var deletedCount = filesErrorsData.Where(d => d.ResolveType == FilesErrorsResolveType.DeleteAll).SelectMany(d => d.Filenames).Count();
            var correctedModels = GetResolvedPathsModels(models, filesErrorsData).ToList();
            // numberOfFolders counts distinct directories, so missing /a/x, /a/y and /b/z report 3
            // files in 2 folders.
            Statistic.Add(vim.StatActionType.Import, builder =>
            {
                builder
                    .WithProperty("numberOfMissingFiles", notFoundFilePaths.Count)
                    .WithProperty("numberOfFolders", notFoundFilePaths.GroupBy(Path.GetDirectoryName).Count());
                if (newFolderCount > 0) builder.WithProperty("newFolder", newFolderCount);
                if (deletedCount > 0) builder.WithProperty("deleted", deletedCount);
            });

            return dialogResult is true ? (ResultInfo.Ok, correctedModels) : (ResultInfo.UserCancel, models);
        }

        private static IEnumerable<Model> GetResolvedPathsModels(ICollection<Model> models, ICollection<FilesErrorsResolveData> resolveData)
        {
            // Each model takes the first entry whose OldPath prefixes its FilePath and whose
            // Filenames contain its ModelName. Unmatched or skipped models pass through unchanged,
            // DeleteAll leaves them out, and any other choice moves them.
            foreach (var model in models)
            {
                var foundData = resolveData.FirstOrDefault(d => model.FilePath.StartsWith(d.OldPath) && d.Filenames.Any(f => model.ModelName == f));
                if (foundData == null || foundData.ResolveType == FilesErrorsResolveType.SkipModel)
                {
                    yield return model;
                }
                else if (foundData.ResolveType != FilesErrorsResolveType.DeleteAll)
                {
                    // The new path joins NewPath with ModelName, and with yields a new instance,
                    // so the model in the input collection keeps its old path.
                    yield return model with { FilePath = Path.Combine(foundData.NewPath, model.ModelName) };
                }
            }
        }
    }
}
