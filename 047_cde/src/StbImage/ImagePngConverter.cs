/*
 * Encodes raw pixels to PNG bytes, from either a loaded image or a managed array, through
 * StbApiEncodePng. The native result is copied into a managed array and then freed.
 */
using System;
using System.Runtime.InteropServices;

namespace StbImage
{
    public static class ImagePngConverter
    {
        /// <summary>
        /// A separate, once-only flag for the write-side vertical flip, which is set independently
        /// of the loader's flip on load.
        /// </summary>
        private static bool verticalFlipInitialized = false;

        public static unsafe byte[] ConvertFromSource(ImageLoader sourceImage)
        {
            // Reads the loader's native buffer, so the loader must not have been disposed.
            var sourcePtr = (byte*)(void*)sourceImage.nativePointer;
            return Convert(sourcePtr, sourceImage.info);
        }

        public static unsafe byte[] ConvertFromRawBytes(byte[] sourceBytes, ImageInfo sourceInfo)
        {
            fixed (byte* sourcePtr = sourceBytes)
            {
                return Convert(sourcePtr, sourceInfo);
            }
        }

        private static unsafe byte[] Convert(byte* sourcePtr, ImageInfo sourceInfo)
        {
            if (!verticalFlipInitialized)
            {
                StbImage.stbi_flip_vertically_on_write(1);
                verticalFlipInitialized = true;
            }

            var resultPng = StbImage.StbApiEncodePng(
                sourcePtr,
                0,
                sourceInfo.Width,
                sourceInfo.Height,
                sourceInfo.Channels,
                out var bytesLength);

            var buffer = new byte[bytesLength];
            Marshal.Copy(resultPng, buffer, 0, bytesLength);

            // The native PNG buffer is freed only after its bytes are copied out.
            StbImage.stbi_image_free(resultPng);
            return buffer;
        }
    }
}
