/*
 * Wraps a pixel buffer decoded by native stb_image. FromCompressedBytes decodes into native
 * memory, ToRawBytes copies that memory into a managed array, and Dispose frees it once. The
 * resizer and the PNG converter read nativePointer directly, so they must run before Dispose.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace StbImage
{
     public class ImageLoader : IDisposable
    {
        public IntPtr nativePointer;
        public ImageInfo info;

        /// <summary>
        /// Turns on stb_image's global vertical flip on the first decode, so loaded rows start at
        /// the bottom of the image.
        /// </summary>
        private static bool verticalFlipInitialized = false;

        private bool disposedValue;

        private ImageLoader(IntPtr p, ImageInfo info)
        {
            this.nativePointer = p;
            this.info = info;
        }

        public byte[] ToRawBytes()
        {
            // Copies the byte count that info gives, which matches width, height and channels.
            byte[] managedBuffer = info.CreateBuffer(out int bytesLength);
            Marshal.Copy(nativePointer, managedBuffer, 0, bytesLength);
            return managedBuffer;
        }

        public static unsafe ImageLoader FromCompressedBytes(byte[] bytes, int channels)
        {
            if (!verticalFlipInitialized)
            {
                StbImage.stbi_set_flip_vertically_on_load(1);
                verticalFlipInitialized = true;
            }

            IntPtr loadedPtr;
            int width, height, loadedChannels;
            fixed (byte* bytesPtr = bytes)
            {
                // The array is pinned only for the call; a requested channel count of 0 keeps the
                // file's own channels.
                loadedPtr = StbImage.stbi_load_from_memory(bytesPtr, bytes.Length, out width, out height, out loadedChannels, channels);
            }

            if (loadedPtr == IntPtr.Zero)
            {
                // A failed decode returns null instead of throwing.
                return null;
            }

            // When a channel count was requested, the decoder has already converted the pixels
            // to it, so the buffer holds that many channels.
            if (channels != 0 && loadedChannels != channels)
            {
                loadedChannels = channels;
            }

            return new ImageLoader(loadedPtr, new ImageInfo(width, height, loadedChannels));
        }
       

        /// <summary>
        /// The pointer is zeroed before it is freed, and disposedValue makes any later call a
        /// no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                var ptr = this.nativePointer;
                this.nativePointer = IntPtr.Zero;

                if (ptr != IntPtr.Zero)
                {
                    StbImage.stbi_image_free(ptr);
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
