// Written for the build: vim.Bind3d, the protobuf record binding a marker to a scene object
// (scene_id=1 uint64, cad_id=2 int32, instance_cad_part_id=3 int32, all varints).
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class Bind3d
    {
        public ulong scene_id { get; set; }
        public int cad_id { get; set; }
        public int instance_cad_part_id { get; set; }

        public static void Serialize(Stream stream, Bind3d instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, instance.scene_id);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
        }
        public static void SerializeLengthDelimited(Stream stream, Bind3d instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                ProtocolParser.WriteBytes(stream, ms.ToArray());
            }
        }
        public static Bind3d Deserialize(Stream stream) => Read(stream, -1, new Bind3d());
        public static Bind3d DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new Bind3d());
        public static Bind3d DeserializeLengthDelimited(Stream stream, Bind3d instance)
        {
            long length = ProtocolParser.ReadUInt32(stream);
            return Read(stream, stream.Position + length, instance);
        }
        public static Bind3d DeserializeLength(Stream stream, int length) => Read(stream, stream.Position + length, new Bind3d());

        static Bind3d Read(Stream stream, long limit, Bind3d instance)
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
                    case 8: instance.scene_id = ProtocolParser.ReadUInt64(stream); break;
                    case 16: instance.cad_id = (int)ProtocolParser.ReadUInt64(stream); break;
                    case 24: instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream); break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }
    }
}
