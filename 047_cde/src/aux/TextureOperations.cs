/*
 * Resizes, crops, rotates and loads Unity Texture2D images on the CPU, and re-encodes image
 * streams to PNG through StbImage. Texture paths sample the source with GetPixelBilinear into a
 * Color array and pass it to TextureHelper.CreateFromPixels, returning that result.
 * Scale2FitIfLarger, CropAndResize and LoadTexture destroy their own intermediates or the source;
 * the other methods leave the input alive for the caller. Stream paths read the whole source into
 * memory, decode it, and then either return a new MemoryStream or write to a caller stream,
 * logging and falling back on failure. LoadTexture reads the JPEG EXIF orientation and corrects
 * three orientations through Flip1 and the rotate methods.
 */
using System;
using System.IO;
using UnityEngine;
using Unity.Collections;
using amazon.lib;
using ExifLib;

namespace aux
{
    public static class TextureOperations
    {
        /// <summary>
        /// Upper bounds used by Scale2FitIfLargerForIssue; an image within 4096x4096 is left
        /// untouched.
        /// </summary>
        public const int IssueImgMaxWidth = 4096;
        public const int IssueImgMaxHeight = 4096;
     
        public static Texture2D Resize(Texture2D src, int targetWidth, int targetHeight)
        {
            if(src == null)
                return null;
            // The two factors cancel to 1/targetWidth, so x_ratio times a column gives a
            // normalized 0..1 coordinate; e.g. targetWidth 256 maps column 128 to u = 0.5 whatever
            // src.width is. y_ratio works the same way for height.
            float x_ratio = (1.0f / (float)src.width) * ((float)src.width/ (float)targetWidth);
            float y_ratio = (1.0f / (float)src.height) * ((float)src.height / (float)targetHeight);
     
            var pixels = new Color[targetWidth * targetHeight];
            // Pixels are laid out row by row: index i gives column i % targetWidth and row i /
            // targetWidth (integer division, so Floor changes nothing); index 0 is the bottom-left
            // texel in Unity's texture space.
            for (int i = 0, count = pixels.Length; i < count; i++)
            {
                pixels[i] = src.GetPixelBilinear(x_ratio * (i % targetWidth),
                    y_ratio * Mathf.Floor(i / targetWidth));
            }
     
            // Keeps the source format and whether it has mipmaps; src itself is not destroyed
            // here.
            return TextureHelper.CreateFromPixels(pixels, "resize", targetWidth, targetHeight, src.format, src.mipmapCount > 1, true, false, FilterMode.Bilinear);
        }

        public static Texture2D CropAndResize(Texture2D src, int targetWidth, int targetHeight)
        {
            Texture2D resized;
            var srcAspect = (float) src.width / src.height;
            var targetAspect = (float) targetWidth / targetHeight;
            // Aspects within 0.1 of each other are simply stretched by Resize; only a larger
            // difference leads to cropping.
            if (Mathf.Abs(srcAspect - targetAspect) > 0.1f)
            {
                int tempWidth, tempHeight;
                // Scales so one side matches the target and the other overshoots, then cuts out
                // the middle. E.g. 1920x1080 to 512x512: srcAspect 1.78 > 1, so temp is
                // ceil(512*1.78)=911 by 512, outX = floor(399/2) = 199, outY = 0, and columns
                // 199..710 are kept.
                if (srcAspect > targetAspect)
                {
                    tempHeight = targetHeight;
                    tempWidth = Mathf.CeilToInt(targetHeight * srcAspect);
                }
                else
                {
                    tempWidth = targetWidth;
                    tempHeight = Mathf.CeilToInt(targetWidth / srcAspect);
                }

                var tempTexture = Resize(src, tempWidth, tempHeight);
                int outX = Mathf.FloorToInt((tempWidth - targetWidth) / 2f);
                int outY = Mathf.FloorToInt((tempHeight - targetHeight) / 2f);
                // Reads a targetWidth x targetHeight block at the centered offset; the ceil above
                // keeps temp at least as large as the target on the overshooting side.
                Color[] pixels = tempTexture.GetPixels(outX, outY, targetWidth, targetHeight);
                // The temporary texture is freed once its pixels are copied; the comparison keeps
                // the caller's src from being destroyed.
                if (src != tempTexture)
                {
                    TextureHelper.DestroyTexture(tempTexture);
                }

                resized = TextureHelper.CreateFromPixels(pixels, "crop and resize", targetWidth, targetHeight, src.format, src.mipmapCount > 1, true, false, FilterMode.Bilinear);
            }
            else
            {
                resized = Resize(src, targetWidth, targetHeight);
            }

            return resized;
        }

        public static Stream CropAndResizePng(Stream source, int targetWidth, int targetHeight)
        {
            try
            {
                // The whole stream is buffered from position 0, so the caller's current position
                // is ignored and reset.
                byte[] buf = new byte[source.Length];    
                source.Position = 0;
                source.Read(buf, 0, (int)source.Length);

                // Decoding keeps the source channel count, and the output PNG uses that same count
                // at the target size.
                var info = StbImage.ImageInfo.FromCompressedBytes(buf);
                using var loader = StbImage.ImageLoader.FromCompressedBytes(buf, info.Channels);
                var dstInfo = new StbImage.ImageInfo(targetWidth, targetHeight, info.Channels);
                var rawBytes = StbImage.ImageResizer.CropAndResizeFromSource(loader, dstInfo);
                var png = StbImage.ImagePngConverter.ConvertFromRawBytes(rawBytes, dstInfo);

                return new MemoryStream(png);
            }
            catch (Exception e)
            {
                // Any decode, resize or encode exception is logged and turned into a null return,
                // so callers must check for null.
                Log.Write(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Writes a PNG re-encoding of from into to; if decoding or encoding throws, the original
        /// bytes are copied unchanged instead, so to receives either a PNG or the source format.
        /// </summary>
        public static void ConvertToPng(Stream from, Stream to)
        {
            try
            {
                byte[] buf = new byte[from.Length];
                from.Position = 0;
                from.Read(buf, 0, (int)from.Length);
                Log.Write($"----- source length: {buf.Length}");
                var info = StbImage.ImageInfo.FromCompressedBytes(buf);

                using var loader = StbImage.ImageLoader.FromCompressedBytes(buf, info.Channels);
                {
                    var png = StbImage.ImagePngConverter.ConvertFromSource(loader);
                    Log.Write($"----- encoded length: {png.Length}");
                    // Returning here skips the raw-copy fallback below; only an exception reaches
                    // it.
                    to.Write(png, 0, png.Length);
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }

            try
            {
                // Rewinds because the first attempt may have moved the position; a failure in the
                // copy is only logged.
                from.Position = 0;
                from.CopyTo(to);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        public static Texture2D Scale2FitIfLargerForIssue(this Texture2D srcTexture)
        {
            // Extension form for issue attachments; because destroyOtherTexture defaults to true,
            // the source texture is destroyed whenever a smaller one is produced.
            return Scale2FitIfLarger(srcTexture, IssueImgMaxWidth, IssueImgMaxHeight);
        }

        // изображения в RGBA могут весить огого!!
        public static Texture2D Scale2FitIfLarger(Texture2D srcTexture, int targetWidth, int targetHeight, bool destroyOtherTexture = true)
        {
            // Only downscales: if either side exceeds its limit, the image is fitted with its
            // aspect ratio kept; images already within the limits are returned as they are.
            if (srcTexture.width > targetWidth || srcTexture.height > targetHeight)
            {
                var result = Scale2Fit(srcTexture, targetWidth, targetHeight);
                Debug.Log($"Scale2FitIfLarger: {srcTexture.width}x{srcTexture.height} -> {result.width}x{result.height}");
                // After this the caller must use only the returned texture, since src may have
                // been destroyed.
                if (destroyOtherTexture && result != srcTexture)
                {
                    TextureHelper.DestroyTexture(srcTexture);
                }
                return result;
            }
            else
            {
                Debug.Log($"Scale2FitIfLarger: no need to resize {srcTexture.width}x{srcTexture.height}");
            }

            return srcTexture;
        }

        public static Texture2D Scale2Fit(Texture2D texture, int width, int height)
        {
            var h = texture.height;
            var w = texture.width;
            // An exact size match returns the same instance, so the reference check in
            // Scale2FitIfLarger keeps it alive.
            if (h == height && w == width)
            {
                return texture;
            }

            
            GetFitSize(w, h, width, height, out var _width, out var _height);
     
            return Resize(texture, _width, _height);
        }
     
        private static void GetFitSize(int srcWidth, int srcHeight, int fitWidth, int fitHeight, out int scaledWidth, out int scaledHeight)
        {
            // Compares the box aspect with the image aspect to choose the limiting side. E.g.
            // 3000x1000 into 4096x4096: imageRatio 3 >= 1, so the width is 4096 and the height is
            // (int)(4096*1000/3000) = 1365; a portrait 1000x3000 gives 1365x4096.
            float widthRatio = (float)fitWidth / (float)fitHeight;
            float imageRatio = (float)srcWidth / (float)srcHeight;

            if (imageRatio >= widthRatio)
            {
                scaledWidth = fitWidth;
                // The cast truncates rather than rounds, so the derived side can come out one
                // pixel short.
                scaledHeight = (int)((float)(fitWidth * srcHeight) / (float)srcWidth);
            }
            else
            {
                scaledHeight = fitHeight;
                scaledWidth = (int)((float)(fitHeight * srcWidth) / (float)srcHeight);
            }
        }
        
        public static Texture2D Resize(Texture2D src, int targetWidth, int targetHeight, bool saveAspect)
        {
            if(src == null)
                return null;
            // mul is height/width: a taller image keeps targetHeight and derives the width,
            // otherwise targetWidth is kept. E.g. 800x600 with 400x400 gives mul 0.75 and 400x300;
            // 600x800 gives width floor(400/1.333) = 300.
            if(saveAspect)
            {
                var mul = (float)src.height / (float)src.width;
                if( mul > 1)
                {
                    targetWidth = Mathf.FloorToInt(targetHeight / mul);
                }else
                {
                    targetHeight = Mathf.FloorToInt(targetWidth * mul);
                }
            }
     
            return Resize(src, targetWidth, targetHeight);
        }

        public static Texture2D LoadTexture(string path, bool applyImmediately)
        {
            Texture2D result = null;
            // The extension check ignores case; only .jpg and .jpeg files are probed for EXIF.
            string path_lower = path.ToLower();
            if(path_lower.EndsWith(".jpg") || path_lower.EndsWith(".jpeg"))
            {
                // Takes the first orientation tag that is not Undefined, and falls back to
                // Undefined when there is none or the list is null.
                var orientation = ExifReader.ReadJpeg(new FileInfo(path)).Orientations
                    ?.Find(x => x != ExifLib.ExifOrientation.Undefined) ?? ExifOrientation.Undefined;
                
                Debug.Log($"EXIF: {orientation}");
                // Only three orientations are corrected; any other value leaves result null, and
                // the file is then loaded unchanged below. Each case loads an intermediate texture
                // and destroys it once the corrected copy exists.
                switch(orientation)
                {
                    case ExifOrientation.BottomRight:
                        var tex0 = LoadImage(path, applyImmediately );
                        result = TextureOperations.Flip1(tex0);
                        TextureHelper.DestroyTexture(tex0);
                        break;

                    case ExifOrientation.TopRight:
                        var tex1 = LoadImage(path, applyImmediately );
                        result = TextureOperations.RotateClockwise(tex1);
                        TextureHelper.DestroyTexture(tex1);
                        break;

                    case ExifOrientation.BottomLeft:
                        var tex2 = LoadImage(path, applyImmediately );
                        result = TextureOperations.RotateConterClockwise(tex2);
                        TextureHelper.DestroyTexture(tex2);
                        break;
                }
            }

            Texture2D ptexture;

            if(result == null)
            {
                // Plain load path, also used for non-JPEG files; its settings match LoadImage.
                ptexture = TextureHelper.CreateFromBytes(File.ReadAllBytes(path), "ptextureRotated", false, applyImmediately, false, FilterMode.Bilinear, TextureWrapMode.Repeat);
            }else
            {
                ptexture = result;
            }
            return ptexture;
        }

        public static void ShowAttachmentTooLargeMsg()
        {
            // Web.MAX_UPLOAD_SIZE is in bytes and is shown in megabytes; e.g. 10485760 becomes 10.
            Trace.Warning(string.Format(UserText.AttachmentTextSizeIsLimited, Web.MAX_UPLOAD_SIZE / (1024.0f * 1024.0f)));
        }

        public static Texture2D FitTextureIfLarger(Texture2D texture, int maxWidth, int maxHeight)
        {
            int width = texture.width;
            int height = texture.height;
            // Width is clamped first, then the possibly reduced height is checked, so both limits
            // hold. E.g. 5000x2000 with max 4096x1024: aspect 2.5 gives 4096x1638, then 1638 >
            // 1024 gives 2560x1024. Convert.ToInt32 rounds to the nearest integer.
            float aspectRatio = 1.0f * width / height;                                         
         
            var needResize = false;
            if (width > maxWidth)
            {
                width = maxWidth;
                height = Convert.ToInt32(width / aspectRatio);
                needResize = true;
            }
            if (height > maxHeight)
            {
                height = maxHeight;
                width = Convert.ToInt32(aspectRatio * height);
                needResize = true;
            }

            if (needResize)
            {
                // The source texture is not destroyed; when the two differ, the caller owns both.
                return ScaleTexture(texture, width, height);
            }

            return texture;
        }

        public static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
        {
            var pixels = new Color[targetWidth * targetHeight];
            // Uses normalized steps of 1/target, the same sampling as Resize, so the result
            // depends only on the target size; there is no null check on source here.
            float x_ratio = (1f / (float)targetWidth);
            float y_ratio = (1f / (float)targetHeight);

            for(int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = source.GetPixelBilinear(x_ratio * (i % targetWidth),
                    y_ratio * Mathf.Floor(i/targetWidth));
            }

            return TextureHelper.CreateFromPixels(pixels, "ScaleTexture", targetWidth, targetHeight, source.format, source.mipmapCount > 1, true, false, FilterMode.Bilinear);
        }

        public static Texture2D LoadImage(string path, bool applyImmediately)
        {
            return TextureHelper.CreateFromBytes(File.ReadAllBytes(path), "LoadImage", false, applyImmediately, false, FilterMode.Bilinear, TextureWrapMode.Repeat);
        }

        public static Texture2D RotateClockwise(Texture2D orig)
        {
            // The rotated copy swaps width and height and keeps the format and mipmap setting.
            Texture2D newTexture = TextureHelper.CreateEmpty("RotateClockwise", orig.height, orig.width, orig.format, orig.mipmapCount > 1, false, false);

            for (int x = 0; x < orig.width; x++)
            {
                for (int y = 0; y < orig.height; y++)
                {
                    Color color = orig.GetPixel(x, y);
                    // Maps (x, y) to (y, width-1-x); e.g. in a 4x2 image, texel (3, 1) lands at
                    // (1, 0).
                    newTexture.SetPixel(y, orig.width - 1 - x, color);
                }
            }
            // Uploads the set pixels; makeNoLongerReadable false keeps the copy readable for
            // further CPU work.
            newTexture.Apply(orig.mipmapCount > 1, false);

            return newTexture;
        }

        public static Texture2D RotateConterClockwise(Texture2D orig)
        {
            Texture2D newTexture = TextureHelper.CreateEmpty("RotateConterClockwise", orig.height, orig.width, orig.format, orig.mipmapCount > 1, false, false);

            for (int x = 0; x < orig.width; x++)
            {
                for (int y = 0; y < orig.height; y++)
                {
                    Color color = orig.GetPixel(x, y);
                    // Inverse of the RotateClockwise mapping: (x, y) goes to (height-1-y, x), so
                    // in a 4x2 image texel (3, 1) lands at (0, 3).
                    newTexture.SetPixel(orig.height - 1 - y, x, color);
                }
            }
            newTexture.Apply(orig.mipmapCount > 1, false);
            return newTexture;
        }

        public static Texture2D Flip1(Texture2D orig)
        {
            Texture2D newTexture = TextureHelper.CreateEmpty("Flip1", orig.width, orig.height, orig.format, orig.mipmapCount > 1, false, false);

            for (int x = 0; x < orig.width; x++)
            {
                for (int y = 0; y < orig.height; y++)
                {
                    Color color = orig.GetPixel(x, y);
                    // Mirrors both axes, which is a 180-degree rotation with unchanged dimensions;
                    // in a 4x2 image, (0, 0) goes to (3, 1).
                    newTexture.SetPixel(orig.width - 1 - x, orig.height - 1 - y, color);
                }
            }
            newTexture.Apply(orig.mipmapCount > 1, false);
            return newTexture;
        }

        public static void FillZero(this Texture2D tex)
        {
            // Writes straight into the texture's CPU-side buffer, reading every 4 bytes as one
            // Color32 pixel; nothing reaches the GPU until Apply is called.
            var data = tex.GetRawTextureData<Color32>();
            var zero = new Color32(0, 0, 0, 0);
            for(int i = 0; i < data.Length; i++)
            {
                data[i] = zero;
            }
        }
    }
}
