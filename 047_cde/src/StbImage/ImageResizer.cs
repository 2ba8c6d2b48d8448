/*
 * Resizes a loaded image into a new managed buffer, either straight or after cropping the source
 * to the target's aspect ratio, through native stb resize wrappers. Both public methods read the
 * loader's native buffer and return null when the wrapper does not return 1.
 */
namespace StbImage
{
    public static class ImageResizer
    {
        public static unsafe byte[] ResizeFromSource(ImageLoader sourceImage, int targetWidth, int targetHeight)
        {
            // The target keeps the source's channel count.
            var targetInfo = new ImageInfo(targetWidth, targetHeight, sourceImage.info.Channels);
            var buffer = targetInfo.CreateBuffer(out var bytesLength);

            int res;
            fixed (byte* targetPtr = buffer)
            {
                var sourcePtr = (byte*)(void*)sourceImage.nativePointer;
                res = StbImage.StbApiResize(
                    sourcePtr,
                    sourceImage.info.Width,
                    sourceImage.info.Height,
                    0,
                    targetPtr,
                    targetWidth,
                    targetHeight,
                    0,
                    sourceImage.info.Channels);
            }


            if (res != 1)
            {
                return null;
            }

            return buffer;
        }

        public static unsafe byte[] CropAndResizeFromSource(ImageLoader sourceImage, ImageInfo tgtInfo)
        {
            var srcInfo = sourceImage.info;
            var aspectSrc = srcInfo.Width / (float)srcInfo.Height;
            var aspectTgt = tgtInfo.Width / (float)tgtInfo.Height;

            var diffAspect = aspectSrc - aspectTgt;
            // Aspect ratios within 0.1 of each other are resized without cropping, for example
            // 1920x1080 to 1280x720, where the difference is 0.
            if (diffAspect < 0.1f && diffAspect > -0.1f)
            {
                return ResizeFromSource(sourceImage, tgtInfo.Width, tgtInfo.Height);
            }


            // source region
            var cropCorners = GetCropCorners(srcInfo.Width, srcInfo.Height, tgtInfo.Width, tgtInfo.Height);


            var buffer = tgtInfo.CreateBuffer(out var bytesLength);
            int res;
            fixed (byte* targetPtr = buffer)
            {
                var sourcePtr = (byte*)(void*)sourceImage.nativePointer;
                res = StbImage.StbApiResizeRegion(
                    sourcePtr,
                    srcInfo.Width,
                    srcInfo.Height,
                    0,
                    targetPtr,
                    tgtInfo.Width,
                    tgtInfo.Height,
                    0,
                    srcInfo.Channels,
                    cropCorners.s0,
                    cropCorners.t0,
                    cropCorners.s1,
                    cropCorners.t1);
            }


            if (res != 1)
            {
                return null;
            }

            return buffer;
        }

        /// <summary>
        /// Computes a centred crop that has the target's aspect ratio, as fractions of the source
        /// size. Here y_adj ends up as the crop width and x_adj as the crop height.
        /// </summary>
        private static CropCorners GetCropCorners(int srcWidth, int srcHeight, int tgtWidth, int tgtHeight)
        {
            var aspectSrc = srcWidth / (float)srcHeight;
            var aspectTgt = tgtWidth / (float)tgtHeight;
            float x_adj, y_adj;
            if (aspectSrc > aspectTgt) // когда исходная вытянута больше в горизонтальном плане
            {
                // Source 2000x1000 to a 1000x1000 target: the crop is 1000 wide and 1000 high.
                x_adj = srcHeight;
                y_adj = srcHeight * aspectTgt;
            }
            else // когда исходная вытянута больше в вертикальном плане
            {
                // Source 1000x2000 to a square target: the crop is 1000 by 1000, so t0 is 0.25 and
                // t1 is 0.75.
                y_adj = srcWidth;
                x_adj = srcWidth / aspectTgt;
            }

            // Continuing that example, the margins are 500 horizontally and 0 vertically, giving
            // s0 0.25, s1 0.75, t0 0 and t1 1.
            var wNew = (srcWidth - y_adj) / 2;
            var hNew = (srcHeight - x_adj) / 2;
            var wNewTimed = wNew / srcWidth;
            var hNewTimed = hNew / srcHeight;

            return new CropCorners
            {
                s0 = wNewTimed,
                t0 = hNewTimed,
                s1 = 1 - wNewTimed,
                t1 = 1 - hNewTimed
            };
        }


        /// <summary>
        /// The s fields are horizontal bounds and the t fields vertical bounds, each a fraction
        /// from 0 to 1 of the source size.
        /// </summary>
        private struct CropCorners
        {
            public float s0;
            public float t0;

            public float s1;
            public float t1;
        }
    }
}
