/*
 * Loads a BitmapImage from a file, a byte array or a stream. The first two end in FromStream. Only
 * FromFile turns any failure into null.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace SharedGui.Helpers
{
    public class BitmapImageReader
    {
        public static BitmapImage FromFile(string path)
        {
            try
            {
                // Any exception from reading the file or decoding the image is swallowed and
                // reported as a null result.
                return FromByteArray(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }

        public static BitmapImage FromByteArray(byte[] bytes)
        {
            // The stream is not disposed here, because the image keeps it as its StreamSource.
            var stream = new MemoryStream(bytes);
            stream.Seek(0, SeekOrigin.Begin);
            return FromStream(stream);
        }

        public static BitmapImage FromStream(Stream stream)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            // EndInit decodes from the stream; invalid image data throws here, which only FromFile
            // catches.
            image.EndInit();
            return image;
        }
    }
}
