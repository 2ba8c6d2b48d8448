// Written from its caller (TasksExporter): a file path that is not taken yet, so an export never
// overwrites an existing file.
using System.IO;

namespace ralveto.Utility
{
    internal static class FileHelper
    {
        /// <summary><paramref name="path"/> itself when no file or folder is there, else the first free
        /// "name (2).ext", "name (3).ext", ... in the same folder.</summary>
        public static string FindFreePath(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;
            var folder = Path.GetDirectoryName(path) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                var candidate = Path.Combine(folder, $"{name} ({i}){ext}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    return candidate;
            }
        }
    }
}
