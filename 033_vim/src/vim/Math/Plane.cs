// Written for the build: vim.Plane, the section-cut plane message of markers (normal=1, dist=2,
// exist_bind=3, normal_bind=4, dist_bind=5): the world plane n·x + dist = 0 and the same plane in
// the bind (local) coordinates when exist_bind is set.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class Plane
    {
        public Vector3 normal;
        public float dist;
        public bool exist_bind;
        public Vector3 normal_bind;
        public double dist_bind;

        public static void Serialize(Stream stream, Plane instance)
        {
            stream.WriteByte(10);
            Vector3.SerializeLengthDelimited(stream, instance.normal);
            stream.WriteByte(21);
            ProtocolParser.WriteFloat(stream, instance.dist);
            if (instance.exist_bind)
            {
                stream.WriteByte(24);
                ProtocolParser.WriteBool(stream, instance.exist_bind);
                stream.WriteByte(34);
                Vector3.SerializeLengthDelimited(stream, instance.normal_bind);
                stream.WriteByte(41);
                ProtocolParser.WriteDouble(stream, instance.dist_bind);
            }
        }
        public static Plane Deserialize(Stream stream) => Read(stream, -1, new Plane());
        public static Plane DeserializeLengthDelimited(Stream stream)
        {
            long length = ProtocolParser.ReadUInt32(stream);
            return Read(stream, stream.Position + length, new Plane());
        }
        public static Plane DeserializeLength(Stream stream, int length) => Read(stream, stream.Position + length, new Plane());

        static Plane Read(Stream stream, long limit, Plane instance)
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
                    case 10: Vector3.DeserializeLengthDelimited(stream, ref instance.normal); break;
                    case 21: instance.dist = ProtocolParser.ReadFloat(stream); break;
                    case 24: instance.exist_bind = ProtocolParser.ReadBool(stream); break;
                    case 34: Vector3.DeserializeLengthDelimited(stream, ref instance.normal_bind); break;
                    case 41: instance.dist_bind = ProtocolParser.ReadDouble(stream); break;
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
