/*
 * Reads and writes four message types in the Protocol Buffers wire format using the SilentOrbit
 * ProtocolParser helpers: a pair of unsigned 32-bit integers, a list of entries plus one nested
 * storage record, a transform built from up to four nested vector and matrix records, and a string
 * plus a Guid record. Each class offers three readers that share one switch on the tag byte and
 * differ only in where a message ends: at end of stream, after a varint length prefix, or after a
 * length the caller passes. Nested records are read through their own DeserializeLengthDelimited,
 * so control recurses into the other message types. Nested records are written by serializing into
 * a pooled scratch stream first, so their length prefix can be emitted before their bytes. The
 * overloads that take an existing instance fill it in place: scalars are overwritten, list items
 * are appended, and nested records are merged into an object that is already there.
 */
namespace vimexp
{
    /// <summary>
    /// A message with two varint fields, numbered 1 and 2, each holding an unsigned 32-bit value;
    /// unlike the other classes here it has no optional members, so both fields are always written.
    /// </summary>
    public class EntryUIntUInt
    {
        /// <summary>
        /// Field 1 on the wire (tag byte 8). When the input lacks this field, the value already in
        /// the instance is kept, which is 0 for a fresh object.
        /// </summary>
        public uint key { get; set; }
        /// <summary>
        /// Field 2 on the wire (tag byte 16); the same keep-on-absence rule applies.
        /// </summary>
        public uint value { get; set; }

        /// <summary>
        /// Reads a message that runs to the end of the stream into a fresh object. Any bytes after
        /// the message would be parsed as more fields, so use this only when the stream holds
        /// exactly one message.
        /// </summary>
        public static EntryUIntUInt Deserialize(global::System.IO.Stream stream)
        {
            var instance = new EntryUIntUInt();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads one message preceded by its own varint byte length, which is how nested fields are
        /// encoded; the stream is left just past the message, so further data may follow it.
        /// </summary>
        public static EntryUIntUInt DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new EntryUIntUInt();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Like the length-prefixed reader, but the caller supplies the byte count instead of
        /// reading it from the stream.
        /// </summary>
        public static EntryUIntUInt DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new EntryUIntUInt();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the whole array must be one
        /// message with no length prefix.
        /// </summary>
        public static EntryUIntUInt Deserialize(byte[] buffer)
        {
            var instance = new EntryUIntUInt();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer's fields into an existing object instead of a new one and returns that
        /// same object, which lets callers reuse instances.
        /// </summary>
        public static EntryUIntUInt Deserialize(byte[] buffer, EntryUIntUInt instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core reader that loops over tags until ReadByte reports end of stream. A tag byte is
        /// (field number &lt;&lt; 3) | wire type, so 8 is field 1 as a varint and 16 is field 2 as
        /// a varint. Those known single-byte tags are matched directly, and every other byte goes
        /// through the general key reader.
        /// </summary>
        public static EntryUIntUInt Deserialize(global::System.IO.Stream stream, EntryUIntUInt instance)
        {
            while(true)
            {
                // Reading a single byte first is a fast path: any tag for a field number up to 15
                // fits in one byte (15 << 3 | 7 is 127), so the known fields never need a full
                // varint key decode.
                int key = stream.ReadByte();
                // In this variant, running out of data between fields is the normal end of a
                // message; there is no length to check against.
                if (key == -1)
                {
                    break;
                }
                switch (key)
                {
                    case 8:
                        // ReadUInt32 decodes a varint. A later occurrence of the same tag
                        // overwrites the earlier value, so the last one in the stream wins.
                        instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 16:
                        instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    default:
                        // For unknown or multi-byte tags, ReadKey is given the byte already
                        // consumed and decodes the rest of the key into a field number and a wire
                        // type.
                        var keyObj0 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        // A field number of 0 is not allowed in the wire format, so a zero here
                        // means the reader has lost its place in the data, and continuing would
                        // misread everything after it.
                        if (keyObj0.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Skipping by wire type rather than failing lets data that carries
                        // additional fields still load; the skipped values are discarded and are
                        // not kept for later serialization.
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj0);
                        continue;
                }
            }
            
            return instance;
        }

        /// <summary>
        /// Reads the varint length prefix, then treats Position + length as a hard end for this
        /// message. The stream must support Position, which is read before every tag.
        /// </summary>
        public static EntryUIntUInt DeserializeLengthDelimited(global::System.IO.Stream stream, EntryUIntUInt instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Position is taken after the prefix has been consumed, so the limit counts from the
            // first payload byte. Example: a prefix of 4 that ends at position 10 gives a limit of
            // 14, and the loop stops once four payload bytes such as 08 01 10 02 are used, giving
            // key 1 and value 2.
            limit += stream.Position;
            while(true)
            {
                // Landing exactly on the limit ends the message. Going past it means a field's
                // value crossed the message boundary, and that is reported as an error rather than
                // accepted.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                // Inside a bounded message the data must reach the limit, so end of stream here is
                // an error, unlike the unbounded reader, where it simply ends the message.
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 8:
                        instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 16:
                        instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    default:
                        var keyObj0 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj0.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj0);
                        continue;
                }
            }
            
            return instance;
        }

        /// <summary>
        /// Same bounded loop, with the limit computed from the caller's length instead of a prefix.
        /// A length of 0 reads nothing and leaves the instance unchanged. A negative length puts
        /// the limit behind Position, which the first check reports as reading past the limit.
        /// </summary>
        public static EntryUIntUInt DeserializeLength(global::System.IO.Stream stream, int length, EntryUIntUInt instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 8:
                        instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 16:
                        instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    default:
                        var keyObj0 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj0.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj0);
                        continue;
                }
            }
            
            return instance;
        }

        /// <summary>
        /// Writes both fields every time, even when they are zero, so a reader always sees both
        /// tags. Example: key 1 and value 300 encode as 08 01 10 AC 02, because 300 becomes the
        /// varint bytes AC 02 (its low seven bits with the continuation bit set, then 2).
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, EntryUIntUInt instance)
        {
            // Tag byte 0x08 must match case 8 in the readers; if field numbers change, the readers
            // and this writer must be changed together.
            stream.WriteByte(0x08);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance.key);
            stream.WriteByte(0x10);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance.value);
        }

        /// <summary>
        /// Serializes into a pooled stream from RecyclableMemoryStreamManager and copies the result
        /// out with ToArray, so the returned array stays valid after the pooled buffers are
        /// released on dispose.
        /// </summary>
        public static byte[] SerializeToBytes(EntryUIntUInt instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// A message with a repeated field 1 holding EntryIntString records and an optional nested
    /// StorageDef as field 2.
    /// </summary>
    public class StringDict
    {
        /// <summary>
        /// Repeated field: each occurrence of tag 10 appends one element, in stream order. The
        /// readers create the list when it is null, so it is non-null after any read, while
        /// Serialize accepts null and writes nothing for it.
        /// </summary>
        public global::System.Collections.Generic.List<EntryIntString> descriptions { get; set; }
        /// <summary>
        /// Optional nested message; it stays null when tag 18 is absent and is left out of the
        /// output when null.
        /// </summary>
        public StorageDef storage { get; set; }

        public static StringDict Deserialize(global::System.IO.Stream stream)
        {
            var instance = new StringDict();
            Deserialize(stream, instance);
            return instance;
        }

        public static StringDict DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new StringDict();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static StringDict DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new StringDict();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static StringDict Deserialize(byte[] buffer)
        {
            var instance = new StringDict();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static StringDict Deserialize(byte[] buffer, StringDict instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static StringDict Deserialize(global::System.IO.Stream stream, StringDict instance)
        {
            // The list is created before the loop so that appending never meets null. When the
            // caller passes an instance whose list already has items, new items are added after
            // them, not in place of them.
            if (instance.descriptions == null)
                instance.descriptions = new global::System.Collections.Generic.List<EntryIntString>();
            while(true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }
                switch (key)
                {
                    case 10:
                        // Each element carries its own length prefix and is read by
                        // EntryIntString's length-delimited reader, which stops at that element's
                        // end, so the loop resumes at the next tag.
                        instance.descriptions.Add(EntryIntString.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        // When storage already exists, a second occurrence of field 2 is merged
                        // into it rather than replacing it, which matches how protobuf merges a
                        // repeated singular message field.
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    default:
                        var keyObj0 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj0.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj0);
                        continue;
                }
            }
            
            return instance;
        }

        public static StringDict DeserializeLengthDelimited(global::System.IO.Stream stream, StringDict instance)
        {
            // The list is prepared before the prefix is read, so even an empty payload (prefix 0)
            // yields an empty list rather than null.
            if (instance.descriptions == null)
                instance.descriptions = new global::System.Collections.Generic.List<EntryIntString>();
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 10:
                        instance.descriptions.Add(EntryIntString.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    default:
                        var keyObj0 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj0.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj0);
                        continue;
                }
            }
            
            return instance;
        }

        public static StringDict DeserializeLength(global::System.IO.Stream stream, int length, StringDict instance)
        {
            if (instance.descriptions == null)
                instance.descriptions = new global::System.Collections.Generic.List<EntryIntString>();
            // Caller-length variant; apart from where the limit comes from, the switch and the
            // merge rules are the same as in the readers above.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 10:
                        instance.descriptions.Add(EntryIntString.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    default:
                        var keyObj0 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj0.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj0);
                        continue;
                }
            }
            
            return instance;
        }

        /// <summary>
        /// Writes each description as its own field-1 record, then storage as field 2 when present.
        /// A null list or null storage is skipped, and an empty list writes nothing.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, StringDict instance)
        {
            if (instance.descriptions != null)
            {
                foreach (var valueItem in instance.descriptions)
                {
                    stream.WriteByte(0x0A);
                    // Each element is first written to a scratch stream because its length prefix
                    // must come before it and is only known after serializing. Disposing the
                    // scratch stream returns it to the pool after each element.
                    using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        EntryIntString.Serialize(ms, valueItem);
                        // This is the serialized element's byte count. The prefix is written as a
                        // varint, so 127 bytes or fewer take one prefix byte and 128 take two.
                        uint objSize6 = (uint)ms.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize6);
                        // WriteTo copies the scratch stream's whole contents, whatever its current
                        // position, which is at the end after serializing.
                        ms.WriteTo(stream);
                    }
                }
            }
            // Same buffering pattern as the list elements, using tag 0x12 for field 2.
            if (instance.storage != null)
            {
                stream.WriteByte(0x12);
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    StorageDef.Serialize(ms, instance.storage);
                    uint objSize7 = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize7);
                    ms.WriteTo(stream);
                }
            }
        }

        public static byte[] SerializeToBytes(StringDict instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// A message of four optional nested records: field 1 is an SMatrix3x3, field 2 an SVector3d,
    /// field 3 an SVector3 and field 4 a Matrix3x3d. Any of them may be missing, so consumers must
    /// check each one for null.
    /// </summary>
    public class Location
    {
        /// <summary>
        /// Field 1, tag 10. This member and rotation (field 4) are read and written independently,
        /// so a message may carry either one, both or neither.
        /// </summary>
        public SMatrix3x3 rotationDeprecated { get; set; }
        public SVector3d position { get; set; }
        public SVector3 scale { get; set; }
        /// <summary>
        /// Field 4, tag 34, which is 4 &lt;&lt; 3 | 2 for a length-delimited value.
        /// </summary>
        public Matrix3x3d rotation { get; set; }
        /// <summary>
        /// Leaves every member null; the readers fill only the fields that are present in the data.
        /// </summary>
        public Location() {}

        public static Location Deserialize(global::System.IO.Stream stream)
        {
            var instance = new Location();
            Deserialize(stream, instance);
            return instance;
        }

        public static Location DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new Location();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Location DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new Location();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Location Deserialize(byte[] buffer)
        {
            var instance = new Location();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Location Deserialize(byte[] buffer, Location instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// All four cases follow the same merge-or-create rule: a field that appears again is
        /// merged into the object already built for it instead of replacing that object.
        /// </summary>
        public static Location Deserialize(global::System.IO.Stream stream, Location instance)
        {
            while(true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }
                switch (key)
                {
                    case 10:
                        if (instance.rotationDeprecated == null)
                            instance.rotationDeprecated = SMatrix3x3.DeserializeLengthDelimited(stream);
                        else
                            SMatrix3x3.DeserializeLengthDelimited(stream, instance.rotationDeprecated);
                        continue;
                    case 18:
                        if (instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        continue;
                    // Tag 26 is field 3 with wire type 2 (3 << 3 | 2).
                    case 26:
                        if (instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        continue;
                    case 34:
                        if (instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        continue;
                    default:
                        var keyObj7 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj7.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj7);
                        continue;
                }
            }
            
            return instance;
        }

        public static Location DeserializeLengthDelimited(global::System.IO.Stream stream, Location instance)
        {
            // Bounded by the prefix, as in the other length-delimited readers. Each nested
            // record's own prefix must end inside this limit, or the check at the top of the loop
            // throws on the next pass.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 10:
                        if (instance.rotationDeprecated == null)
                            instance.rotationDeprecated = SMatrix3x3.DeserializeLengthDelimited(stream);
                        else
                            SMatrix3x3.DeserializeLengthDelimited(stream, instance.rotationDeprecated);
                        continue;
                    case 18:
                        if (instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        continue;
                    case 26:
                        if (instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        continue;
                    case 34:
                        if (instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        continue;
                    default:
                        var keyObj7 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj7.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj7);
                        continue;
                }
            }
            
            return instance;
        }

        public static Location DeserializeLength(global::System.IO.Stream stream, int length, Location instance)
        {
            // Caller-length variant of the same four-field reader.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 10:
                        if (instance.rotationDeprecated == null)
                            instance.rotationDeprecated = SMatrix3x3.DeserializeLengthDelimited(stream);
                        else
                            SMatrix3x3.DeserializeLengthDelimited(stream, instance.rotationDeprecated);
                        continue;
                    case 18:
                        if (instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        continue;
                    case 26:
                        if (instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        continue;
                    case 34:
                        if (instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        continue;
                    default:
                        var keyObj7 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj7.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj7);
                        continue;
                }
            }
            
            return instance;
        }

        /// <summary>
        /// Writes only non-null members, in field order 1 to 4, each as tag, varint length and then
        /// the nested bytes. An object with every member null serializes to zero bytes, which reads
        /// back as an all-null Location.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, Location instance)
        {
            if (instance.rotationDeprecated != null)
            {
                stream.WriteByte(0x0A);
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SMatrix3x3.Serialize(ms, instance.rotationDeprecated);
                    uint objSize2 = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize2);
                    ms.WriteTo(stream);
                }
            }
            if (instance.position != null)
            {
                stream.WriteByte(0x12);
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SVector3d.Serialize(ms, instance.position);
                    uint objSize3 = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize3);
                    ms.WriteTo(stream);
                }
            }
            if (instance.scale != null)
            {
                stream.WriteByte(0x1A);
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SVector3.Serialize(ms, instance.scale);
                    uint objSize4 = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize4);
                    ms.WriteTo(stream);
                }
            }
            // Field 4 is written last, so a reader sees rotationDeprecated before rotation; the
            // readers here do not depend on that order.
            if (instance.rotation != null)
            {
                stream.WriteByte(0x22);
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Matrix3x3d.Serialize(ms, instance.rotation);
                    uint objSize5 = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize5);
                    ms.WriteTo(stream);
                }
            }
        }

        /// <summary>
        /// Same pooled-stream pattern as the other SerializeToBytes methods; the result is a copy
        /// that outlives the pooled stream.
        /// </summary>
        public static byte[] SerializeToBytes(Location instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// A message with a string as field 1 and a nested Guid record as field 2.
    /// </summary>
    public class MatLinkerData
    {
        /// <summary>
        /// This is a public field rather than a property because the readers pass it by ref to
        /// Guid.DeserializeLengthDelimited, and C# cannot take a ref to a property.
        /// </summary>
        public Guid matLinkerId;
        /// <summary>
        /// Field 1, tag 10; it is null when absent and is left out of the output when null.
        /// </summary>
        public string auth_tool_id { get; set; }

        public static MatLinkerData Deserialize(global::System.IO.Stream stream)
        {
            var instance = new MatLinkerData();
            Deserialize(stream, instance);
            return instance;
        }

        public static MatLinkerData DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new MatLinkerData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MatLinkerData DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new MatLinkerData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MatLinkerData Deserialize(byte[] buffer)
        {
            var instance = new MatLinkerData();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MatLinkerData Deserialize(byte[] buffer, MatLinkerData instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MatLinkerData Deserialize(global::System.IO.Stream stream, MatLinkerData instance)
        {
            while(true)
            {
                int key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }
                switch (key)
                {
                    case 10:
                        // ReadString reads a varint byte length followed by that many bytes of
                        // text; a repeated field 1 replaces the earlier string.
                        instance.auth_tool_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // The Guid reader fills the field in place through the ref and consumes
                        // its own length prefix.
                        Guid.DeserializeLengthDelimited(stream, ref instance.matLinkerId);
                        continue;
                    default:
                        var keyObj1 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj1.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj1);
                        continue;
                }
            }
            
            return instance;
        }

        public static MatLinkerData DeserializeLengthDelimited(global::System.IO.Stream stream, MatLinkerData instance)
        {
            // Length-prefixed reader with the same limit checks as the other message types; only
            // the two cases differ.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 10:
                        instance.auth_tool_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        Guid.DeserializeLengthDelimited(stream, ref instance.matLinkerId);
                        continue;
                    default:
                        var keyObj1 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj1.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj1);
                        continue;
                }
            }
            
            return instance;
        }

        public static MatLinkerData DeserializeLength(global::System.IO.Stream stream, int length, MatLinkerData instance)
        {
            // Caller-length variant; a length of 0 leaves both members as they were.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }
                switch (key)
                {
                    case 10:
                        instance.auth_tool_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        Guid.DeserializeLengthDelimited(stream, ref instance.matLinkerId);
                        continue;
                    default:
                        var keyObj1 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        if (keyObj1.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyObj1);
                        continue;
                }
            }
            
            return instance;
        }

        /// <summary>
        /// auth_tool_id is written only when it is non-null, but matLinkerId is written every time,
        /// so even a default matLinkerId produces a field-2 record in the output.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MatLinkerData instance)
        {
            if (instance.auth_tool_id != null)
            {
                stream.WriteByte(0x0A);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.auth_tool_id);
            }
            stream.WriteByte(0x12);
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                // Guid.Serialize writes into the pooled scratch stream, and the resulting byte
                // count becomes the field's length prefix.
                Guid.Serialize(ms, instance.matLinkerId);
                uint objSize2 = (uint)ms.Length;
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize2);
                ms.WriteTo(stream);
            }
        }

        /// <summary>
        /// Same pooled-stream pattern as the other SerializeToBytes methods.
        /// </summary>
        public static byte[] SerializeToBytes(MatLinkerData instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}
