/*
 * Holds one group record and reads or writes it as a protocol buffer message with fields 1 to 13,
 * all of which have single-byte keys, through SilentOrbit's ProtocolParser. Serialize writes the
 * fields in ascending order and skips null strings, and SerializeToBytes runs it into a pooled
 * memory stream. Deserialize reads to the end of the stream, DeserializeLengthDelimited stops at a
 * varint-prefixed byte count and DeserializeLength stops at a count given by the caller. All three
 * readers skip unknown fields and leave unchanged any property of the passed instance whose field
 * does not appear.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes;

public class SGroupWrapper
{
    #region Public Properties

    public string TestName { get; set; }
    public string Guid { get; set; }
    public string GroupName { get; set; }
    public long Number { get; set; }
    /// <summary>
    /// Status, Priority and the two colour values are ints carried as unsigned varints. A negative
    /// value such as -1 becomes the all-ones 64-bit pattern on write and is narrowed back to -1 on
    /// read.
    /// </summary>
    public int Status { get; set; }
    public long IssueId { get; set; }
    public string IssueCustomStatus { get; set; }
    public int IssueCustomStatusBackgroundColor { get; set; }
    public int IssueCustomStatusTextColor { get; set; }
    public string Stamp { get; set; }
    public int Priority { get; set; }
    public string Assignee { get; set; }
    public string Deadline { get; set; }

    #endregion

    #region Protocol Buffer Serialization

    /// <summary>
    /// Reads from the current position to the end of the stream. There is no framing, so the stream
    /// must contain only this message from that point on.
    /// </summary>
    public static SGroupWrapper Deserialize(Stream stream)
    {
        var instance = new SGroupWrapper();
        Deserialize(stream, instance);
        return instance;
    }

    /// <summary>
    /// Expects a varint byte count before the message and stops reading exactly at that count.
    /// </summary>
    public static SGroupWrapper DeserializeLengthDelimited(Stream stream)
    {
        var instance = new SGroupWrapper();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    /// <summary>
    /// The caller supplies the byte count, measured from the current stream position.
    /// </summary>
    public static SGroupWrapper DeserializeLength(Stream stream, int length)
    {
        var instance = new SGroupWrapper();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// Reads the whole buffer, so it must hold exactly one message.
    /// </summary>
    public static SGroupWrapper Deserialize(byte[] buffer)
    {
        var instance = new SGroupWrapper();
        using var ms = new MemoryStream(buffer);
        Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Refills an existing instance. Properties not present in the buffer keep their previous
    /// values, because this reader assigns no defaults.
    /// </summary>
    public static SGroupWrapper Deserialize(byte[] buffer, SGroupWrapper instance)
    {
        using var ms = new MemoryStream(buffer);
        Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Each key byte equals the field number times 8 plus the wire type. For example, 10, 18 and 26
    /// are fields 1 to 3 as length-delimited strings, 32 is field 4 as a varint, and 106 is field
    /// 13 as a string. Only ReadByte returning -1 ends the loop normally.
    /// </summary>
    public static SGroupWrapper Deserialize(Stream stream, SGroupWrapper instance)
    {
        while (true)
        {
            int key = stream.ReadByte();
            switch (key)
            {
                case -1:
                    return instance;
                case 10:
                    instance.TestName = ProtocolParser.ReadString(stream);
                    continue;
                case 18:
                    instance.Guid = ProtocolParser.ReadString(stream);
                    continue;
                case 26:
                    instance.GroupName = ProtocolParser.ReadString(stream);
                    continue;
                case 32:
                    // Number and IssueId travel as unsigned varints. Serialize's ulong cast turns
                    // a negative value into a ten-byte varint, and the long cast here restores it.
                    instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 40:
                    // Narrowing the 64-bit varint to int keeps its low 32 bits, which gives back
                    // the negative ints that Serialize writes sign-extended.
                    instance.Status = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 48:
                    instance.IssueId = (long)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 58:
                    instance.IssueCustomStatus = ProtocolParser.ReadString(stream);
                    continue;
                case 64:
                    instance.IssueCustomStatusBackgroundColor = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 72:
                    instance.IssueCustomStatusTextColor = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 82:
                    instance.Stamp = ProtocolParser.ReadString(stream);
                    continue;
                case 88:
                    instance.Priority = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 98:
                    instance.Assignee = ProtocolParser.ReadString(stream);
                    continue;
                case 106:
                    instance.Deadline = ProtocolParser.ReadString(stream);
                    continue;
                default:
                    // Any other byte begins a key this reader does not model. ReadKey completes
                    // the key, including any further varint bytes, and SkipKey discards the
                    // payload according to its wire type, so data with extra fields still loads.
                    var key2 = ProtocolParser.ReadKey((byte)key, stream);
                    uint field = key2.Field;
                    if (field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key2);
                    continue;
            }
        }
    }

    public static SGroupWrapper DeserializeLengthDelimited(Stream stream, SGroupWrapper instance)
    {
        // The prefix is turned into an absolute end offset. For example, a one-byte prefix of 100
        // read at position 10 leaves Position at 11, so the message must end at 111. The stream
        // must support reading Position.
        long length = (long)ProtocolParser.ReadUInt32(stream);
        length += stream.Position;
        while (true)
        {
            if (stream.Position < length)
            {
                int key = stream.ReadByte();
                // End of stream before the end offset means the data is shorter than the prefix
                // claims.
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        instance.TestName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.GroupName = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.Status = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.IssueId = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.IssueCustomStatus = ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.IssueCustomStatusBackgroundColor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 72:
                        instance.IssueCustomStatusTextColor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 82:
                        instance.Stamp = ProtocolParser.ReadString(stream);
                        continue;
                    case 88:
                        instance.Priority = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.Assignee = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.Deadline = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key2 = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = key2.Field;

                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key2);
                        continue;
                }
            }

            // Leaving the loop with Position past the end offset means a field ran over the
            // declared length, so the message is rejected.
            if (stream.Position != length)
                throw new InvalidOperationException("Read past max limit");

            break;
        }

        return instance;
    }

    public static SGroupWrapper DeserializeLength(Stream stream, int length, SGroupWrapper instance)
    {
        // The end offset is computed from the caller's length instead of a prefix. The same
        // end-of-stream and overshoot checks apply.
        long length2 = stream.Position + length;
        while (true)
        {
            if (stream.Position < length2)
            {
                int key = stream.ReadByte();
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        instance.TestName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.GroupName = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.Status = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.IssueId = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.IssueCustomStatus = ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.IssueCustomStatusBackgroundColor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 72:
                        instance.IssueCustomStatusTextColor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 82:
                        instance.Stamp = ProtocolParser.ReadString(stream);
                        continue;
                    case 88:
                        instance.Priority = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.Assignee = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.Deadline = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key2 = ProtocolParser.ReadKey((byte)key, stream);
                        uint field = key2.Field;

                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key2);
                        continue;
                }
            }

            if (stream.Position != length2)
                throw new InvalidOperationException("Read past max limit");

            break;
        }

        return instance;
    }

    /// <summary>
    /// Writes fields in ascending order using single-byte keys. Null strings are left out. Number,
    /// Status, IssueId, Priority and both colour values are always written, even when zero.
    /// </summary>
    public static void Serialize(Stream stream, SGroupWrapper instance)
    {
        string testName = instance.TestName;
        if (testName != null)
        {
            stream.WriteByte(10);
            ProtocolParser.WriteString(stream, testName);
        }

        string guid = instance.Guid;
        if (guid != null)
        {
            stream.WriteByte(18);
            ProtocolParser.WriteString(stream, guid);
        }

        string groupName = instance.GroupName;
        if (groupName != null)
        {
            stream.WriteByte(26);
            ProtocolParser.WriteString(stream, groupName);
        }

        stream.WriteByte(32);
        // Casting a negative long or int to ulong sign-extends it, so such values take ten varint
        // bytes; the readers' casts bring them back unchanged.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);

        stream.WriteByte(40);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);

        stream.WriteByte(48);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueId);

        string issueCustomStatus = instance.IssueCustomStatus;
        if (issueCustomStatus != null)
        {
            stream.WriteByte(58);
            ProtocolParser.WriteString(stream, issueCustomStatus);
        }

        stream.WriteByte(64);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueCustomStatusBackgroundColor);

        stream.WriteByte(72);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueCustomStatusTextColor);

        string stamp = instance.Stamp;
        if (stamp != null)
        {
            stream.WriteByte(82);
            ProtocolParser.WriteString(stream, stamp);
        }

        stream.WriteByte(88);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.Priority);

        string assignee = instance.Assignee;
        if (assignee != null)
        {
            stream.WriteByte(98);
            ProtocolParser.WriteString(stream, assignee);
        }

        string deadline = instance.Deadline;
        if (deadline != null)
        {
            stream.WriteByte(106);
            ProtocolParser.WriteString(stream, deadline);
        }
    }

    public static byte[] SerializeToBytes(SGroupWrapper instance)
    {
        // ToArray copies the bytes into a new array before the pooled stream is disposed and
        // returned.
        using var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream();
        Serialize(ms, instance);
        return ms.ToArray();
    }

    #endregion
}
