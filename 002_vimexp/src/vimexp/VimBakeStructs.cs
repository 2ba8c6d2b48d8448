/*
 * Reads and writes two messages in the protocol-buffers wire format by hand: Component, which
 * holds Guid ids, a rotation/position/scale transform, lists of material and model Guids,
 * key/value entries and light settings, and ObjBlobDef, which holds an offset, a length and a
 * count. The Deserialize entry points of each type lead into one of three loops: read until the
 * stream ends, read a varint length prefix and stop after that many bytes, or stop after a length
 * the caller gives. Each loop switches on the raw key byte for fields whose key fits in one byte,
 * decodes a full key otherwise, and skips fields it does not know. Serialize writes fields in
 * ascending field-number order, buffering each nested message in a pooled memory stream so its
 * byte length can be written before its content.
 */
using vim;
using vimexp;

namespace vimexp
{

    /// <summary>
    /// Message type whose fields map to wire fields 1 to 22; the comment on each field gives its
    /// number and wire type as read and written by the methods below.
    /// </summary>
    public class Component
    {
        /// <summary>
        /// Stored on the wire as the varint of field 11; reading casts the raw number with no range
        /// check, so a value other than 0, 1 or 2 stays as an unnamed enum value.
        /// </summary>
        public enum LightType
        {
            POINT = 0,
            DIRECTIONAL = 1,
            SPOT = 2,
        }

        /// <summary>
        /// Field 1, length-delimited; Serialize always writes it, even when it holds its default
        /// value.
        /// </summary>
        public Guid id;

        /// <summary>
        /// Field 2, varint; every deserialize loop sets it to PROPS before reading, so a message
        /// without field 2 yields PROPS.
        /// </summary>
        public ComponentType type { get; set; }

        /// <summary>
        /// Field 3, repeated, one length-delimited Guid per entry; the list is created on read only
        /// when null, so reading into a reused instance appends to the old entries.
        /// </summary>
        public System.Collections.Generic.List<Guid> materials;

        /// <summary>
        /// Field 4, string; Serialize omits it when null, so a null phase reads back as null, not
        /// as an empty string.
        /// </summary>
        public string phase { get; set; }

        /// <summary>
        /// Field 5, length-delimited nested message, always written.
        /// </summary>
        public Matrix3x3 rotation;

        /// <summary>
        /// Field 6, length-delimited nested message, always written.
        /// </summary>
        public vim.Vector3d position;

        /// <summary>
        /// Field 7, length-delimited nested message, always written.
        /// </summary>
        public vim.Vector3 scale;

        /// <summary>
        /// Field 8, length-delimited Guid, always written.
        /// </summary>
        public Guid parent_id;

        /// <summary>
        /// Field 9, length-delimited Guid, always written.
        /// </summary>
        public Guid prop_id;

        /// <summary>
        /// Field 10, repeated, one length-delimited entry per item; like materials, it is appended
        /// to when an instance is reused.
        /// </summary>
        public System.Collections.Generic.List<EntryUIntUInt> props { get; set; }

        /// <summary>
        /// Field 11, varint; reset to POINT at the start of every deserialize loop, so a message
        /// without field 11 yields POINT.
        /// </summary>
        public Component.LightType light_type { get; set; }

        /// <summary>
        /// Field 13, length-delimited nested message, always written.
        /// </summary>
        public vim.Vector3 color;

        /// <summary>
        /// Field 14, wire type fixed32 (four-byte float), key byte 117.
        /// </summary>
        public float intensity { get; set; }

        /// <summary>
        /// Field 15, fixed32 float, key byte 125; the highest field number whose key fits in one
        /// byte.
        /// </summary>
        public float range { get; set; }

        /// <summary>
        /// Field 16, fixed32 float; its key needs two varint bytes, so readers find it through the
        /// decoded key, not the single-byte switch.
        /// </summary>
        public float spot_angle { get; set; }

        /// <summary>
        /// Field 17, length-delimited nested message with a two-byte key.
        /// </summary>
        public vim.Vector3 light_source_pos;

        /// <summary>
        /// Field 18, length-delimited Guid with a two-byte key.
        /// </summary>
        public Guid props_id;

        /// <summary>
        /// Field 19, string; omitted by Serialize when null.
        /// </summary>
        public string authoring_tool_id { get; set; }

        /// <summary>
        /// Field 20, varint; written as the value cast to ulong and read back by truncating to int,
        /// so a negative value such as -1 becomes a ten-byte varint on the wire and still reads
        /// back as -1.
        /// </summary>
        public int color_temperature { get; set; }

        /// <summary>
        /// Field 21, repeated Guid; created on read only when null and appended to otherwise.
        /// </summary>
        public System.Collections.Generic.List<Guid> model_id;

        /// <summary>
        /// Field 22, length-delimited; the only nested message that may be null: it is written only
        /// when set, and on read an existing object is filled in place instead of being replaced.
        /// </summary>
        public Matrix3x3d rotationD { get; set; }

        /// <summary>
        /// Reads a fresh instance from the current position until the stream reports end of data,
        /// so the stream must hold exactly one message with nothing after it.
        /// </summary>
        public static Component Deserialize(System.IO.Stream stream)
        {
            Component instance = new Component();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a fresh instance whose bytes are preceded by a varint length prefix; the stream
        /// must support Position.
        /// </summary>
        public static Component DeserializeLengthDelimited(System.IO. Stream stream)
        {
            Component instance = new Component();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a fresh instance from exactly length bytes starting at the current position, with
        /// no prefix.
        /// </summary>
        public static Component DeserializeLength(System.IO. Stream stream, int length)
        {
            Component instance = new Component();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole buffer in a memory stream, so the buffer must hold one complete message
        /// with no trailing bytes.
        /// </summary>
        public static Component Deserialize(byte[] buffer)
        {
            Component instance = new Component();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance instead of a new one; see the notes on defaults and list
        /// appending in the stream overload it calls.
        /// </summary>
        public static Component Deserialize(byte[] buffer, Component instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes fields until ReadByte returns -1. Absent fields keep whatever value the instance
        /// already had, except type and light_type, which are reset first. A repeated field number
        /// simply overwrites a scalar field, so the last occurrence wins.
        /// </summary>
        public static Component Deserialize(System.IO.Stream stream, Component instance)
        {
            // Defaults are applied before the loop so that a missing field 2 or 11 leaves a known
            // value; moving these lines after the loop would overwrite decoded data.
            instance.type = ComponentType.PROPS;
            // Lists are made only when null and never cleared, so a reused instance keeps its
            // earlier entries and gains the new ones.
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<Guid>();
            if(instance.props == null)
                instance.props = new System.Collections.Generic.List<EntryUIntUInt>();
            instance.light_type = Component.LightType.POINT;
            if(instance.model_id == null)
                instance.model_id = new System.Collections.Generic.List<Guid>();
            // End of input is the only normal exit; a stream cut inside a field surfaces as
            // whatever error the nested reader raises.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // A key byte is field number times 8 plus wire type, so byte 10 is field 1 with
                // wire type 2 (length-delimited), 16 is field 2 varint and 26 is field 3
                // length-delimited; only exact byte matches are handled here, and anything else
                // falls to the default branch.
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        continue;
                    case 16:
                        // The varint is cast straight to the enum without a range check.
                        instance.type = (ComponentType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // Each occurrence of field 3 adds one Guid, which keeps the order of the
                        // wire entries.
                        instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.phase = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        continue;
                    case 50:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                    case 58:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 66:
                        Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
                        continue;
                    case 74:
                        Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
                        continue;
                    case 82:
                        instance.props.Add(EntryUIntUInt.DeserializeLengthDelimited(stream));
                        continue;
                    case 88:
                        // Key byte 88 is 11 times 8 plus 0, field 11 as a varint.
                        instance.light_type = (Component.LightType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.color);
                        continue;
                    // Key byte 117 is 14 times 8 plus 5, field 14 as fixed32.
                    case 117:
                        instance.intensity = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    // Key byte 125 is 15 times 8 plus 5, field 15 as fixed32.
                    case 125:
                        instance.range = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        // Reached for field numbers of 16 and above, whose keys span two bytes,
                        // and for low field numbers sent with an unexpected wire type; ReadKey
                        // uses the byte already consumed as the first byte of the key.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        // A field 1 to 15 arriving with the wrong wire type, for example field 1
                        // as a varint with key byte 8, is not listed here and goes to the default
                        // skip.
                        switch (key.Field)
                        {
                            // A decoded field number of zero is never valid in the wire format and
                            // means the reader has lost alignment with the data.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                // Each high field checks its wire type first and skips mismatched
                                // data instead of misreading it; field 16 expects fixed32.
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.spot_angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                continue;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                vim.Vector3.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
                                continue;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                Guid.DeserializeLengthDelimited(stream, ref instance.props_id);
                                continue;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.authoring_tool_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                // The 64-bit varint is truncated to int, which restores negative
                                // values written by Serialize's sign-extending cast.
                                instance.color_temperature = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                // Each occurrence of field 21 appends one Guid.
                                instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
                                continue;
                            case 22:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                // An existing object is updated in place, so references to it held
                                // elsewhere see the new values; a null one is allocated here.
                                if (instance.rotationD == null)
                                    instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
                                else
                                    Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
                                continue;
                            default:
                                // Unknown field numbers are skipped according to their wire type,
                                // so data carrying extra fields still reads.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Same field handling as the stream-to-end overload, but bounded by a varint length prefix
        /// read first; after it returns the stream sits just past this message, which lets a caller
        /// read further data that follows.
        /// </summary>
        public static Component DeserializeLengthDelimited(System.IO.Stream stream, Component instance)
        {
            instance.type = ComponentType.PROPS;
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<Guid>();
            if(instance.props == null)
                instance.props = new System.Collections.Generic.List<EntryUIntUInt>();
            instance.light_type = Component.LightType.POINT;
            if(instance.model_id == null)
                instance.model_id = new System.Collections.Generic.List<Guid>();
            // The prefix is read as a 32-bit varint and then turned into an absolute end position,
            // for example a prefix of 40 read when Position is 100 gives a limit of 140.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // The limit is checked before every key, so a message that ends exactly on the
                // limit stops cleanly.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    // Reaching a position beyond the limit means a nested field ran past the
                    // declared length, so the input is rejected instead of reading into the next
                    // message.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Unlike the unbounded loop, end of stream before the limit is an error, because
                // the prefix promised more bytes.
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        continue;
                    case 16:
                        instance.type = (ComponentType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.phase = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        continue;
                    case 50:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                    case 58:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 66:
                        Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
                        continue;
                    case 74:
                        Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
                        continue;
                    case 82:
                        instance.props.Add(EntryUIntUInt.DeserializeLengthDelimited(stream));
                        continue;
                    case 88:
                        instance.light_type = (Component.LightType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.color);
                        continue;
                    case 117:
                        instance.intensity = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 125:
                        instance.range = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        // Same key decoding and skip rules as in the unbounded loop.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.spot_angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                continue;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                vim.Vector3.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
                                continue;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                Guid.DeserializeLengthDelimited(stream, ref instance.props_id);
                                continue;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.authoring_tool_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.color_temperature = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
                                continue;
                            case 22:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                if (instance.rotationD == null)
                                    instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
                                else
                                    Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Like the length-delimited overload, but the caller supplies the byte count, for example
        /// from an outer container, so no prefix is read.
        /// </summary>
        public static Component DeserializeLength(System.IO.Stream stream, int length, Component instance)
        {
            instance.type = ComponentType.PROPS;
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<Guid>();
            if(instance.props == null)
                instance.props = new System.Collections.Generic.List<EntryUIntUInt>();
            instance.light_type = Component.LightType.POINT;
            if(instance.model_id == null)
                instance.model_id = new System.Collections.Generic.List<Guid>();
            // The end position is computed once from the current position; a length of 0 returns
            // at once with only the defaults applied.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        continue;
                    case 16:
                        instance.type = (ComponentType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.phase = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        continue;
                    case 50:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                    case 58:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 66:
                        Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
                        continue;
                    case 74:
                        Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
                        continue;
                    case 82:
                        instance.props.Add(EntryUIntUInt.DeserializeLengthDelimited(stream));
                        continue;
                    case 88:
                        instance.light_type = (Component.LightType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.color);
                        continue;
                    case 117:
                        instance.intensity = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 125:
                        instance.range = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.spot_angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                continue;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                vim.Vector3.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
                                continue;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                Guid.DeserializeLengthDelimited(stream, ref instance.props_id);
                                continue;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.authoring_tool_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.color_temperature = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
                                continue;
                            case 22:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                                if (instance.rotationD == null)
                                    instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
                                else
                                    Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes every field in ascending field-number order. Scalar and nested fields are written
        /// even when they hold default values; only phase, authoring_tool_id and rotationD are left
        /// out when null, and the lists write one entry per item. A null instance is not checked
        /// for.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Component instance)
        {
            // Key byte 10 marks field 1 as length-delimited, so the byte length of the Guid must
            // come next.
            stream.WriteByte(10);
            // The nested value is serialized into a pooled buffer first, because its byte length
            // has to be written before its bytes.
            using(var msField_id = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                Guid.Serialize(msField_id, instance.id);
                // The buffered length becomes the varint prefix; the cast to uint assumes a nested
                // message is shorter than 4 GiB.
                uint length = (uint)msField_id.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_id.WriteTo(stream);
            }
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            // A null list writes nothing, which reads back as an empty list, so null and empty are
            // indistinguishable after a round trip.
            if(instance.materials != null)
            {
                foreach(var instanceItem in instance.materials)
                {
                    stream.WriteByte(26);
                    using(var msField_materials = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
                    {
                        Guid.Serialize(msField_materials, instanceItem);
                        uint length = (uint)msField_materials.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        msField_materials.WriteTo(stream);
                    }
                }
            }
            {
                // The null check keeps field 4 out of the output entirely; an empty string is
                // still written, with length zero.
                System.String instanceField = instance.phase;
                if (instanceField != null)
                {
                    stream.WriteByte(34);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instanceField);
                }
            }
            // Rotation, position, scale, parent_id and prop_id follow the same pattern: key byte,
            // buffered nested message, length, bytes.
            stream.WriteByte(42);
            using(var msField_rotation = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                Matrix3x3.Serialize(msField_rotation, instance.rotation);
                uint length = (uint)msField_rotation.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_rotation.WriteTo(stream);
            }
            stream.WriteByte(50);
            using(var msField_position = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                vim.Vector3d.Serialize(msField_position, instance.position);
                uint length = (uint)msField_position.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_position.WriteTo(stream);
            }
            stream.WriteByte(58);
            using(var msField_scale = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                vim.Vector3.Serialize(msField_scale, instance.scale);
                uint length = (uint)msField_scale.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_scale.WriteTo(stream);
            }
            stream.WriteByte(66);
            using(var msField_parent_id = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                Guid.Serialize(msField_parent_id, instance.parent_id);
                uint length = (uint)msField_parent_id.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_parent_id.WriteTo(stream);
            }
            stream.WriteByte(74);
            using(var msField_prop_id = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                Guid.Serialize(msField_prop_id, instance.prop_id);
                uint length = (uint)msField_prop_id.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_prop_id.WriteTo(stream);
            }
            if(instance.props != null)
            {
                foreach(var instanceItem in instance.props)
                {
                    stream.WriteByte(82);
                    using(var msField_props = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
                    {
                        EntryUIntUInt.Serialize(msField_props, instanceItem);
                        uint length = (uint)msField_props.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        msField_props.WriteTo(stream);
                    }
                }
            }
            // The enum is written as its numeric value in a varint under key byte 88.
            stream.WriteByte(88);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.light_type);
            stream.WriteByte(106);
            using(var msField_color = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                vim.Vector3.Serialize(msField_color, instance.color);
                uint length = (uint)msField_color.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_color.WriteTo(stream);
            }
            // Floats use fixed32 keys and are written as four bytes with no length prefix.
            stream.WriteByte(117);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.intensity);
            stream.WriteByte(125);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.range);
            // Field 16 needs a two-byte key: 16 times 8 plus 5 is 133, which as a varint is 0x85
            // with the continuation bit set, then 0x01, giving the bytes 133 and 1.
            stream.Write(new byte[]{(byte)133, (byte)1}, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.spot_angle);
            // 17 times 8 plus 2 is 138, written as the varint bytes 138 and 1, the key for field
            // 17 length-delimited.
            stream.Write(new byte[]{(byte)138, (byte)1}, 0, 2);
            using(var msField_light_source_pos = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                vim.Vector3.Serialize(msField_light_source_pos, instance.light_source_pos);
                uint length = (uint)msField_light_source_pos.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_light_source_pos.WriteTo(stream);
            }
            // 18 times 8 plus 2 is 146, giving the two-byte key 146, 1 for field 18.
            stream.Write(new byte[]{(byte)146, (byte)1}, 0, 2);
            using(var msField_props_id = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                Guid.Serialize(msField_props_id, instance.props_id);
                uint length = (uint)msField_props_id.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                msField_props_id.WriteTo(stream);
            }
            {
                System.String instanceField = instance.authoring_tool_id;
                if (instanceField != null)
                {
                    // 19 times 8 plus 2 is 154, the two-byte key for the string in field 19;
                    // written only when the string is not null.
                    stream.Write(new byte[]{(byte)154, (byte)1}, 0, 2);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instanceField);
                }
            }
            // 20 times 8 plus 0 is 160, the two-byte key for field 20 as a varint.
            stream.Write(new byte[]{(byte)160, (byte)1}, 0, 2);
            // Casting a negative int to ulong sign-extends it, so the varint is ten bytes long;
            // the reader's truncation to int undoes this.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color_temperature);
            if(instance.model_id != null)
            {
                foreach(var instanceItem in instance.model_id)
                {
                    // 21 times 8 plus 2 is 170; the key is written again before each list item,
                    // since repeated fields are not packed.
                    stream.Write(new byte[]{(byte)170, (byte)1}, 0, 2);
                    using(var msField_model_id = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
                    {
                        Guid.Serialize(msField_model_id, instanceItem);
                        uint length = (uint)msField_model_id.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        msField_model_id.WriteTo(stream);
                    }
                }
            }
            {
                // rotationD is the only nested field checked for null; when null, field 22 is
                // absent and a reader leaves its own rotationD unchanged.
                Matrix3x3d instanceField = instance.rotationD;
                if (instanceField != null)
                {
                    // 22 times 8 plus 2 is 178, the two-byte key for field 22.
                    stream.Write(new byte[]{(byte)178, (byte)1}, 0, 2);
                    using(var msField_rotationD = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
                    {
                        Matrix3x3d.Serialize(msField_rotationD, instanceField);
                        uint length = (uint)msField_rotationD.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        msField_rotationD.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and copies out the bytes; the result has no length
        /// prefix, so it pairs with Deserialize(byte[]) and not with DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(Component instance)
        {
            using (var ms = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                Component.Serialize(ms, instance);
                // ToArray runs inside the using block because disposing the pooled stream returns
                // its buffers to the manager, and the copy has to be made first.
                return ms.ToArray();
            }
        }

    }

    /// <summary>
    /// Three-field message with field 1 offset, field 2 length and field 3 count, all varints; it
    /// has the same three deserialize loops and pooled serialize helper as Component, with no lists
    /// and no defaults set before reading.
    /// </summary>
    public class ObjBlobDef
    {
        /// <summary>
        /// Field 1; stored as a varint of the value cast to ulong, so a negative offset takes ten
        /// bytes on the wire.
        /// </summary>
        public long offset { get; set; }

        /// <summary>
        /// Field 2; encoded like offset.
        /// </summary>
        public long length { get; set; }

        /// <summary>
        /// Field 3; written as a sign-extended ulong and read back by truncating to int.
        /// </summary>
        public int count { get; set; }

        /// <summary>
        /// Reads a fresh instance until the stream ends; absent fields stay zero.
        /// </summary>
        public static ObjBlobDef Deserialize(System.IO.Stream stream)
        {
            ObjBlobDef instance = new ObjBlobDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a fresh instance bounded by a leading varint length prefix.
        /// </summary>
        public static ObjBlobDef DeserializeLengthDelimited(System.IO. Stream stream)
        {
            ObjBlobDef instance = new ObjBlobDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a fresh instance from exactly length bytes with no prefix.
        /// </summary>
        public static ObjBlobDef DeserializeLength(System.IO. Stream stream, int length)
        {
            ObjBlobDef instance = new ObjBlobDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The buffer must contain one whole message and nothing after it.
        /// </summary>
        public static ObjBlobDef Deserialize(byte[] buffer)
        {
            ObjBlobDef instance = new ObjBlobDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the supplied instance; fields missing from the buffer keep their previous values.
        /// </summary>
        public static ObjBlobDef Deserialize(byte[] buffer, ObjBlobDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Loops until ReadByte returns -1; key bytes 8, 16 and 24 are fields 1, 2 and 3 as varints
        /// (field times 8 plus 0).
        /// </summary>
        public static ObjBlobDef Deserialize(System.IO.Stream stream, ObjBlobDef instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // The unsigned varint is reinterpreted as long, so any 64-bit pattern
                        // written by Serialize reads back unchanged.
                        instance.offset = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.length = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.count = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Any other key, including fields 1 to 3 with a non-varint wire type, is
                        // decoded fully and skipped; only field number zero is treated as corrupt
                        // input.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same decoding, stopping at the position given by the varint length prefix; overshooting
        /// the limit or hitting end of stream before it throws.
        /// </summary>
        public static ObjBlobDef DeserializeLengthDelimited(System.IO.Stream stream, ObjBlobDef instance)
        {
            // The prefix is relative, so the current position is added to make an absolute stop
            // point, for example a prefix of 6 at position 20 gives 26.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.offset = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.length = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.count = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded by a length from the caller instead of a prefix; a length of 0 leaves the
        /// instance untouched.
        /// </summary>
        public static ObjBlobDef DeserializeLength(System.IO.Stream stream, int length, ObjBlobDef instance)
        {
            // As in Component, the stream must support Position for this check to work.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.offset = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.length = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.count = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        if(key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Always writes all three fields, even zeros, so the output for any instance is at least
        /// six bytes: three one-byte keys each followed by a varint of at least one byte.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, ObjBlobDef instance)
        {
            stream.WriteByte(8);
            // A negative offset turns into a large ulong here and is restored by the reader's cast
            // back to long.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.length);
            stream.WriteByte(24);
            // count is widened to ulong with sign extension, matching the truncating cast in the
            // readers.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.count);
        }

        /// <summary>
        /// Returns the bare message bytes without a length prefix, for use with
        /// Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(ObjBlobDef instance)
        {
            using (var ms = new Microsoft.IO.RecyclableMemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager))
            {
                ObjBlobDef.Serialize(ms, instance);
                // The array is copied before the pooled stream is disposed and its buffers are
                // returned.
                return ms.ToArray();
            }
        }
    }
}
