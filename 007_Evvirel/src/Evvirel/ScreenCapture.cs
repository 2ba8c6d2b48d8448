using System;
using System.Drawing;
using System.IO;
using amazon.lib;

namespace Evvirel
{
    /// <summary>
    /// Pictures of the active view for issues and thumbnails: the native part writes the view's
    /// image (IssueTracker.CreateScreenShot) to ScreenShotPath, which is then scaled as PNG.
    /// </summary>
    internal class ScreenCapture
    {
        /// <summary>Where the native CreateScreenShot writes the active view's image.</summary>
        public static string ScreenShotPath => Path.Combine(Path.GetTempPath(), "Evvirel.Bentley.ScreenShot.png");

        /// <summary>Captures the active view; the image file's path, or null when none was written.</summary>
        public string NativeBentleyCaptureWindow()
        {
            string file = ScreenShotPath;
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
                IssueTracker.CreateScreenShot(IssueTracker.GetActiveViewNumber());
            }
            catch (Exception e)
            {
                Log.Write("On NativeBentleyCaptureWindow exception occurred: {0}", e.ToString());
            }
            return File.Exists(file) ? file : null;
        }

        /// <summary>The image scaled to the given width (height in proportion) as PNG, positioned at 0; null on failure.</summary>
        public MemoryStream ImageResizeToStream(string imageFile, int width)
        {
            try
            {
                using (var image = Image.FromFile(imageFile))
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
            }
            catch (Exception e)
            {
                Log.Write("On ImageResizeToStream exception occurred: {0}", e.ToString());
                return null;
            }
        }
    }
}
