/*
 * Streams a block of a file into a BinaryWriter through a memory-mapped view, then deletes the
 * file.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using amazon.lib;

namespace ImportFBX
{
    class MMF_Storage : vim.Vimexp2.vMesh.IStorage
    {
        internal string MapName => Path.GetFileNameWithoutExtension(filePath);
        internal string filePath;
        internal int num;
        internal long length;
        internal long offset;

        /// <summary>
        /// Writes num first, then copies the bytes from offset to offset plus length in 64 KB
        /// chunks. A length of 150,000 takes at least three reads. The loop stops once total
        /// reaches length or a read returns nothing. The file is deleted only after the mapping is
        /// disposed. Errors are logged and rethrown, so the file is kept on failure.
        /// </summary>
        public void WriteData(BinaryWriter writer)
        {
            writer.Write(num);
            var buffer_size = 65536;  // 64K
            var buffer = new byte[buffer_size];
            try
            {
                using (var mmf = MemoryMappedFile.CreateFromFile(filePath, FileMode.Open, MapName, offset + length))
                {
                    using (var offset_acc = mmf.CreateViewAccessor(offset, length)) 
                    {
                        var loop = true;
                        var total = 0L;
                        while (loop)
                        {
                            var readed = total < length ? offset_acc.ReadArray(total, buffer, 0, buffer_size) : 0;
                            if (readed > 0)
                            {
                                writer.Write(buffer, 0, readed);
                                total += readed;
                                continue;
                            }
                            writer.Flush();
                            loop = false;
                        }
                    }
                }
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                Log.WriteError("MMF_Storage.WriteData", e);
                throw;
            }
        }
    }
}
