// Written for the build: the ralveto.Utils helpers that fill vim.ItemLocation records for files of
// a project branch folder (LocalItemLocation, UpdateItemLocation); apart from Utils.cs because
// vim.ItemLocation builds only with the 033 cluster.
using System.IO;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>Item for a file of the project: file_name is localPath relative to branchFolderPath
        /// (forward slashes). For an internal file hash and size are read from sourcePath when given,
        /// else from the file under the branch folder (0 while it is missing).</summary>
        public static vim.ItemLocation LocalItemLocation(string absoluteLocalPath, string branchFolderPath, string sourcePath = null, bool isInternal = true)
        {
            var item = new vim.ItemLocation();
            UpdateItemLocation(item, absoluteLocalPath, branchFolderPath, false, isInternal, sourcePath);
            return item;
        }

        /// <summary>Points item at localPath (see LocalItemLocation); with keepFileName only hash and
        /// size are refreshed.</summary>
        public static void UpdateItemLocation(vim.ItemLocation item, string localPath, string branchFolderPath, bool keepFileName, bool isInternal, string sourcePath = null)
        {
            if (item == null || string.IsNullOrEmpty(localPath)) return;
            var full = string.IsNullOrEmpty(branchFolderPath) ? localPath : Path.Combine(branchFolderPath, localPath);
            if (!keepFileName)
                item.file_name = PathNormalise(SafeMakeRelativePath(branchFolderPath, full));
            if (!isInternal) return;
            var file = !string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath) ? sourcePath : full;
            if (!File.Exists(file)) return;
            item.hash = vim.Hash.file(file);
            item.size = new FileInfo(file).Length;
        }
    }
}
