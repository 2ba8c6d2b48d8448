// Written from its callers (embedded_viewer.ExportIsCopyModule): exporting a document by copying its
// file to where the user saves it. Out of the build with NativeDialogs, which it shows the dialog through.
using System.IO;

namespace aux
{
    public static partial class TypeHelperShared
    {
        /// <summary> A save-as dialog offering defaultFileName (filtered by the file's extension); the file at path is copied to the chosen place. </summary>
        public static void ShowSaveAsDialogueAndCopy(string path, string defaultFileName)
        {
            string filter = string.Empty;
            var ext = GetFileExtensionNoDot(path);
            if (!string.IsNullOrEmpty(ext))
                filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(ext, "Files"));
            NativeDialogs.ShowSaveFileDialog((ok, target) =>
            {
                if (ok)
                    File.Copy(path, target, true);
            }, defaultFileName, filter, filter);
        }
    }
}
