// Written from its callers (NativeDialogs' save dialogs): the viewer's file-system checks. No file of
// the tree declares it.
using System.IO;

public static class SystemHelpersShared
{
    /// <summary>
    /// Whether the file can be written: an existing file is opened for writing, a new one is
    /// created and removed again.
    /// </summary>
    public static bool IsFileWritable(string path)
    {
        try
        {
            bool existed = File.Exists(path);
            using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write)) { }
            if (!existed)
                File.Delete(path);
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}
