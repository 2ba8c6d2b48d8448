// Written for the build: bcf.SnapShot, one snapshot image of a BCF archive held in memory, and the
// ZipArchive.AddEntry extension that bcf.Folder / bcf21.Folder save with: an XML object goes
// through XmlSerializer, a stream is copied; tmpBuf is the copy buffer shared by one save. With
// update set, an entry of the same name is replaced.
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MindTouch.IO;

namespace bcf
{
    public class SnapShot
    {
        /// <summary>The image bytes (PNG or JPEG), positioned at 0 after loading.</summary>
        public Stream stream;

        public SnapShot() { }

        public SnapShot(Stream stream) { this.stream = stream; }

        public void Load(ZipArchiveEntry entry, byte[] tmpBuf)
        {
            var ms = new ChunkedMemoryStream();
            using (var s = entry.Open())
            {
                int n;
                while ((n = s.Read(tmpBuf, 0, tmpBuf.Length)) > 0)
                    ms.Write(tmpBuf, 0, n);
            }
            ms.Position = 0;
            stream = ms;
        }
    }

    public static class ZipArchiveBcfExtensions
    {
        static ZipArchiveEntry NewEntry(ZipArchive zipArchive, string name, bool update)
        {
            if (update)
                zipArchive.GetEntry(name)?.Delete();
            return zipArchive.CreateEntry(name, CompressionLevel.Optimal);
        }

        public static void AddEntry<T>(this ZipArchive zipArchive, string name, T xmlObject, byte[] tmpBuf, bool update) where T : class
        {
            var entry = NewEntry(zipArchive, name, update);
            using (var s = entry.Open())
            using (var w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(w, xmlObject);
            }
        }

        public static void AddEntry(this ZipArchive zipArchive, string name, Stream stream, byte[] tmpBuf, bool update)
        {
            var entry = NewEntry(zipArchive, name, update);
            long pos = stream.CanSeek ? stream.Position : 0;
            if (stream.CanSeek) stream.Position = 0;
            using (var s = entry.Open())
            {
                int n;
                while ((n = stream.Read(tmpBuf, 0, tmpBuf.Length)) > 0)
                    s.Write(tmpBuf, 0, n);
            }
            if (stream.CanSeek) stream.Position = pos;
        }
    }
}
