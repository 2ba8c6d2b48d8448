/*
 * Export mode of the multi-operation picker: only non-folder items can be selected, and applying
 * asks where to put them and starts an ExportFromCdeProcess. One selected item opens a save-file
 * dialog so the file can be named; more than one opens a folder dialog. The chosen location is
 * remembered across instances for the next folder dialog.
 */
using System.IO;
using System.Linq;
using aux;
using vim;

namespace cde.multioperations
{
    public class ExportMultiOperationContext : BaseMultiOperationContext
    {
        public override string OperationDescription => UserText.GetLocalizedString("Select files to export");
        public override bool IsAffectCDEItemFlags => false;
        public override MultiOperationType MultiOperationType => global::cde.multioperations.MultiOperationType.Export;

        public override bool IsItemInteractable(BaseMultiOperationItem item)
        {
            return true;
        }

        public override bool IsItemSelectable(BaseMultiOperationItem item)
        {
            return item != null && !item.IsFolder;
        }

        protected override void ApplyChanges()
        {
            if (selectedItems.Count == 1)
            {
                var item = selectedItems.FirstOrDefault();
                string ext = null;
                if (!string.IsNullOrEmpty(item.FileExtension))
                {
                    // The filter lets the dialog keep the item's own extension.
                    ext = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(item.FileExtension,
                        item.FileExtension.ToUpper()));
                }

                NativeDialogs.ShowSaveFileDialog(FileDialogCallback, item.Name, ext, ext);
            }
            else
            {
                NativeDialogs.ShowSelectFolderDialog(lastSelectedFolder, FolderDialogCallback);
            }
        }

        private void FileDialogCallback(bool result, string path)
        {
            if (!result)
                return;
            // Remembers the file's folder so a later multi-file export opens there.
            lastSelectedFolder = Path.GetDirectoryName(path);
            StartExportProcess(path, true);
        }

        private void FolderDialogCallback(bool result, string path)
        {
            if (!result)
                return;
            // The folder is created so the process can make its timestamped subfolder inside it.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            lastSelectedFolder = path;
            StartExportProcess(path, false);
        }

        /// <summary>
        /// Static, so every export context shares the last folder for the life of the process.
        /// </summary>
        private static string lastSelectedFolder = string.Empty;

        private void StartExportProcess(string path, bool isFilePath)
        {
            Statistics.AddStat(StatActionType.CDEExportFilesStart);
            var exportProcess = new ExportFromCdeProcess(selectedItems, path, isFilePath);
            // Hands the process to the platform-specific progress runner.
            SingletonShared<IPlatformSpecific>.Instance.CDE_RunProgressMultiExport(exportProcess);
        }
    }
}
