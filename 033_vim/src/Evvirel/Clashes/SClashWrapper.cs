/*
 * Holds one clash record and converts it to and from the protocol buffer wire format through
 * SilentOrbit's ProtocolParser, with each property stored as a numbered field. Serialize writes
 * fields 1 through 19 in ascending order and leaves out null strings. SerializeToBytes runs
 * Serialize into a pooled in-memory stream. The Deserialize overloads read until the stream ends,
 * while DeserializeLengthDelimited and DeserializeLength stop at a byte limit taken from a varint
 * prefix or from the caller. Every reader sets ClashingStatus to Clashing first and otherwise
 * keeps the passed instance's current values for any field absent from the data.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes;

public class SClashWrapper
{
    #region Public Properties

    /// <summary>
    /// Center is a field rather than a property because the readers pass it by ref to
    /// vim.Vector3.DeserializeLengthDelimited, which C# does not allow for a property. It travels
    /// as field 19 and Serialize writes it every time.
    /// </summary>
    public vim.Vector3 Center;
    public string ParentGroupGuid { get; set; }
    public string ClashName { get; set; }
    public long ClashNumber { get; set; }
    public ClashStatus ClashingStatus { get; set; }
    public bool New { get; set; }
    public string Level { get; set; }
    public string Grid { get; set; }
    public string Room { get; set; }
    public string Area { get; set; }
    public string Zone { get; set; }
    public string Space { get; set; }
    public string ApprovedBy { get; set; }
    /// <summary>
    /// ApprovedAt and FoundAt travel as raw Ticks in a varint. A round trip keeps the tick count
    /// but returns DateTimeKind.Unspecified, because the DateTime(long) constructor sets no kind.
    /// </summary>
    public DateTime ApprovedAt { get; set; }
    public DateTime FoundAt { get; set; }
    /// <summary>
    /// AuthoringToolId2 is field 16 and the two ids below are fields 17 and 18; their keys take two
    /// bytes on the wire, so the readers handle them in the fallback branch rather than in the
    /// single-byte cases.
    /// </summary>
    public string AuthoringToolId1 { get; set; }
    public string AuthoringToolId2 { get; set; }
    public ulong EvvirelId1 { get; set; }
    public ulong EvvirelId2 { get; set; }

    #endregion

    #region Protocol Buffer Serialization

    /// <summary>
    /// Reads from the current position to the end of the stream into a new instance. Nothing frames
    /// the message, so any bytes after it are read as more fields.
    /// </summary>
    public static SClashWrapper Deserialize(Stream stream)
    {
        var instance = new SClashWrapper();
        Deserialize(stream, instance);
        return instance;
    }

    /// <summary>
    /// Expects a varint byte count in front of the message, and reading stops exactly at that
    /// count.
    /// </summary>
    public static SClashWrapper DeserializeLengthDelimited(Stream stream)
    {
        var instance = new SClashWrapper();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    /// <summary>
    /// For callers that already know the message size, for example from an enclosing frame; length
    /// counts bytes from the current position.
    /// </summary>
    public static SClashWrapper DeserializeLength(Stream stream, int length)
    {
        var instance = new SClashWrapper();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// Reads the buffer to its end, so the buffer must hold exactly one message.
    /// </summary>
    public static SClashWrapper Deserialize(byte[] buffer)
    {
        var instance = new SClashWrapper();
        using var ms = new MemoryStream(buffer);
        Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Fills an existing instance. Properties whose fields are missing from the buffer keep their
    /// current values, except ClashingStatus, which the stream reader resets.
    /// </summary>
    public static SClashWrapper Deserialize(byte[] buffer, SClashWrapper instance)
    {
        using var ms = new MemoryStream(buffer);
        Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Each loop step reads one key byte. A single-byte key equals the field number times 8 plus
    /// the wire type: 10 is field 1 length-delimited, 24 is field 3 varint and 122 is field 15
    /// length-delimited. These are matched directly. ReadByte returning -1 is the only normal exit.
    /// </summary>
    public static SClashWrapper Deserialize(Stream stream, SClashWrapper instance)
    {
        // This default holds only when field 4 is absent. Data produced by Serialize always
        // contains field 4, so it overrides the default.
        instance.ClashingStatus = ClashStatus.Clashing;
        while (true)
        {
            int key = stream.ReadByte();
            switch (key)
            {
                case -1:
                    return instance;
                case 10:
                    instance.ParentGroupGuid = ProtocolParser.ReadString(stream);
                    continue;
                case 18:
                    instance.ClashName = ProtocolParser.ReadString(stream);
                    continue;
                case 24:
                    // ClashNumber travels as an unsigned varint. Serialize casts a negative value
                    // to ulong, which yields a ten-byte varint, and the cast back to long restores
                    // the sign.
                    instance.ClashNumber = (long)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 32:
                    // The value is read as a 64-bit varint and narrowed to int before the enum
                    // cast, mirroring the ulong cast in Serialize.
                    instance.ClashingStatus = (ClashStatus)(int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 40:
                    instance.New = ProtocolParser.ReadBool(stream);
                    continue;
                case 50:
                    instance.Level = ProtocolParser.ReadString(stream);
                    continue;
                case 58:
                    instance.Grid = ProtocolParser.ReadString(stream);
                    continue;
                case 66:
                    instance.Room = ProtocolParser.ReadString(stream);
                    continue;
                case 74:
                    instance.Area = ProtocolParser.ReadString(stream);
                    continue;
                case 82:
                    instance.Zone = ProtocolParser.ReadString(stream);
                    continue;
                case 90:
                    instance.Space = ProtocolParser.ReadString(stream);
                    continue;
                case 98:
                    instance.ApprovedBy = ProtocolParser.ReadString(stream);
                    continue;
                case 104:
                    // The varint is the tick count written from ApprovedAt.Ticks. A value outside
                    // DateTime's tick range makes the constructor throw
                    // ArgumentOutOfRangeException.
                    instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    continue;
                case 112:
                    instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    continue;
                case 122:
                    instance.AuthoringToolId1 = ProtocolParser.ReadString(stream);
                    continue;
                default:
                    // Keys for fields 16 and up span more than one byte. ReadKey combines the byte
                    // already read with the varint bytes that follow; for example, 130 followed by
                    // 1 decodes to field 16 with wire type 2 (length-delimited). Fields this
                    // reader does not know are skipped by their wire type, so data with extra
                    // fields still loads.
                    var key2 = ProtocolParser.ReadKey((byte)key, stream);
                    switch (key2.Field)
                    {
                        default:
                            ProtocolParser.SkipKey(stream, key2);
                            break;
                        case 0:
                            // Protocol buffers never use field number 0, so a key that decodes to
                            // 0 means the reader has lost its place in the stream.
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        case 16:
                            // Fields 16 to 19 are assigned only when the wire type matches the one
                            // Serialize writes for them.
                            if (key2.WireType != Wire.LengthDelimited)
                                break;
                            instance.AuthoringToolId2 = ProtocolParser.ReadString(stream);
                            break;
                        case 17:
                            if (key2.WireType != Wire.Varint)
                                break;
                            instance.EvvirelId1 = ProtocolParser.ReadUInt64(stream);
                            break;
                        case 18:
                            if (key2.WireType != Wire.Varint)
                                break;
                            instance.EvvirelId2 = ProtocolParser.ReadUInt64(stream);
                            break;
                        case 19:
                            if (key2.WireType != Wire.LengthDelimited)
                                break;

                            // Center arrives as a nested message with its own length prefix and is
                            // read in place into the field.
                            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Center);
                            break;
                    }

                    continue;
            }
        }
    }

    public static SClashWrapper DeserializeLengthDelimited(Stream stream, SClashWrapper instance)
    {
        instance.ClashingStatus = ClashStatus.Clashing;
        // The prefix is a varint byte count, and adding the current position turns it into an
        // absolute end offset. For example, a one-byte prefix of 40 read at position 0 leaves
        // Position at 1, so the message must end at 41. The stream must support reading Position.
        long length = (long)ProtocolParser.ReadUInt32(stream);
        length += stream.Position;
        while (true)
        {
            if (stream.Position < length)
            {
                int key = stream.ReadByte();
                // Running out of data before the end offset means the prefix promised more bytes
                // than the stream holds.
                if (key == -1)
                    throw new EndOfStreamException();

                switch (key)
                {
                    case 10:
                        instance.ParentGroupGuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ClashName = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.ClashNumber = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.ClashingStatus = (ClashStatus)(int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.New = ProtocolParser.ReadBool(stream);
                        continue;
                    case 50:
                        instance.Level = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.Grid = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.Room = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.Area = ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.Zone = ProtocolParser.ReadString(stream);
                        continue;
                    case 90:
                        instance.Space = ProtocolParser.ReadString(stream);
                        continue;
                    case 98:
                        instance.ApprovedBy = ProtocolParser.ReadString(stream);
                        continue;
                    case 104:
                        instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 122:
                        instance.AuthoringToolId1 = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key2 = ProtocolParser.ReadKey((byte)key, stream);
                        switch (key2.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key2);
                                continue;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key2.WireType != Wire.LengthDelimited)
                                    break;
                                instance.AuthoringToolId2 = ProtocolParser.ReadString(stream);
                                break;
                            case 17:
                                if (key2.WireType != Wire.Varint)
                                    break;
                                instance.EvvirelId1 = ProtocolParser.ReadUInt64(stream);
                                break;
                            case 18:
                                if (key2.WireType != Wire.Varint)
                                    break;
                                instance.EvvirelId2 = ProtocolParser.ReadUInt64(stream);
                                break;
                            case 19:
                                if (key2.WireType != Wire.LengthDelimited)
                                    break;

                                vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Center);
                                break;
                        }

                        continue;
                }
            }

            // The loop ends once Position is at or past the end offset. If it is past, the last
            // field's data crossed the prefixed length, and the message is rejected instead of
            // consuming bytes that belong to whatever follows.
            if (stream.Position != length)
                throw new InvalidOperationException("Read past max limit");

            break;
        }

        return instance;
    }

    public static SClashWrapper DeserializeLength(Stream stream, int length, SClashWrapper instance)
    {
        instance.ClashingStatus = ClashStatus.Clashing;
        // The end offset comes from the caller instead of a prefix; the end-of-stream and
        // overshoot checks work as in DeserializeLengthDelimited.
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
                        instance.ParentGroupGuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ClashName = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.ClashNumber = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.ClashingStatus = (ClashStatus)(int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.New = ProtocolParser.ReadBool(stream);
                        continue;
                    case 50:
                        instance.Level = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.Grid = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.Room = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.Area = ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.Zone = ProtocolParser.ReadString(stream);
                        continue;
                    case 90:
                        instance.Space = ProtocolParser.ReadString(stream);
                        continue;
                    case 98:
                        instance.ApprovedBy = ProtocolParser.ReadString(stream);
                        continue;
                    case 104:
                        instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 122:
                        instance.AuthoringToolId1 = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key2 = ProtocolParser.ReadKey((byte)key, stream);
                        switch (key2.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key2);
                                continue;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key2.WireType != Wire.LengthDelimited)
                                    break;
                                instance.AuthoringToolId2 = ProtocolParser.ReadString(stream);
                                break;
                            case 17:
                                if (key2.WireType != Wire.Varint)
                                    break;
                                instance.EvvirelId1 = ProtocolParser.ReadUInt64(stream);
                                break;
                            case 18:
                                if (key2.WireType != Wire.Varint)
                                    break;
                                instance.EvvirelId2 = ProtocolParser.ReadUInt64(stream);
                                break;
                            case 19:
                                if (key2.WireType != Wire.LengthDelimited)
                                    break;

                                vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Center);
                                break;
                        }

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
    /// Keys are written as precomputed bytes in ascending field order. Strings are written only
    /// when non-null, so a null property is simply absent and reads back unchanged on a reused
    /// instance. The numeric fields, the bool, both timestamps, the ids and Center are written even
    /// when they hold zero or default values.
    /// </summary>
    public static void Serialize(Stream stream, SClashWrapper instance)
    {
        string parentGroupGuid = instance.ParentGroupGuid;
        if (parentGroupGuid != null)
        {
            stream.WriteByte(10);
            ProtocolParser.WriteString(stream, parentGroupGuid);
        }

        string clashName = instance.ClashName;
        if (clashName != null)
        {
            stream.WriteByte(18);
            ProtocolParser.WriteString(stream, clashName);
        }

        stream.WriteByte(24);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashNumber);

        stream.WriteByte(32);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashingStatus);

        stream.WriteByte(40);
        ProtocolParser.WriteBool(stream, instance.New);

        string level = instance.Level;
        if (level != null)
        {
            stream.WriteByte(50);
            ProtocolParser.WriteString(stream, level);
        }

        string grid = instance.Grid;
        if (grid != null)
        {
            stream.WriteByte(58);
            ProtocolParser.WriteString(stream, grid);
        }

        string room = instance.Room;
        if (room != null)
        {
            stream.WriteByte(66);
            ProtocolParser.WriteString(stream, room);
        }

        string area = instance.Area;
        if (area != null)
        {
            stream.WriteByte(74);
            ProtocolParser.WriteString(stream, area);
        }

        string zone = instance.Zone;
        if (zone != null)
        {
            stream.WriteByte(82);
            ProtocolParser.WriteString(stream, zone);
        }

        string space = instance.Space;
        if (space != null)
        {
            stream.WriteByte(90);
            ProtocolParser.WriteString(stream, space);
        }

        string approvedBy = instance.ApprovedBy;
        if (approvedBy != null)
        {
            stream.WriteByte(98);
            ProtocolParser.WriteString(stream, approvedBy);
        }

        stream.WriteByte(104);
        // A valid DateTime never has negative Ticks, so the ulong cast keeps the value unchanged.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);

        stream.WriteByte(112);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.FoundAt.Ticks);

        string authoringToolId = instance.AuthoringToolId1;
        if (authoringToolId != null)
        {
            stream.WriteByte(122);
            ProtocolParser.WriteString(stream, authoringToolId);
        }

        string authoringToolId2 = instance.AuthoringToolId2;
        if (authoringToolId2 != null)
        {
            // Field numbers above 15 need a two-byte varint key. Field 16 with wire type 2 gives
            // 16*8+2 = 130, which as a varint is 0x82 followed by 0x01, written here as 130 and 1.
            // The keys for fields 17, 18 and 19 below follow the same rule: 136, 144 and 154, each
            // followed by 1.
            stream.Write(new byte[2] { 130, 1 }, 0, 2);
            ProtocolParser.WriteString(stream, authoringToolId2);
        }

        stream.Write(new byte[2] { 136, 1 }, 0, 2);
        ProtocolParser.WriteUInt64(stream, instance.EvvirelId1);

        stream.Write(new byte[2] { 144, 1 }, 0, 2);
        ProtocolParser.WriteUInt64(stream, instance.EvvirelId2);

        stream.Write(new byte[2] { 154, 1 }, 0, 2);
        // Center is serialized into a pooled scratch stream first because its byte length has to
        // be written as a prefix ahead of its bytes. The scratch stream goes back to the pool when
        // it is disposed at the end of the method.
        using var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream();
        vim.Vector3.Serialize(ms, instance.Center);
        var processSerializeLength = (uint)ms.Length;
        ProtocolParser.WriteUInt32(stream, processSerializeLength);
        // Copies the buffered Center bytes into the target stream directly after the length
        // prefix.
        ms.WriteTo(stream);
    }

    public static byte[] SerializeToBytes(SClashWrapper instance)
    {
        // ToArray copies the contents into a new array before the pooled stream is disposed, so
        // the result stays valid.
        using var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream();
        Serialize(ms, instance);
        return ms.ToArray();
    }

    #endregion
}
