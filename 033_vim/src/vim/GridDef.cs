/*
 * Holds a named segment between two Vector3 points and converts it to and from protocol buffer
 * bytes. Equality and hashing cover start, end and name together. Each stream reader loops over
 * key bytes: tag 10 is field 1 (the name string), tags 18 and 26 are fields 2 and 3 (the start and
 * end points as length-prefixed Vector3 messages), and any other key is decoded, rejected if its
 * field number is 0, and skipped. The reader variants differ only in where they stop: at the end
 * of the stream, at an end taken from a length prefix, or after a length the caller supplies.
 * Serialize writes the same tags in field order 1, 2, 3.
 */
namespace vim
{
    public class GridDef
    {
        /// <summary>
        /// Start point, field 2 on the wire; the collection's duplicate test looks only at its x
        /// and z, while Equals compares it exactly.
        /// </summary>
        public Vector3 start;
        public Vector3 end;

        /// <summary>
        ///     Field 1: string name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Returns false for null or for any object that is not a GridDef, otherwise defers to the
        /// typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            GridDef v = obj as GridDef;
            if (v == null) return false;
            return Equals(v);
        }

        /// <summary>
        /// Compares both points exactly through Vector3.Equals and the names by ordinal string
        /// equality, under which two null names count as equal.
        /// </summary>
        public bool Equals(GridDef other)
        {
            return
                start.Equals(other.start) &&
                end.Equals(other.end) &&
                name == other.name;
        }

        /// <summary>
        /// Mixes the three hashes by multiplying by 397 and then XORing, over the same fields
        /// Equals compares. Since * binds tighter than ^, start hash 1, end hash 2 and a null name
        /// give 1*397=397, 397^2=399, 399*397=158403, and ^0 leaves 158403. Overflow wraps in the
        /// default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int result = start.GetHashCode();
            result = result * 397 ^ end.GetHashCode();
            result = result * 397 ^ (name != null ? name.GetHashCode() : 0);
            return result;
        }


        /// <summary>
        /// Parses the stream up to its end into a new instance, so the stream must hold exactly one
        /// unprefixed message.
        /// </summary>
        public static GridDef Deserialize(System.IO.Stream stream)
        {
            var instance = new GridDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint length before the message, the form GridDefCollection writes for each
        /// grid.
        /// </summary>
        public static GridDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new GridDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static GridDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new GridDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Parses the whole buffer as one message with no length prefix.
        /// </summary>
        public static GridDef Deserialize(byte[] buffer)
        {
            var instance = new GridDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance, so fields absent from the buffer keep their
        /// current values.
        /// </summary>
        public static GridDef Deserialize(byte[] buffer, GridDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static GridDef Deserialize(System.IO.Stream stream, GridDef instance)
        {
            // Reads key bytes until ReadByte reports end of stream; a field seen twice is
            // overwritten by the later value.
            while (true)
            {
                var i = stream.ReadByte();
                if (i == -1)
                    break;
                switch (i)
                {
                    // Key 10 is field 1 << 3 | wire type 2 (length-delimited), a length-prefixed
                    // string.
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // The nested point carries its own length prefix, so the Vector3 reader
                        // stops at the point's end rather than at the stream's end.
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        continue;
                    case 26:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.end);
                        continue;
                    default:
                        // The first byte may be only part of a multi-byte varint key, so ReadKey
                        // finishes decoding it from the stream before the field number is checked.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                // Field number 0 never occurs in valid protobuf, so reaching it
                                // means the reader is misaligned.
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        // Unknown fields are skipped according to their wire type, so data
                        // carrying extra fields still parses.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static GridDef DeserializeLengthDelimited(System.IO.Stream stream, GridDef instance)
        {
            // Turns the length prefix into an absolute end position, which needs a stream that
            // supports Position. For example, prefix 20 read when Position is 5 gives an end of
            // 25.
            var len = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            len += stream.Position;
            while (true)
            {
                // Stopping exactly on the end position is normal; overshooting means a nested read
                // consumed bytes beyond this message's boundary.
                if (stream.Position >= len)
                {
                    if (stream.Position == len)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                // Unlike the unbounded reader, running out of stream here is an error because the
                // prefix promised more bytes.
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        continue;
                    case 26:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.end);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static GridDef DeserializeLength(System.IO.Stream stream, int length, GridDef instance)
        {
            // Same bounded loop as the length-delimited reader, but the length comes from the
            // caller and no prefix is read.
            var endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position >= endPosition)
                {
                    if (stream.Position == endPosition)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        continue;
                    case 26:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.end);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, GridDef instance)
        {
            // A null name is left out entirely and reads back as null.
            if (instance.name != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }

            // Both points are always written. Each is serialized first into a pooled buffer
            // because its byte length must be written as a varint before its bytes; a 15-byte
            // point comes out as 18, 15, then those 15 bytes.
            stream.WriteByte(18);
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Vector3.Serialize(ms, instance.start);
                var __pos = (uint) ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __pos);
                ms.WriteTo(stream);
            }

            stream.WriteByte(26);
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Vector3.Serialize(ms, instance.end);
                var __pos = (uint) ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __pos);
                ms.WriteTo(stream);
            }
        }

        /// <summary>
        /// Returns the bytes of Serialize with no outer length prefix, so Deserialize(byte[]) is
        /// the matching reader, not DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(GridDef instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
