/*
 * Four classes, ObjInt, ObjInt64, ObjBool and ObjFloat, each wrap a single value called val and
 * read and write it as protocol buffers field 1 through the SilentOrbit ProtocolParser helpers.
 * Every class follows the same path. The one-argument Deserialize overloads create an empty
 * instance with the hidden parameterless constructor and pass it to the overload that takes an
 * instance, which fills val one key at a time. The byte-array overloads first wrap the array in a
 * MemoryStream. The three read modes differ only in where a message ends: at end of stream, after
 * a varint length prefix, or after a length the caller gives. Serialize writes the key byte and
 * the value with no length prefix, and SerializeToBytes runs it over a pooled stream.
 */
#pragma warning disable CS1591, CS0612, NullableReferenceTypeWarning, CS8981, CS8618
namespace Notifier.protocol
{

    /// <summary>
    /// Holds one 32-bit integer sent as field 1 with the varint wire type. It is mutable, so the
    /// Deserialize overloads that take an instance can fill an existing object.
    /// </summary>
    [global::System.Serializable]
    public class ObjInt
    {
        /// <summary>
        /// DefaultValue is component-model metadata only: Serialize writes val even when it is 0,
        /// so a zero still costs two bytes, 08 00.
        /// </summary>
        [global::System.ComponentModel.DefaultValue(default(int))]
        public int val { get; set; }
        
        /// <summary>
        /// Hidden from editor completion, but every one-argument Deserialize overload relies on it
        /// to make the instance it fills.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ObjInt() {}
        public ObjInt(int val)
        {
            this.val = val;
        }
        
        /// <summary>
        /// Reads until the stream ends, so the stream must hold this message and nothing after it;
        /// with no bytes left, val stays 0.
        /// </summary>
        public static ObjInt Deserialize(global::System.IO.Stream stream)
        {
            var instance = new ObjInt();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// For messages written behind a varint length prefix, which lets several messages share
        /// one stream.
        /// </summary>
        public static ObjInt DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new ObjInt();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The length counts bytes from the stream's current position, so the stream must support
        /// Position.
        /// </summary>
        public static ObjInt DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new ObjInt();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Treats the whole array as one message, the same as reading a stream to its end; the
        /// MemoryStream is disposed on return.
        /// </summary>
        public static ObjInt Deserialize(byte[] buffer)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream);
        }

        /// <summary>
        /// If the buffer holds no field 1, the instance keeps its current val, so this overload can
        /// merge data into an object that already has a value.
        /// </summary>
        public static ObjInt Deserialize(byte[] buffer, ObjInt instance)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream, instance);
        }

        /// <summary>
        /// Reads one key per pass until ReadByte returns -1. If field 1 appears more than once,
        /// each later value overwrites the earlier one, so the last one wins.
        /// </summary>
        public static ObjInt Deserialize(global::System.IO.Stream stream, ObjInt instance)
        {
            while (true)
            {
                var key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }

                // 8 is the complete one-byte key for field 1 with the varint wire type, (1 << 3) |
                // 0. Checking it first avoids the general key parser for the only known field.
                if (key == 8)
                {
                    // Serialize writes a negative int as the (ulong) of its sign-extended value;
                    // the unchecked cast keeps the low 32 bits. So -1, read back as
                    // 0xFFFFFFFFFFFFFFFF, becomes -1 again, and a wider value from another sender
                    // is truncated without error.
                    instance.val = unchecked((int)(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)));
                    continue;
                }

                // Any other byte is the first byte of a key, which ReadKey completes from the
                // stream. This includes field 1 sent with a different wire type, which is then
                // skipped rather than read.
                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                // Field number 0 cannot occur in a valid message, so a zero here means the reader
                // is out of step with the data.
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                // Unknown fields are skipped according to their wire type, so messages with extra
                // fields still parse.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        /// <summary>
        /// The prefix length is added to the position after the prefix. For bytes 02 08 05 at
        /// position 0, the limit is 1 + 2 = 3; after key 08 and value 5 the position is 3, and the
        /// loop stops with val 5.
        /// </summary>
        public static ObjInt DeserializeLengthDelimited(global::System.IO.Stream stream, ObjInt instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    // Landing exactly on the limit is the only clean end; overshooting means a
                    // field ran across the message boundary.
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    // Unlike the unbounded reader, hitting end of stream before the limit means
                    // the message was cut short, so it is an error here.
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 8)
                {
                    instance.val = unchecked((int)(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)));
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        /// <summary>
        /// Same checks as the length-prefixed reader, but the limit is the current position plus
        /// the given length. A length of 0 returns at once with the instance unchanged.
        /// </summary>
        public static ObjInt DeserializeLength(global::System.IO.Stream stream, int length, ObjInt instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 8)
                {
                    instance.val = unchecked((int)(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)));
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }
        
        /// <summary>
        /// Always writes the key and the value, even for 0, and adds no length prefix. The output
        /// therefore fits Deserialize and DeserializeLength, but DeserializeLengthDelimited needs a
        /// varint length written before it.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, ObjInt instance)
        {
            stream.WriteByte(8);
            // Casting a negative int to ulong sign-extends it, so -1 is written as ten varint
            // bytes rather than five.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.val);
        }
        
        /// <summary>
        /// ToArray runs inside the using block, so the bytes are copied out before the pooled
        /// stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(ObjInt instance)
        {
            using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Same layout as ObjInt but with a 64-bit value. Field 1 uses the same key byte 8, so bytes
    /// written by one class parse with the other, subject to ObjInt's 32-bit truncation.
    /// </summary>
    [global::System.Serializable]
    public class ObjInt64
    {
        [global::System.ComponentModel.DefaultValue(default(long))]
        public long val { get; set; }
        
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ObjInt64() {}
        public ObjInt64(long val)
        {
            this.val = val;
        }
        
        public static ObjInt64 Deserialize(global::System.IO.Stream stream)
        {
            var instance = new ObjInt64();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ObjInt64 DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new ObjInt64();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ObjInt64 DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new ObjInt64();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ObjInt64 Deserialize(byte[] buffer)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream);
        }

        public static ObjInt64 Deserialize(byte[] buffer, ObjInt64 instance)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream, instance);
        }

        public static ObjInt64 Deserialize(global::System.IO.Stream stream, ObjInt64 instance)
        {
            while (true)
            {
                var key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }

                if (key == 8)
                {
                    // The unchecked cast reverses the (ulong) cast in Serialize bit for bit, so
                    // every long, negative ones included, survives a round trip.
                    instance.val = unchecked((long)(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)));
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        public static ObjInt64 DeserializeLengthDelimited(global::System.IO.Stream stream, ObjInt64 instance)
        {
            // The length prefix is read as a 32-bit unsigned varint and widened to long before the
            // current position is added.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 8)
                {
                    instance.val = unchecked((long)(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)));
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        public static ObjInt64 DeserializeLength(global::System.IO.Stream stream, int length, ObjInt64 instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 8)
                {
                    instance.val = unchecked((long)(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)));
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }
        
        public static void Serialize(global::System.IO.Stream stream, ObjInt64 instance)
        {
            stream.WriteByte(8);
            // Values from 0 to 127 take one varint byte; negative values take the full ten.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.val);
        }
        
        public static byte[] SerializeToBytes(ObjInt64 instance)
        {
            using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Holds one boolean as field 1 with the varint wire type. Unlike ObjInt and ObjInt64, it has
    /// no constructor that takes the value, so callers set val after construction.
    /// </summary>
    [global::System.Serializable]
    public class ObjBool
    {

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ObjBool() {}
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool val { get; set; }
        
        public static ObjBool Deserialize(global::System.IO.Stream stream)
        {
            var instance = new ObjBool();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ObjBool DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new ObjBool();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ObjBool DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new ObjBool();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ObjBool Deserialize(byte[] buffer)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream);
        }

        public static ObjBool Deserialize(byte[] buffer, ObjBool instance)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream, instance);
        }

        public static ObjBool Deserialize(global::System.IO.Stream stream, ObjBool instance)
        {
            while (true)
            {
                var key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }

                if (key == 8)
                {
                    // ReadBool reads the varint that follows key 8; as in the other classes, a
                    // later field 1 replaces an earlier one.
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        public static ObjBool DeserializeLengthDelimited(global::System.IO.Stream stream, ObjBool instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 8)
                {
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        public static ObjBool DeserializeLength(global::System.IO.Stream stream, int length, ObjBool instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 8)
                {
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }
        
        /// <summary>
        /// Writes key 8 and the boolean through WriteBool even when val is false, so the encoded
        /// message is never empty.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, ObjBool instance)
        {
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.val);
        }
        
        public static byte[] SerializeToBytes(ObjBool instance)
        {
            using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Holds one single-precision float as field 1. It has only the parameterless constructor, so
    /// val is set afterwards.
    /// </summary>
    [global::System.Serializable]
    public class ObjFloat
    {

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ObjFloat() {}
        [global::System.ComponentModel.DefaultValue(default(float))]
        public float val { get; set; }
        
        public static ObjFloat Deserialize(global::System.IO.Stream stream)
        {
            var instance = new ObjFloat();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ObjFloat DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new ObjFloat();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ObjFloat DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new ObjFloat();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ObjFloat Deserialize(byte[] buffer)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream);
        }

        public static ObjFloat Deserialize(byte[] buffer, ObjFloat instance)
        {
            using (var stream = new global::System.IO.MemoryStream(buffer))
                return Deserialize(stream, instance);
        }

        public static ObjFloat Deserialize(global::System.IO.Stream stream, ObjFloat instance)
        {
            while (true)
            {
                var key = stream.ReadByte();
                if (key == -1)
                {
                    break;
                }

                // 13 is (1 << 3) | 5: field 1 with the fixed 32-bit wire type, so the value is
                // four bytes rather than a varint.
                if (key == 13)
                {
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        public static ObjFloat DeserializeLengthDelimited(global::System.IO.Stream stream, ObjFloat instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 13)
                {
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                }

                // A key byte of 8, a varint field 1, reaches this path and is skipped rather than
                // turned into a float.
                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }

        public static ObjFloat DeserializeLength(global::System.IO.Stream stream, int length, ObjFloat instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                var key = stream.ReadByte();
                if (key == -1)
                {
                    throw new global::System.IO.EndOfStreamException();
                }

                if (key == 13)
                {
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                }

                var key2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                uint field = key2.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key2);
            }

            return instance;
        }
        
        public static void Serialize(global::System.IO.Stream stream, ObjFloat instance)
        {
            // The key and four value bytes are written even for 0.0, giving a five-byte message.
            stream.WriteByte(13);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.val);
        }
        
        /// <summary>
        /// Same pooled-stream pattern as the other classes; for this type the returned array is
        /// always five bytes long.
        /// </summary>
        public static byte[] SerializeToBytes(ObjFloat instance)
        {
            using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
    }

}
