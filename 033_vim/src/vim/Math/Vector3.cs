// Written for the build: vim.Vector3, the float 3D vector of the scene/marker protobuf messages
// (fields x=1, y=2, z=3 as 32-bit floats), with the vector math its callers use.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(double x, double y, double z) { this.x = (float)x; this.y = (float)y; this.z = (float)z; }
        public Vector3(Vector3 other) { x = other.x; y = other.y; z = other.z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException(); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public double Lengh() => Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        public float LengthSquared() => x * x + y * y + z * z;
        public double LenghtSq() => (double)x * x + (double)y * y + (double)z * z;
        public Vector3 normalized { get { var v = this; v.Normalise(); return v; } }

        /// <summary>Makes this vector unit length (a zero vector stays zero) and returns it.</summary>
        public Vector3 Normalise()
        {
            double l = Lengh();
            if (l > 0) { x = (float)(x / l); y = (float)(y / l); z = (float)(z / l); }
            return this;
        }
        public Vector3 Normalize() => Normalise();

        public float Dot(Vector3 v) => x * v.x + y * v.y + z * v.z;
        public double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;
        public Vector3 Cross(Vector3 v) => Cross(this, v);
        public Vector3 Abs => new Vector3(Math.Abs(x), Math.Abs(y), Math.Abs(z));
        public Vector3d ToVector3d() => new Vector3d(x, y, z);
        public Vector3 ToVector3() => this;

        public bool AlmostEqual(Vector3 v, float eps) => IsEquals(this, v, eps);
        public bool AlmostEqual(Vector3 v) => IsEquals(this, v);
        public bool Equals(Vector3 v, double eps) => IsEquals(this, v, (float)eps);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Project(Vector3 v, Vector3 onNormal)
        {
            float sq = Dot(onNormal, onNormal);
            return sq < float.Epsilon ? zero : onNormal * (Dot(v, onNormal) / sq);
        }
        /// <summary>Angle between the vectors in degrees.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            double d = Math.Sqrt(from.LenghtSq() * to.LenghtSq());
            if (d < 1e-15) return 0f;
            double c = Dot(from, to) / d;
            c = c < -1 ? -1 : (c > 1 ? 1 : c);
            return (float)(Math.Acos(c) * 180.0 / Math.PI);
        }
        /// <summary>Each component differs by less than eps.</summary>
        public static bool IsEquals(Vector3 a, Vector3 b, float eps) =>
            Math.Abs(a.x - b.x) < eps && Math.Abs(a.y - b.y) < eps && Math.Abs(a.z - b.z) < eps;
        public static bool IsEquals(Vector3 a, Vector3 b) => IsEquals(a, b, 1e-5f);

        /// <summary>Navisworks (Z up) to viewer (Y up) axes: (x, y, z) -> (-x, z, -y).</summary>
        public static Vector3 ConvertToViewer(Vector3 v) => new Vector3(-v.x, v.z, -v.y);
        /// <summary>Viewer (Y up) back to Navisworks (Z up) axes: (x, y, z) -> (-x, -z, y).</summary>
        public static Vector3 ConvertToNavis(Vector3 v) => new Vector3(-v.x, -v.z, v.y);
        public static Vector3d ConvertToViewerD(Vector3 v) => new Vector3d(-v.x, v.z, -v.y);
        public static Vector3d ConvertToViewerD(Vector3d v) => Vector3d.ConvertToViewer(v);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(Vector3 a, double d) => a * (float)d; // a double factor (042's feet to metres)
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static Vector3 operator /(Vector3 a, double d) => a / (float)d; // a double scale (007's grid points)
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x}, {y}, {z})";

        // protobuf: 13/21/29 are fields 1..3 with the 32-bit wire type.
        public static void Serialize(Stream stream, Vector3 instance)
        {
            stream.WriteByte(13);
            ProtocolParser.WriteFloat(stream, instance.x);
            stream.WriteByte(21);
            ProtocolParser.WriteFloat(stream, instance.y);
            stream.WriteByte(29);
            ProtocolParser.WriteFloat(stream, instance.z);
        }
        public static void SerializeLengthDelimited(Stream stream, Vector3 instance)
        {
            ProtocolParser.WriteUInt32(stream, 15);
            Serialize(stream, instance);
        }
        public static byte[] SerializeToBytes(Vector3 instance)
        {
            using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
        }
        public static Vector3 Deserialize(Stream stream)
        {
            var instance = new Vector3();
            ReadFields(stream, -1, ref instance);
            return instance;
        }
        public static Vector3 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector3();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            ReadFields(stream, stream.Position + limit, ref instance);
            return instance;
        }
        public static Vector3 DeserializeLength(Stream stream, int length, ref Vector3 instance)
        {
            ReadFields(stream, stream.Position + length, ref instance);
            return instance;
        }
        /// <summary>Reads fields up to the absolute position limit, or to the end when limit is -1.</summary>
        static void ReadFields(Stream stream, long limit, ref Vector3 instance)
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
                    case 29: instance.z = ProtocolParser.ReadFloat(stream); break;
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
