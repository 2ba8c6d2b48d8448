// Written from its caller (ClashTestsManager's clash test export, which names it aux.File): the parts
// of a chosen file path (folder, name with and without extension, extension with its dot), and
// making sure a folder exists before a file is written into it. Kept under another name than File so
// that files importing both aux and System.IO still see System.IO.File.
namespace aux
{
    public static class FilePath
    {
        public static string GetDirectory(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => System.IO.Path.GetFileNameWithoutExtension(path);
        public static string GetExtension(string path) => System.IO.Path.GetExtension(path);
    }

    public static class Binary
    {
        public static void Create(string folder) => System.IO.Directory.CreateDirectory(folder);
    }
}
