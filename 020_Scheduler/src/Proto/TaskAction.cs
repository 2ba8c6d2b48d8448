/*
 * Reads and writes a task action, made of a type code and an action string, in the Protocol
 * Buffers wire format, with field 1 as a varint type and field 2 as a string. The static helpers
 * all funnel into three `ref`-based readers. One reads to the end of the stream, one reads a
 * varint length prefix first, and one takes an explicit byte count. `Serialize` is the inverse,
 * and `SerializeToBytes` wraps it to produce a byte array.
 */
namespace Scheduler.Proto;

public struct TaskAction
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public Scheduler.Proto.TaskActionType Type {get;set;}

    [System.Text.Json.Serialization.JsonPropertyName("action")]
    public string Action {get;set;}

    #region Helpers

    /// <summary>
    /// Treats everything left in the stream as one message, so the stream must end exactly where
    /// the message ends.
    /// </summary>
    public static TaskAction Deserialize(System.IO.Stream stream)
    {
        var instance = new TaskAction();
        Deserialize(stream, ref instance);
        return instance;
    }

    /// <summary>
    /// Use this when the message is preceded by its own varint byte length, as when several
    /// messages share one stream.
    /// </summary>
    public static TaskAction DeserializeLengthDelimited(System.IO.Stream stream)
    {
        var instance = new TaskAction();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
    }

    /// <summary>
    /// `length` is the number of message bytes counted from the current stream position.
    /// </summary>
    public static TaskAction DeserializeLength(System.IO.Stream stream, int length)
    {
        var instance = new TaskAction();
        DeserializeLength(stream, length, ref instance);
        return instance;
    }

    public static TaskAction Deserialize(byte[] buffer)
    {
        var instance = new TaskAction();
        using(var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
        return instance;
    }

    /// <summary>
    /// Because the struct is passed by `ref`, the caller's variable and the returned value both
    /// hold the decoded fields.
    /// </summary>
    public static TaskAction Deserialize(byte[] buffer, ref TaskAction instance)
    {
        using(var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
        return instance;
    }
    #endregion

    /// <summary>
    /// Parsing stops only at end of stream, so trailing bytes are read as more fields. If a field
    /// repeats, the last occurrence wins.
    /// </summary>
    public static TaskAction Deserialize(System.IO.Stream stream, ref TaskAction instance)
    {
        // Only `Type` is reset here. `Action` keeps whatever the passed instance held if field 2
        // is absent from the input.
        instance.Type = TaskActionType.Before;
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            
            switch (keyByte)
            {
                // Key byte 8 is (field 1 << 3) | wire type 0, a varint carrying the enum value.
                case 8:
                    instance.Type = (TaskActionType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                // Key byte 18 is (field 2 << 3) | wire type 2, a length-prefixed UTF-8 string.
                case 18:
                    instance.Action = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                // Unknown fields, and keys too large for one byte, are decoded and skipped, so
                // newer senders with extra fields still parse. Field number 0 is never valid, so
                // it signals a corrupt stream.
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

    public static TaskAction DeserializeLengthDelimited(System.IO.Stream stream, ref TaskAction instance)
    {
        instance.Type = TaskActionType.Before;
        // The left operand is evaluated first, so `Position` is taken after the prefix has been
        // consumed. For example, a one-byte prefix of 5 at position 0 gives a limit of 1 + 5 = 6.
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
        while (true)
        {
            // Landing exactly on the limit ends the message. Passing it means a field ran across
            // the declared boundary.
            if(stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            
            int keyByte = stream.ReadByte();
            // End of stream before the limit means the message was truncated.
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            
            switch (keyByte)
            {
                case 8:
                    instance.Type = (TaskActionType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    instance.Action = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

    public static TaskAction DeserializeLength(System.IO.Stream stream, int length, ref TaskAction instance)
    {
        instance.Type = TaskActionType.Before;
        // Requires a stream whose `Position` is readable, as with the length-delimited reader.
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
                    instance.Type = (TaskActionType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    instance.Action = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
    /// `Type` is written even when it holds the default value. `Action` is omitted only when null,
    /// so an empty string is still written as a zero-length field.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, TaskAction instance)
    {
        stream.WriteByte(8);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
        string indexActionValue = instance.Action;
        if(indexActionValue != null)
        {
            stream.WriteByte(18);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, indexActionValue);
        }
    }

    /// <summary>
    /// The pooled stream is disposed by the `using` block once `ToArray` has copied its contents
    /// out.
    /// </summary>
    public static byte[] SerializeToBytes(Scheduler.Proto.TaskAction instance)
    {
        using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }
}
