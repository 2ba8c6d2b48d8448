/*
 * Reads and writes entries of a zip archive under the markers_folder prefix. Reads copy an entry
 * into an in-memory chunked stream rewound to the start. Writes create each entry path at most
 * once per instance, tracked in addedEntities, from either a source stream or a callback that
 * writes into the entry.
 */
using System.IO;
using System;
using System.Collections.Generic;
using amazon.lib;
using MindTouch.IO;
using System.Linq;
using static vim.Marker;
using System.IO.Compression;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class vimmrk : IDisposable
        {
            private string entryFullPath(string path)
            {
                // No separator is inserted here, so markers_folder supplies any trailing slash
                // itself.
                return markers_folder + path;
            }
            private bool existEntry(string path)
            {
                return zipArchive.GetEntry(entryFullPath(path)) != null;
            }
            /// <summary>
            /// Returns null for a missing entry. Otherwise the whole entry is copied into memory,
            /// so the caller gets a seekable stream at position 0 that outlives the entry stream.
            /// </summary>
            private Stream extractStream(string path)
            {
                ZipArchiveEntry entry = zipArchive.GetEntry(entryFullPath(path));
                if (entry != null)
                {
                    var memoryStream = new MindTouch.IO.ChunkedMemoryStream();
                    using (Stream fileStream = entry.Open())
                        fileStream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
                else
                {
                    return null;
                }
            }
            /// <summary>
            /// A path already added by this instance is skipped, disposing the stream if asked, so
            /// the archive never gets two entries with one name. stream wins over writeFunc when
            /// both are given; with neither, nothing happens.
            /// </summary>
            private void addEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
            {
                if (stream == null && writeFunc == null) return;
                var entryFullPath_path = entryFullPath(path);
                if (addedEntities.Contains(entryFullPath_path))
                {
                    if (stream != null & disposeStream) stream.Dispose();
                    return;
                }
                addedEntities.Add(entryFullPath_path);
                ZipArchiveEntry entry = zipArchive.CreateEntry(entryFullPath_path);
                if (stream != null)
                {
                    // A stream that cannot seek is copied from its current position.
                    if (stream.CanSeek)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                    }
                    using (Stream fileStream = entry.Open())
                        stream.CopyTo(fileStream);
                    if (disposeStream) stream.Dispose();
                }
                else if (writeFunc != null)
                {
                    using (Stream fileStream = entry.Open())
                        writeFunc(fileStream);
                }
            }
        }
    }
}
