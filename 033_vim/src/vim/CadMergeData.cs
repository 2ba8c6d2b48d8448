/*
 * Reads and writes a protocol buffers message that holds two repeated sub-messages: field 1 is a
 * list of CadModelMergeData and field 2 is a list of ModelPersistentData. The byte-array overloads
 * and the overloads without an instance create or wrap one, then hand off to one of three stream
 * readers. Those readers differ only in where they stop: at end of stream, after a varint length
 * prefix, or after a length the caller gives. Each reader dispatches on the key byte, passes each
 * element to the element type's own length-delimited reader, and skips unknown fields. Serialize
 * writes each element as a key, a varint length and then its bytes, so the output reads back
 * through the same readers.
 */
using scg = global::System.Collections.Generic;

namespace vim;

public class CadMergeData
{
    /// <summary>
    /// Repeated field 1. The readers append to this list and never clear it, so reading into an
    /// instance that already holds elements keeps them.
    /// </summary>
    public scg::List<CadModelMergeData> models { get; set; }

    /// <summary>
    /// Repeated field 2. It has the same append-only behaviour on read.
    /// </summary>
    public scg::List<ModelPersistentData> modelPersistentData { get; set; }

    /// <summary>
    /// Reads to end of stream, so the stream must hold exactly one message and nothing after it.
    /// </summary>
    public static CadMergeData Deserialize(global::System.IO.Stream stream)
    {
        var instance = new CadMergeData();
        Deserialize(stream, instance);
        return instance;
    }

    public static CadMergeData DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
        var instance = new CadMergeData();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static CadMergeData DeserializeLength(global::System.IO.Stream stream, int length)
    {
        var instance = new CadMergeData();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static CadMergeData Deserialize(byte[] buffer)
    {
        var instance = new CadMergeData();
        using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);

        return instance;
    }

    /// <summary>
    /// Merges the array into an existing instance, with new list elements appended after those
    /// already present.
    /// </summary>
    public static CadMergeData Deserialize(byte[] buffer, CadMergeData instance)
    {
        using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);

        return instance;
    }

    public static CadMergeData Deserialize(global::System.IO.Stream stream, CadMergeData instance)
    {
        // The lists are created only when null, so a caller-supplied instance keeps its existing
        // elements.
        instance.models ??= new();
        instance.modelPersistentData ??= new();
        while (true)
        {
            // A -1 between fields means end of stream, which is the normal way an unbounded
            // message ends.
            var keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;

            // A key byte is (field << 3) | wire type. Here 10 is field 1 and 18 is field 2, both
            // wire type 2 (length-delimited).
            switch (keyByte)
            {
                case 10: instance.models.Add(global::vim.CadModelMergeData.DeserializeLengthDelimited(stream)); continue;
                case 18: instance.modelPersistentData.Add(global::vim.ModelPersistentData.DeserializeLengthDelimited(stream)); continue;
                default:
                {
                    // Any other key is decoded in full, starting from the byte already read. This
                    // includes multi-byte varint keys for fields numbered 16 and above.
                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    // Skips the value according to its wire type, so a message carrying extra
                    // fields can still be read.
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
        }

        return instance;
    }

    public static CadMergeData DeserializeLengthDelimited(global::System.IO.Stream stream, CadMergeData instance)
    {
        instance.models ??= new();
        instance.modelPersistentData ??= new();
        // The varint prefix gives the body length. Adding the current position turns it into an
        // absolute end offset, so the stream must report Position.
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            // Running out of bytes inside a declared length is an error, unlike in the unbounded
            // reader.
            if (keyByte == -1)
                throw new global::System.IO.EndOfStreamException();

            switch (keyByte)
            {
                case 10:
                    instance.models.Add(global::vim.CadModelMergeData.DeserializeLengthDelimited(stream));
                    continue;
                case 18:
                    instance.modelPersistentData.Add(global::vim.ModelPersistentData.DeserializeLengthDelimited(stream));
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

        // If a nested element runs past the limit, Position ends up beyond it; the loop then stops
        // and this check rejects the message.
        if (stream.Position != limit)
            throw new global::System.InvalidOperationException("Read past max limit");

        return instance;
    }

    public static CadMergeData DeserializeLength(global::System.IO.Stream stream, int length, CadMergeData instance)
    {
        instance.models ??= new();
        instance.modelPersistentData ??= new();
        // Works like the length-delimited reader, but the caller supplies the length instead of it
        // being read from the stream.
        long limit = stream.Position + length;
        while (stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new global::System.IO.EndOfStreamException();

            switch (keyByte)
            {
                case 10:
                    instance.models.Add(global::vim.CadModelMergeData.DeserializeLengthDelimited(stream));
                    continue;
                case 18:
                    instance.modelPersistentData.Add(global::vim.ModelPersistentData.DeserializeLengthDelimited(stream));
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

    /// <summary>
    /// A null list writes nothing, and so does an empty list, so both read back as empty lists.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, CadMergeData instance)
    {
        if (instance.models != null)
        {
            foreach (var instanceE in instance.models)
            {
                stream.WriteByte(10);
                // Each element is first serialized into a pooled buffer, because its byte length
                // must be written before its bytes.
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    global::vim.CadModelMergeData.Serialize(ms, instanceE);
                    uint length = (uint)ms.Length;
                    // Example: an element of 300 bytes gets key 10, then varint 300 as the two
                    // bytes 0xAC 0x02, then its 300 bytes.
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }
        }

        if (instance.modelPersistentData != null)
        {
            foreach (var instanceE in instance.modelPersistentData)
            {
                stream.WriteByte(18);
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    global::vim.ModelPersistentData.Serialize(ms, instanceE);
                    uint length = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }
        }

    }

    /// <summary>
    /// Serializes into a pooled stream and copies its contents to a new array before the stream is
    /// disposed.
    /// </summary>
    public static byte[] SerializeToBytes(CadMergeData instance)
    {
        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            global::vim.CadMergeData.Serialize(ms, instance);
            return ms.ToArray();
        }
    }
}
