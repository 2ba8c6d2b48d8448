// Written for the build: vim.Storage3Def, where one piece of scene data (tree, object, fragment,
// material, texture) sits: blob index, byte offset and length inside that blob, and its storage
// format. A struct, since FragmentPointCloud3Def embeds it in a native layout. Protobuf fields
// blob_index=1, offset=2, lenght=3, format=4 (varints), as in the exporter's StorageDef.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Storage3Def
    {
        public enum Format
        {
            UNCOMPRESSED = 0,
            Gzip = 1,
            SF_TextureDXT1 = 2,
            SF_TextureDXT5 = 3,
            SF_TexturePVRTC2 = 4,
            SF_TextureRaw = 5,
            SF_Texture4444 = 6,
            SF_TexturePVRTC4 = 7,
            SF_TextureASTC4x4 = 8,
            SF_TextureASTC6x6 = 9,
        }

        public int blob_index;
        public long offset;
        public long lenght;
        public int format;
        /// <summary>How many items (objects, materials, ...) the piece holds (field 5).</summary>
        public int items_count;

        public static void Serialize(Stream stream, Storage3Def instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.blob_index);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.lenght);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.items_count);
        }
        public static Storage3Def Deserialize(Stream stream)
        {
            var instance = new Storage3Def();
            Read(stream, -1, ref instance);
            return instance;
        }
        public static Storage3Def DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Storage3Def();
            long length = ProtocolParser.ReadUInt32(stream);
            Read(stream, stream.Position + length, ref instance);
            return instance;
        }
        static void Read(Stream stream, long limit, ref Storage3Def instance)
        {
            while (true)
            {
                if (limit >= 0)
                {
                    if (stream.Position == limit) break;
                    if (stream.Position > limit) throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0) break;
                    throw new EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8: instance.blob_index = (int)ProtocolParser.ReadUInt64(stream); break;
                    case 16: instance.offset = (long)ProtocolParser.ReadUInt64(stream); break;
                    case 24: instance.lenght = (long)ProtocolParser.ReadUInt64(stream); break;
                    case 32: instance.format = (int)ProtocolParser.ReadUInt64(stream); break;
                    case 40: instance.items_count = (int)ProtocolParser.ReadUInt64(stream); break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
        }
    }
}
