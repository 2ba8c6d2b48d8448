/*
 * Reference-counted ownership of Texture2D objects. Each LocalTexture, including a copy, holds one
 * count in LocalTextureCache and releases it on Dispose or finalization. When a count reaches zero
 * on the main thread, the texture is removed and destroyed. Releases from other threads,
 * finalizers among them, are queued and drained one per LocalTextureCache.Update call.
 * CacheTexture hands its texture back to TextureCache the same way. SnapshotAndPreview encodes a
 * texture to PNG or JPG bytes and adds a fixed-size preview.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;
using vim;
using static vim.Marker;

namespace aux
{
    /// <summary>
    /// Releases its texture to TextureCache once, on Dispose or finalization, whichever comes
    /// first; the field is then set to null, so the other path does nothing.
    /// </summary>
    public class CacheTexture : ITextureObject, IDisposable
    {
        public Texture2D texture { get; private set; }

        public CacheTexture(Texture2D texture)
        {
            this.texture = texture;

            // A null texture is stored and logged, and Unuse then skips the release.
            if (texture == null)
            {
                Debug.LogError("not supported");
            }
        }

        public void Dispose()
        {
            Unuse();
        }

        ~CacheTexture()
        {
            Unuse();
        }

        void Unuse()
        {
            if (texture != null)
            {
                TextureCache.UnUse(texture);
                texture = null;
            }
        }
    }

    /// <summary>
    /// Each instance holds one count on a shared RefCountContainer; texture reads go through the
    /// container, so they return null once the container's texture is cleared.
    /// </summary>
    public class LocalTexture : ITextureObject, IDisposable
    {
        LocalTextureCache.RefCountContainer _refCountContainer;

        public Texture2D texture => _refCountContainer?.Texture;

        public LocalTexture(Texture2D texture)
        {
            if (texture == null)
            {
                Debug.LogError("not supported");
            }
            else
            {
                _refCountContainer = LocalTextureCache.Use(texture);
            }
        }

        /// <summary>
        /// A copy acquires its own count, so both the copy and the source must be disposed.
        /// </summary>
        public LocalTexture(LocalTexture localTexture)
        {
            if (localTexture.texture == null)
            {
                Debug.LogError("not supported");
            }
            else
            {
                _refCountContainer = LocalTextureCache.Use(localTexture.texture);
            }
        }

        public void Dispose()
        {
            Unuse();
            // The finalizer calls Dispose, so finalization also runs UnUse, on a non-main thread,
            // where the release is queued; suppressing it after an explicit Dispose keeps the
            // count from dropping twice.
            System.GC.SuppressFinalize(this);
        }

        ~LocalTexture()
        {
            Dispose();
        }

        /// <summary>
        /// When the container's texture is already cleared, no release is sent; the container
        /// reference is dropped either way, so later Dispose calls do nothing.
        /// </summary>
        void Unuse()
        {
            if (texture != null)
            {
                LocalTextureCache.UnUse(texture);
            }

            _refCountContainer = null;
        }

        // is not used to keep a reference on the texture\for the local texture
        public class WeakRef
        {
            readonly LocalTextureCache.RefCountContainer _refCountContainer;

            /// <summary>
            /// Reads the shared count directly, so releases still waiting in the queue are not
            /// reflected yet.
            /// </summary>
            public bool HasRefs => _refCountContainer.HasRefs;

            public WeakRef(LocalTexture localTexture)
            {
                _refCountContainer = localTexture._refCountContainer;
            }

            /// <summary>
            /// Succeeds only while the container still holds its texture, which LocalTextureCache
            /// clears when the last count is released; on success it returns a new LocalTexture
            /// with its own count, which the caller must dispose.
            /// </summary>
            public bool TryGet(out LocalTexture localTexture)
            {
                if (_refCountContainer.Texture != null)
                {
                    localTexture = new LocalTexture(_refCountContainer.Texture);
                    return true;
                }

                localTexture = null;
                return false;
            }
        }
    }

    public class SnapshotAndPreview
    {
        public const int PreviewWidth = 231;
        public const int PreviewHeight = 174;

        public byte[] Snapshot;
        public byte[] Preview;

        public string MimeType
        {
            get
            {
                if (Snapshot == null)
                {
                    return null;
                }

                // Depends only on isJpg; a null Snapshot gives null regardless of format.
                var id = isJpg ? 1 : 2;
                return BaseAttachmentComment.Mime[id];
            }
        }

        private readonly bool isJpg;

        public SnapshotAndPreview(byte[] snapshot, byte[] preview, bool isJpg = false)
        {
            Snapshot = snapshot;
            Preview = preview;
            this.isJpg = isJpg;
        }

        /// <summary>
        /// Passes destroyTexture as false, so textureObj keeps its texture.
        /// </summary>
        public SnapshotAndPreview(ITextureObject textureObj, bool toJpg = false) : this(textureObj.texture, false, toJpg)
        {}

        public SnapshotAndPreview(Texture2D snapshotTexture, bool destroyTexture, bool toJpg = false)
        {
            // A null texture leaves both byte arrays null, and MimeType then returns null.
            if (snapshotTexture == null)
            {
                Debug.LogError("issueScreenshot == null");
                Snapshot = null;
                Preview = null;
                isJpg = false;
                return;
            }

            Snapshot = toJpg ? snapshotTexture.EncodeToJPG() : snapshotTexture.EncodeToPNG();
            // The preview is cropped and resized to 231 by 174 and encoded in the snapshot's
            // format; the temporary preview texture is destroyed right after encoding.
            var snapshotPreview = TextureOperations.CropAndResize(snapshotTexture, PreviewWidth, PreviewHeight);
            Preview = toJpg ? snapshotPreview.EncodeToJPG() : snapshotPreview.EncodeToPNG();
            isJpg = toJpg;
            TextureHelper.DestroyTexture(snapshotPreview);

            if (destroyTexture)
            {
                TextureHelper.DestroyTexture(snapshotTexture);
            }
        }
    }

    public static class TextureCacheExtension
    {
        /// <summary>
        /// Forwards to TextureCache.UnUse and returns its result.
        /// </summary>
        public static bool UnUse(this Texture texture)
        {
            return TextureCache.UnUse(texture);
        }
    }

    public static class LocalTextureCache
    {
        /// <summary>
        /// Tracks the number of live holders; UnUse clears Texture when the count reaches zero, and
        /// WeakRef relies on that to detect the release.
        /// </summary>
        public class RefCountContainer
        {
            int _refCount;
            public Texture2D Texture;

            public bool HasRefs => _refCount > 0;

            public void Acquire()
            {
                _refCount ++;
            }

            public void Release()
            {
                _refCount --;
            }
        }

        /// <summary>
        /// Maps each texture to a single container, so all LocalTextures of one texture share one
        /// count.
        /// </summary>
        static readonly Dictionary<Texture2D, RefCountContainer> texture2Usage = new Dictionary<Texture2D, RefCountContainer>();
        /// <summary>
        /// Filled from any thread under its own lock and drained on the main thread by Update.
        /// </summary>
        static readonly List<Texture2D> texturesToUnuseInMainThread = new List<Texture2D>();
        static Thread mainThread;

        public static void SetMainThread(Thread mainThread)
        {
            LocalTextureCache.mainThread = mainThread;
        }

        /// <summary>
        /// The first use creates a container with count 0, and every call adds one; for example,
        /// two LocalTextures for the same texture leave the count at 2.
        /// </summary>
        public static RefCountContainer Use(Texture2D texture)
        {
            if (!texture2Usage.TryGetValue(texture, out var item))
            {
                item = new RefCountContainer(){Texture = texture};
                texture2Usage[texture] = item;
            }

            item.Acquire();

            return item;
        }

        public static void LogErrorIfNotUsed(Texture2D texture)
        {
            if (!texture2Usage.ContainsKey(texture))
            {
                Debug.LogError("texture is not used");
            }
        }

        public static void UnUse(Texture2D texture)
        {
            // Off the main thread, or before SetMainThread has been called, the release is only
            // queued, and nothing changes until Update runs on the main thread.
            if (mainThread == null || Thread.CurrentThread != mainThread)
            {
                lock (texturesToUnuseInMainThread)
                {
                    texturesToUnuseInMainThread.Add(texture);
                }
                return;
            }

            if (texture2Usage.TryGetValue(texture, out var item))
            {
                item.Release();

                // At zero, the container's Texture is cleared before removal so later
                // WeakRef.TryGet calls fail, and then the texture is destroyed.
                if (!item.HasRefs)
                {
                    item.Texture = null;
                    texture2Usage.Remove(texture);

                    TextureHelper.DestroyTexture(texture);
                }
            }
            else
            {
                // An untracked texture is still destroyed, with an error logged.
                Debug.LogError("can't find texture, unused called more theu used, destroying");
                TextureHelper.DestroyTexture(texture);
            }
        }

        /// <summary>
        /// Handles at most one queued texture per call, taking the newest one; mainThread must be
        /// set and this must run on it, or UnUse queues the texture again.
        /// </summary>
        public static void Update()
        {
            // The unlocked Count check only avoids taking the lock when the queue is empty; the
            // removal itself happens under the lock.
            if (texturesToUnuseInMainThread.Count > 0)
            {
                lock (texturesToUnuseInMainThread)
                {
                    var lastIndex = texturesToUnuseInMainThread.Count - 1;
                    var texture = texturesToUnuseInMainThread[lastIndex];
                    texturesToUnuseInMainThread.RemoveAt(lastIndex);
                    UnUse(texture);
                }
            }
        }
    }
}
