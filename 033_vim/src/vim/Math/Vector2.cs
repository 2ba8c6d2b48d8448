// Written for the build: vim.Vector2, the float 2D vector of the marker/sheet protobuf messages
// (fields x=1, y=2 as 32-bit floats), with the vector math its callers use.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        /// <summary>Each component differs by less than eps.</summary>
        public static bool IsEquals(Vector2 a, Vector2 b, float eps) =>
            Math.Abs(a.x - b.x) < eps && Math.Abs(a.y - b.y) < eps;
        public static bool IsEquals(ref Vector2 a, ref Vector2 b, float eps) =>
            Math.Abs(a.x - b.x) < eps && Math.Abs(a.y - b.y) < eps;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x}, {y})";

        // protobuf: 13/21 are fields 1 and 2 with the 32-bit wire type.
        public static void Serialize(Stream stream, Vector2 instance)
        {
            stream.WriteByte(13);
            ProtocolParser.WriteFloat(stream, instance.x);
            stream.WriteByte(21);
            ProtocolParser.WriteFloat(stream, instance.y);
        }
        public static void SerializeLengthDelimited(Stream stream, Vector2 instance)
        {
            ProtocolParser.WriteUInt32(stream, 10);
            Serialize(stream, instance);
        }
        public static Vector2 Deserialize(Stream stream)
        {
            var instance = new Vector2();
            ReadFields(stream, -1, ref instance);
            return instance;
        }
        public static Vector2 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector2();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            ReadFields(stream, stream.Position + limit, ref instance);
            return instance;
        }
        public static Vector2 DeserializeLength(Stream stream, int length, ref Vector2 instance)
        {
            ReadFields(stream, stream.Position + length, ref instance);
            return instance;
        }
        static void ReadFields(Stream stream, long limit, ref Vector2 instance)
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
                    case 13: instance.x = ProtocolParser.ReadFloat(stream); break;
                    case 21: instance.y = ProtocolParser.ReadFloat(stream); break;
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
