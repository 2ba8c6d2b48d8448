/*
 * Reads and writes a two-field protocol-buffers message, a name string and a sheet count, by hand.
 * Every read path hands each key byte to ReadField. Deserialize(Stream) runs to the end of the
 * stream. The length-delimited and explicit-length forms stop at an absolute position that
 * ReadUntil checks. Serialize writes the fields in tag order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class DocInfo
    {
        public string? name { get; set; }

        public int num_sheets { get; set; }

        public static DocInfo Deserialize(Stream stream) => Deserialize(stream, new DocInfo());

        public static DocInfo DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new DocInfo());

        public static DocInfo DeserializeLength(Stream stream, int length) => DeserializeLength(stream, length, new DocInfo());

        public static DocInfo Deserialize(byte[] buffer) => Deserialize(buffer, new DocInfo());

        public static DocInfo Deserialize(byte[] buffer, DocInfo instance)
        {
            using (var memoryStream = new MemoryStream(buffer))
                Deserialize(memoryStream, instance);
            return instance;
        }

        public static DocInfo Deserialize(Stream stream, DocInfo instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static DocInfo DeserializeLengthDelimited(Stream stream, DocInfo instance)
        {
            // The varint prefix plus the current position gives the absolute end offset, so the
            // stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static DocInfo DeserializeLength(Stream stream, int length, DocInfo instance)
            => ReadUntil(stream, stream.Position + length, instance);

        private static DocInfo ReadUntil(Stream stream, long limit, DocInfo instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            // A field whose value crosses the limit leaves Position past it (for example, limit 20
            // but a string ending at 23), and it is rejected here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, DocInfo instance)
        {
            switch (keyByte)
            {
                // The key byte is (field << 3) | wire type: 10 is field 1 length-delimited, and 16
                // is field 2 varint.
                case 10:
                    instance.name = ProtocolParser.ReadString(stream);
                    return;
                case 16:
                    // Truncating the 64-bit varint mirrors the (ulong) cast in Serialize, so -1,
                    // written as 18446744073709551615, reads back as -1.
                    instance.num_sheets = (int)ProtocolParser.ReadUInt64(stream);
                    return;
            }

            // Other keys, including multi-byte ones for higher field numbers, are decoded and
            // their payloads skipped; field 0 is never valid.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, DocInfo instance)
        {
            string? docName = instance.name;
            // A null name is omitted and so reads back as null; num_sheets is written even when it
            // is 0.
            if (docName != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, docName);
            }
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.num_sheets);
        }

        public static byte[] SerializeToBytes(DocInfo instance)
        {
            using (var memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }
}
