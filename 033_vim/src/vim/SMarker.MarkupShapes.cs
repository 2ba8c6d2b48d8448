/*
 * Encodes and decodes the marker's shape records to and from the protocol buffers wire format.
 * These are a rectangle with center, size and rotation, an arrow, a stroke style, a fill and a
 * text label, and each has hand-written readers and writers that call the SilentOrbit
 * ProtocolParser. MarkupRect, MarkupArrow, MarkupStroke and MarkupFill each have three readers:
 * one reads to the end of the stream, one first reads a varint length prefix, and one takes the
 * length from the caller. The overloads that take no instance create a new object and delegate to
 * these readers. Readers dispatch on the first key byte, store values into the passed instance,
 * skip unknown fields and reject field number 0. Writers emit every field in field-number order,
 * and SerializeToBytes wraps Serialize to return a byte array.
 */
namespace vim
{
    public partial class SMarker
    {
        public partial class Diff
        {
            /// <summary>
            /// Runs the class's Serialize into a stream from the parser's
            /// RecyclableMemoryStreamManager and returns ToArray(), a new array holding just the
            /// written bytes. The using block disposes the buffer stream only after that copy
            /// exists, so the returned array stays valid.
            /// </summary>
            public static byte[] SerializeToBytes(Diff instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Rectangle record with two nested Vector2 fields and one float. On the wire, center is
        /// field 1 and size is field 2, both length-delimited messages, and rotation is field 3 as
        /// a fixed 32-bit value.
        /// </summary>
        public class MarkupRect
        {
            /// <summary>
            /// Must stay a field, not a property: every reader passes it by ref to
            /// Vector2.DeserializeLengthDelimited so it is filled in place, and C# does not allow a
            /// property to be passed by ref.
            /// </summary>
            public Vector2 center;

            /// <summary>
            /// Also passed by ref in the readers, so it must remain a field for the same reason as
            /// center.
            /// </summary>
            public Vector2 size;

            /// <summary>
            /// Written and read as a 4-byte float under key byte 29 (field 3, wire type 5).
            /// </summary>
            public float rotation { get; set; }

            // -------------------------------------------------------------
            #region ProtoBuf serialization

            public static SMarker.MarkupRect Deserialize(global::System.IO.Stream stream)
            {
                // A fresh instance, so any field missing from the stream keeps its default value
                // instead of a value from earlier data.
                var instance = new SMarker.MarkupRect();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint byte count before the message body and reads no further than that
            /// count.
            /// </summary>
            public static SMarker.MarkupRect DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                var instance = new SMarker.MarkupRect();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads exactly length bytes, with the count supplied by the caller rather than taken
            /// from the stream.
            /// </summary>
            public static SMarker.MarkupRect DeserializeLength(global::System.IO.Stream stream, int length)
            {
                var instance = new SMarker.MarkupRect();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The whole array is treated as one message, because the reader only stops at the end
            /// of the MemoryStream. The array must therefore hold this message and nothing after
            /// it.
            /// </summary>
            public static SMarker.MarkupRect Deserialize(byte[] buffer)
            {
                var instance = new SMarker.MarkupRect();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Overwrites only the fields present in buffer. Fields absent from buffer keep
            /// whatever values the passed instance already had, and the same instance is returned.
            /// </summary>
            public static SMarker.MarkupRect Deserialize(byte[] buffer, SMarker.MarkupRect instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// Reads key after key until ReadByte returns -1, so it consumes the rest of the
            /// stream, and an empty stream returns the instance unchanged. Keys that fit in one
            /// byte are matched directly. Any other key byte goes through ReadKey, which completes
            /// a multi-byte varint key if needed, and SkipKey then discards that field's value
            /// according to its wire type.
            /// </summary>
            public static SMarker.MarkupRect Deserialize(global::System.IO.Stream stream, SMarker.MarkupRect instance)
            {
                while (true)
                {
                    // Matching on a single byte works because, for field numbers 1 to 15, the key
                    // field << 3 | wire type fits in one byte.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        // 10 = 1 << 3 | 2: field 1 with wire type 2, a length-delimited nested
                        // message. Vector2 reads its own length prefix and updates center in
                        // place.
                        case 10:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.center);
                            continue;
                        // 18 = 2 << 3 | 2: field 2, the size vector, also length-delimited.
                        case 18:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.size);
                            continue;
                        // 29 = 3 << 3 | 5: field 3 as a fixed 4-byte value, read as a float.
                        case 29:
                            instance.rotation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        // Any key not matched above lands here. For example, key byte 24 (field 3
                        // sent as a varint) does not match case 29, so it is skipped rather than
                        // assigned to rotation.
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                // Field number 0 is never valid in protocol buffers, so a zero
                                // field means the reader is out of step with the data. Throwing
                                // stops it from misreading everything that follows.
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            // This break exits only the inner switch, not the while loop, so
                            // reading continues with the next key just as the continue statements
                            // do.
                            break;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Reads a varint length prefix, then reads fields until Position reaches the end of
            /// that span, so the stream must report Position. Unlike the to-end reader, reaching
            /// end of stream before the limit throws EndOfStreamException instead of returning a
            /// partial object.
            /// </summary>
            public static SMarker.MarkupRect DeserializeLengthDelimited(global::System.IO.Stream stream, SMarker.MarkupRect instance)
            {
                // The prefix is a byte count measured from just after itself. Adding Position
                // turns it into an absolute end: if prefix 12 is read at offset 40, Position
                // becomes 41 and limit becomes 53.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.center);
                            continue;
                        case 18:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.size);
                            continue;
                        case 29:
                            instance.rotation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                // If the last field's value ran past the limit, for example a float whose key sat
                // at limit - 1, Position ends beyond limit. This check turns that overrun into an
                // InvalidOperationException instead of returning the instance.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Same loop as the length-delimited reader, but no prefix is read and the span comes
            /// from the caller. A length of 0 returns the instance untouched.
            /// </summary>
            public static SMarker.MarkupRect DeserializeLength(global::System.IO.Stream stream, int length, SMarker.MarkupRect instance)
            {
                // Absolute end position: Position 100 with length 7 gives limit 107.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.center);
                            continue;
                        case 18:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.size);
                            continue;
                        case 29:
                            instance.rotation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                // An overrun past the caller's length is rejected here, in the same way as in
                // DeserializeLengthDelimited.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes every field on each call, including zero vectors and a zero rotation, in
            /// field order 1, 2, 3. The readers match each field by its key, so they do not depend
            /// on this order.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, SMarker.MarkupRect instance)
            {
                stream.WriteByte(10);
                // The nested vector is serialized into a separate buffer first, because its byte
                // count must be written as a varint before the bytes themselves.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector2.Serialize(ms, instance.center);
                    // The buffered byte count becomes the varint length prefix that a
                    // length-delimited reader expects in front of the vector.
                    uint keylen = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, keylen);
                    // WriteTo copies the buffer's entire content to stream, regardless of where
                    // the buffer's own position stands after writing.
                    ms.WriteTo(stream);
                }
                stream.WriteByte(18);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector2.Serialize(ms, instance.size);
                    uint keylen = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, keylen);
                    ms.WriteTo(stream);
                }
                // Key 29, then the float as a fixed 4-byte value, matching case 29 in the readers.
                stream.WriteByte(29);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.rotation);
            }

            /// <summary>
            /// Produces the same bytes as Serialize with no length prefix, so its output pairs with
            /// Deserialize(byte[]) rather than DeserializeLengthDelimited.
            /// </summary>
            public static byte[] SerializeToBytes(MarkupRect instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            #endregion

        }

        /// <summary>
        /// Arrow record: fields 1 and 2 are nested Vector2 messages (start and end), field 3 is a
        /// fixed 32-bit float (size), and fields 4 and 5 are varint integers (startType and
        /// endType).
        /// </summary>
        public class MarkupArrow
        {
            /// <summary>
            /// Kept as a field because the readers pass it by ref to
            /// Vector2.DeserializeLengthDelimited.
            /// </summary>
            public Vector2 start;

            /// <summary>
            /// Also passed by ref in the readers, so it must remain a field.
            /// </summary>
            public Vector2 end;

            public float size { get; set; }

            /// <summary>
            /// Stored on the wire as a varint of its value cast to ulong. See the note in Serialize
            /// on how negative values survive the round trip.
            /// </summary>
            public int startType { get; set; }

            public int endType { get; set; }

            // -------------------------------------------------------------
            #region ProtoBuf serialization

            public static SMarker.MarkupArrow Deserialize(global::System.IO.Stream stream)
            {
                // A new instance, so absent fields stay at their defaults.
                var instance = new SMarker.MarkupArrow();
                Deserialize(stream, instance);
                return instance;
            }

            public static SMarker.MarkupArrow DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                // Expects a varint length prefix before the arrow's fields.
                var instance = new SMarker.MarkupArrow();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static SMarker.MarkupArrow DeserializeLength(global::System.IO.Stream stream, int length)
            {
                // Reads exactly length bytes, with no prefix.
                var instance = new SMarker.MarkupArrow();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static SMarker.MarkupArrow Deserialize(byte[] buffer)
            {
                // The entire array must be a single arrow message, since reading stops only at its
                // end.
                var instance = new SMarker.MarkupArrow();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.MarkupArrow Deserialize(byte[] buffer, SMarker.MarkupArrow instance)
            {
                // Refills the given instance. Fields missing from buffer keep their previous
                // values.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// The same read-to-end loop as MarkupRect.Deserialize, with two extra varint cases for
            /// the type fields. Unknown keys are skipped, and field 0 throws.
            /// </summary>
            public static SMarker.MarkupArrow Deserialize(global::System.IO.Stream stream, SMarker.MarkupArrow instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        // 10 = field 1, length-delimited: the start vector.
                        case 10:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.start);
                            continue;
                        // 18 = field 2, length-delimited: the end vector.
                        case 18:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.end);
                            continue;
                        // 29 = field 3 as a fixed 4-byte float.
                        case 29:
                            instance.size = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        // 32 = 4 << 3 | 0: field 4 as a varint, read as 64 bits and narrowed to
                        // int. In the default unchecked context the cast keeps the low 32 bits, so
                        // 0xFFFFFFFFFFFFFFFF becomes -1.
                        case 32:
                            instance.startType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 40 = 5 << 3 | 0: field 5 as a varint, narrowed to int in the same way.
                        case 40:
                            instance.endType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            // Only the key is completed here. SkipKey then reads past the value
                            // using the wire type carried in the key.
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Length-prefixed variant. It uses the same absolute limit, the same early
            /// end-of-stream exception and the same overrun check as in MarkupRect.
            /// </summary>
            public static SMarker.MarkupArrow DeserializeLengthDelimited(global::System.IO.Stream stream, SMarker.MarkupArrow instance)
            {
                // The prefix counts the bytes after itself, so adding Position gives the absolute
                // end.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.start);
                            continue;
                        case 18:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.end);
                            continue;
                        case 29:
                            instance.size = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        case 32:
                            instance.startType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.endType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                // Position beyond limit means the last field straddled the end of the prefixed
                // span.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Reads a caller-given span with no prefix. It needs a stream that reports Position.
            /// </summary>
            public static SMarker.MarkupArrow DeserializeLength(global::System.IO.Stream stream, int length, SMarker.MarkupArrow instance)
            {
                // For example, Position 0 with length 20 gives limit 20.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.start);
                            continue;
                        case 18:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.end);
                            continue;
                        case 29:
                            instance.size = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        case 32:
                            instance.startType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.endType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Always writes all five fields in field order. The vectors go through a temporary
            /// buffer so their length prefix can be written first.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, SMarker.MarkupArrow instance)
            {
                stream.WriteByte(10);
                // Buffering start first gives its exact byte count for the varint prefix.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector2.Serialize(ms, instance.start);
                    uint keylen = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, keylen);
                    ms.WriteTo(stream);
                }
                stream.WriteByte(18);
                // The end vector is buffered the same way, in its own buffer.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector2.Serialize(ms, instance.end);
                    uint keylen = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, keylen);
                    ms.WriteTo(stream);
                }
                // Key 29, then size as a fixed 4-byte float.
                stream.WriteByte(29);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.size);
                stream.WriteByte(32);
                // Casting a negative int to ulong sign-extends it: -1 becomes 0xFFFFFFFFFFFFFFFF
                // and takes ten varint bytes, and the reader's (int) cast restores -1.
                // Non-negative values such as 2 take a single byte (0x02).
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.startType);
                stream.WriteByte(40);
                // endType uses the same sign-extending cast as startType under key 40.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.endType);
            }

            /// <summary>
            /// Returns the unprefixed message bytes for use with Deserialize(byte[]).
            /// </summary>
            public static byte[] SerializeToBytes(MarkupArrow instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            #endregion

        }

        /// <summary>
        /// Flat record with no nested messages: color is varint field 1, thickness is fixed 32-bit
        /// field 2, and type is varint field 3.
        /// </summary>
        public class MarkupStroke
        {
            /// <summary>
            /// An int carried through 64-bit varints. A color with the top bit set, such as
            /// 0xFF000000 (-16777216 as an int), is negative and is encoded in ten bytes.
            /// </summary>
            public int color { get; set; }

            /// <summary>
            /// Written and read as a fixed 4-byte float under key 21.
            /// </summary>
            public float thickness { get; set; }

            /// <summary>
            /// Carried as a varint under key 24 and narrowed back to int when read.
            /// </summary>
            public int type { get; set; }

            // -------------------------------------------------------------
            #region ProtoBuf serialization

            public static SMarker.MarkupStroke Deserialize(global::System.IO.Stream stream)
            {
                // A new instance, so unset fields stay zero.
                var instance = new SMarker.MarkupStroke();
                Deserialize(stream, instance);
                return instance;
            }

            public static SMarker.MarkupStroke DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                // Expects a varint byte count before the stroke's fields.
                var instance = new SMarker.MarkupStroke();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static SMarker.MarkupStroke DeserializeLength(global::System.IO.Stream stream, int length)
            {
                // Reads exactly length bytes with no prefix.
                var instance = new SMarker.MarkupStroke();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static SMarker.MarkupStroke Deserialize(byte[] buffer)
            {
                var instance = new SMarker.MarkupStroke();
                // The whole array is read as one stroke message.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.MarkupStroke Deserialize(byte[] buffer, SMarker.MarkupStroke instance)
            {
                // Fields absent from buffer keep the instance's existing values.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// The key bytes here differ from MarkupRect's: 8 is field 1 as a varint and 21 is
            /// field 2 as a fixed 32-bit value, so the classes' bytes are not interchangeable.
            /// </summary>
            public static SMarker.MarkupStroke Deserialize(global::System.IO.Stream stream, SMarker.MarkupStroke instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        // 8 = 1 << 3 | 0: color as a varint, narrowed to int.
                        case 8:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 21 = 2 << 3 | 5: thickness as a fixed 4-byte float.
                        case 21:
                            instance.thickness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        // 24 = 3 << 3 | 0: type as a varint, narrowed to int.
                        case 24:
                            instance.type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Length-prefixed reader with the same limit and overrun rules as in MarkupRect.
            /// </summary>
            public static SMarker.MarkupStroke DeserializeLengthDelimited(global::System.IO.Stream stream, SMarker.MarkupStroke instance)
            {
                // The prefix becomes an absolute end once Position is added.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 21:
                            instance.thickness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        case 24:
                            instance.type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                // Rejects a last field that ended past the prefixed span.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Reads a caller-given span. A length of 0 leaves the instance untouched.
            /// </summary>
            public static SMarker.MarkupStroke DeserializeLength(global::System.IO.Stream stream, int length, SMarker.MarkupStroke instance)
            {
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 21:
                            instance.thickness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        case 24:
                            instance.type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                // Rejects an overrun past the caller's length.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Every field is a scalar, so no buffering is needed: each field is written as its key
            /// byte followed by its value. All three fields are written even when they are zero.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, SMarker.MarkupStroke instance)
            {
                stream.WriteByte(8);
                // Casting a negative color to ulong sign-extends it, giving a ten-byte varint that
                // the reader's int cast restores.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
                stream.WriteByte(21);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.thickness);
                stream.WriteByte(24);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            }

            /// <summary>
            /// Returns the unprefixed bytes, which pair with Deserialize(byte[]).
            /// </summary>
            public static byte[] SerializeToBytes(MarkupStroke instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            #endregion

        }

        /// <summary>
        /// Fill record: color is varint field 1 and opacity is fixed 32-bit field 2, using the same
        /// key bytes, 8 and 21, as MarkupStroke's first two fields.
        /// </summary>
        public class MarkupFill
        {
            /// <summary>
            /// An int carried as a sign-extended 64-bit varint, as with MarkupStroke.color.
            /// </summary>
            public int color { get; set; }

            /// <summary>
            /// Written and read as a fixed 4-byte float under key 21.
            /// </summary>
            public float opacity { get; set; }

            // -------------------------------------------------------------
            #region ProtoBuf serialization

            public static SMarker.MarkupFill Deserialize(global::System.IO.Stream stream)
            {
                // A new instance, so unset fields stay zero.
                var instance = new SMarker.MarkupFill();
                Deserialize(stream, instance);
                return instance;
            }

            public static SMarker.MarkupFill DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                // Expects a varint length prefix.
                var instance = new SMarker.MarkupFill();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static SMarker.MarkupFill DeserializeLength(global::System.IO.Stream stream, int length)
            {
                // Reads exactly length bytes.
                var instance = new SMarker.MarkupFill();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static SMarker.MarkupFill Deserialize(byte[] buffer)
            {
                var instance = new SMarker.MarkupFill();
                // The whole array must hold just this fill message.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.MarkupFill Deserialize(byte[] buffer, SMarker.MarkupFill instance)
            {
                // Refills an existing instance. Absent fields keep their previous values.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// The to-end reader has two known keys, and anything else is skipped by wire type.
            /// </summary>
            public static SMarker.MarkupFill Deserialize(global::System.IO.Stream stream, SMarker.MarkupFill instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        // 8 = field 1 as a varint, narrowed to int.
                        case 8:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 21 = field 2 as a fixed 4-byte float.
                        case 21:
                            instance.opacity = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Length-prefixed reader. It throws on an early end of stream or on reading past the
            /// prefixed span.
            /// </summary>
            public static SMarker.MarkupFill DeserializeLengthDelimited(global::System.IO.Stream stream, SMarker.MarkupFill instance)
            {
                // The prefix plus the current Position gives the absolute stop point.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 21:
                            instance.opacity = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                // A field that crossed the limit leaves Position past it, which is reported here.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Reader for a caller-given length, with no prefix read.
            /// </summary>
            public static SMarker.MarkupFill DeserializeLength(global::System.IO.Stream stream, int length, SMarker.MarkupFill instance)
            {
                // Absolute stop point: the current Position plus length.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 21:
                            instance.opacity = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes both fields unconditionally: key 8 with the color varint, then key 21 with
            /// the float.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, SMarker.MarkupFill instance)
            {
                stream.WriteByte(8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
                stream.WriteByte(21);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.opacity);
            }

            /// <summary>
            /// Returns the unprefixed message bytes.
            /// </summary>
            public static byte[] SerializeToBytes(MarkupFill instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            #endregion

        }

        public partial class MarkupText
        {
            /// <summary>
            /// Field 1, a length-delimited string. It stays null when a new instance is read from
            /// data without field 1.
            /// </summary>
            public string text { get; set; }

            /// <summary>
            /// Field 2 as a varint (key 16), narrowed to int when read.
            /// </summary>
            public int color { get; set; }

            /// <summary>
            /// Field 3 as a fixed 4-byte float (key 29).
            /// </summary>
            public float size { get; set; }

            /// <summary>
            /// Field 4 as a varint cast to the enum. The reader sets it to Left before reading, so
            /// Left is the value when the field is absent.
            /// </summary>
            public SMarker.MarkupAlignment alignment { get; set; }

            // -------------------------------------------------------------
            #region ProtoBuf serialization

            public static SMarker.MarkupText Deserialize(global::System.IO.Stream stream)
            {
                // A new instance; after reading, alignment is Left unless field 4 was present.
                var instance = new SMarker.MarkupText();
                Deserialize(stream, instance);
                return instance;
            }

            public static SMarker.MarkupText DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                // Expects a varint length prefix before the text's fields.
                var instance = new SMarker.MarkupText();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static SMarker.MarkupText DeserializeLength(global::System.IO.Stream stream, int length)
            {
                // Reads exactly length bytes with no prefix.
                var instance = new SMarker.MarkupText();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static SMarker.MarkupText Deserialize(byte[] buffer)
            {
                var instance = new SMarker.MarkupText();
                // The whole array is read as one text message.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.MarkupText Deserialize(byte[] buffer, SMarker.MarkupText instance)
            {
                // Refills the given instance. Alignment is reset, but the other fields keep their
                // values if absent.
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// Reads to the end of the stream like the other to-end readers, with the key bytes
            /// assigned differently. Unknown fields are skipped, and field 0 throws.
            /// </summary>
            public static SMarker.MarkupText Deserialize(global::System.IO.Stream stream, SMarker.MarkupText instance)
            {
                // Among these readers, only this one resets a field before reading. A message
                // without field 4 yields Left even when an existing instance is refilled, while
                // text, color and size keep their previous values.
                instance.alignment = MarkupAlignment.Left;
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        case 10:
                            // Key 10 here is field 1 as a length-delimited string, not a vector as
                            // in MarkupRect. ReadString consumes the string's own length prefix.
                            instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            // 16 = 2 << 3 | 0: color as a varint, narrowed to int.
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 29:
                            // 29 = field 3 as a fixed 4-byte float.
                            instance.size = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                            continue;
                        case 32:
                            // 32 = field 4 as a varint. It is cast straight to the enum, so a
                            // number that names no MarkupAlignment member is stored as is, with no
                            // exception.
                            instance.alignment = (MarkupAlignment)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            // A multi-byte or unknown key is completed and then skipped by its
                            // wire type.
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    // A zero field number means the stream is out of step, so
                                    // reading stops with an IOException.
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                return instance;
            }
            #endregion

        }
    }
}
