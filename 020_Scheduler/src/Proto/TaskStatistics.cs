/*
 * Holds a task's average duration in whole seconds and the time that statistic was last modified.
 * It converts that pair into a JSON-side value wrapped with its timestamp, and compares two
 * instances by duration alone. The rest reads and writes the struct in the Protocol Buffers wire
 * format, with field 1 as a varint duration and field 2 as the modification time. The three
 * `ref`-based readers differ only in where the message ends: end of stream, a varint length
 * prefix, or an explicit length. The public helpers all delegate to them.
 */
using System;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Extensions;

namespace Scheduler.Proto;

public struct TaskStatistics
{
    /// <summary>
    /// Stored signed but written through a `ulong` cast and read back through a `long` cast. A
    /// negative value such as -1 therefore becomes `ulong.MaxValue` on the wire and returns as -1.
    /// </summary>
    public long AverageDurationInSec { get; set; }
    public DateTime ModifiedAt { get; set; }
    
    /// <summary>
    /// Whole seconds convert directly, for example 90 gives a one minute thirty second `TimeSpan`.
    /// </summary>
    public TimeSpan AverageDuration => TimeSpan.FromSeconds(AverageDurationInSec);

    /// <summary>
    /// `ModifiedAt` is ignored, so two statistics with equal averages but different modification
    /// times count as the same.
    /// </summary>
    public bool IsSameAs(TaskStatistics second) => AverageDurationInSec == second.AverageDurationInSec;

    /// <summary>
    /// The JSON value and its timestamp come from this one instance, so the timestamp always
    /// matches `ModifiedAt`.
    /// </summary>
    public ObjectWithTimestamp<JsonTaskStatistics> ProtoToJsonAsProperty()
    {
        try 
        {
            return new ObjectWithTimestamp<JsonTaskStatistics>()
            {
                Value = new JsonTaskStatistics(this),
                Timestamp = ModifiedAt,
            };
        }
        catch
        {
            // Any failure while building the wrapper is replaced by this exception naming the
            // statistics field, and the original exception is not kept.
            throw new TaskUnsupportedException(TaskDefinitionFields.Statistics, "Statistics");
        }
    }

    #region Helpers

    /// <summary>
    /// Reads to the end of the stream, so the stream must contain only this message.
    /// </summary>
    public static TaskStatistics Deserialize(System.IO.Stream stream)
    {
        var instance = new TaskStatistics();
        Deserialize(stream, ref instance);
        return instance;
    }

    public static TaskStatistics DeserializeLengthDelimited(System.IO.Stream stream)
    {
        var instance = new TaskStatistics();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
    }

    public static TaskStatistics DeserializeLength(System.IO.Stream stream, int length)
    {
        var instance = new TaskStatistics();
        DeserializeLength(stream, length, ref instance);
        return instance;
    }

    public static TaskStatistics Deserialize(byte[] buffer)
    {
        var instance = new TaskStatistics();
        using(var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
        return instance;
    }

    /// <summary>
    /// The decoded values reach both the caller's `ref` variable and the returned copy.
    /// </summary>
    public static TaskStatistics Deserialize(byte[] buffer, ref TaskStatistics instance)
    {
        using(var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
        return instance;
    }
    #endregion

    /// <summary>
    /// Neither field is reset before reading, so a reused instance keeps its old value for any
    /// field the input lacks. A fresh instance leaves such a field at zero or `default(DateTime)`.
    /// </summary>
    public static TaskStatistics Deserialize(System.IO.Stream stream, ref TaskStatistics instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            
            switch (keyByte)
            {
                // Key byte 8 is (field 1 << 3) | wire type 0, the varint average duration.
                case 8:
                    instance.AverageDurationInSec = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                // Key byte 16 is (field 2 << 3) | wire type 0, a varint holding the UTC
                // modification time.
                case 16:
                    instance.ModifiedAt = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                    break;
                default:
                    // Unknown fields are skipped, so extra fields from other writers do not break
                    // parsing. A decoded field number of 0 means the bytes are not a valid
                    // message.
                    SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        

        return instance;
    }

    public static TaskStatistics DeserializeLengthDelimited(System.IO.Stream stream, ref TaskStatistics instance)
    {
        // The prefix is read before `Position` is sampled, so the limit is measured from the first
        // byte after the prefix. For example, a prefix of 12 read from position 0 to 1 gives a
        // limit of 13.
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
        while (true)
        {
            // Reaching exactly the limit ends the message. Overshooting means the last field
            // crossed the declared length.
            if(stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            
            int keyByte = stream.ReadByte();
            // The stream ended before the declared length was consumed.
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            
            switch (keyByte)
            {
                case 8:
                    instance.AverageDurationInSec = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 16:
                    instance.ModifiedAt = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                    break;
                default:
                    SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        

        return instance;
    }

    public static TaskStatistics DeserializeLength(System.IO.Stream stream, int length, ref TaskStatistics instance)
    {
        // The stream must expose `Position`, and `length` counts bytes from where reading starts.
        long limit = stream.Position + length;
        while (true)
        {
            if(stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            
            switch (keyByte)
            {
                case 8:
                    instance.AverageDurationInSec = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 16:
                    instance.ModifiedAt = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                    break;
                default:
                    SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        

        return instance;
    }

    /// <summary>
    /// Both fields are always written, so a zero duration and a default time still appear on the
    /// wire and round-trip as written.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, TaskStatistics instance)
    {
        stream.WriteByte(8);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.AverageDurationInSec);
        stream.WriteByte(16);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
    }

    public static byte[] SerializeToBytes(Scheduler.Proto.TaskStatistics instance)
    {
        // The pooled stream is released by `using` after `ToArray` copies the serialized bytes
        // out.
        using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }
}
