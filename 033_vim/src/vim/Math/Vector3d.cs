// Written for the build: vim.Vector3d, the double 3D vector of the scene/export protobuf messages
// (fields x=1, y=2, z=3 as 64-bit doubles), with the vector math its callers use.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public struct Vector3d : IEquatable<Vector3d>
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vector3d(Vector3d other) { x = other.x; y = other.y; z = other.z; }
        public Vector3d(Vector3 other) { x = other.x; y = other.y; z = other.z; }

        public static Vector3d ZERO => new Vector3d(0, 0, 0);
        public static Vector3d zero => new Vector3d(0, 0, 0);
        public static Vector3d one => new Vector3d(1, 1, 1);

        public double this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException(); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        public double Lengh() => Math.Sqrt(x * x + y * y + z * z);
        public double LenghtSq() => x * x + y * y + z * z;
        public double LenghtSquared => LenghtSq();
        /// <summary>A copy in the same axes: the exporters' native (CAD) coordinates are the scene's.</summary>
        public Vector3d FromNative() => this;
        public T FromNative<T>() => (T)(object)FromNative(); // 025 (FBX) names the result type
        public double magnitude => Lengh();

        /// <summary>Makes this vector unit length (a zero vector stays zero) and returns it.</summary>
        public Vector3d Normalise()
        {
            double l = Lengh();
            if (l > 0) { x /= l; y /= l; z /= l; }
            return this;
        }
        public Vector3d Normalize() => Normalise();
        public Vector3d normalized { get { var v = this; v.Normalise(); return v; } }

        public double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;
        /// <summary>Multiplies each component by the matching one of s.</summary>
        public void Scale(Vector3d s) { x *= s.x; y *= s.y; z *= s.z; }
        public void Scale(double s) { x *= s; y *= s; z *= s; }
        public void Set(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public float Dot(Vector3 v) => (float)(x * v.x + y * v.y + z * v.z);
        public Vector3d Cross(Vector3d v) => Cross(this, v);
        public Vector3 ToVector3() => new Vector3((float)x, (float)y, (float)z);
        public Vector3d ToVector3d() => this;
        public Vector3d Abs => new Vector3d(Math.Abs(x), Math.Abs(y), Math.Abs(z));

        /// <summary>Each component differs by no more than eps.</summary>
        public bool Equals(Vector3d v, double eps) =>
            Math.Abs(x - v.x) <= eps && Math.Abs(y - v.y) <= eps && Math.Abs(z - v.z) <= eps;
        public bool AlmostEqual(Vector3d v, double eps) => Equals(v, eps);

        public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3d Cross(Vector3d a, Vector3d b) =>
            new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static double Distance(Vector3d a, Vector3d b) => (a - b).Lengh();
        public static bool IsEquals(Vector3d a, Vector3d b, double eps) =>
            Math.Abs(a.x - b.x) < eps && Math.Abs(a.y - b.y) < eps && Math.Abs(a.z - b.z) < eps;

        /// <summary>Navisworks (Z up) to viewer (Y up) axes: (x, y, z) -> (-x, z, -y).</summary>
        public static Vector3d ConvertToViewer(Vector3d v) => new Vector3d(-v.x, v.z, -v.y);
        /// <summary>Viewer (Y up) back to Navisworks (Z up) axes: (x, y, z) -> (-x, -z, y).</summary>
        public static Vector3d ConvertToNavis(Vector3d v) => new Vector3d(-v.x, -v.z, v.y);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator +(Vector3d a, Vector3 b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
        public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
        public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
        public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x}, {y}, {z})";

        // protobuf: 9/17/25 are fields 1..3 with the 64-bit wire type.
        public static void Serialize(Stream stream, Vector3d instance)
        {
            stream.WriteByte(9);
            ProtocolParser.WriteDouble(stream, instance.x);
            stream.WriteByte(17);
            ProtocolParser.WriteDouble(stream, instance.y);
            stream.WriteByte(25);
            ProtocolParser.WriteDouble(stream, instance.z);
        }
        public static void SerializeLengthDelimited(Stream stream, Vector3d instance)
        {
            ProtocolParser.WriteUInt32(stream, 27);
            Serialize(stream, instance);
        }
        public static byte[] SerializeToBytes(Vector3d instance)
        {
            using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
        }
        public static Vector3d Deserialize(Stream stream)
        {
            var instance = new Vector3d();
            ReadFields(stream, -1, ref instance);
            return instance;
        }
        public static Vector3d DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector3d();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        public static Vector3d DeserializeLengthDelimited(Stream stream, ref Vector3d instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            ReadFields(stream, stream.Position + limit, ref instance);
            return instance;
        }
        public static Vector3d DeserializeLength(Stream stream, int length, ref Vector3d instance)
        {
            ReadFields(stream, stream.Position + length, ref instance);
            return instance;
        }
        /// <summary>Reads fields up to the absolute position limit, or to the end when limit is -1.</summary>
        static void ReadFields(Stream stream, long limit, ref Vector3d instance)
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
                    case 9: instance.x = ProtocolParser.ReadDouble(stream); break;
                    case 17: instance.y = ProtocolParser.ReadDouble(stream); break;
                    case 25: instance.z = ProtocolParser.ReadDouble(stream); break;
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
