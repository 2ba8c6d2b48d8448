// Stand-in for ExifLib (the EXIF reader the viewer's TextureOperations.LoadTexture asks for a JPEG photo's
// orientation): ReadJpeg reads the Orientation tag (0x0112) of every IFD in the file's EXIF APP1 segments,
// in either byte order; a file that is no JPEG, or has no EXIF, gives no orientations.
using System;
using System.Collections.Generic;
using System.IO;

namespace ExifLib
{
    /// <summary>
    /// The corner of the shown photo that the stored image's first pixel lands in; the values are the tag's
    /// (3: turned half round, 6: shown by turning it clockwise, 8: counter-clockwise). Other values are mirrored.
    /// </summary>
    public enum ExifOrientation
    {
        Undefined = 0,
        BottomRight = 3,
        TopRight = 6,
        BottomLeft = 8,
    }

    public class JpegInfo
    {
        public List<ExifOrientation> Orientations { get; } = new List<ExifOrientation>();
    }

    public static class ExifReader
    {
        public static JpegInfo ReadJpeg(FileInfo file)
        {
            var info = new JpegInfo();
            var d = File.ReadAllBytes(file.FullName);
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
                return info;
            int p = 2;
            while (p + 4 <= d.Length && d[p] == 0xFF)
            {
                int marker = d[p + 1], len = d[p + 2] << 8 | d[p + 3];
                if (marker == 0xDA || marker == 0xD9 || len < 2)
                    break;
                int seg = p + 4, end = Math.Min(p + 2 + len, d.Length);
                if (marker == 0xE1 && end - seg > 14 && d[seg] == 'E' && d[seg + 1] == 'x' && d[seg + 2] == 'i' && d[seg + 3] == 'f')
                    ReadTiff(d, seg + 6, end, info.Orientations);
                p += 2 + len;
            }
            return info;
        }

        // The TIFF block at t: byte order, 42, then the chain of IFDs (offsets from t).
        static void ReadTiff(byte[] d, int t, int end, List<ExifOrientation> found)
        {
            bool le = d[t] == 'I';
            int U16(int at) => le ? d[at] | d[at + 1] << 8 : d[at] << 8 | d[at + 1];
            int U32(int at) => le ? U16(at) | U16(at + 2) << 16 : U16(at) << 16 | U16(at + 2);
            if (U16(t + 2) != 42)
                return;
            int ifd = U32(t + 4);
            for (int guard = 0; ifd > 0 && t + ifd + 2 <= end && guard < 8; guard++)
            {
                int at = t + ifd, count = U16(at);
                for (int i = 0; i < count && at + 2 + 12 * i + 12 <= end; i++)
                {
                    int e = at + 2 + 12 * i;
                    if (U16(e) == 0x0112)
                        found.Add((ExifOrientation)U16(e + 8));
                }
                int next = at + 2 + 12 * count;
                ifd = next + 4 <= end ? U32(next) : 0;
            }
        }
    }
}
