/*
 * Copies a file to a new temporary path and deletes that copy when the object is disposed or,
 * failing that, finalised.
 */
using System;
using System.IO;

namespace ExportToIFC.IFC.Utils
{
    public class TempFile : IDisposable
    {
        private bool _disposed;

        private TempFile(string path)
        {
            // The constructor is private, so instances come only from FromFile.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            Path = path;
        }

        ~TempFile()
        {
            Dispose(false);
        }

        public string Path { get; }

        public static TempFile FromFile(string originalPath)
        {
            var path = System.IO.Path.GetTempFileName();
            // GetTempFileName already creates an empty file at the path, so the copy must
            // overwrite it.
            File.Copy(originalPath, path, true);

            return new TempFile(path);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
            if (_disposed) return;

            try
            {
                // Delete errors are swallowed and the flag is set afterwards, so deletion is
                // attempted once.
                File.Delete(Path);
            }
            catch
            {
                // ignored
            }
            _disposed = true;
        }
    }
}
