/*
 * Wraps an integer version number in a struct that compares by value, serializes to JSON as
 * "value" and to Protocol Buffers as field 1 with varint wire type. Several version enums and
 * plain ints convert to it implicitly through their integer value, and two enums can be recovered
 * from it explicitly. The binary side offers the same three read modes as the other messages:
 * until end of stream, up to a varint length prefix, or up to an explicit length. Unknown fields
 * are skipped and field number 0 is rejected.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto;

public struct Version
{
    [JsonPropertyName("value")]
    public int Value { get; set; }

    /// <summary>
    /// Each enum is cast to int and then goes through the int conversion below, so enum members
    /// with equal numbers produce equal Versions.
    /// </summary>
    public static implicit operator Version(ExportSettingsVersion v) => ((int)v);
    public static implicit operator Version(TaskScheduleVersion v) => (int)v;
    public static implicit operator Version(TaskUserNotificationsVersion v) => ((int)v);
    public static implicit operator Version(TaskCustomActionsVersion v) => ((int)v);
    public static implicit operator Version(TaskSkipConditionsVersion v) => ((int)v);
    /// <summary>
    /// This is the single place where a Version is built from a number.
    /// </summary>
    public static implicit operator Version(int l) => new() { Value = l };
    // the serializers read a settings body's version back as their own enum
    public static explicit operator ExportSettingsVersion(Version v) => (ExportSettingsVersion)v.Value;
    public static explicit operator ClashDetectionSettingsVersion(Version v) => (ClashDetectionSettingsVersion)v.Value;

    /// <summary>
    /// Hashes only Value, which agrees with the equality below.
    /// </summary>
    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    /// <summary>
    /// A private helper with no access modifier that backs both Equals(object) and the == operator.
    /// </summary>
    bool Equals(Version other)
    {
        return Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        // Null or any non-Version object compares as unequal.
        if (obj is Version v)
        {
            return Equals(v);
        }

        return false;
    }

    /// <summary>
    /// Because this is a struct, neither side can be null and the comparison is just Value against
    /// Value.
    /// </summary>
    public static bool operator ==(Version left, Version right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Version left, Version right)
    {
        return !(left == right);
    }

    public static Version Deserialize(Stream stream)
    {
        // The default Value is 0, so an empty message decodes as version 0.
        var result = default(Version);
        Deserialize(stream, ref result);
        return result;
    }

    public static Version DeserializeLengthDelimited(Stream stream)
    {
        var result = default(Version);
        DeserializeLengthDelimited(stream, ref result);
        return result;
    }

    public static Version DeserializeLength(Stream stream, int length)
    {
        var result = default(Version);
        DeserializeLength(stream, length, ref result);
        return result;
    }

    public static Version Deserialize(byte[] buffer)
    {
        var result = default(Version);
        using (var ms = new MemoryStream(buffer))
        {
            Deserialize(ms, ref result);
        }

        return result;
    }

    public static Version Deserialize(byte[] buffer, ref Version instance)
    {
        using (var ms = new MemoryStream(buffer))
        {
            Deserialize(ms, ref instance);
        }

        return instance;
    }

    public static Version Deserialize(Stream stream, ref Version instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;

            if (keyByte == 8)
            {
                // The varint is read as 64 bits and cast down to int, which keeps the low 32 bits
                // in an unchecked context. For example, -1 is written as 0xFFFFFFFFFFFFFFFF by
                // Serialize, and the cast turns it back into -1.
                instance.Value = (int)ProtocolParser.ReadUInt64(stream);
                continue;
            }

            // The key is finished by ReadKey. Field number 0 is rejected, and any other field is
            // skipped by wire type.
            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        return instance;
    }

    public static Version DeserializeLengthDelimited(Stream stream, ref Version instance)
    {
        // The length prefix becomes an absolute stop position, which requires a stream that
        // supports Position.
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            // Running out of data before the limit means the message was truncated.
            if (keyByte == -1)
                throw new EndOfStreamException();

            if (keyByte == 8)
            {
                instance.Value = (int)ProtocolParser.ReadUInt64(stream);
                continue;
            }

            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        // Reading a value that extends past the limit leaves the position beyond it, and that is
        // reported here.
        if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");

        return instance;
    }

    public static Version DeserializeLength(Stream stream, int length, ref Version instance)
    {
        // The end offset comes from the caller's length instead of a prefix in the stream.
        long limit = stream.Position + length;
        while (stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new EndOfStreamException();

            if (keyByte == 8)
            {
                instance.Value = (int)ProtocolParser.ReadUInt64(stream);
                continue;
            }

            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");

        return instance;
    }

    public static void Serialize(Stream stream, Version instance)
    {
        stream.WriteByte(8);
        // Casting to ulong sign-extends negative values, so they are written as 64-bit varints and
        // the cast on read restores them.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.Value);
    }

    public static byte[] SerializeToBytes(Version instance)
    {
        // The bytes are copied out of the pooled stream before it is returned.
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }
}
