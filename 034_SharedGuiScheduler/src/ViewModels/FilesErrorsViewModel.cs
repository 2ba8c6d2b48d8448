/*
 * Splits a flat list of missing file paths into per-folder groups, each shown by its own
 * FilesErrorViewModel with bare file names, and gathers the groups the user has acted on. When a
 * new folder resolves a group only in part, the leftovers arrive as full paths under the old
 * folder. They are grouped again, and the new groups are added after the existing ones.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Data.Type;

namespace SharedGui.Scheduler.ViewModels
{
    public class FilesErrorsViewModel
    {
        public ObservableCollection<FilesErrorViewModel> Errors { get; } = new ObservableCollection<FilesErrorViewModel>();

        public FilesErrorsViewModel(IEnumerable<string> filenames)
        {
            SetErrors(filenames);
        }

        public IEnumerable<FilesErrorsResolveData> GetResolveData()
        {
            // Deferred: each group's ResolveType is read when the caller enumerates the result,
            // not when this method returns.
            return Errors
                .Where(e => e.ResolveType != FilesErrorsResolveType.None)
                .Select(e => e.GetResolvedData());
        }

        private void SetErrors(IEnumerable<string> filenames)
        {
            var errors = filenames
                .GroupBy(Path.GetDirectoryName)
                .Select(g => new FilesErrorViewModel(g.Key, g.Select(Path.GetFileName)));
            foreach (var error in errors)
            {
                error.ErrorResolved += FilesErrorViewModel_OnErrorResolved;
                Errors.Add(error);
            }
        }

        private void FilesErrorViewModel_OnErrorResolved(object sender, FilesErrorResolveArgs e)
        {
            var unresolved = e.UnresolvedFiles;
            if (unresolved is null)
            {
                return;
            }
            SetErrors(unresolved);
        }
    }
}
