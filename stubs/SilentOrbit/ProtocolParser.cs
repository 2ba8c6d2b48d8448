// Stand-in for the SilentOrbit.ProtocolBuffers runtime (not served by NuGet): the members that the
// generated message classes call, doing the protocol-buffer wire encoding for real.
using System;
using System.IO;
using System.Text;

namespace SilentOrbit.ProtocolBuffers
{
    public enum Wire
    {
        Varint = 0,
        Fixed64 = 1,
        LengthDelimited = 2,
        Fixed32 = 5,
    }

    public enum DataFormat
    {
        Default,
        TwosComplement,
        ZigZag,
        FixedSize,
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ProtoContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ProtoMemberAttribute : Attribute
    {
        public ProtoMemberAttribute(int tag) { Tag = tag; }
        public int Tag { get; }
        public string Name { get; set; }
        public bool IsRequired { get; set; }
        public DataFormat DataFormat { get; set; }
    }

    public class Key
    {
        public Key(uint field, Wire wireType)
        {
            Field = field;
            WireType = wireType;
        }

        public uint Field { get; set; }
        public Wire WireType { get; set; }

        public override string ToString() => "[Key: " + Field + ", " + WireType + "]";
    }

    public static class ProtocolParser
    {
        public static readonly Microsoft.IO.RecyclableMemoryStreamManager RecyclableMemoryStreamManager = new Microsoft.IO.RecyclableMemoryStreamManager();

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        static int ReadByteOrThrow(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }

        static byte[] ReadExactly(Stream stream, int length)
        {
            var buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int r = stream.Read(buffer, read, length - read);
                if (r <= 0)
                    throw new EndOfStreamException();
                read += r;
            }
            return buffer;
        }

        public static ulong ReadUInt64(Stream stream)
        {
            ulong value = 0;
            for (int shift = 0; shift < 70; shift += 7)
            {
                int b = ReadByteOrThrow(stream);
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
            throw new InvalidDataException("Got larger VarInt than 64 bit unsigned");
        }

        public static void WriteUInt64(Stream stream, ulong value)
        {
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        public static uint ReadUInt32(Stream stream) => (uint)ReadUInt64(stream);

        public static void WriteUInt32(Stream stream, uint value) => WriteUInt64(stream, value);

        public static bool ReadBool(Stream stream) => ReadUInt64(stream) != 0;

        public static void WriteBool(Stream stream, bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);

        public static byte[] ReadBytes(Stream stream) => ReadExactly(stream, (int)ReadUInt32(stream));

        public static void WriteBytes(Stream stream, byte[] value)
        {
            WriteUInt32(stream, (uint)value.Length);
            stream.Write(value, 0, value.Length);
        }

        public static string ReadString(Stream stream) => Encoding.UTF8.GetString(ReadBytes(stream));

        public static void WriteString(Stream stream, string value) => WriteBytes(stream, Encoding.UTF8.GetBytes(value));

        public static float ReadFloat(Stream stream) => BitConverter.ToSingle(ReadExactly(stream, 4), 0);

        public static void WriteFloat(Stream stream, float value) => stream.Write(BitConverter.GetBytes(value), 0, 4);

        public static double ReadDouble(Stream stream) => BitConverter.ToDouble(ReadExactly(stream, 8), 0);

        public static void WriteDouble(Stream stream, double value) => stream.Write(BitConverter.GetBytes(value), 0, 8);

        public static ulong ReadFixed64(Stream stream) => BitConverter.ToUInt64(ReadExactly(stream, 8), 0);

        public static void WriteFixed64(Stream stream, ulong value) => stream.Write(BitConverter.GetBytes(value), 0, 8);

        /// <summary>Milliseconds since the Unix epoch, as a varint.</summary>
        // milliseconds from the epoch as a signed number, so times before 1970 (an unset DateTime.MinValue) come back
        public static DateTime ReadDateTimeUtc(Stream stream) => Epoch.AddMilliseconds((long)ReadUInt64(stream));

        public static void WriteDateTimeUtc(Stream stream, DateTime value) =>
            WriteUInt64(stream, (ulong)(long)(value.ToUniversalTime() - Epoch).TotalMilliseconds);

        /// <summary>Reads a key whose first byte the caller has already taken from the stream.</summary>
        public static Key ReadKey(byte firstByte, Stream stream)
        {
            ulong value = (ulong)(firstByte & 0x7F);
            if ((firstByte & 0x80) != 0)
                value |= ReadUInt64(stream) << 7;
            return new Key((uint)(value >> 3), (Wire)(value & 7));
        }

        public static void SkipKey(Stream stream, Key key)
        {
            switch (key.WireType)
            {
                case Wire.Varint:
                    ReadUInt64(stream);
                    return;
                case Wire.Fixed64:
                    Skip(stream, 8);
                    return;
                case Wire.LengthDelimited:
                    Skip(stream, ReadUInt32(stream));
                    return;
                case Wire.Fixed32:
                    Skip(stream, 4);
                    return;
                default:
                    throw new NotImplementedException("Unknown wire type: " + key.WireType);
            }
        }

        static void Skip(Stream stream, long count)
        {
            if (stream.CanSeek)
                stream.Seek(count, SeekOrigin.Current);
            else
                ReadExactly(stream, (int)count);
        }
    }
}
