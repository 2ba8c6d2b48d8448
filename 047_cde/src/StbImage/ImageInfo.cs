/*
 * Holds an image's width, height and channel count, read from encoded image bytes with stb_image's
 * info call, and sizes a raw pixel buffer from them.
 */
namespace StbImage
{
    public class ImageInfo
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int Channels;

        public ImageInfo(int w, int h, int ch)
        {
            Width = w;
            Height = h;
            Channels = ch;
        }

        public byte[] CreateBuffer(out int length)
        {
            // For example, 512 x 512 x 4 gives 1,048,576 bytes.
            length = Width * Height * Channels;
            return new byte[length];
        }
        public static unsafe ImageInfo FromCompressedBytes(byte[] bytes)
        {
            int x;
            int y;
            int ch;
            int res;
            fixed (byte* src = bytes)
            {
                res = StbImage.stbi_info_from_memory(src, bytes.Length, out x, out y, out ch);
            }

            // stb_image returns 1 on success; any other result yields null.
            return res != 1 ? null : new ImageInfo(x, y, ch);
        }
    }
}
