// Written for the build: vim.Blob3Def, one data file of a scene (Scene3Def.blobs): the path of the
// blob file that Storage3Def.blob_index points into (path = field 1).
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class Blob3Def
    {
        public string path { get; set; }

        public static void Serialize(Stream stream, Blob3Def instance)
        {
            if (instance.path != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.path);
            }
        }
        public static Blob3Def DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Blob3Def();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position == limit) break;
                if (stream.Position > limit) throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1) throw new EndOfStreamException();
                if (keyByte == 10) { instance.path = ProtocolParser.ReadString(stream); continue; }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
    }
}
