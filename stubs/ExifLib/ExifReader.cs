// Stand-in for ExifLib (the EXIF reader the viewer's TextureOperations.LoadTexture asks for a JPEG photo's
// orientation): ReadJpeg hands on to MetadataExtractor and gives the Orientation tag of each EXIF directory;
// a file that is no JPEG, or has no EXIF, gives no orientations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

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
        /// <summary>The Orientation tag of every EXIF directory of the file, read by MetadataExtractor.</summary>
        public static JpegInfo ReadJpeg(FileInfo file)
        {
            var info = new JpegInfo();
            IReadOnlyList<MetadataExtractor.Directory> dirs;
            try { dirs = JpegMetadataReader.ReadMetadata(file.FullName); }
            catch (JpegProcessingException) { return info; }
            foreach (var dir in dirs.OfType<ExifDirectoryBase>())
                if (dir.TryGetInt32(ExifDirectoryBase.TagOrientation, out var value))
                    info.Orientations.Add((ExifOrientation)value);
            return info;
        }
    }
}
