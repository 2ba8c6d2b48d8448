using System;
using System.Drawing;
using System.IO;
using amazon.lib;
using Autodesk.AutoCAD.ApplicationServices;

namespace Evvirel
{
    /// <summary>
    /// Pictures of the active drawing for issues and thumbnails: AutoCAD draws the document's view
    /// (Document.CapturePreviewImage), which is then scaled as PNG.
    /// </summary>
    internal class ScreenCapture
    {
        /// <summary>Size of the picture asked from AutoCAD; the callers scale it down to 1024 and 300.</summary>
        const uint CaptureWidth = 1280, CaptureHeight = 960;

        /// <summary>The document's current view as an image; null when AutoCAD gave none.</summary>
        public Image CaptureScreen2(Document doc)
        {
            try
            {
                return doc?.CapturePreviewImage(CaptureWidth, CaptureHeight);
            }
            catch (Exception e)
            {
                Log.Write("On CaptureScreen2 exception occurred: {0}", e.ToString());
                return null;
            }
        }

        /// <summary>The image scaled to the given width (height in proportion) as PNG, positioned at 0; null on failure.</summary>
        public MemoryStream ImageResizeToStream(Image image, int width)
        {
            try
            {
                int height = Math.Max(1, (int)Math.Round(image.Height * (double)width / image.Width));
                using (var resized = new Bitmap(image, width, height))
                {
                    var stream = new MemoryStream();
                    resized.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    stream.Position = 0;
                    return stream;
                }
            }
            catch (Exception e)
            {
                Log.Write("On ImageResizeToStream exception occurred: {0}", e.ToString());
                return null;
            }
        }
    }
}
