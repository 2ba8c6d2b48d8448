// Stand-in for WindowsAPICodePack's Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog (the members the
// suite calls). The Windows shell dialog is shown through the Windows Forms open-file / folder-browser dialogs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    /// <summary>One filter of the dialog: a display name and a list of extensions ("*.json", "ifc;ifczip").</summary>
    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter() { }

        public CommonFileDialogFilter(string rawDisplayName, string extensionList)
        {
            DisplayName = rawDisplayName;
            if (string.IsNullOrEmpty(extensionList)) return;
            foreach (var ext in extensionList.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                Extensions.Add(ext.Trim().TrimStart('*').TrimStart('.'));
        }

        public string DisplayName { get; set; }

        public Collection<string> Extensions { get; } = new Collection<string>();

        /// <summary>The filter in Windows Forms form: "JSON (*.json)|*.json".</summary>
        internal string ToFormsFilter()
        {
            var patterns = string.Join(";", Extensions.Select(e => "*." + e));
            return $"{DisplayName} ({patterns})|{patterns}";
        }
    }

    public class CommonOpenFileDialog : System.IDisposable
    {
        private readonly List<string> _fileNames = new List<string>();

        public CommonOpenFileDialog() { }

        public CommonOpenFileDialog(string title) => Title = title;

        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public string InitialDirectory { get; set; }
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        /// <summary>The picked file or folder (the first one when several were picked).</summary>
        public string FileName => _fileNames.FirstOrDefault();

        public IEnumerable<string> FileNames => _fileNames;

        public CommonFileDialogResult ShowDialog()
        {
            _fileNames.Clear();
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory ?? string.Empty })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    _fileNames.Add(dialog.SelectedPath);
                    return CommonFileDialogResult.Ok;
                }
            }
            using (var dialog = new OpenFileDialog
            {
                Title = Title,
                Multiselect = Multiselect,
                CheckFileExists = EnsureFileExists,
                CheckPathExists = EnsurePathExists || EnsureFileExists,
                InitialDirectory = InitialDirectory ?? string.Empty,
                Filter = string.Join("|", Filters.Select(f => f.ToFormsFilter()))
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                _fileNames.AddRange(dialog.FileNames);
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose() { }
    }
}
