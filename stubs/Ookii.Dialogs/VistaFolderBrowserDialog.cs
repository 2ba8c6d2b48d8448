// Stand-in for Ookii.Dialogs.Wpf (the Vista-style folder browser), which NuGet here doesn't serve. Only the members
// the suite calls; the dialog shown is the Windows Forms folder browser.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }
        public string Description { get; set; }
        public bool ShowNewFolderButton { get; set; } = true;

        public bool? ShowDialog() { return ShowDialog(null); }

        public bool? ShowDialog(Window owner)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = SelectedPath ?? "", Description = Description ?? "", ShowNewFolderButton = ShowNewFolderButton })
            {
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return false;
                SelectedPath = d.SelectedPath;
                return true;
            }
        }
    }
}
