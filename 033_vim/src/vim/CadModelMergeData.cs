/*
 * Holds several strings, two 64-bit identifiers, a flag and a list of path strings, and converts
 * them to and from protocol buffers bytes. The public readers create or wrap an instance and
 * delegate to three stream readers that stop at end of stream, after a varint length prefix, or
 * after a given length. All three readers share the same field dispatch. Serialize writes the
 * fields in ascending field number and always emits the two identifiers and the flag. Equals and
 * the copy constructor give value semantics over every property.
 */
using scg = global::System.Collections.Generic;

namespace vim;

public class CadModelMergeData : System.IEquatable<CadModelMergeData>
{
    public CadModelMergeData() { }

    /// <summary>
    /// Copies every property. The path gets its own new list, so adding to the copy's path does not
    /// change the original; strings are shared because they are immutable.
    /// </summary>
    public CadModelMergeData(CadModelMergeData other)
    {
        userName = other.userName;
        cadModelId = other.cadModelId;
        uniqueId = other.uniqueId;
        name = other.name;
        path = other.path != null ? new(other.path) : null;
        sourceFileName = other.sourceFileName;
        hidden = other.hidden;
        evvirelId = other.evvirelId;
    }

    /// <summary>
    /// Value equality over all eight properties, with path compared element by element. A null path
    /// is unequal to an empty one, so an instance read back from bytes, which always has a list,
    /// does not equal a source whose path was null.
    /// </summary>
    public bool Equals(CadModelMergeData other)
    {
        return ReferenceEquals(this, other) || other != null && hidden == other.hidden && (ReferenceEquals(path, other.path) || path != null && other.path != null && System.Linq.Enumerable.SequenceEqual(path, other.path)) && cadModelId == other.cadModelId && name == other.name && evvirelId == other.evvirelId && sourceFileName == other.sourceFileName && uniqueId == other.uniqueId && userName == other.userName;
    }

    public string userName { get; set; }

    public string cadModelId { get; set; }

    /// <summary>
    /// Field 4, wire type 1: always 8 little-endian bytes on the wire.
    /// </summary>
    public ulong uniqueId { get; set; }

    public string name { get; set; }

    /// <summary>
    /// Field 7, repeated. Each element is written as its own key and string, and the readers append
    /// to this list.
    /// </summary>
    public scg::List<string> path { get; set; }

    public string sourceFileName { get; set; }

    /// <summary>
    /// Field 9, encoded as a varint bool.
    /// </summary>
    public bool hidden { get; set; }

    /// <summary>
    /// Field 10, a fixed64 like uniqueId.
    /// </summary>
    public ulong evvirelId { get; set; }

    public static CadModelMergeData Deserialize(global::System.IO.Stream stream)
    {
        var instance = new CadModelMergeData();
        Deserialize(stream, instance);
        return instance;
    }

    public static CadModelMergeData DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
        var instance = new CadModelMergeData();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static CadModelMergeData DeserializeLength(global::System.IO.Stream stream, int length)
    {
        var instance = new CadModelMergeData();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// Reads the whole array as a single message.
    /// </summary>
    public static CadModelMergeData Deserialize(byte[] buffer)
    {
        var instance = new CadModelMergeData();
        using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);

        return instance;
    }

    /// <summary>
    /// Merges into an existing instance. Scalar properties present in the bytes overwrite the
    /// existing ones, and path elements are appended.
    /// </summary>
    public static CadModelMergeData Deserialize(byte[] buffer, CadModelMergeData instance)
    {
        using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);

        return instance;
    }

    public static CadModelMergeData Deserialize(global::System.IO.Stream stream, CadModelMergeData instance)
    {
        // The list is created only when null, so a merge target keeps its existing path entries.
        instance.path ??= new();
        while (true)
        {
            var keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;

            // A key byte is field << 3 | wire type. For example, 33 is 4 << 3 | 1 (uniqueId,
            // fixed64) and 72 is 9 << 3 | 0 (hidden, varint).
            switch (keyByte)
            {
                case 10: instance.userName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); continue;
                case 18: instance.cadModelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); continue;
                case 33: instance.uniqueId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream); continue;
                case 50: instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); continue;
                // Each occurrence appends, so key 58 appearing three times yields a three-element
                // path.
                case 58: instance.path.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream)); continue;
                case 66: instance.sourceFileName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); continue;
                case 72: instance.hidden = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
                case 81: instance.evvirelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream); continue;
                // Fields 3 and 5, any field above 10, and a known field sent with a different wire
                // type (and so a different key byte) all land here. For example, field 4 as a
                // varint arrives as key 32 and is skipped.
                default:
                {
                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    // Field 0 never occurs in valid protobuf, so seeing it means the reader has
                    // lost its place.
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
        }

        return instance;
    }

    public static CadModelMergeData DeserializeLengthDelimited(global::System.IO.Stream stream, CadModelMergeData instance)
    {
        instance.path ??= new();
        // The absolute end offset is the varint length plus the position just after the prefix.
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            // The bytes ran out before the declared length was consumed.
            if (keyByte == -1)
                throw new global::System.IO.EndOfStreamException();

            switch (keyByte)
            {
                case 10:
                    instance.userName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 18:
                    instance.cadModelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 33:
                    instance.uniqueId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                    continue;
                case 50:
                    instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 58:
                    instance.path.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                    continue;
                case 66:
                    instance.sourceFileName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 72:
                    instance.hidden = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    continue;
                case 81:
                    instance.evvirelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                    continue;
                default:
                {
                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }

        }

        // Catches a value that ran past the limit, such as a string whose length extends beyond
        // the end of the message.
        if (stream.Position != limit)
            throw new global::System.InvalidOperationException("Read past max limit");

        return instance;
    }

    public static CadModelMergeData DeserializeLength(global::System.IO.Stream stream, int length, CadModelMergeData instance)
    {
        instance.path ??= new();
        // The caller supplies the body length in place of a prefix; otherwise this works like
        // DeserializeLengthDelimited.
        long limit = stream.Position + length;
        while (stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new global::System.IO.EndOfStreamException();

            switch (keyByte)
            {
                case 10:
                    instance.userName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 18:
                    instance.cadModelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 33:
                    instance.uniqueId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                    continue;
                case 50:
                    instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 58:
                    instance.path.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                    continue;
                case 66:
                    instance.sourceFileName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                case 72:
                    instance.hidden = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    continue;
                case 81:
                    instance.evvirelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                    continue;
                default:
                {
                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }

        }

        if (stream.Position != limit)
            throw new global::System.InvalidOperationException("Read past max limit");

        return instance;
    }

    public static void Serialize(global::System.IO.Stream stream, CadModelMergeData instance)
    {
        // Null strings are omitted. On read, the property then keeps whatever the instance had,
        // which is null for a new instance.
        if (instance.userName != null)
        {
            stream.WriteByte(10);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.userName);
        }

        if (instance.cadModelId != null)
        {
            stream.WriteByte(18);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cadModelId);
        }

        // Written even when zero, so each of the two identifiers always costs a key plus 8 bytes.
        stream.WriteByte(33);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.uniqueId);

        if (instance.name != null)
        {
            stream.WriteByte(50);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
        }

        // Each path string is written under its own key 58. A null or empty list writes nothing,
        // and it reads back as an empty list.
        if (instance.path != null)
        {
            foreach (var instanceE in instance.path)
            {
                stream.WriteByte(58);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instanceE);
            }
        }

        if (instance.sourceFileName != null)
        {
            stream.WriteByte(66);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sourceFileName);
        }

        // Written even when false, as key 72 followed by a zero byte.
        stream.WriteByte(72);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.hidden);

        stream.WriteByte(81);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.evvirelId);

    }

    /// <summary>
    /// Returns a fresh array; the pooled stream goes back to its manager when disposed.
    /// </summary>
    public static byte[] SerializeToBytes(CadModelMergeData instance)
    {
        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            global::vim.CadModelMergeData.Serialize(ms, instance);
            return ms.ToArray();
        }
    }
}
