/*
 * Keeps 512x512 overlay textures for sheet tiles, keyed by sheet GUID, revision and tile id. A
 * request either gets a live texture at once or waits on its tile. The first live request starts a
 * task through VectorDocumentProcessor. That task either reads the tile's compressed bytes back
 * from the sheet's temporary cache file, or renders them and appends them to that file. Finished
 * buffers wait in an upload queue that CreateTexturesFromReadyData drains on each late update,
 * building the texture and answering every non-cancelled request. Sheet removal, body changes and
 * project unload drop the affected caches and their files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using amazon.lib;
using aux;
using Unity.Collections;
using UnityEngine;
using ralveto;
using LocalTexture = aux.LocalTexture;
using Project = ralveto.Project;

namespace Overlay
{
    // TILE - part of SHEET
    // TEXTURE - part of TILE for OVERLAY
    // CACHE - file used to store all textures of SHEET

    public sealed class TilesTextureCache
    {
        /// <summary>
        /// The key is (sheet GUID, revision id), and each SheetCache owns its own temporary file,
        /// so every revision of a sheet gets a separate file.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(string, int), SheetCache> _cachesBySheetGuid =
            new System.Collections.Generic.Dictionary<(string, int), SheetCache>();

        /// <summary>
        /// Buffers filled by queued tasks, paired with their cache item, wait here for
        /// CreateTexturesFromReadyData; the list itself is the lock used by both sides.
        /// </summary>
        private readonly System.Collections.Generic.List<(CacheItem, byte[])> _textureDataToUploadQueue;

        /// <summary>
        /// Requests waiting on each cache item. Each list is also its own lock, because queued
        /// tasks read and clear it; an item's entry stays when its list empties, so later calls
        /// reuse the same list.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<CacheItem, System.Collections.Generic.List<IRequestWithCallback<ITextureObject>>>
            _requestsByCacheItem =
                new System.Collections.Generic.Dictionary<CacheItem,
                    System.Collections.Generic.List<IRequestWithCallback<ITextureObject>>>();

        /// <summary>
        /// Raised at the end of every late-update drain, including drains where no texture was
        /// built.
        /// </summary>
        public event Action OnTexturesLoaded;

        /// <summary>
        /// One tile's raw pixels: 512 * 512 * 4 = 1,048,576 bytes. NativeArray.CopyFrom in
        /// CreateTexture needs this to equal the texture's raw data length, so it must stay in step
        /// with the 512x512 size used there.
        /// </summary>
        public const int BufferSize = 512 * 512 * 4;
        /// <summary>
        /// Passed to the buffer pool and used as the upload queue's initial capacity.
        /// </summary>
        public const int MaxBuffersCount = 20;

        /// <summary>
        /// The pool is static and built lazily on first access, so all instances share the same
        /// buffers.
        /// </summary>
        public ITileBufferPool<byte[]> BuffersPool => LazyBuffersPool.Value;

        public static int GetTextureAllocationsLimit()
        {
            return 75;
        }

        /// <summary>
        /// These event subscriptions keep this instance referenced until Close removes them.
        /// </summary>
        public TilesTextureCache()
        {
            _textureDataToUploadQueue = new System.Collections.Generic.List<(CacheItem, byte[])>(MaxBuffersCount);

            SheetsEventDispatcher.Instance.OnRemovedSheets += HandleRemovedSheets;
            SheetsEventDispatcher.Instance.OnChangedSheetsBodyChanges += HandleChangedSheetsBody;
            LoadedProject.OnProjectWillUnloaded += OnProjectUnloaded;

            Singleton<PluginEventIssuer>.Instance.OnLateUpdate += CreateTexturesFromReadyData;
        }

        /// <summary>
        /// Only unsubscribes; existing caches and their temporary files remain until a drop.
        /// </summary>
        public void Close()
        {
            Singleton<PluginEventIssuer>.Instance.OnLateUpdate -= CreateTexturesFromReadyData;
            LoadedProject.OnProjectWillUnloaded -= OnProjectUnloaded;

            SheetsEventDispatcher.Instance.OnRemovedSheets -= HandleRemovedSheets;
            SheetsEventDispatcher.Instance.OnChangedSheetsBodyChanges -= HandleChangedSheetsBody;
        }

        private void OnProjectUnloaded(Project project, bool unloadSettings)
        {
            DropAllCaches();
        }

        public enum CacheItemStatus
        {
            Loaded,
            Stored,
            NoCache
        }

        /// <summary>
        /// A read-only lookup: unlike GetCacheItem, it creates no sheet cache or item. Loaded wins
        /// over Stored when a tile is both alive as a texture and written to the file.
        /// </summary>
        public CacheItemStatus GetStatus(string sheetGuid, int sheetRevisionId, string tileID)
        {
            if (!_cachesBySheetGuid.TryGetValue((sheetGuid, sheetRevisionId), out SheetCache sheetCache))
            {
                return CacheItemStatus.NoCache;
            }

            if (!sheetCache.TryGetValue(tileID, out CacheItem cacheItem))
            {
                return CacheItemStatus.NoCache;
            }

            if (cacheItem.IsLoaded)
            {
                return CacheItemStatus.Loaded;
            }

            return cacheItem.IsStored ? CacheItemStatus.Stored : CacheItemStatus.NoCache;
        }

        public delegate bool TileRenderFuncDelegate(byte[] buffer);

        /// <summary>
        /// The result arrives through request.Callback, either immediately while the item's texture
        /// is still alive or from a later late-update drain. If rendering fails, the waiting
        /// requests are dropped without a callback. renderFunc runs inside the queued task and must
        /// fill the buffer, returning true on success.
        /// </summary>
        public void GetCacheItem(string sheetGuid, int sheetRevisionId, string tileId, TileRenderFuncDelegate renderFunc,
            IRequestWithCallback<ITextureObject> request)
        {
            System.Collections.Generic.List<IRequestWithCallback<ITextureObject>> requests;

            if (!_cachesBySheetGuid.TryGetValue((sheetGuid, sheetRevisionId), out SheetCache cache))
            {
                cache = new SheetCache();
                // Creating the sheet cache here also creates its temporary file.
                _cachesBySheetGuid[(sheetGuid, sheetRevisionId)] = cache;
            }

            CacheItem cacheItem = cache.Get(tileId);

            if (cacheItem.TryGetTexture(out LocalTexture texture))
            {
                // Each receiver gets its own LocalTexture built from the shared one.
                request.Callback(new LocalTexture(texture));
                return;
            }

            if (!_requestsByCacheItem.TryGetValue(cacheItem, out requests))
            {
                requests = new System.Collections.Generic.List<IRequestWithCallback<ITextureObject>>();
                _requestsByCacheItem[cacheItem] = requests;
            }

            bool hasWorkingRequests;
            lock (requests)
            {
                // The check runs before the add, so only the first live request starts work; it
                // also clears the list when every earlier request was cancelled.
                hasWorkingRequests = AnyValidRequests(requests);
                requests.Add(request);
            }

            if (hasWorkingRequests)
            {
                // we will share in next OnLateUpdate
                return;
            }

            // The buffer is rented here, and every path through the task either releases it or
            // hands it to the upload queue, whose drain releases it.
            byte[] data = BuffersPool.Get();

            // A tile already written to the file is decompressed into the buffer instead of being
            // rendered again.
            if (cacheItem.IsStored)
            {
                VectorDocumentProcessor.Instance.threadAddTask(() =>
                {
                    bool hasWorkingRequests;
                    lock (requests)
                    {
                        hasWorkingRequests = AnyValidRequests(requests);
                    }

                    // All requests may have been cancelled while the task waited, so the buffer
                    // goes back and no file read happens.
                    if (!hasWorkingRequests)
                    {
                        BuffersPool.Release(data);
                        return;
                    }

                    cache.LoadFromFile(cacheItem, data);
                    ScheduleTextureUpload(data, cacheItem);
                });
                return;
            }

            VectorDocumentProcessor.Instance.threadAddTask(() =>
            {
                bool hasWorkingRequests;
                lock (requests)
                {
                    hasWorkingRequests = AnyValidRequests(requests);
                }

                if (!hasWorkingRequests)
                {
                    BuffersPool.Release(data);
                    return;
                }

                bool allocated = false;
                // Only a successful render is written to the file, which records the item's
                // position and makes it Stored.
                if (renderFunc(data))
                {
                    allocated = true;
                    cache.StoreToFile(cacheItem, data);
                }

                // This is checked again after the render. On a failed render the list is cleared,
                // so the next GetCacheItem finds no live request and starts a new task instead of
                // waiting behind this one.
                lock (requests)
                {
                    hasWorkingRequests = AnyValidRequests(requests);
                    if (!allocated)
                    {
                        requests.Clear();
                    }
                }

                if (hasWorkingRequests && allocated)
                {
                    ScheduleTextureUpload(data, cacheItem);
                    return;
                }

                BuffersPool.Release(data);
            });
        }

        /// <summary>
        /// As a side effect, a list that is empty or fully cancelled is cleared, so cancelled
        /// requests do not pile up. Every caller holds the list's lock.
        /// </summary>
        private bool AnyValidRequests(System.Collections.Generic.ICollection<IRequestWithCallback<ITextureObject>> requests)
        {
            bool hasValidRequest = requests.Any(item => !item.IsCancelled);
            if (!hasValidRequest)
            {
                requests.Clear();
            }

            return hasValidRequest;
        }

        private void ScheduleTextureUpload(byte[] data, CacheItem cacheItem)
        {
            lock (_textureDataToUploadQueue)
            {
                _textureDataToUploadQueue.Add((cacheItem, data));
            }
        }

        /// <summary>
        /// Runs on each OnLateUpdate. The queue is copied and cleared under its lock, so tasks can
        /// keep adding while textures are built.
        /// </summary>
        private void CreateTexturesFromReadyData()
        {
            System.Collections.Generic.List<(CacheItem, byte[])> request;
            lock (_textureDataToUploadQueue)
            {
                int count = _textureDataToUploadQueue.Count;
                request = new System.Collections.Generic.List<(CacheItem, byte[])>(count);
                if (count > 0)
                {
                    request.AddRange(_textureDataToUploadQueue);
                    _textureDataToUploadQueue.Clear();
                }
            }

            foreach ((CacheItem cacheItem, byte[] data) in request)
            {
                if (!_requestsByCacheItem.TryGetValue(cacheItem, out System.Collections.Generic.List<IRequestWithCallback<ITextureObject>> passiveRequests))
                {
                    continue;
                }

                System.Collections.Generic.List<IRequestWithCallback<ITextureObject>> requests;
                lock (passiveRequests)
                {
                    requests = new System.Collections.Generic.List<IRequestWithCallback<ITextureObject>>(passiveRequests.Count);
                    requests.AddRange(passiveRequests);
                    // Taking and clearing the list means each waiting request is answered at most
                    // once by this drain.
                    passiveRequests.Clear();
                }

                System.Collections.Generic.IEnumerable<IRequestWithCallback<ITextureObject>> workingRequests = requests.Where(item => !item.IsCancelled);
                // With nothing to answer, no texture is created, but the buffer is still released
                // below.
                if (!workingRequests.Any())
                {
                    continue;
                }

                // If the item already holds a live texture, an error is logged and that texture is
                // reused rather than building a second one.
                if (cacheItem.TryGetTexture(out LocalTexture texture))
                {
                    Debug.LogError("Texture already set");
                }

                if (texture == null)
                {
                    texture = new LocalTexture(CreateTexture(data));
                    // The item stores only a LocalTexture.WeakRef to the new texture.
                    cacheItem.SetTexture(texture);
                }

                foreach (IRequestWithCallback<ITextureObject> item in workingRequests)
                {
                    item.Callback(new LocalTexture(texture));
                }

                // This disposes the method's own handle; each receiver keeps the separate
                // LocalTexture it was given above.
                texture.Dispose();
            }

            // Every drained buffer returns to the pool here, whether or not a texture was made
            // from it.
            foreach ((CacheItem _, byte[] data) in request)
            {
                BuffersPool.Release(data);
            }

            OnTexturesLoaded?.Invoke();
        }

        private Texture2D CreateTexture(byte[] data)
        {
            var texture = VectorDocumentProcessor.CreateNewTextureCompatibleWithPDFRender(512, 512, false, true);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.GetRawTextureData<byte>().CopyFrom(data);
            // makeNoLongerReadable drops the CPU-side copy once the pixels are uploaded.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// Request lists are cleared first, so queued tasks see no live requests and release their
        /// buffers; Drop then closes and deletes each sheet's file.
        /// </summary>
        private void DropAllCaches()
        {
            foreach (System.Collections.Generic.List<IRequestWithCallback<ITextureObject>> requests in _requestsByCacheItem.Values)
            {
                lock (requests)
                {
                    requests.Clear();
                }
            }

            _requestsByCacheItem.Clear();

            foreach (SheetCache cache in _cachesBySheetGuid.Values)
            {
                cache.Drop();
            }

            _cachesBySheetGuid.Clear();
        }

        private void DropCacheForAllRevisionsOfSheet(string sheetGuid)
        {
            // Keys are copied with ToArray because the dictionary is changed inside the loop. Only
            // the request lists are cleared; the items' entries in _requestsByCacheItem stay.
            foreach ((string, int) key in _cachesBySheetGuid.Keys.Where(item => item.Item1 == sheetGuid).ToArray())
            {
                if (_cachesBySheetGuid.TryGetValue(key, out SheetCache sheetCache))
                {
                    foreach (CacheItem cacheItem in sheetCache.GetCacheItems())
                    {
                        if (!_requestsByCacheItem.TryGetValue(cacheItem, out System.Collections.Generic.List<IRequestWithCallback<ITextureObject>> requests))
                        {
                            continue;
                        }

                        lock (requests)
                        {
                            requests.Clear();
                        }
                    }

                    sheetCache.Drop();
                }

                _cachesBySheetGuid.Remove(key);
            }
        }

        private void HandleChangedSheetsBody(PooledReadonlySheetChangeCollection sheetChanges)
        {
            foreach (Project.DocumentChange documentChange in sheetChanges.list)
            {
                // Drops every revision's cache for changes that are not a SheetBodyChange, or
                // whose ChangeType is the enum's default value; other body changes keep the cache.
                if (!(documentChange.change is Project.SheetBodyChange bodyChange)
                    || bodyChange.Change == default(Project.SheetBodyChange.ChangeType))
                {
                    DropCacheForAllRevisionsOfSheet(documentChange.doc.UUID);
                }
            }
        }

        private void HandleRemovedSheets(PooledReadonlySheetCollection sheets)
        {
            foreach (Project.Sheet sheet in sheets.list)
            {
                DropCacheForAllRevisionsOfSheet(sheet.UUID);
            }
        }

        /// <summary>
        /// Returns null when the platform singleton or cache path is missing, or when the file
        /// cannot be created. A SheetCache without a stream skips all file reads and writes, so its
        /// tiles never become Stored and are rendered again on each miss.
        /// </summary>
        private static FileStream CreateCacheStream()
        {
            if (SingletonShared<IPlatformSpecific>.Instance == null
                || string.IsNullOrEmpty(Singleton<AppEntryPointBase>.Instance.CachePath))
            {
                return null;
            }

            // A random GUID name, with CreateNew failing rather than overwriting an existing file.
            var path = Path.Combine(Singleton<AppEntryPointBase>.Instance.CachePath, Guid.NewGuid() + ".tmp");
            try
            {
                return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096,
                    FileOptions.Asynchronous | FileOptions.RandomAccess);
            }
            catch (Exception e)
            {
                Log.Write($"Error creating OverlayTextureCache temporary file: {e}");
                return null;
            }
        }

        /// <summary>
        /// Holds one sheet revision's tile items and its temporary file; _sync serializes every use
        /// of the stream, because queued tasks read and write it.
        /// </summary>
        private sealed class SheetCache
        {
            private readonly System.Collections.Generic.Dictionary<string, CacheItem> _cacheItems =
                new System.Collections.Generic.Dictionary<string, CacheItem>();

            private FileStream _fileStream;
            private readonly object _sync = new object();

            public SheetCache()
            {
                _fileStream = CreateCacheStream();
            }

            public bool TryGetValue(string key, out CacheItem cacheItem)
            {
                return _cacheItems.TryGetValue(key, out cacheItem);
            }

            public CacheItem Get(string key)
            {
                if (!_cacheItems.TryGetValue(key, out CacheItem tileData))
                {
                    tileData = new CacheItem();
                    _cacheItems[key] = tileData;
                }

                return tileData;
            }

            public void StoreToFile(CacheItem cacheItem, byte[] data)
            {
                long pos;
                lock (_sync)
                {
                    if (_fileStream == null)
                    {
                        return;
                    }

                    pos = WriteDataToFile(_fileStream, data);
                }

                // The position is recorded only after a successful write; a failed write returns
                // -1 and leaves the item unstored.
                if (pos >= 0)
                {
                    cacheItem.SetStorageRecord(pos, data.Length);
                }
            }

            public void LoadFromFile(CacheItem cacheItem, byte[] buffer)
            {
                // Uses the position and length recorded by StoreToFile.
                long pos = cacheItem.Position;
                long length = cacheItem.Length;
                lock (_sync)
                {
                    if (_fileStream == null)
                    {
                        return;
                    }

                    ReadDataFromFile(_fileStream, pos, length, buffer);
                }
            }

            /// <summary>
            /// After Drop the stream is null, so StoreToFile and LoadFromFile calls from tasks
            /// still in flight do nothing.
            /// </summary>
            public void Drop()
            {
                _cacheItems.Clear();
                lock (_sync)
                {
                    if (_fileStream == null)
                    {
                        return;
                    }

                    DeleteCacheFile(_fileStream);
                    _fileStream = null;
                }
            }

            public System.Collections.Generic.IEnumerable<CacheItem> GetCacheItems()
            {
                return _cacheItems.Values;
            }
        }

        /// <summary>
        /// Position -1 means the tile is not in the cache file. Length is the uncompressed byte
        /// count that ReadDataFromFile inflates up to.
        /// </summary>
        private sealed class CacheItem
        {
            public long Position { get; private set; } = -1L;

            public long Length { get; private set; }

            public bool IsLoaded => TextureWeakRef?.HasRefs ?? false;
            public bool IsStored => Position >= 0L;

            private LocalTexture.WeakRef TextureWeakRef { get; set; }

            public void SetStorageRecord(long position, long length)
            {
                Position = position;
                Length = length;
            }

            public void SetTexture(LocalTexture texture)
            {
                TextureWeakRef = new LocalTexture.WeakRef(texture);
            }

            /// <summary>
            /// Returns false when no texture was ever set or the weak reference no longer yields
            /// one.
            /// </summary>
            public bool TryGetTexture(out LocalTexture texture)
            {
                texture = default;
                return TextureWeakRef?.TryGet(out texture) ?? false;
            }
        }

        /// <summary>
        /// The stream is closed first, so its handle does not block File.Delete; errors are only
        /// logged.
        /// </summary>
        private static void DeleteCacheFile(FileStream stream)
        {
            try
            {
                string path = stream.Name;
                stream.Close();
                File.Delete(path);
            }
            catch (Exception e)
            {
                Log.Write($"Error deleting OverlayTextureCache temporary file: {e}");
            }
        }

        /// <summary>
        /// Each record is its own deflate stream starting at pos. Read may return fewer bytes than
        /// requested, so the loop keeps reading until length bytes, for example 1,048,576, are
        /// filled.
        /// </summary>
        private static void ReadDataFromFile(Stream cacheStream, long pos, long length, byte[] buffer)
        {
            try
            {
                cacheStream.Position = pos;
                using var deflate = new DeflateStream(cacheStream, CompressionMode.Decompress, leaveOpen: true);
                for (int offset = 0; offset < length;)
                {
                    offset += deflate.Read(buffer, offset, (int)length - offset);
                }
            }
            catch (Exception e)
            {
                Log.Write($"Error reading texture cache file: {e}");
            }
        }

        /// <summary>
        /// Appends a compressed record at the end of the file and returns its start offset: the
        /// first tile goes at 0, and the next at the first tile's compressed size. Disposing the
        /// DeflateStream at scope exit flushes the compressed bytes, while leaveOpen keeps the file
        /// stream usable.
        /// </summary>
        private static long WriteDataToFile(Stream cacheStream, byte[] data)
        {
            try
            {
                long pos = cacheStream.Length;
                cacheStream.Position = pos;
                using var deflate = new DeflateStream(cacheStream, CompressionMode.Compress, leaveOpen: true);
                deflate.Write(data, 0, data.Length);
                return pos;
            }
            catch (Exception e)
            {
                Log.Write($"Error writing texture cache file: {e}");
                return -1L;
            }
        }

        private static readonly Lazy<TileRenderBuffersPool> LazyBuffersPool =
            new Lazy<TileRenderBuffersPool>
                (() => new TileRenderBuffersPool(BufferSize, MaxBuffersCount));

        private static void AreAllBytesSingleValue(byte[] buffer, out bool v255, out bool v0)
        {
            ulong sum = 0;
            for (int j = 0; j < buffer.Length; ++j)
            {
                sum += buffer[j];
            }

            v0 = sum == 0;
            v255 = (long)sum == 255 * buffer.Length;
        }
    }
}
