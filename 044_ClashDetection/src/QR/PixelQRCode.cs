/*
 * Rasterizes a QRCoder module matrix into a raw pixel buffer, with either four bytes or one byte
 * per pixel and an optional icon drawn over the center. The two public methods only choose the
 * dark and light byte patterns and how an icon pixel becomes bytes. GetPixels scales each module
 * to a block of pixels and skips the quiet zone when it is not to be drawn. It returns the bytes
 * together with the image side length.
 */
using QRCoder;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

namespace QR
{
    /// <summary>
    /// Thi is a class to create QR-Code as byte[] image. It is used instead of QRCode and BitMapByteQRCode class
    /// because BitMapByteQRCode does not work correctly on MacOS (unknown reason)
    /// </summary>
    public sealed class PixelQRCode : AbstractQRCode, System.IDisposable
    {
        public PixelQRCode(QRCodeData data)
            : base(data)
        { }

        public (byte[] bytes, uint size) GetPixelsR8G8B8A8(QrCodeOptions options, Texture2D icon = null)
        {
            return GetPixels(options,
                new byte[] { 0, 0, 0, 255 },
                new byte[] { 255, 255, 255, 255 },
                icon,
                (texture, x, y) =>
                {
                    var pix = texture.GetPixel(x, y);
                    return new byte[]
                    {
                        (byte) (255 * pix.r),
                        (byte) (255 * pix.g),
                        (byte) (255 * pix.b),
                        255
                    };
                });
        }

        public (byte[] bytes, uint size) GetPixelsR8(QrCodeOptions options, Texture2D icon = null)
        {
            return GetPixels(options,
                new byte[] { 0 },
                new byte[] { 255 },
                icon,
                (texture, x, y) =>
                {
                    var pix = texture.GetPixel(x, y);
                    return new[] { (byte) (255 * pix.r) };
                });
        }

        /// <summary>
        /// Rows are written from the last module row to the first. Each pixel row is repeated
        /// pixelsPerModule times and each column's bytes are repeated the same number of times, so
        /// the buffer holds size × size pixels plus row padding.
        /// </summary>
        private (byte[] bytes, uint size) GetPixels(
            QrCodeOptions options,
            IEnumerable<byte> darkColor,
            IEnumerable<byte> lightColor,
            Texture2D icon,
            System.Func<Texture2D, int, int, IEnumerable<byte>> iconPixelReader
        )
        {
            int sizePixels = GetImageSize(QrCodeData, options);

            bool drawQuietZones = options.DrawQuietZones;
            int pixelsPerModule = options.PixelsPerModule;
            // When quiet zones are not drawn, pixel coordinates are shifted into the matrix by the
            // quiet-zone width. Example: 33 matrix modules at 20 pixels give a 500-pixel image,
            // and pixel x = 0 reads module (0 + 80) / 20 = 4.
            int quietZoneOffset = drawQuietZones ? 0 : QrCodeOptions.QuietZonesOffset * pixelsPerModule;

            // Module colors are emitted in the reverse of the order given, while icon pixels keep
            // the reader's order.
            var darkColumnBytes = darkColor.Reverse().ToArray();
            var lightColumnBytes = lightColor.Reverse().ToArray();

            // The icon covers about 26.5% of the side and is centered: a 660-pixel image gets a
            // 175-pixel icon starting 242 pixels in.
            var iconSize = Mathf.CeilToInt(0.265f * sizePixels);
            var paddingToIcon = (sizePixels - iconSize) / 2;

            icon = aux.TextureOperations.Resize(icon, iconSize, iconSize);

            var result = new List<byte>();

            for (int y = sizePixels - 1; y >= 0; y -= pixelsPerModule)
            {
                int moduleY = (y + quietZoneOffset) / pixelsPerModule;
                for (int pi = 0; pi < pixelsPerModule; ++pi)
                {
                    for (int x = 0; x < sizePixels; x += pixelsPerModule)
                    {
                        int moduleX = (x + quietZoneOffset) / pixelsPerModule;
                        IEnumerable<byte> col = QrCodeData.ModuleMatrix[moduleY][moduleX] ? darkColumnBytes : lightColumnBytes;
                        var iconY = sizePixels - 1 - y - paddingToIcon + pi;
                        for (int pj = 0; pj < pixelsPerModule; ++pj)
                        {
                            var iconX = x - paddingToIcon + pj;
                            // Inside the icon square, the icon's pixel replaces the module color
                            // for that single pixel.
                            if (icon != null && iconPixelReader != null && iconY >= 0 && iconY < iconSize && iconX >= 0 &&
                                iconX < iconSize)
                            {
                                col = iconPixelReader(icon, iconX, iconY);
                            }

                            result.AddRange(col);
                        }
                    }

                    // Appends sizePixels % 4 zero bytes after each pixel row. With 20 pixels per
                    // module the size is a multiple of 4, so nothing is added.
                    var unityRemainder = sizePixels % 4;
                    for (var i = 0; i < unityRemainder; i++)
                        result.Add(0);
                }
            }

            return (result.ToArray(), (uint) sizePixels);
        }

        /// <summary>
        /// The matrix side includes the quiet zone, so hiding it removes 2 × 4 modules: 33 modules
        /// at 20 pixels give 660 pixels with quiet zones and 500 without. A null matrix gives size
        /// 0, so the pixel loops do not run.
        /// </summary>
        private static int GetImageSize(QRCodeData data, QrCodeOptions options)
        {
            if (data is null)
                return 0;

            var quietZoneModules = options.DrawQuietZones ? 0 : 2 * QrCodeOptions.QuietZonesOffset;
            return (data.ModuleMatrix.Count - quietZoneModules) * options.PixelsPerModule;
        }
    }
}
