// Written for the build: vim.Color, the RGBA colour of the scene material messages (r=1, g=2,
// b=3, a=4 as 32-bit floats, 0..1).
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static void Serialize(Stream stream, Color instance)
        {
            stream.WriteByte(13); ProtocolParser.WriteFloat(stream, instance.r);
            stream.WriteByte(21); ProtocolParser.WriteFloat(stream, instance.g);
            stream.WriteByte(29); ProtocolParser.WriteFloat(stream, instance.b);
            stream.WriteByte(37); ProtocolParser.WriteFloat(stream, instance.a);
        }
        public static Color DeserializeLengthDelimited(Stream stream)
        {
            var c = new Color();
            return DeserializeLengthDelimited(stream, ref c);
        }
        public static Color DeserializeLengthDelimited(Stream stream, ref Color instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position == limit) break;
                if (stream.Position > limit) throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1) throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 13: instance.r = ProtocolParser.ReadFloat(stream); break;
                    case 21: instance.g = ProtocolParser.ReadFloat(stream); break;
                    case 29: instance.b = ProtocolParser.ReadFloat(stream); break;
                    case 37: instance.a = ProtocolParser.ReadFloat(stream); break;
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
