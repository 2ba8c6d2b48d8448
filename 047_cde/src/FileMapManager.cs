/*
 * Keeps memory-mapped views of files in a most-recently-used list, capping how many are mapped at
 * once and, optionally, their total length. Use finds or creates a FileMap by full path and moves
 * it to the front. It evicts unused mappings from the back when a new mapping would break a limit,
 * then maps the file and counts it. Callers release with UnUse, which keeps the mapping cached for
 * reuse. If native mapping fails, the length cap is halved and eviction retried before a second
 * attempt. A manager lock guards the list, dictionary and counters; each FileMap also has its own
 * lock.
 */
using System;
using System.Collections.Generic;

using System.IO;
using ralveto;
using amazon.lib;

public sealed partial class SceneBuilder
{
    private class FileMapManager
    {
        private object lockObject = new object();

        private int maxOpenFiles = 10000;//With BLOB we open only DB files
        /// <summary>
        /// Any non-positive value turns the length check off. configLenght always sets -1, so only
        /// downLenghtLimit ever makes this positive.
        /// </summary>
        private long maxLenght = -1;

        /// <summary>
        /// The front holds the most recently used entry; eviction walks from Last.
        /// </summary>
        private LinkedList<FileMap> list = new LinkedList<FileMap>();
        /// <summary>
        /// Indexes list nodes by full path, so a hit can be moved to the front without searching
        /// the list.
        /// </summary>
        private Dictionary<string, LinkedListNode<FileMap>> map = new Dictionary<string, LinkedListNode<FileMap>>();

        /// <summary>
        /// Incremented only when Use turns an unmapped entry into a mapped one, and decremented
        /// only by eviction.
        /// </summary>
        private int openFiles = 0;
        private Int64 lenght = 0;
        
        /// <summary>
        /// The file check uses &gt;=, so the open count stays strictly below maxOpenFiles. Example:
        /// 9999 open plus one more gives 10000 &gt;= 10000, which is over the limit.
        /// </summary>
        private bool isOverLimits(Int64 fileMapLenght, int files = 1) =>
            (maxLenght > 0 && lenght + fileMapLenght > maxLenght ||
            openFiles + files >= maxOpenFiles);

        /// <summary>
        /// Sets the cap to half of what is mapped now, not half of the old cap. Example: 800 MB
        /// mapped gives a 400 MB cap, then eviction runs for the incoming file.
        /// </summary>
        private void downLenghtLimit(Int64 fileMapLenght)
        {
            var maxLenghtHalf = lenght / 2;
            Log.Write("SceneBuilder3_FileMap_Map: down lenght limits {0:0.00} -> {1:0.00}",
                      maxLenght / 1048576.0f, maxLenghtHalf / 1048576.0f);
            maxLenght = maxLenghtHalf;
            tryApplyLimits(fileMapLenght);
        }

        /// <summary>
        /// Unmaps only entries that are mapped and have no users, from least to most recently used,
        /// and stops once the request fits. If too few entries are free, it returns while still
        /// over the limit and the caller maps anyway.
        /// </summary>
        private void tryApplyLimits(Int64 fileMapLenght, int files = 1)
        {
            if (isOverLimits(fileMapLenght, files))
                for (var node = list.Last; node != null; node = node.Previous)
                {
                    var fileMap = node.Value;
                    if (fileMap.UseCounter == 0 && fileMap.IsMap)
                    {
                        fileMap.UnUse(true);

                        lenght -= fileMap.Lenght;
                        openFiles--;

                        if (!isOverLimits(fileMapLenght, files))
                            break;
                    }
                }
        }


        /// <summary>
        /// One file plus its native mapping object. useCounter tracks current users, and an open
        /// stream is what marks the entry as mapped.
        /// </summary>
        public class FileMap : IDisposable
        {
            public string FullFileName { get; private set; }
            public Int64 Lenght { get; private set; }
            private object lockObject = new object();
            private FileStream fileStream;
            private IntPtr handle;
            private int useCounter;
            public int UseCounter => useCounter;
            public bool IsMap => fileStream != null;

            private IntPtr nativeObj;
            private string nameOfMappingObject;
            public IntPtr basePtr;
            public UInt32 baseOffset;

            /// <summary>
            /// If already mapped, it only counts another user. Otherwise it opens the file
            /// read-write when a mapping-object name was given and read-only when not, then maps
            /// the whole length from offset 0. Returns false if the open fails or both map attempts
            /// fail, leaving the stream closed.
            /// </summary>
            public bool Use(FileMapManager manager)
            {
                lock (lockObject)
                {
                    if (IsMap)
                    {
                        useCounter++;
                        return true;
                    }

                    if (!Utils.TryIO(() =>
                        {
                            fileStream = File.Open(FullFileName, FileMode.Open,
                                nameOfMappingObject != null ? FileAccess.ReadWrite : FileAccess.Read,
                                FileShare.ReadWrite);
                        }, "FileMap.Use", false).IsOk)
                        return false;

                    handle = fileStream.Handle;

                    basePtr = SceneBuilder3_FileMap_Map(nativeObj, handle, 0, Lenght, ref baseOffset, nameOfMappingObject);

                    if (basePtr == IntPtr.Zero)
                    {
                        // The stream is already open, so IsMap is true; with useCounter at zero,
                        // the eviction below would unmap this same entry.
                        useCounter++;//We will not unmap
                        manager.downLenghtLimit(Lenght);
                        useCounter--;

                        Log.Write("SceneBuilder3_FileMap_Map returns null -> downLenghtLimit");

                        basePtr = SceneBuilder3_FileMap_Map(nativeObj, handle, 0, Lenght, ref baseOffset, nameOfMappingObject);
                    }

                    if (basePtr == IntPtr.Zero)
                    {
                        Log.Write("ACHTUNG : SceneBuilder3_FileMap_Map returns null");
                        fileStream.Close();
                        fileStream = null;
                        return false;
                    }

                    useCounter++;
                    return true;
                }
            }

            /// <summary>
            /// offset is counted from the file start; adding the baseOffset returned by the map
            /// call gives its position inside the view.
            /// </summary>
            public void Read(Int64 offset, IntPtr to, int lenght)
            {
                SceneBuilder3_FileMap_UnMap_Read(basePtr, offset + baseOffset, to, lenght);
            }

            /// <summary>
            /// Decrements without going below zero. The mapping closes only when unMap is true and
            /// no users remain, so a plain UnUse keeps it cached.
            /// </summary>
            public void UnUse(bool unMap = false)
            {
                lock (lockObject)
                {
                    if (useCounter > 0) useCounter--;

                    if (useCounter == 0 && fileStream != null && unMap)
                    {
                        try
                        {
                            SceneBuilder3_FileMap_UnMap(nativeObj);
                            fileStream.Close();
                        }
                        catch (Exception exc)
                        {
                            Log.Write(exc.ToString());
                        }
                        fileStream = null;
                    }
                }
            }

            /// <summary>
            /// Forces the counter to zero so UnUse(true) unmaps even with users left, then frees
            /// the native object. Zeroing nativeObj makes repeat calls do nothing.
            /// </summary>
            public void delete()
            {
                lock (lockObject)
                {
                    if (nativeObj != IntPtr.Zero)
                    {
                        useCounter = 0;
                        UnUse(true);
                        SceneBuilder3_FileMap_Delete(nativeObj);
                        nativeObj = IntPtr.Zero;
                    }
                }
            }

            public void Dispose()
            {
                UnUse(false);
            }

            /// <summary>
            /// The length is read once here. FileInfo.Length throws for a missing file, and the
            /// manager's Use catches that and returns null.
            /// </summary>
            public FileMap(string fullFileName, string nameOfMappingObject)
            {
                FullFileName = fullFileName;
                Lenght = new FileInfo(fullFileName).Length;
                nativeObj = SceneBuilder3_FileMap_New();
                this.nameOfMappingObject = nameOfMappingObject;
            }
        }

        /// <summary>
        /// Returns null when the FileMap cannot be built or mapped. After a failed map, the entry
        /// stays in the list and the dictionary.
        /// </summary>
        public FileMap Use(string fullFileName, string nameOfMappingObject = null)
        {
            FileMap fileMap = null;
            lock (lockObject)
            {
                if (!map.TryGetValue(fullFileName, out var fileMapNode))
                {
                    try
                    {
                        fileMap = new FileMap(fullFileName, nameOfMappingObject);
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.ToString());
                        return null;
                    }

                    fileMapNode = new LinkedListNode<FileMap>(fileMap);
                    list.AddFirst(fileMapNode);
                    map.Add(fullFileName, fileMapNode);
                }
                else
                {
                    if (list.First != fileMapNode)
                    {
                        list.Remove(fileMapNode);
                        list.AddFirst(fileMapNode);
                    }
                    fileMap = fileMapNode.Value;
                }

                // Captured before Use, because Use maps the file and flips IsMap.
                var wasMap = fileMap.IsMap;
                if (!fileMap.IsMap)
                    tryApplyLimits(fileMap.Lenght);

                if (fileMap.Use(this))
                {
                    if (!wasMap)
                    {
                        lenght += fileMap.Lenght;
                        openFiles++;
                    }
                    return fileMap;
                }

                return null;
            }
        }

        /// <summary>
        /// Releases one use without unmapping; a null argument is ignored.
        /// </summary>
        public void UnUse(SceneBuilder.FileMapManager.FileMap fileMap)
        {
            if (fileMap != null)
                fileMap.UnUse();
        }

        /// <summary>
        /// Counts mapped entries by walking the list instead of reading the openFiles and lenght
        /// counters.
        /// </summary>
        public void Used(out int _openFiles, out long _length, out int _maxOpenFiles, out long _maxLength)
        {
            lock (lockObject)
            {
                _openFiles = 0;
                _length = 0;
                foreach (var fm in list)
                    if (fm.IsMap)
                    {
                        _openFiles++;
                        _length += fm.Lenght;
                    }
                _maxOpenFiles = maxOpenFiles;
                _maxLength = maxLenght;
            }
        }

        /// <summary>
        /// Deletes every FileMap, including ones still in use, then empties the dictionary and
        /// zeroes the counters.
        /// </summary>
        public void Reset()
        {
            lock (lockObject)
            {
                var fileMapNode = list.First;
                while (fileMapNode != null)
                {
                    var fileMap = fileMapNode.Value;

                    fileMap.delete();
                    list.RemoveFirst();
                    fileMapNode = list.First;
                }
                map.Clear();
                openFiles = 0;
                lenght = 0;
            }
        }

        /// <summary>
        /// Asking for room for 100000 files keeps the request over the limit whenever maxOpenFiles
        /// is at most openFiles + 100000, so every unused mapping is unmapped. With the default of
        /// 10000 that always holds.
        /// </summary>
        public void GC()
        {
            lock (lockObject)
            {
                tryApplyLimits(0, 100000);
            }
        }

        public FileMapManager()
        {
            configLenght();
        }

        /// <summary>
        /// A non-positive max_nofiles leaves maxOpenFiles unchanged. Otherwise the cap is the
        /// system file limit minus fixed headroom and the files the database holds.
        /// </summary>
        public void Configure(AproximateUseResources res)
        {
            lock (lockObject)
            {
                if (res.max_nofiles > 0)
                {
                    //MemoryMappedFiles
                    maxOpenFiles = res.max_nofiles - 100 - MEMORY_FOR_NEW_ISSUE_MB - res.db_nofiles;
                }
                configLenght();
            }
        }

        private void configLenght()
        {
            //We will use all MemoryMappedFiles
            maxLenght = -1;
        }
    }
}
