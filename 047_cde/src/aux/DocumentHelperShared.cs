/*
 * Opens a file through vim.CDETmp and the shell, reads identifiers from a Sheet, and picks unused
 * names. TryOpenFileViaCDETmp calls Clean, then tries names through Insert until one returns a
 * non-empty path, which it passes to Preview. The two naming helpers append a counter until the
 * name is free in a list or on disk.
 */
using ralveto;
namespace aux
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using amazon.lib;
    using static ralveto.Project;

    public static class DocumentHelperShared
    {
        public static void TryOpenFileViaCDETmp(string path, string filename, string mimeType = null)
        {
            vim.CDETmp.Clean();

            int i, maxAttempts = 20;
            if (string.IsNullOrEmpty(filename))
            {
                filename = "temp";
            }

            var originalName = filename;
            var originalNameWithoutExtension = Path.GetFileNameWithoutExtension(originalName);

            var fileName = filename;
            // Up to 20 names are tried. After an empty result, a counter goes before the
            // extension, so "report.pdf" becomes "report 1.pdf", then "report 2.pdf". If every
            // attempt fails, nothing opens and nothing is reported.
            for (i = 0; i < maxAttempts; i++)
            {
                var f = vim.CDETmp.Insert(path, fileName);
                if (!string.IsNullOrEmpty(f))
                {
                    Preview(f, mimeType);
                    break;
                }

                fileName = $"{originalNameWithoutExtension ?? ""} {(i + 1).ToString()}{Path.GetExtension(originalName) ?? ""}";
            }
        }

        public static void Preview(string documentFullFileName, string mimeType = null)
        {
            if (string.IsNullOrEmpty(documentFullFileName))
            {
                return;
            }

            try
            {
                // Starting explorer.exe with the path opens the file in the program the shell
                // associates with it. Failures are logged, not thrown.
                Process.Start("explorer.exe", documentFullFileName);
            }
            catch (System.Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        public static string GetSourceFileName(this Sheet sheet)
        {
            // Yields an empty string, never null, when either sheet reference is null.
            return sheet?.sheet?.GetSourceName() ?? string.Empty;
        }

        public static string GetInternalId(this Sheet sheet)
        {
            return sheet?.sheet?.guid ?? string.Empty;
        }

        public static string GenerateNewName(string name, List<string> existingNames)
        {
            var title = new System.Text.StringBuilder(name);
            int counter = 0;
            // The plain name is tried first, then counters starting at 1. If "Grid" and "Grid 1"
            // both match by IsSameString, the result is "Grid 2".
            while (existingNames.Exists(n => title.IsSameString(n)))
            {
                title.Remove(0, title.Length).AppendFormat("{0} {1}", name, counter = counter + 1);
            }

            return title.ToString();
        }

        public static string GenerateNewNameForFile(string name)
        {
            var result = name;
            int counter = 0;
            var extension = Path.GetExtension(name);
            var nameWithoutExtension = string.IsNullOrEmpty(extension) ? name : name.Substring(0, name.Length - extension.Length);
            // Checks the disk with no attempt limit, so "a.txt" becomes "a 1.txt" if taken.
            while (File.Exists(result))
            {
                result = $"{nameWithoutExtension} {(counter = counter + 1)}{extension}";
            }
            
            return result;
        }
    }
}
