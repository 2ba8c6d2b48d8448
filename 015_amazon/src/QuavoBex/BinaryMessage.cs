/*
 * Encodes and decodes a small set of protocol-buffer messages by hand with the SilentOrbit
 * ProtocolParser helpers. Four single-field wrappers hold an int, a bool, a float or a ulong, and
 * MsgArg holds up to seven alternative argument forms as fields 1 to 7. Every type offers the same
 * entry points. Deserialize reads tags until the stream ends, DeserializeLengthDelimited first
 * reads a varint byte count, DeserializeLength takes the count from the caller, and the byte[]
 * overloads wrap a MemoryStream around Deserialize. MsgArg drives the wrappers and MsgStrings
 * through their length-prefixed readers, and when writing it serializes each into a pooled scratch
 * stream so the length can go ahead of the content. Unknown fields are skipped, while a key with
 * field number 0 aborts with an IOException.
 */
using MsgStrings = DorviLin.MsgStrings;
namespace QuavoBex
{
#line hidden
    /// <summary>
    /// Message with one field, number 1, sent as a varint. Its tag byte 8 is (1 &lt;&lt; 3) | 0,
    /// meaning field 1 with wire type 0.
    /// </summary>
    public class MsgArgInt
    {
        /// <summary>
        /// On the wire this is the varint of the sign-extended 64-bit value, so 150 encodes as 96
        /// 01 and -1 takes ten bytes. Reading casts the ulong back to int; in C#'s default
        /// unchecked context that keeps the low 32 bits, which turns the ten-byte form of -1 back
        /// into -1.
        /// </summary>
        public int val { get; set; }

        /// <summary>
        /// Allocates a fresh instance and reads until the stream ends, so the stream must hold this
        /// message and nothing after it; for a message embedded in other data, use the
        /// length-delimited form.
        /// </summary>
        public static MsgArgInt Deserialize(global::System.IO.Stream stream)
        {
            var instance = new MsgArgInt();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Fresh-instance form of the length-prefixed reader, for a message that sits inside a
        /// larger stream. MsgArg uses it for field 1 the first time that field appears.
        /// </summary>
        public static MsgArgInt DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new MsgArgInt();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Fresh-instance form of the bounded reader where the caller supplies the byte count
        /// instead of a varint prefix in the stream.
        /// </summary>
        public static MsgArgInt DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new MsgArgInt();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole buffer in a MemoryStream, so every byte is parsed as this message. An
        /// empty array gives an instance with val 0.
        /// </summary>
        public static MsgArgInt Deserialize(byte[] buffer)
        {
            var instance = new MsgArgInt();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance: a field present in the buffer overwrites
        /// val, and when the field is absent the current value stays.
        /// </summary>
        public static MsgArgInt Deserialize(byte[] buffer, MsgArgInt instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader. End of stream at a tag boundary is the only normal exit, so input with
        /// no fields returns the instance unchanged.
        /// </summary>
        public static MsgArgInt Deserialize(global::System.IO.Stream stream, MsgArgInt instance)
        {
            while (true)
            {
                var rawKey = stream.ReadByte();
                if (rawKey == -1)
                {
                    return instance;
                }

                var reader = (byte) rawKey;
                // Fast path for the exact single-byte tag of field 1 as a varint. Each occurrence
                // overwrites the last, so when the field repeats the final value wins.
                if (reader == 8)
                {
                    instance.val = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }

                // Any other byte is decoded as a full, possibly multi-byte key. This includes
                // field 1 sent with another wire type, such as byte 13, which is then skipped and
                // not read into val.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                // Field number 0 is not valid in protocol buffers and usually means the reader has
                // lost its place in the bytes, so it stops here and does not try to skip.
                if (key.Field == 0u)
                {
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }

                // SkipKey consumes the value according to the key's wire type, so fields this
                // reader does not know pass through without error.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
        }

        /// <summary>
        /// Reads a varint byte count and parses only that many bytes, leaving anything after them
        /// for the caller. The stream must support Position, which the limit checks rely on.
        /// </summary>
        public static MsgArgInt DeserializeLengthDelimited(global::System.IO.Stream stream, MsgArgInt instance)
        {
            var limit = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // The limit is measured after the prefix is consumed. A prefix 03 read at position 10
            // leaves Position at 11, so the limit is 14.
            limit += stream.Position;
            while (true)
            {
                // A key is read only if it starts before the limit. Its value may still run past
                // the limit, and the check after the branch catches that.
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        // Inside a declared length, end of stream means the input was cut short,
                        // so this reader throws where the unbounded one would return.
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 8)
                    {
                        instance.val = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                // Stopping exactly on the limit is the normal exit. A zero prefix takes this path
                // at once and leaves the instance untouched.
                if (stream.Position == limit)
                {
                    break;
                }

                // Position beyond the limit means the last value straddled the declared end, so
                // the prefix and the content disagree.
                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Same bounded loop as DeserializeLengthDelimited, with the limit built from the caller's
        /// length. A length of 0 returns at once, and a negative length puts the limit behind
        /// Position, which throws on the first pass.
        /// </summary>
        public static MsgArgInt DeserializeLength(global::System.IO.Stream stream, int length, MsgArgInt instance)
        {
            var limit = stream.Position + (long) length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 8)
                    {
                        instance.val = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Writes the tag and the value even when val is 0, so the output is never empty. For
        /// example, 150 gives the three bytes 08 96 01.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgArgInt instance)
        {
            stream.WriteByte(8);
            // The cast to ulong sign-extends a negative int, so any negative value takes the full
            // ten-byte varint.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.val);
        }

        /// <summary>
        /// Serializes into a stream from the shared recyclable pool and copies the content out with
        /// ToArray. The using block then returns the stream to the pool, which does not affect the
        /// returned array.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArgInt instance)
        {
            using (var memoryStream =
                   global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }

    /// <summary>
    /// Single-field message holding a bool in field 1 as a varint. It uses the same tag byte 8 and
    /// the same reader layout as MsgArgInt.
    /// </summary>
    public class MsgArgBool
    {
        public bool val { get; set; }

        /// <summary>
        /// Reads to end of stream into a fresh instance; an empty stream yields false.
        /// </summary>
        public static MsgArgBool Deserialize(global::System.IO.Stream stream)
        {
            var instance = new MsgArgBool();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgArgBool DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new MsgArgBool();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArgBool DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new MsgArgBool();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgArgBool Deserialize(byte[] buffer)
        {
            var instance = new MsgArgBool();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgBool Deserialize(byte[] buffer, MsgArgBool instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader with the same exit and skip rules as MsgArgInt.Deserialize.
        /// </summary>
        public static MsgArgBool Deserialize(global::System.IO.Stream stream, MsgArgBool instance)
        {
            while (true)
            {
                var rawKey = stream.ReadByte();
                if (rawKey == -1)
                {
                    return instance;
                }

                var reader = (byte) rawKey;
                if (reader == 8)
                {
                    // ReadBool consumes the varint value of field 1. When the field repeats, the
                    // last occurrence decides the result.
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                if (key.Field == 0u)
                {
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
        }

        /// <summary>
        /// Bounded reader that MsgArg uses for field 3. Limit arithmetic and errors match
        /// MsgArgInt.DeserializeLengthDelimited.
        /// </summary>
        public static MsgArgBool DeserializeLengthDelimited(global::System.IO.Stream stream, MsgArgBool instance)
        {
            var limit = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 8)
                    {
                        instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Caller-sized bounded reader. The length must cover whole fields or the after-loop check
        /// throws.
        /// </summary>
        public static MsgArgBool DeserializeLength(global::System.IO.Stream stream, int length, MsgArgBool instance)
        {
            var limit = stream.Position + (long) length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 8)
                    {
                        instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Always writes the field, so false is encoded as tag 08 followed by a zero value and is
        /// not omitted.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgArgBool instance)
        {
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.val);
        }

        /// <summary>
        /// Returns a new array with the tag followed by the encoded bool.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArgBool instance)
        {
            using (var memoryStream =
                   global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }

    /// <summary>
    /// Single-field message whose field 1 uses wire type 5, a fixed 32-bit value, giving tag byte
    /// 13, which is (1 &lt;&lt; 3) | 5.
    /// </summary>
    public class MsgArgFloat
    {
        public float val { get; set; }

        /// <summary>
        /// Fresh-instance unbounded reader; an empty stream yields 0.
        /// </summary>
        public static MsgArgFloat Deserialize(global::System.IO.Stream stream)
        {
            var instance = new MsgArgFloat();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgArgFloat DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new MsgArgFloat();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArgFloat DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new MsgArgFloat();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgArgFloat Deserialize(byte[] buffer)
        {
            var instance = new MsgArgFloat();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgFloat Deserialize(byte[] buffer, MsgArgFloat instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader; like the other wrappers it returns only when the stream ends at a tag
        /// boundary.
        /// </summary>
        public static MsgArgFloat Deserialize(global::System.IO.Stream stream, MsgArgFloat instance)
        {
            while (true)
            {
                var rawKey = stream.ReadByte();
                if (rawKey == -1)
                {
                    return instance;
                }

                var reader = (byte) rawKey;
                // Only byte 13 is read into val. Field 1 sent as a varint (byte 8) goes down the
                // generic path and is skipped, leaving val unchanged.
                if (reader == 13)
                {
                    // ReadFloat takes the fixed four-byte value of wire type 5, so the field's
                    // size never depends on the number stored.
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                if (key.Field == 0u)
                {
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
        }

        /// <summary>
        /// Bounded reader that MsgArg uses for field 4. The body inside the prefix is normally five
        /// bytes, the tag plus four value bytes.
        /// </summary>
        public static MsgArgFloat DeserializeLengthDelimited(global::System.IO.Stream stream, MsgArgFloat instance)
        {
            var limit = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 13)
                    {
                        instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Caller-sized bounded reader; a length of 5 matches exactly one field 1 entry.
        /// </summary>
        public static MsgArgFloat DeserializeLength(global::System.IO.Stream stream, int length, MsgArgFloat instance)
        {
            var limit = stream.Position + (long) length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 13)
                    {
                        instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Writes tag 13 and four value bytes, so every serialized MsgArgFloat is five bytes long,
        /// including one that holds 0.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgArgFloat instance)
        {
            stream.WriteByte(13);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.val);
        }

        /// <summary>
        /// Returns the five-byte encoding as a new array.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArgFloat instance)
        {
            using (var memoryStream =
                   global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }

    /// <summary>
    /// Single-field message holding an unsigned 64-bit value as a varint in field 1 with tag byte
    /// 8. No cast is involved, so the whole ulong range survives a round trip.
    /// </summary>
    public class MsgArgUInt64
    {
        public ulong val { get; set; }

        /// <summary>
        /// Fresh-instance unbounded reader; an empty stream yields 0.
        /// </summary>
        public static MsgArgUInt64 Deserialize(global::System.IO.Stream stream)
        {
            var instance = new MsgArgUInt64();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgArgUInt64 DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new MsgArgUInt64();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArgUInt64 DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new MsgArgUInt64();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgArgUInt64 Deserialize(byte[] buffer)
        {
            var instance = new MsgArgUInt64();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgUInt64 Deserialize(byte[] buffer, MsgArgUInt64 instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader; values are stored as read with no narrowing.
        /// </summary>
        public static MsgArgUInt64 Deserialize(global::System.IO.Stream stream, MsgArgUInt64 instance)
        {
            while (true)
            {
                var rawKey = stream.ReadByte();
                if (rawKey == -1)
                {
                    return instance;
                }

                var reader = (byte) rawKey;
                if (reader == 8)
                {
                    // The varint grows with the value: up to 127 takes one byte after the tag, and
                    // ulong.MaxValue takes ten.
                    instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                if (key.Field == 0u)
                {
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
        }

        /// <summary>
        /// Bounded reader that MsgArg uses for field 5. The prefix and the limit behave as in
        /// MsgArgInt.DeserializeLengthDelimited.
        /// </summary>
        public static MsgArgUInt64 DeserializeLengthDelimited(global::System.IO.Stream stream, MsgArgUInt64 instance)
        {
            var limit = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 8)
                    {
                        instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Caller-sized bounded reader; zero length leaves the instance as given, and a negative
        /// length throws.
        /// </summary>
        public static MsgArgUInt64 DeserializeLength(global::System.IO.Stream stream, int length,
            MsgArgUInt64 instance)
        {
            var limit = stream.Position + (long) length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    if (reader == 8)
                    {
                        instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Writes the tag and the raw ulong varint, even for 0, so the output is at least two
        /// bytes.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgArgUInt64 instance)
        {
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.val);
        }

        /// <summary>
        /// Returns a new array that Deserialize(byte[]) can read back.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArgUInt64 instance)
        {
            using (var memoryStream =
                   global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }

    /// <summary>
    /// One argument in any of seven forms, fields 1 to 7. All of them use wire type 2, so each tag
    /// byte is (n &lt;&lt; 3) | 2: 10, 18, 26, 34, 42, 50 and 58. Several members may be set at
    /// once. Serialize writes every non-null member, and the readers fill whichever fields appear.
    /// </summary>
    public class MsgArg
    {
        /// <summary>
        /// Field 1. A reference-typed wrapper, so null means the field is absent, which a plain int
        /// could not express; the same holds for asBool, asFloat and asUInt64.
        /// </summary>
        public MsgArgInt asInt { get; set; }

        /// <summary>
        /// Field 2. Null means absent, while an empty string is still written with a zero length.
        /// </summary>
        public string asString { get; set; }

        public MsgArgBool asBool { get; set; }

        public MsgArgFloat asFloat { get; set; }

        public MsgArgUInt64 asUInt64 { get; set; }

        /// <summary>
        /// Field 6, a message type from DorviLin that is handled here only through its own
        /// DeserializeLengthDelimited and Serialize.
        /// </summary>
        public MsgStrings asStrings { get; set; }

        /// <summary>
        /// Field 7. Null is omitted, while an empty array is written with length 0.
        /// </summary>
        public byte[] asBinary { get; set; }

        /// <summary>
        /// Fresh-instance unbounded reader; members whose fields do not appear stay null.
        /// </summary>
        public static MsgArg Deserialize(global::System.IO.Stream stream)
        {
            var instance = new MsgArg();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgArg DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new MsgArg();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArg DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new MsgArg();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// An empty buffer yields a MsgArg with every member null.
        /// </summary>
        public static MsgArg Deserialize(byte[] buffer)
        {
            var instance = new MsgArg();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArg Deserialize(byte[] buffer, MsgArg instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader. Each case consumes its field's length-prefixed payload and continues
        /// the loop. A byte that matches no case drops out of the switch to the generic key path.
        /// </summary>
        public static MsgArg Deserialize(global::System.IO.Stream stream, MsgArg instance)
        {
            while (true)
            {
                var rawKey = stream.ReadByte();
                if (rawKey == -1)
                {
                    return instance;
                }

                var reader = (byte) rawKey;
                switch (reader)
                {
                    case 10:
                    {
                        // A repeated nested field merges into the object already present instead
                        // of replacing it: inner fields that appear overwrite, and those absent
                        // keep their values.
                        if (instance.asInt == null)
                        {
                            instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                        }
                        else
                        {
                            MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
                        }
                    }
                        continue;
                    case 18:
                    {
                        // Strings are not merged. When field 2 repeats, the last value replaces
                        // the earlier one.
                        instance.asString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    }
                        continue;
                    case 26:
                    {
                        if (instance.asBool == null)
                        {
                            instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                        }
                        else
                        {
                            MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
                        }
                    }
                        continue;
                    case 34:
                    {
                        if (instance.asFloat == null)
                        {
                            instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
                        }
                        else
                        {
                            MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        }
                    }
                        continue;
                    case 42:
                    {
                        if (instance.asUInt64 == null)
                        {
                            instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                        }
                        else
                        {
                            MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
                        }
                    }
                        continue;
                    case 50:
                    {
                        if (instance.asStrings == null)
                        {
                            // MsgStrings reads its own prefix and stays inside it, so the stream
                            // ends up just after field 6 for the next tag.
                            instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                        }
                        else
                        {
                            MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
                        }
                    }
                        continue;
                    case 58:
                    {
                        // ReadBytes returns the length-prefixed payload as a new array, replacing
                        // any earlier one.
                        instance.asBinary = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                    }
                        continue;
                }

                // Reached only when no case matched, since every handled case ends in continue.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                if (key.Field == 0u)
                {
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
        }

        /// <summary>
        /// Bounded reader for a MsgArg embedded in an outer message. Each nested field sets its own
        /// limit from its own prefix, and this loop checks its own limit again once the nested read
        /// returns.
        /// </summary>
        public static MsgArg DeserializeLengthDelimited(global::System.IO.Stream stream, MsgArg instance)
        {
            var limit = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    switch (reader)
                    {
                        case 10:
                        {
                            // Same merge rule as the unbounded reader: create on the first
                            // occurrence, merge into the existing object on later ones.
                            if (instance.asInt == null)
                            {
                                instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
                            }
                        }
                            continue;
                        case 18:
                        {
                            instance.asString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        }
                            continue;
                        case 26:
                        {
                            if (instance.asBool == null)
                            {
                                instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
                            }
                        }
                            continue;
                        case 34:
                        {
                            if (instance.asFloat == null)
                            {
                                instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                            }
                        }
                            continue;
                        case 42:
                        {
                            if (instance.asUInt64 == null)
                            {
                                instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
                            }
                        }
                            continue;
                        case 50:
                        {
                            if (instance.asStrings == null)
                            {
                                instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
                            }
                        }
                            continue;
                        case 58:
                        {
                            instance.asBinary = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        }
                            continue;
                    }

                    // An unknown key inside the bounded range is skipped. If its value crosses the
                    // limit, the Position check below throws.
                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                // Nested reads that each end exactly on their own limit leave Position on this
                // limit only if the outer prefix matched the sum of the fields.
                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Caller-sized bounded reader with the same field handling as DeserializeLengthDelimited.
        /// </summary>
        public static MsgArg DeserializeLength(global::System.IO.Stream stream, int length, MsgArg instance)
        {
            // Both operands are long, so a length up to int.MaxValue cannot overflow the sum for
            // any stream position a MemoryStream can reach.
            var limit = stream.Position + (long) length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var rawKey = stream.ReadByte();
                    if (rawKey == -1)
                    {
                        throw new global::System.IO.EndOfStreamException();
                    }

                    var reader = (byte) rawKey;
                    switch (reader)
                    {
                        case 10:
                        {
                            if (instance.asInt == null)
                            {
                                instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
                            }
                        }
                            continue;
                        case 18:
                        {
                            instance.asString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        }
                            continue;
                        case 26:
                        {
                            if (instance.asBool == null)
                            {
                                instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
                            }
                        }
                            continue;
                        case 34:
                        {
                            if (instance.asFloat == null)
                            {
                                instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                            }
                        }
                            continue;
                        case 42:
                        {
                            if (instance.asUInt64 == null)
                            {
                                instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
                            }
                        }
                            continue;
                        case 50:
                        {
                            if (instance.asStrings == null)
                            {
                                instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                            }
                            else
                            {
                                MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
                            }
                        }
                            continue;
                        case 58:
                        {
                            instance.asBinary = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        }
                            continue;
                    }

                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) rawKey, stream);
                    if (key.Field == 0u)
                    {
                        throw new global::System.IO.IOException(
                            "Invalid field id: 0, something went wrong in the stream");
                    }

                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }

                if (stream.Position == limit)
                {
                    break;
                }

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        /// <summary>
        /// Writes members in field order 1 to 7 and skips nulls, so an instance with every member
        /// null produces no bytes.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgArg instance)
        {
            if (instance.asInt != null)
            {
                // A nested message is first written to a pooled scratch stream, because its byte
                // count must be on the wire before its content. For example, asInt holding 150
                // produces 0A 03 08 96 01.
                stream.WriteByte(10);
                using (var ms =
                       global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    MsgArgInt.Serialize(ms, instance.asInt);
                    // ms.Length is exactly the count that the nested Serialize wrote, and the
                    // reader later uses it as its limit.
                    var length = (uint) ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    // WriteTo copies the scratch content after the prefix, and the using block
                    // then returns the scratch stream to the pool.
                    ms.WriteTo(stream);
                }
            }

            if (instance.asString != null)
            {
                stream.WriteByte(18);
                // WriteString emits the length-prefixed text that ReadString consumes for tag 18.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.asString);
            }

            if (instance.asBool != null)
            {
                stream.WriteByte(26);
                using (var ms =
                       global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // Same scratch-and-prefix sequence as field 1, with the bool wrapper's tag and
                    // value as the body.
                    MsgArgBool.Serialize(ms, instance.asBool);
                    var length = (uint) ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }

            if (instance.asFloat != null)
            {
                stream.WriteByte(34);
                using (var ms =
                       global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // The float body is always five bytes, so this field is written as tag 34,
                    // length 5, then those five bytes.
                    MsgArgFloat.Serialize(ms, instance.asFloat);
                    var length = (uint) ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }

            if (instance.asUInt64 != null)
            {
                stream.WriteByte(42);
                using (var ms =
                       global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // Same sequence for field 5. The body length varies with the ulong's varint
                    // size, from two to eleven bytes.
                    MsgArgUInt64.Serialize(ms, instance.asUInt64);
                    var length = (uint) ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }

            if (instance.asStrings != null)
            {
                stream.WriteByte(50);
                using (var ms =
                       global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // MsgStrings writes its own body into the scratch stream; only its length and
                    // bytes are handled here.
                    MsgStrings.Serialize(ms, instance.asStrings);
                    var length = (uint) ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }

            if (instance.asBinary != null)
            {
                stream.WriteByte(58);
                // WriteBytes emits the length-prefixed payload that ReadBytes consumes for tag 58.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.asBinary);
            }
        }

        /// <summary>
        /// Returns the complete encoding as a new array, which Deserialize(byte[]) reads back into
        /// an equivalent MsgArg.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArg instance)
        {
            using (var memoryStream =
                   global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }
}
