using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using amazon.lib;
using Tekla.Structures.Model.UI;

namespace Evvirel
{
    /// <summary>
    /// A picture of the Tekla window for an issue: the screen area of the program's main window,
    /// as PNG in 1024 and 300 pixel wide copies.
    /// </summary>
    internal class ScreenCapture
    {
        public vim.SMarker.Snapshot CaptureWindow(View view)
        {
            try
            {
                var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                using (var image = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(image))
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    var snapshot = new vim.SMarker.Snapshot { filename = "snapshot.png", sub_markups_type = 0 };
                    snapshot.buffer_original = Resize(image, 1024);
                    snapshot.buffer_small = Resize(image, 300);
                    return snapshot;
                }
            }
            catch (Exception e)
            {
                Log.Write("On CaptureWindow exception occurred: {0}", e.ToString());
                return null;
            }
        }

        static byte[] Resize(Image image, int width)
        {
            int height = Math.Max(1, (int)Math.Round(image.Height * (double)width / image.Width));
            using (var resized = new Bitmap(image, width, height))
            using (var stream = new MemoryStream())
            {
                resized.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
