/*
 * Reads and writes two records, a material description and a geographic site location, in the
 * protocol buffers wire format using the SilentOrbit ProtocolParser helpers. Each class has three
 * decoding modes built on the same tag-dispatch loop. One reads to the end of the stream, one
 * reads a varint length prefix and then exactly that many bytes, and one reads a byte count given
 * by the caller. The byte-array overloads and the overloads that take no instance only wrap these
 * three. Serialize writes each field as a fixed key byte followed by its value; nested Color and
 * Vector2 values are first encoded into a pooled buffer so their length can be written ahead of
 * them. Decoders fill an instance in place, so only the fields they reset or find in the input
 * change.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
/// <summary>
/// Material record whose scalar values are protobuf fields 1 to 14, each keyed by a single byte.
/// Decoders start from UNKNOWN type and texture indexes of -1, then overwrite whatever the input
/// supplies.
/// </summary>
public class MaterialDef
{
    public MaterialDef.MaterialType materialType { get; set; }

    /// <summary>
    /// Written as a varint after a cast to ulong, so a negative value costs ten bytes on the wire.
    /// The (int) cast on read brings it back to the same number.
    /// </summary>
    public int flags { get; set; }

    /// <summary>
    /// The colour and vector values are plain fields, not properties, because the decoders pass
    /// them by ref into Color and Vector2 readers, and C# cannot pass a property by ref.
    /// </summary>
    public Color diffuse;

    public Color specular;

    public float glossness { get; set; }

    public float transparency { get; set; }

    public float alphaTestValue { get; set; }

    public float bumpAmount { get; set; }

    /// <summary>
    /// The decoders set this to -1 before reading, so -1 remains when field 9 is absent. When -1 is
    /// written it becomes ulong 0xFFFFFFFFFFFFFFFF, a ten-byte varint, and the unchecked (int) cast
    /// on read truncates it back to -1.
    /// </summary>
    public int diffuseMap_index { get; set; }

    public int normalMap_index { get; set; }

    public float angle { get; set; }

    public Vector2 offset;

    public Vector2 scale;

    public float emission { get; set; }
    /// <summary>
    /// Sent as the varint of field 1. UNKNOWN (14) is both the decoder default and the one value
    /// Serialize leaves out. Decoding casts the raw number with no range check, so a value outside
    /// 0..19 can end up in materialType.
    /// </summary>
    public enum MaterialType
    {
        GENERIC = 0,
        CERAMIC = 1,
        CONCRETE = 2,
        DECAL = 3,
        GLAZING = 4,
        HARDWOOD = 5,
        MASONRYCMU = 6,
        METAL = 7,
        MIRROR = 8,
        PLASTICVINYL = 9,
        SOLIDGLASS = 10,
        STONE = 11,
        WALLPAINT = 12,
        WATER = 13,
        UNKNOWN = 14,
        GRASS_LOW = 15,
        GRASS_MID = 16,
        GRASS_HIGH = 17,
        VERT_SPRITE = 18,
        VERT_SPRITE16 = 19
    }

    /// <summary>
    /// flags for material
    /// </summary>
    public enum MaterialFlags
    {
        /// <summary>
        /// Apart from Opaque, the values are distinct powers of two, so they can be OR-combined
        /// into a single int; Opaque is the value with no bits set.
        /// </summary>
        Opaque = 0,
        AlphaTest = 1,
        AlphaBlend = 2,
        Additive = 4
    }

    /// <summary>
    /// type of normal map
    /// </summary>
    public enum NormalMapType
    {
        Unknown = 0,
        Heightmap = 1,
        Normalmap = 2
    }

    /// <summary>
    /// The overloads that take no instance create a fresh MaterialDef and delegate to the matching
    /// overload that fills an instance, so every decoding path runs the same loop.
    /// </summary>
    public static MaterialDef Deserialize(Stream stream)
    {
        var instance = new MaterialDef();
        Deserialize(stream, instance);
        return instance;
    }

    public static MaterialDef DeserializeLengthDelimited(Stream stream)
    {
        var instance = new MaterialDef();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static MaterialDef DeserializeLength(Stream stream, int length)
    {
        var instance = new MaterialDef();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// The MemoryStream covers the whole array, so the message is read until the buffer runs out,
    /// with no length prefix.
    /// </summary>
    public static MaterialDef Deserialize(byte[] buffer)
    {
        var instance = new MaterialDef();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Fills a caller-supplied instance, so fields absent from the buffer keep the values the
    /// instance already had, apart from the three that are always reset.
    /// </summary>
    public static MaterialDef Deserialize(byte[] buffer, MaterialDef instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Reads key/value pairs until the stream ends. Each key byte selects a field; one field may
    /// appear more than once, and the last value read wins.
    /// </summary>
    public static MaterialDef Deserialize(Stream stream, MaterialDef instance)
    {
        // These defaults must be set before the loop so that a message without fields 1, 9 or 10
        // still reads as UNKNOWN and -1, matching what Serialize omits or writes. Other fields are
        // not reset.
        instance.materialType = MaterialDef.MaterialType.UNKNOWN;
        instance.diffuseMap_index = -1;
        instance.normalMap_index = -1;
        while (true)
        {
            // In this mode, end of stream is the normal end of the message, because no length
            // limit is known.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
            {
                break;
            }
            // A one-byte key is field number times 8 plus wire type, valid for fields 1 to 15. For
            // example, 8 is field 1 as a varint (1*8+0), 26 is field 3 length-delimited (3*8+2),
            // and 45 is field 5 as a 4-byte fixed value (5*8+5).
            switch (keyByte)
            {
                case 8:
                    instance.materialType = (MaterialDef.MaterialType)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 16:
                    instance.flags = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 26:
                    // The nested reader consumes its own varint length prefix and stops at that
                    // boundary, leaving the stream on the next key.
                    Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                    continue;
                case 34:
                    Color.DeserializeLengthDelimited(stream, ref instance.specular);
                    continue;
                case 45:
                    // Wire type 5 carries exactly four bytes holding a little-endian IEEE float.
                    instance.glossness = ProtocolParser.ReadFloat(stream);
                    continue;
                case 53:
                    instance.transparency = ProtocolParser.ReadFloat(stream);
                    continue;
                case 61:
                    instance.alphaTestValue = ProtocolParser.ReadFloat(stream);
                    continue;
                case 69:
                    instance.bumpAmount = ProtocolParser.ReadFloat(stream);
                    continue;
                case 72:
                    // The varint is read as 64 bits and then truncated to int, which brings a
                    // written -1 back to -1.
                    instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 80:
                    instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 93:
                    instance.angle = ProtocolParser.ReadFloat(stream);
                    continue;
                case 98:
                    Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                    continue;
                case 106:
                    Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                case 117:
                    instance.emission = ProtocolParser.ReadFloat(stream);
                    continue;
                default:
                    // Any other byte starts a general key. ReadKey continues the varint while the
                    // high bit is set and splits out the field number and wire type, so fields
                    // this class does not know are stepped over rather than rejected.
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        default:
                            // Field number 0 is never valid in the protobuf format. Seeing it
                            // usually means the reader has lost alignment, for example after
                            // reading too few bytes of a previous value.
                            if (key.Field == 0u)
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }

                            // SkipKey uses the wire type to decide how many bytes to discard. For
                            // example, it discards a varint, 4 or 8 fixed bytes, or a
                            // length-prefixed block.
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
            }
        }


        return instance;
    }

    /// <summary>
    /// Reads a message preceded by its varint byte length and stops exactly at that boundary. This
    /// is how the message appears when nested in another message. It reads Position, so the stream
    /// must support it.
    /// </summary>
    public static MaterialDef DeserializeLengthDelimited(Stream stream, MaterialDef instance)
    {
        instance.materialType = MaterialDef.MaterialType.UNKNOWN;
        instance.diffuseMap_index = -1;
        instance.normalMap_index = -1;
        // The limit counts from the position after the prefix. For example, a prefix of 5 read so
        // that Position reaches 11 gives a limit of 16, and bytes 11 to 15 make up the message.
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
            // Decoding continues while the stream is before the limit. Reaching the limit exactly
            // ends the message; going beyond it means the last value extended past the declared
            // length.
            if (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();

                // Running out of data before the limit means the stream is shorter than its length
                // prefix, so this is an error rather than a normal end.
                if (keyByte == -1)
                    throw new EndOfStreamException();
            switch (keyByte)
                {
                    case 8:
                        instance.materialType = (MaterialDef.MaterialType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.flags = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                        continue;
                    case 34:
                        Color.DeserializeLengthDelimited(stream, ref instance.specular);
                        continue;
                    case 45:
                        instance.glossness = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 53:
                        instance.transparency = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 61:
                        instance.alphaTestValue = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 69:
                        instance.bumpAmount = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 72:
                        instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 93:
                        instance.angle = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 98:
                        Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                        continue;
                    case 106:
                        Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 117:
                        instance.emission = ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                {
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                }

                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            else if (stream.Position == limit)
            {
                break;
            }
            else
            {
                // Reached when a field's value ends after the limit, for example a float whose key
                // is the last byte inside the limit.
                throw new System.InvalidOperationException("Read past max limit");
            }
        }
        return instance;
    }

    /// <summary>
    /// Same loop as the length-delimited reader, but the caller supplies the byte count, so no
    /// prefix is read and the limit is the current position plus length.
    /// </summary>
    public static MaterialDef DeserializeLength(Stream stream, int length, MaterialDef instance)
    {
        instance.materialType = MaterialDef.MaterialType.UNKNOWN;
        instance.diffuseMap_index = -1;
        instance.normalMap_index = -1;
        // A length of 0 makes the limit equal to the current position, so the loop exits at once
        // and only the three defaults are applied.
        long limit = stream.Position + length;
        while (true)
        {
            if (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();

                if (keyByte == -1)
                    throw new EndOfStreamException();
            switch (keyByte)
                {
                    case 8:
                        instance.materialType = (MaterialDef.MaterialType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.flags = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                        continue;
                    case 34:
                        Color.DeserializeLengthDelimited(stream, ref instance.specular);
                        continue;
                    case 45:
                        instance.glossness = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 53:
                        instance.transparency = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 61:
                        instance.alphaTestValue = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 69:
                        instance.bumpAmount = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 72:
                        instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 93:
                        instance.angle = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 98:
                        Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                        continue;
                    case 106:
                        Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 117:
                        instance.emission = ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                {
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                }

                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            else if (stream.Position == limit)
            {
                break;
            }
            else
            {
                throw new System.InvalidOperationException("Read past max limit");
            }
        }
        return instance;
    }

    /// <summary>
    /// Writes fields in field-number order, each as its key byte and then its value. Every field is
    /// written even when zero, except materialType.
    /// </summary>
    public static void Serialize(Stream stream, MaterialDef instance)
    {
        // UNKNOWN is left out because the decoders already default to it, so the round trip still
        // gives UNKNOWN.
        if (instance.materialType != MaterialDef.MaterialType.UNKNOWN)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.materialType);
        }
        stream.WriteByte(16);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
        stream.WriteByte(26);
        // The nested value is encoded into a pooled temporary stream first, because its byte
        // length has to be written before its bytes.
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Color.Serialize(ms, instance.diffuse);
            // For example, if Color writes 20 bytes here, the output becomes key 26, the one-byte
            // varint 20, and then those 20 bytes.
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
        }
        stream.WriteByte(34);
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Color.Serialize(ms, instance.specular);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
        }
        stream.WriteByte(45);
        ProtocolParser.WriteFloat(stream, instance.glossness);
        stream.WriteByte(53);
        ProtocolParser.WriteFloat(stream, instance.transparency);
        stream.WriteByte(61);
        ProtocolParser.WriteFloat(stream, instance.alphaTestValue);
        stream.WriteByte(69);
        ProtocolParser.WriteFloat(stream, instance.bumpAmount);
        stream.WriteByte(72);
        // A -1 index is written as a ten-byte varint of all ones, and the decoders turn it back
        // into -1.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.diffuseMap_index);
        stream.WriteByte(80);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.normalMap_index);
        stream.WriteByte(93);
        ProtocolParser.WriteFloat(stream, instance.angle);
        stream.WriteByte(98);
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Vector2.Serialize(ms, instance.offset);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
        }
        stream.WriteByte(106);
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Vector2.Serialize(ms, instance.scale);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
        }
        stream.WriteByte(117);
        ProtocolParser.WriteFloat(stream, instance.emission);
    }

    /// <summary>
    /// Encodes into a pooled stream and returns its contents as an array, taken before the using
    /// block disposes the stream.
    /// </summary>
    public static byte[] SerializeToBytes(MaterialDef instance)
    {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }

}


/// <summary>
/// Geographic site record whose four doubles are protobuf fields 1 to 4, each stored as an 8-byte
/// fixed value.
/// </summary>
public class SiteLocation
{
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public double Angle { get; set; }

    public double Elevation { get; set; }

    public string PlaceName;

    public static SiteLocation Deserialize(Stream stream)
    {
        var instance = new SiteLocation();
        Deserialize(stream, instance);
        return instance;
    }

    public static SiteLocation DeserializeLengthDelimited(Stream stream)
    {
        var instance = new SiteLocation();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static SiteLocation DeserializeLength(Stream stream, int length)
    {
        var instance = new SiteLocation();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static SiteLocation Deserialize(byte[] buffer)
    {
        var instance = new SiteLocation();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    public static SiteLocation Deserialize(byte[] buffer, SiteLocation instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Keys 9, 17, 25 and 33 are fields 1 to 4 with wire type 1 (field*8+1), each followed by eight
    /// little-endian bytes. Nothing is reset before reading, so a reused instance keeps any value
    /// missing from the input.
    /// </summary>
    public static SiteLocation Deserialize(Stream stream, SiteLocation instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
            {
                break;
            }
            switch (keyByte)
            {
                case 9:
                    instance.Latitude = ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.Longitude = ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.Angle = ProtocolParser.ReadDouble(stream);
                    continue;
                case 33:
                    instance.Elevation = ProtocolParser.ReadDouble(stream);
                    continue;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        default:
                            if (key.Field == 0u)
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }

                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
            }
        }


        return instance;
    }

    public static SiteLocation DeserializeLengthDelimited(Stream stream, SiteLocation instance)
    {
        // Same length limit as the MaterialDef reader: the prefix is counted from the position
        // after the prefix itself.
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
            if (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();

                if (keyByte == -1)
                    throw new EndOfStreamException();
            switch (keyByte)
                {
                    case 9:
                        instance.Latitude = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 17:
                        instance.Longitude = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 25:
                        instance.Angle = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 33:
                        instance.Elevation = ProtocolParser.ReadDouble(stream);
                        continue;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                {
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                }

                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            else if (stream.Position == limit)
            {
                break;
            }
            else
            {
                throw new System.InvalidOperationException("Read past max limit");
            }
        }
        return instance;
    }

    public static SiteLocation DeserializeLength(Stream stream, int length, SiteLocation instance)
    {
        // No prefix is read here; the limit is the current position plus the caller's length, and
        // reaching it exactly ends the message.
        long limit = stream.Position + length;
        while (true)
        {
            if (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();

                if (keyByte == -1)
                    throw new EndOfStreamException();
            switch (keyByte)
                {
                    case 9:
                        instance.Latitude = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 17:
                        instance.Longitude = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 25:
                        instance.Angle = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 33:
                        instance.Elevation = ProtocolParser.ReadDouble(stream);
                        continue;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                {
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                }

                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            else if (stream.Position == limit)
            {
                break;
            }
            else
            {
                throw new System.InvalidOperationException("Read past max limit");
            }
        }
        return instance;
    }

    /// <summary>
    /// All four doubles are always written, at nine bytes each (key plus eight), so the message is
    /// a fixed 36 bytes.
    /// </summary>
    public static void Serialize(Stream stream, SiteLocation instance)
    {
        stream.WriteByte(9);
        ProtocolParser.WriteDouble(stream, instance.Latitude);
        stream.WriteByte(17);
        ProtocolParser.WriteDouble(stream, instance.Longitude);
        stream.WriteByte(25);
        ProtocolParser.WriteDouble(stream, instance.Angle);
        stream.WriteByte(33);
        ProtocolParser.WriteDouble(stream, instance.Elevation);
    }

    /// <summary>
    /// Returns the bytes written into a pooled stream as a standalone array, for callers that need
    /// the encoding outside any stream.
    /// </summary>
    public static byte[] SerializeToBytes(SiteLocation instance)
    {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }

}
}
