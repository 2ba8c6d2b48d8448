/*
 * Reads and writes four level-related records in the protocol buffer wire format through the
 * ProtocolParser helpers. Each class pairs plain properties with static Deserialize overloads that
 * either build a fresh instance or fill one the caller passes in, and a Serialize method that
 * writes a key byte before each value. ViewRange holds two LevelData records and one CutLevelData
 * record as length-prefixed sub-messages. Its readers hand each one to that type's
 * DeserializeLengthDelimited, and its writer buffers each child first so it can learn the child's
 * size. The three reading modes differ only in where they stop: at the end of the stream, at a
 * varint length prefix, or at a length the caller gives.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.IO;
using global::SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// A level record with a name, a reference id, a cut offset and an unlimited flag, stored as
    /// fields 1 to 4. The two strings are length-delimited, the offset is a 64-bit double and the
    /// flag is a varint.
    /// </summary>
    public class LevelData
    {
        
        /// <summary>
        /// Level name
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Level ref id
        /// </summary>
        public string Id { get; set; }
        
        /// <summary>
        /// Cut offset or horizon offset above/belw level in feet
        /// </summary>
        public double CutOffset { get; set; }
        
        /// <summary>
        /// Field 4, written as a varint boolean; Serialize writes it on every call, even when it is
        /// false.
        /// </summary>
        public bool isUnlimited { get; set; }
        
        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold exactly one LevelData record
        /// and nothing after it; use the length-delimited or length-limited readers when records
        /// are packed together.
        /// </summary>
        public static LevelData Deserialize(Stream stream)
        {
            var instance = new LevelData();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the record, which is the form ViewRange.Serialize
        /// writes for its top and bottom levels.
        /// </summary>
        public static LevelData DeserializeLengthDelimited(Stream stream)
        {
            var instance = new LevelData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position; the stream must report Position
        /// for the stop check to work.
        /// </summary>
        public static LevelData DeserializeLength(Stream stream, int length)
        {
            var instance = new LevelData();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Wraps the whole buffer in a MemoryStream, so the buffer must contain one record with no
        /// length prefix, as SerializeToBytes produces.
        /// </summary>
        public static LevelData Deserialize(byte[] buffer)
        {
            var instance = new LevelData();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges into an existing instance: each field found in the buffer overwrites its
        /// property, and fields that are absent keep their current values.
        /// </summary>
        public static LevelData Deserialize(byte[] buffer, LevelData instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Each pass reads one key byte. Keys for the known fields fit in one byte because field
        /// number times eight plus wire type stays below 128; for example, field 3 with wire type 1
        /// gives 3*8+1 = 25.
        /// </summary>
        public static LevelData Deserialize(Stream stream, LevelData instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                // A -1 from ReadByte is the only normal way out of this loop, which is why this
                // reader cannot tell where one record ends if more data follows it.
                if (keyByte == -1)
                {
                    break;
                }
                
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2: a varint length followed by the string
                    // bytes.
                    case 10:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    // Key 18 is field 2 (2*8+2), also a length-delimited string.
                    case 18:
                        instance.Id = ProtocolParser.ReadString(stream);
                        continue;
                    // Key 25 is field 3 with wire type 1, which is eight bytes holding a double.
                    case 25:
                        instance.CutOffset = ProtocolParser.ReadDouble(stream);
                        continue;
                    // Key 32 is field 4 with wire type 0, a varint read as a boolean.
                    case 32:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    // Any other byte is taken as the start of a general key. This covers
                    // multi-byte varint keys and known field numbers that arrive with an
                    // unexpected wire type.
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            // Field number 0 is never valid in protocol buffers, so it points to a
                            // corrupt or misaligned stream rather than an unknown field, and
                            // reading stops with an exception.
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        // Unknown fields are skipped by their wire type, so records written with
                        // extra fields still load and keep the fields this class knows.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Reads the varint length prefix and turns it into an absolute stop position; this needs a
        /// stream whose Position getter works.
        /// </summary>
        public static LevelData DeserializeLengthDelimited(Stream stream, LevelData instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The limit is measured from the position after the prefix: if a one-byte prefix of 20
            // sits at offset 0, Position is then 1 and the limit is 21.
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the record. Going past it means a value
                // crossed the boundary, and that is reported as an error rather than read on into
                // the bytes that follow.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                // Unlike the unbounded reader, reaching the end before the limit is an error,
                // because the prefix promised more bytes than the stream holds.
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 10:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Id = ProtocolParser.ReadString(stream);
                        continue;
                    case 25:
                        instance.CutOffset = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 32:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Uses the same bounded loop as the length-delimited reader, but the byte count comes from
        /// the caller rather than from the stream; a length of 0 returns the instance unchanged.
        /// </summary>
        public static LevelData DeserializeLength(Stream stream, int length, LevelData instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 10:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Id = ProtocolParser.ReadString(stream);
                        continue;
                    case 25:
                        instance.CutOffset = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 32:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Writes fields in field-number order. Null strings are left out entirely, so on reading
        /// they stay null, or keep an earlier value when merging into an instance. The double and
        /// the flag are written on every call.
        /// </summary>
        public static void Serialize(Stream stream, LevelData instance)
        {
            string NameTmpValue = instance.Name;
            if ((NameTmpValue != null))
            {
                // 10 is the key for field 1 as a length-delimited value; WriteString writes the
                // length prefix before the text.
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, NameTmpValue);
            }
            string IdTmpValue = instance.Id;
            if ((IdTmpValue != null))
            {
                // 18 keys field 2, the reference id, in the same length-delimited form.
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, IdTmpValue);
            }
            // 25 keys field 3 as a fixed 64-bit value, matching the reader's case, so WriteDouble
            // must write exactly eight bytes.
            stream.WriteByte(25);
            ProtocolParser.WriteDouble(stream, instance.CutOffset);
            // 32 keys field 4 as a varint.
            stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.isUnlimited);
        }
        
        /// <summary>
        /// Serializes into a pooled stream from the recyclable manager and copies the bytes out
        /// with ToArray before the stream goes back to the pool. The result has no length prefix
        /// and pairs with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(LevelData instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
    /// <summary>
    /// A two-field record: the enabled flag is field 1 as a varint and the offset is field 2 as a
    /// double. Serialize writes both on every call.
    /// </summary>
    public class FarClipping
    {
        
        public bool Enabled { get; set; }
        
        /// <summary>
        /// Feet
        /// </summary>
        public double Offset { get; set; }
        
        /// <summary>
        /// Reads to the end of the stream, so it suits a stream that holds one FarClipping record
        /// and nothing else.
        /// </summary>
        public static FarClipping Deserialize(Stream stream)
        {
            var instance = new FarClipping();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint length prefix first, then only the fields inside that many bytes.
        /// </summary>
        public static FarClipping DeserializeLengthDelimited(Stream stream)
        {
            var instance = new FarClipping();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller supplies the byte count instead of a prefix; reading starts at the current
        /// position.
        /// </summary>
        public static FarClipping DeserializeLength(Stream stream, int length)
        {
            var instance = new FarClipping();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// The buffer must hold one unprefixed record, as SerializeToBytes returns.
        /// </summary>
        public static FarClipping Deserialize(byte[] buffer)
        {
            var instance = new FarClipping();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fields found in the buffer overwrite those of the given instance; the others stay as
        /// they were.
        /// </summary>
        public static FarClipping Deserialize(byte[] buffer, FarClipping instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Key byte 8 is field 1 with wire type 0 (1*8+0), and 17 is field 2 with wire type 1
        /// (2*8+1).
        /// </summary>
        public static FarClipping Deserialize(Stream stream, FarClipping instance)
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
                    case 8:
                        instance.Enabled = ProtocolParser.ReadBool(stream);
                        continue;
                    case 17:
                        instance.Offset = ProtocolParser.ReadDouble(stream);
                        continue;
                    default:
                        // Other keys go through the general key reader and are then skipped,
                        // including a field 1 or field 2 key with a different wire type.
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            // Field 0 cannot occur in well-formed data, so it stops the read with
                            // an exception.
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Bounded variant: the record ends at the position after the varint prefix plus the prefix
        /// value.
        /// </summary>
        public static FarClipping DeserializeLengthDelimited(Stream stream, FarClipping instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly at the limit is success; overshooting it throws.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                // Running out of data inside the declared length throws instead of returning a
                // partly filled record.
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 8:
                        instance.Enabled = ProtocolParser.ReadBool(stream);
                        continue;
                    case 17:
                        instance.Offset = ProtocolParser.ReadDouble(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Like the prefixed reader, but the limit is the current position plus the caller's
        /// length.
        /// </summary>
        public static FarClipping DeserializeLength(Stream stream, int length, FarClipping instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 8:
                        instance.Enabled = ProtocolParser.ReadBool(stream);
                        continue;
                    case 17:
                        instance.Offset = ProtocolParser.ReadDouble(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Both fields are always written, so a serialized FarClipping is never empty; the offset
        /// part alone is one key byte plus eight value bytes.
        /// </summary>
        public static void Serialize(Stream stream, FarClipping instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.Enabled);
            stream.WriteByte(17);
            ProtocolParser.WriteDouble(stream, instance.Offset);
        }
        
        /// <summary>
        /// The output has no length prefix; read it back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(FarClipping instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
    /// <summary>
    /// Groups a top level, a bottom level and a user cut level, each stored as a nested
    /// length-delimited message under fields 1, 2 and 3. Any of the three may be null, and a null
    /// one is left out of the output.
    /// </summary>
    public class ViewRange
    {
        
        /// <summary>
        /// Field 1, key byte 10, as a nested LevelData message.
        /// </summary>
        public LevelData LevelTop { get; set; }
        
        /// <summary>
        /// Field 2, key byte 18, as a nested LevelData message.
        /// </summary>
        public LevelData LevelBottom { get; set; }
        
        /// <summary>
        /// User cut elevation
        /// </summary>
        public CutLevelData LevelCut { get; set; }
        
        /// <summary>
        /// Reads until the end of the stream. Each nested level carries its own length prefix, so
        /// only this outer record depends on the stream ending.
        /// </summary>
        public static ViewRange Deserialize(Stream stream)
        {
            var instance = new ViewRange();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The outer ViewRange has its own varint prefix, and each child inside it has another.
        /// </summary>
        public static ViewRange DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ViewRange();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller's length bounds the outer record; the children are still bounded by their own
        /// prefixes.
        /// </summary>
        public static ViewRange DeserializeLength(Stream stream, int length)
        {
            var instance = new ViewRange();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// The buffer must be exactly one unprefixed ViewRange record.
        /// </summary>
        public static ViewRange Deserialize(byte[] buffer)
        {
            var instance = new ViewRange();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges into the given instance, including into any child records it already holds.
        /// </summary>
        public static ViewRange Deserialize(byte[] buffer, ViewRange instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Nested records are read by their own length-delimited readers. Each reader stops at the
        /// end of its child's prefix and returns control here for the next parent key.
        /// </summary>
        public static ViewRange Deserialize(Stream stream, ViewRange instance)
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
                    case 10:
                        // If LevelTop already exists, the nested data merges into it rather than
                        // replacing it. A repeated field 1 in the stream, or reuse of a filled
                        // instance, therefore combines values field by field.
                        if (instance.LevelTop == null)
                            instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        // Same merge-or-create rule for the bottom level under key 18 (field 2,
                        // wire type 2).
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    // Key 26 is field 3 with wire type 2, read by CutLevelData's own
                    // length-delimited reader.
                    case 26:
                        if (instance.LevelCut == null)
                            instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        else
                            CutLevelData.DeserializeLengthDelimited(stream, instance.LevelCut);
                        continue;
                    default:
                        // Unknown or unexpected keys are skipped, and the outer loop resumes after
                        // them.
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Reads the outer varint prefix. The children's prefixes are nested inside it, so a child
        /// that overruns its own limit throws before this outer check is reached.
        /// </summary>
        public static ViewRange DeserializeLengthDelimited(Stream stream, ViewRange instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // An exact match with the outer limit ends the record; because each child's bytes
                // are counted inside the outer length, overshooting means the prefixes disagree.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                // A stream that ends before the outer limit is reached throws an
                // EndOfStreamException.
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 10:
                        // An existing top level is updated in place; a missing one is created.
                        if (instance.LevelTop == null)
                            instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    case 26:
                        if (instance.LevelCut == null)
                            instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        else
                            CutLevelData.DeserializeLengthDelimited(stream, instance.LevelCut);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Bounded by the caller's length instead of a prefix. A length of 0 leaves all three
        /// children as they were.
        /// </summary>
        public static ViewRange DeserializeLength(Stream stream, int length, ViewRange instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    // Same dispatch as the other readers: keys 10, 18 and 26 each lead to a nested
                    // length-delimited read.
                    case 10:
                        if (instance.LevelTop == null)
                            instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    case 26:
                        if (instance.LevelCut == null)
                            instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        else
                            CutLevelData.DeserializeLengthDelimited(stream, instance.LevelCut);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Each child is serialized into a temporary pooled stream first, because the length prefix
        /// must come before the child bytes and is not known until the child has been written.
        /// </summary>
        public static void Serialize(Stream stream, ViewRange instance)
        {
            var LevelTopTmpValue = instance.LevelTop;
            if ((LevelTopTmpValue != null))
            {
                // 10 keys field 1 as length-delimited, which is what the reader's case expects.
                stream.WriteByte(10);
                using (var msTmpValue = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    LevelData.Serialize(msTmpValue, LevelTopTmpValue);
                    // Cast to uint to match the 32-bit varint that the readers read with
                    // ReadUInt32.
                    uint SizeTopTmpValue = ((uint)(msTmpValue.Length));
                    ProtocolParser.WriteUInt32(stream, SizeTopTmpValue);
                    // WriteTo copies the whole buffered child into the parent stream right after
                    // the prefix.
                    msTmpValue.WriteTo(stream);
                }
            }
            var LevelBottomTmpValue = instance.LevelBottom;
            if ((LevelBottomTmpValue != null))
            {
                // 18 keys the bottom level as field 2, using the same buffer-then-prefix steps.
                stream.WriteByte(18);
                using (var msTmpValue = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    LevelData.Serialize(msTmpValue, LevelBottomTmpValue);
                    uint SizeBottomTmpValue = ((uint)(msTmpValue.Length));
                    ProtocolParser.WriteUInt32(stream, SizeBottomTmpValue);
                    msTmpValue.WriteTo(stream);
                }
            }
            // The cut level takes the same steps under key 26 but uses CutLevelData's serializer.
            var LevelCutTmpValue = instance.LevelCut;
            if ((LevelCutTmpValue != null))
            {
                stream.WriteByte(26);
                using (var msTmpValue = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    CutLevelData.Serialize(msTmpValue, LevelCutTmpValue);
                    uint SizeCutTmpValue = ((uint)(msTmpValue.Length));
                    ProtocolParser.WriteUInt32(stream, SizeCutTmpValue);
                    msTmpValue.WriteTo(stream);
                }
            }
        }
        
        /// <summary>
        /// The returned bytes hold no outer length prefix, although each child inside still carries
        /// its own.
        /// </summary>
        public static byte[] SerializeToBytes(ViewRange instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
    /// <summary>
    /// Persisted cut level
    /// </summary>
    public class UserRangeData
    {
        
        /// <summary>
        /// Field 1 on the wire, key byte 9 (1*8+1), a fixed 64-bit double.
        /// </summary>
        public double CutOffset { get; set; }
        
        /// <summary>
        /// Field 2, key byte 16 (2*8+0), a varint boolean.
        /// </summary>
        public bool isUnlimited { get; set; }
        
        /// <summary>
        /// Reads to the end of the stream, so the stream must hold one UserRangeData record only.
        /// </summary>
        public static UserRangeData Deserialize(Stream stream)
        {
            var instance = new UserRangeData();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint byte count, then the fields inside it.
        /// </summary>
        public static UserRangeData DeserializeLengthDelimited(Stream stream)
        {
            var instance = new UserRangeData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position.
        /// </summary>
        public static UserRangeData DeserializeLength(Stream stream, int length)
        {
            var instance = new UserRangeData();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// The buffer must hold one unprefixed record.
        /// </summary>
        public static UserRangeData Deserialize(byte[] buffer)
        {
            var instance = new UserRangeData();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Overwrites only the fields found in the buffer.
        /// </summary>
        public static UserRangeData Deserialize(byte[] buffer, UserRangeData instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Holds the same offset-and-flag pair as LevelData, but as fields 1 and 2, so the two
        /// records' bytes do not match: LevelData expects keys 25 and 32 for these values.
        /// </summary>
        public static UserRangeData Deserialize(Stream stream, UserRangeData instance)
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
                    // Key 9 means eight bytes of a double follow.
                    case 9:
                        instance.CutOffset = ProtocolParser.ReadDouble(stream);
                        continue;
                    // Key 16 means a varint boolean follows.
                    case 16:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Any other key, such as a field 1 key with wire type 0, is skipped rather
                        // than read as a value.
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// The limit is the position after the prefix plus the prefix value; passing it throws, and
        /// reaching it ends the record.
        /// </summary>
        public static UserRangeData DeserializeLengthDelimited(Stream stream, UserRangeData instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                // Reaching the end of the stream before the limit throws, because the prefix
                // promised more data.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 9:
                        instance.CutOffset = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 16:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// A length of 0 ends at once and leaves both properties unchanged.
        /// </summary>
        public static UserRangeData DeserializeLength(Stream stream, int length, UserRangeData instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                
                switch (keyByte)
                {
                    case 9:
                        instance.CutOffset = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 16:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey(((byte)(keyByte)), stream);
                        switch (key.Field)
                        {
                            case 0:
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Always writes both fields, first the key and then the value; nothing is left out, so a
        /// default instance still gives a non-empty output.
        /// </summary>
        public static void Serialize(Stream stream, UserRangeData instance)
        {
            stream.WriteByte(9);
            ProtocolParser.WriteDouble(stream, instance.CutOffset);
            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.isUnlimited);
        }
        
        /// <summary>
        /// Serializes into a pooled stream and copies the result out before the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(UserRangeData instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
