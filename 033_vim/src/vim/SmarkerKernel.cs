/*
 * Reads and writes marker-related records in the Protocol Buffers wire format, using the
 * SilentOrbit ProtocolParser helpers. Sheet, CompareSheet and DefaultSheet each get readers and a
 * writer, and Diff gathers a marker's state for transfer. Every reader loops over key bytes, sends
 * known keys to field readers and skips the rest, while nested messages such as SheetRevision and
 * the vectors go through their own length-delimited readers. Writers emit each key byte and then
 * the value, building nested messages in a pooled memory stream first so that their length prefix
 * can come before them. Diff.create builds a record from a live Marker, and BeforeSerialize and
 * AfterDeserialize keep the string and Guid forms of its custom status and type in step.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{
    public partial class SMarker
    {
        public partial class Sheet
        {
            /// <summary>
            /// Fills the given instance from exactly length bytes, starting at the current
            /// position. Fields absent from the input keep whatever the instance already held, so
            /// passing in a populated instance merges the data rather than replacing it. The loop
            /// ends only when the position lands exactly on the end. An unexpected end of stream
            /// throws instead of returning a partial result.
            /// </summary>
            public static vim.SMarker.Sheet DeserializeLength(global::System.IO.Stream stream, int length, vim.SMarker.Sheet instance)
            {
                // The end is fixed before any read, so nested readers that advance the stream are
                // counted against the same bound. For example, position 100 with length 40 gives
                // an end of 140.
                var endPosition = stream.Position + length;
                while (true)
                {
                    // Landing past the end means the last field's body ran beyond the declared
                    // length. For example, a 5-byte string starting at 138 leaves the position at
                    // 143 with an end of 140, and that is rejected as corrupt input.
                    if (stream.Position >= endPosition)
                    {
                        if (stream.Position == endPosition)
                            break;
                        throw new global::System.InvalidOperationException("Read past max limit");
                    }

                    // Each case value is a whole one-byte key, (field number << 3) | wire type.
                    // Keys for field numbers 16 and up need more than one byte, so they can only
                    // reach the default branch.
                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        // 10 is field 1 with wire type 2 (length-delimited): a string carrying its
                        // own length prefix.
                        case 10:
                            {
                                // A repeated key overwrites the earlier value, so the last
                                // occurrence wins.
                                instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        // 18 is field 2, again a length-delimited string.
                        case 18:
                            {
                                instance.number = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        // 24 is field 3 as a varint. The int cast keeps the low 32 bits, so an id
                        // of -1, written as the ten-byte varint of ulong max, comes back as -1 in
                        // an unchecked context.
                        case 24:
                            {
                                instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        // 34 is field 4, a length-delimited string.
                        case 34:
                            {
                                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        // 42 is field 5, length-delimited. The nested vector reader reads its own
                        // length prefix and writes into the field through the ref.
                        case 42:
                            {
                                global::vim.Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
                                continue;
                            }
                        // 53 is field 6 with wire type 5, a fixed four-byte float rather than a
                        // varint.
                        case 53:
                            {
                                instance.viewScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                continue;
                            }
                        // 58 is field 7, a second length-delimited Vector2.
                        case 58:
                            {
                                global::vim.Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
                                continue;
                            }
                        // 66 is field 8, a length-delimited string.
                        case 66:
                            {
                                instance.portId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        // 74 is field 9, a length-delimited Vector3.
                        case 74:
                            {
                                vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position3d);
                                continue;
                            }
                        // 80 is field 10, a varint read as a boolean.
                        case 80:
                            {
                                instance.is3d = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                continue;
                            }
                        // 93 is field 11, also wire type 5, so aspect is read as four fixed bytes.
                        case 93:
                            {
                                instance.aspect = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                continue;
                            }
                        // 98 is field 12, a length-delimited string.
                        case 98:
                            {
                                instance.uuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            }
                        // 104 is field 13, a varint boolean.
                        case 104:
                            {
                                instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                continue;
                            }
                        // 114 is field 14, a length-delimited Vector3d, distinct from the Vector3
                        // in field 9.
                        case 114:
                            {
                                vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
                                continue;
                            }
                        // 122 is field 15. A revision already on the instance is filled in place,
                        // so repeated occurrences of this field merge into one object instead of
                        // replacing it. A new one is created only when none exists.
                        case 122:
                            {
                                if (instance.revision == null)
                                    instance.revision = vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                continue;
                            }
                        // Anything else is decoded as a full key and skipped by its wire type.
                        // That includes a known field number arriving with a different wire type,
                        // for example field 1 as a varint, key 8. Unknown or mismatched fields
                        // therefore do not throw the reader out of step.
                        default:
                            {
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                // Field number 0 is not allowed in the wire format, so such a key
                                // means reading has fallen out of step with the data.
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }

                return instance;
            }

            /// <summary>
            /// Writes fields in ascending field-number order. Strings and the revision are written
            /// only when non-null. The id, both floats, both booleans and all four vector fields
            /// are written every time, even when zero or default.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, vim.SMarker.Sheet instance)
            {
                // A null string produces no key at all, so reading the output into a fresh
                // instance leaves that field null.
                if (instance.name != null)
                {
                    stream.WriteByte(10);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
                }

                if (instance.number != null)
                {
                    stream.WriteByte(18);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.number);
                }

                // The id is cast to ulong before varint encoding, so a negative id sign-extends to
                // 64 bits and takes ten bytes. The reader's int cast restores it.
                stream.WriteByte(24);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.id);

                if (instance.guid != null)
                {
                    stream.WriteByte(34);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
                }

                // The nested vector is serialized into a pooled buffer first, because its length
                // prefix must come before the body and is not known until the body is written. The
                // order key, length, body is what the nested length-delimited reader expects.
                stream.WriteByte(42);
                uint size;
                using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    global::vim.Vector2.Serialize(memStream, instance.viewCenter);
                    // A 10-byte body, for example, gives size 10, written as the single varint
                    // byte 0x0A just before the body.
                    size = (uint)memStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                    memStream.WriteTo(stream);
                }

                // Key 53 must be followed by exactly four bytes, matching the fixed32 wire type
                // the reader expects.
                stream.WriteByte(53);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.viewScale);

                // Same buffer-then-prefix sequence for the second Vector2, under key 58.
                stream.WriteByte(58);
                uint size2;
                using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    global::vim.Vector2.Serialize(memStream, instance.viewMarker);
                    size2 = (uint)memStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size2);
                    memStream.WriteTo(stream);
                }

                if (instance.portId != null)
                {
                    stream.WriteByte(66);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.portId);
                }

                // Vector3 under key 74, again measured in a pooled buffer before its length is
                // written.
                stream.WriteByte(74);
                uint size3;
                using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.Vector3.Serialize(memStream, instance.position3d);
                    size3 = (uint)memStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size3);
                    memStream.WriteTo(stream);
                }

                stream.WriteByte(80);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is3d);

                stream.WriteByte(93);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.aspect);

                if (instance.uuid != null)
                {
                    stream.WriteByte(98);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.uuid);
                }

                stream.WriteByte(104);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_bind);

                // Vector3d under key 114, written whether or not exist_bind is set.
                stream.WriteByte(114);
                uint size4;
                using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.Vector3d.Serialize(memStream, instance.position3d_bind);
                    size4 = (uint)memStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size4);
                    memStream.WriteTo(stream);
                }

                // The revision is read into a local once, so the null check and the write use the
                // same reference.
                var __vim_revision = instance.revision;
                if (__vim_revision != null)
                {
                    // The key byte is written before the pooled buffer is filled, and the length
                    // and body follow inside the using block. All three must stay together, with
                    // nothing written between them, for the reader to find the prefix right after
                    // key 122.
                    stream.WriteByte(122);
                    using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.SheetRevision.Serialize(memStream, __vim_revision);
                        var __size = (uint)memStream.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __size);
                        memStream.WriteTo(stream);
                    }
                }
            }

            /// <summary>
            /// Serializes into a pooled stream and returns its contents as an array before the
            /// using block disposes the stream, so the caller never holds the pooled stream itself.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.Sheet instance)
            {
                using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SMarker.Sheet.Serialize(stream, instance);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Carries a revision, a 2D offset and two integer mode values, with the same family of
        /// readers and a writer as Sheet.
        /// </summary>
        public class CompareSheet
        {
            public vim.SMarker.SheetRevision revision { get; set; }

            /// <summary>
            /// Kept as a field because the readers pass it by ref to the vector reader, which C#
            /// does not allow for a property.
            /// </summary>
            public global::vim.Vector2 offset;

            public int mode { get; set; }

            public int mode_param1 { get; set; }

            /// <summary>
            /// Allocates a fresh instance and reads the stream to its end, so any data after this
            /// record would be taken as more of its fields.
            /// </summary>
            public static vim.SMarker.CompareSheet Deserialize(global::System.IO.Stream stream)
            {
                var instance = new vim.SMarker.CompareSheet();
                vim.SMarker.CompareSheet.Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint length prefix at the current position and stops exactly after that
            /// many bytes, leaving the rest of the stream to the caller.
            /// </summary>
            public static vim.SMarker.CompareSheet DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                var instance = new vim.SMarker.CompareSheet();
                vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Works like the length-delimited form, but the caller supplies the byte count instead
            /// of a prefix being read.
            /// </summary>
            public static vim.SMarker.CompareSheet DeserializeLength(global::System.IO.Stream stream, int length)
            {
                var instance = new vim.SMarker.CompareSheet();
                vim.SMarker.CompareSheet.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Wraps the whole buffer in a memory stream, so every byte of the buffer is treated as
            /// part of this one record.
            /// </summary>
            public static vim.SMarker.CompareSheet Deserialize(byte[] buffer)
            {
                var instance = new vim.SMarker.CompareSheet();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    vim.SMarker.CompareSheet.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills a caller-supplied instance, so fields missing from the buffer keep their
            /// earlier values.
            /// </summary>
            public static vim.SMarker.CompareSheet Deserialize(byte[] buffer, vim.SMarker.CompareSheet instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    vim.SMarker.CompareSheet.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Unbounded reader: reaching the end of the stream is the normal stop here, while the
            /// bounded readers treat it as an error. An empty stream returns the instance
            /// unchanged.
            /// </summary>
            public static vim.SMarker.CompareSheet Deserialize(global::System.IO.Stream stream, vim.SMarker.CompareSheet instance)
            {
                while (true)
                {
                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // 10 is field 1, length-delimited. An existing revision is filled in place
                        // rather than replaced.
                        case 10:
                            {
                                if (instance.revision == null)
                                    instance.revision = vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                continue;
                            }
                        // 16 is field 2 and 24 is field 3, both varints truncated to int.
                        case 16:
                            {
                                instance.mode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        case 24:
                            {
                                instance.mode_param1 = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        // 42 is field 5, length-delimited, for the offset vector.
                        case 42:
                            {
                                global::vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                                continue;
                            }
                        default:
                            {
                                // Unknown or mismatched keys are decoded in full and skipped
                                // according to their wire type.
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }

                return instance;
            }

            public static vim.SMarker.CompareSheet DeserializeLengthDelimited(global::System.IO.Stream stream, vim.SMarker.CompareSheet instance)
            {
                // The prefix is read as an unsigned 32-bit varint and widened to long before the
                // current position is added, so the sum cannot overflow int arithmetic. With
                // position 50 and a prefix of 12, the loop stops at 62.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        throw new global::System.InvalidOperationException("Read past max limit");
                    }

                    // Running out of data inside the limit is an error, because the prefix
                    // promised more bytes.
                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            {
                                if (instance.revision == null)
                                    instance.revision = vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                continue;
                            }
                        case 16:
                            {
                                instance.mode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        case 24:
                            {
                                instance.mode_param1 = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        case 42:
                            {
                                global::vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                                continue;
                            }
                        default:
                            {
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }

                return instance;
            }

            /// <summary>
            /// Same loop as the length-delimited reader, with the bound taken from the argument. A
            /// length of 0 returns at once without reading anything.
            /// </summary>
            public static vim.SMarker.CompareSheet DeserializeLength(global::System.IO.Stream stream, int length, vim.SMarker.CompareSheet instance)
            {
                // Position is a long, so the int length is widened in the addition.
                var endPosition = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= endPosition)
                    {
                        if (stream.Position == endPosition)
                            break;
                        throw new global::System.InvalidOperationException("Read past max limit");
                    }

                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            {
                                if (instance.revision == null)
                                    instance.revision = vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                continue;
                            }
                        case 16:
                            {
                                instance.mode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        case 24:
                            {
                                instance.mode_param1 = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            }
                        case 42:
                            {
                                global::vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                                continue;
                            }
                        default:
                            {
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }

                return instance;
            }

            /// <summary>
            /// Writes the revision only when present, then mode, mode_param1 and offset
            /// unconditionally, in ascending field order.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, vim.SMarker.CompareSheet instance)
            {
                var __vim_revision = instance.revision;
                if (__vim_revision != null)
                {
                    stream.WriteByte(10);
                    using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.SheetRevision.Serialize(memStream, __vim_revision);
                        var __size = (uint)memStream.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __size);
                        memStream.WriteTo(stream);
                    }
                }

                // The modes go through a ulong cast, so negative values take ten varint bytes. The
                // readers' int cast brings them back.
                stream.WriteByte(16);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.mode);

                stream.WriteByte(24);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.mode_param1);

                // The offset is always written, even at its default, with its length taken from a
                // pooled buffer as in Sheet.
                stream.WriteByte(42);
                uint size;
                using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    global::vim.Vector2.Serialize(memStream, instance.offset);
                    size = (uint)memStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                    memStream.WriteTo(stream);
                }
            }

            public static byte[] SerializeToBytes(vim.SMarker.CompareSheet instance)
            {
                using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SMarker.CompareSheet.Serialize(stream, instance);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Holds a single guid string as field 1, with the same reader and writer family as
        /// CompareSheet.
        /// </summary>
        public class DefaultSheet
        {
            public string guid { get; set; }

            public static vim.SMarker.DefaultSheet Deserialize(global::System.IO.Stream stream)
            {
                var instance = new vim.SMarker.DefaultSheet();
                vim.SMarker.DefaultSheet.Deserialize(stream, instance);
                return instance;
            }

            public static vim.SMarker.DefaultSheet DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                var instance = new vim.SMarker.DefaultSheet();
                vim.SMarker.DefaultSheet.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static vim.SMarker.DefaultSheet DeserializeLength(global::System.IO.Stream stream, int length)
            {
                var instance = new vim.SMarker.DefaultSheet();
                vim.SMarker.DefaultSheet.DeserializeLength(stream, length, instance);
                return instance;
            }

            public static vim.SMarker.DefaultSheet Deserialize(byte[] buffer)
            {
                var instance = new vim.SMarker.DefaultSheet();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    vim.SMarker.DefaultSheet.Deserialize(ms, instance);
                return instance;
            }

            public static vim.SMarker.DefaultSheet Deserialize(byte[] buffer, vim.SMarker.DefaultSheet instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    vim.SMarker.DefaultSheet.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// An empty stream returns the instance as it was. Repeated key 10 entries leave the
            /// last value in place.
            /// </summary>
            public static vim.SMarker.DefaultSheet Deserialize(global::System.IO.Stream stream, vim.SMarker.DefaultSheet instance)
            {
                while (true)
                {
                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    {
                        // The extra braces around the switch only form a scope; continue still
                        // targets the enclosing while loop.
                        switch (keyByte)
                        {
                            case 10:
                                {
                                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                }
                            default:
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }

                return instance;
            }

            public static vim.SMarker.DefaultSheet DeserializeLengthDelimited(global::System.IO.Stream stream, vim.SMarker.DefaultSheet instance)
            {
                // With position 0 and a prefix of 38, the limit is 38 and the loop ends exactly
                // there. A prefix of 0 returns immediately with the instance unchanged.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        throw new global::System.InvalidOperationException("Read past max limit");
                    }

                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    {
                        switch (keyByte)
                        {
                            case 10:
                                {
                                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                }
                            default:
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }

                return instance;
            }

            /// <summary>
            /// endPosition is fixed before reading. A field body that ends past it throws
            /// InvalidOperationException.
            /// </summary>
            public static vim.SMarker.DefaultSheet DeserializeLength(global::System.IO.Stream stream, int length, vim.SMarker.DefaultSheet instance)
            {
                var endPosition = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= endPosition)
                    {
                        if (stream.Position == endPosition)
                            break;
                        throw new global::System.InvalidOperationException("Read past max limit");
                    }

                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    {
                        switch (keyByte)
                        {
                            case 10:
                                {
                                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                }
                            default:
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }

                return instance;
            }

            /// <summary>
            /// A null guid writes nothing, so the serialized record can be zero bytes long. The
            /// readers then leave guid untouched.
            /// </summary>
            public static void Serialize(global::System.IO.Stream stream, vim.SMarker.DefaultSheet instance)
            {
                if (instance.guid != null)
                {
                    stream.WriteByte(10);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
                }
            }

            /// <summary>
            /// Returns the bytes of the serialized record. A null guid gives an empty array.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.DefaultSheet instance)
            {
                using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SMarker.DefaultSheet.Serialize(stream, instance);
                    return stream.ToArray();
                }
            }
        }

        public partial class Diff
        {

            public string reporter { get; set; }

            public string title { get; set; }

            /// <summary>
            /// create converts the marker's status by numeric cast, so the two enum types are
            /// matched by value, not by name.
            /// </summary>
            public SMarker.StatusEnum status { get; set; }

            public bool status_auto { get; set; }

            /// <summary>
            /// String forms of the custom status and type. update_guid fills them from the Guid
            /// fields, and update_GUID derives the Guid fields from them.
            /// </summary>
            public string custom_status_guid { get; set; }

            public string custom_type_guid { get; set; }

            /// <summary>
            /// Guid forms of the custom values. Guid.Empty stands for no custom value throughout
            /// this class.
            /// </summary>
            public global::System.Guid custom_status_GUID;

            public global::System.Guid custom_type_GUID;

            /// <summary>
            /// Copies each non-empty Guid into its string form. An empty Guid leaves the matching
            /// string untouched, so a string set earlier stays in place.
            /// </summary>
            public void update_guid()
            {
                // exists GUID => set guidString
                if (custom_status_GUID != global::System.Guid.Empty)
                    this.custom_status_guid = custom_status_GUID.ToString();

                if (custom_type_GUID != global::System.Guid.Empty)
                    this.custom_type_guid = custom_type_GUID.ToString();
            }

            /// <summary>
            /// Rebuilds both Guid fields from their strings through SMarker.updateGUID, overwriting
            /// whatever the Guid fields held before.
            /// </summary>
            public void update_GUID()
            {
                this.custom_status_GUID = vim.SMarker.updateGUID(this.custom_status_guid);
                this.custom_type_GUID = vim.SMarker.updateGUID(this.custom_type_guid);
            }

            /// <summary>
            /// Only refreshes the strings from the Guids; it writes nothing to any stream itself.
            /// </summary>
            public void BeforeSerialize()
            {
                this.update_guid();
            }

            /// <summary>
            /// Refreshes the Guid fields from the strings, the reverse direction of
            /// BeforeSerialize.
            /// </summary>
            public void AfterDeserialize()
            {
                update_GUID();
            }

            public SMarker.PriorityEnum priority { get; set; }

            public string assigned { get; set; }

            public global::System.Collections.Generic.List<string> watchers { get; set; }

            public SMarker.VisibilityEnum visibility { get; set; }

            public global::System.Collections.Generic.List<string> tags { get; set; }

            public global::System.DateTime deadline { get; set; }

            public Bind3d bind3d { get; set; }

            public SMarker.CameraTransform camera { get; set; }

            public SMarker.Snapshot snapshot { get; set; }

            public global::System.Collections.Generic.List<SMarker.Selection> selections { get; set; }

            public SMarker.SelectionStorage selections_storage { get; set; }

            /// <summary>
            /// A field rather than a property, unlike its neighbours. create fills it from the
            /// marker's getSectioncuts.
            /// </summary>
            public global::System.Collections.Generic.List<Plane> sectioncuts;

            public SMarker.Sheet sheet { get; set; }

            public SMarker.Clash clash { get; set; }

            public SMarker.ClashStorage clash_storage { get; set; }

            public SMarker.VisSelect vis_select { get; set; }

            public SMarker.ColorSelect color_select { get; set; }

            public SMarker.PhaseSelect phase_select { get; set; }

            public int version { get; set; }

            public SMarker.InternalProperties internal_properties { get; set; }

            /// <summary>
            /// Creates the container on first use. If set reports false and the container is then
            /// empty, it is reset to null, so a container created only for this call is not kept
            /// when it ends up empty.
            /// </summary>
            public void InternalPropertySet(string key, byte[] value)
            {
                if (internal_properties == null)
                    internal_properties = new();

                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }

            /// <summary>
            /// Same create-on-first-use and reset-when-empty steps, for string values.
            /// </summary>
            public void InternalPropertySet(string key, string value)
            {
                if (internal_properties == null)
                    internal_properties = new();

                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }

            /// <summary>
            /// Same create-on-first-use and reset-when-empty steps, for Guid values.
            /// </summary>
            public void InternalPropertySet(string key, global::System.Guid value)
            {
                if (internal_properties == null)
                    internal_properties = new();

                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }

            /// <summary>
            /// value is set to null before the container check, so the out parameter is defined
            /// even when there is no container and the result is false.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out byte[] value)
            {
                value = null;
                if (internal_properties == null)
                    return false;

                return internal_properties.tryGet(key, out value);
            }

            /// <summary>
            /// Same as the byte array overload: null value and false when there is no container.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out string value)
            {
                value = null;
                if (internal_properties == null)
                    return false;

                return internal_properties.tryGet(key, out value);
            }

            public bool InternalPropertyTryGet(string key, out global::System.Guid value)
            {
                // Guid.Empty is the out value when there is no container.
                value = global::System.Guid.Empty;
                if (internal_properties == null)
                    return false;

                return internal_properties.tryGet(key, out value);
            }

            public int stamp_color { get; set; }

            public string stamp_abbr { get; set; }

            public float stamp_scale { get; set; }

            public SMarker.Procore procore { get; set; }

            public SMarker.Pin pin { get; set; }

            public SMarker.CDELinks cde_links { get; set; }

            public SMarker.CompareSheet compare_sheet { get; set; }

            public SMarker.VisualOperations visual_operations { get; set; }

            public global::System.Collections.Generic.List<SMarker.SelectionName> selection_names { get; set; }

            public SMarker.SelectionNameStorage selection_names_storage { get; set; }

            public SMarker.RClash rclash { get; set; }

            public SMarker.RClashStorage rclash_storage { get; set; }

            public SMarker.Prop prop { get; set; }

            public SMarker.DefaultSheet default_sheet { get; set; }

            public global::System.DateTime deleted_at { get; set; }

            /// <summary>
            /// Status is checked before type. A non-empty Guid missing from the api's lookup fails
            /// validation, and Guid.Empty counts as valid for either one, so a Diff with no custom
            /// values always passes.
            /// </summary>
            public bool IsValidCustomGuids()
            {
                // any GUID != Empty, then is !Valid if not in api
                if (custom_status_GUID != global::System.Guid.Empty && !Marker.api.Custom.StatusByGuid.ContainsKey(this.custom_status_GUID))
                    return false;
                else if (custom_type_GUID != global::System.Guid.Empty && !Marker.api.Custom.TypeByGuid.ContainsKey(this.custom_type_GUID))
                    return false;
                else
                    return true;
            }

            /// <summary>
            /// Builds a Diff from a live Marker. Scalar values are copied, enums are converted by
            /// numeric cast, and each optional part is produced through its own create only when
            /// the marker has it, so absent parts stay null in the Diff.
            /// </summary>
            public static vim.SMarker.Diff create(global::vim.Marker m)
            {
                var instance = new vim.SMarker.Diff();

                instance.reporter = m.Reporter;
                instance.title = m.Title;

                instance.status = (SMarker.StatusEnum)m.Status;
                instance.status_auto = m.StatusIsAuto;

                // Custom type and status names are resolved to Guids through the api's name
                // lookups. A null name leaves the Guid at Empty, which update_guid then leaves
                // alone.
                if (m.CustomTypeName != null)
                    instance.custom_type_GUID = Marker.api.Custom.TypeByName[m.CustomTypeName].GUID;

                if (m.CustomStatusName != null)
                    instance.custom_status_GUID = Marker.api.Custom.StatusByName[m.CustomStatusName].GUID;

                instance.priority = (SMarker.PriorityEnum)m.Priority;
                instance.assigned = m.Assigned;
                // Watchers and tags go into new lists sized to the source count, so later changes
                // to the marker's lists do not change this Diff's lists. A null source list leaves
                // the Diff's list null.
                if (m.Watchers != null)
                {
                    instance.watchers = new(m.Watchers.Count);
                    foreach (var watcher in m.Watchers)
                        instance.watchers.Add(watcher);
                }
                instance.visibility = (SMarker.VisibilityEnum)m.Visibility;
                if (m.Tags != null)
                {
                    instance.tags = new(m.Tags.Count);
                    foreach (var tag in m.Tags)
                        instance.tags.Add(tag);
                }
                instance.deadline = m.Deadline;
                if (m.bind3d != null)
                    instance.bind3d = m.bind3d.create();
                if (m.Camera != null)
                    instance.camera = m.Camera.create();
                if (m.snapshot != null)
                    instance.snapshot = m.snapshot.create();

                // Selections, their names, visual operations and section cuts come from the
                // marker's getters with no null check, so whatever those return is stored as is.
                instance.selections = m.getSelections();
                instance.selection_names = m.getSelectionNames();

                instance.visual_operations = m.getVisualOperations();

                instance.sectioncuts = m.getSectioncuts();

                if (m.sheet != null)
                    instance.sheet = m.sheet.create();

                if (m.compare_sheet != null)
                    instance.compare_sheet = m.compare_sheet.create();

                if (m.clash != null)
                    instance.clash = m.clash.create();

                if (m.rclash != null)
                    instance.rclash = m.rclash.create();

                if (m.visSelect != null)
                    instance.vis_select = m.visSelect.create();

                if (m.colorSelect != null)
                    instance.color_select = m.colorSelect.create();

                if (m.phaseSelect != null)
                    instance.phase_select = m.phaseSelect.create();

                // Internal properties are taken over only when the marker has a container;
                // otherwise the Diff's stays null.
                if (m.internal_properties != null)
                    instance.internal_properties = new(m.internal_properties);

                instance.stamp_abbr = m.StampAbbr;
                instance.stamp_color = m.StampColor;
                instance.stamp_scale = m.StampScale;

                if (m.pin != null)
                    instance.pin = m.pin.create();

                if (m.procore != null)
                    instance.procore = m.procore.create();

                if (m.cde_links != null)
                    instance.cde_links = m.cde_links.create();

                // prop takes the marker's internal_body as is, with no create call like the other
                // parts.
                if (m.prop != null)
                    instance.prop = m.prop.internal_body;

                if (m.default_sheet != null)
                    instance.default_sheet = m.default_sheet.create();

                // deleted_at is copied even when unset, so a default DateTime passes through
                // unchanged.
                instance.deleted_at = m.DeletedAt;

                return instance;
            }

            /// <summary>
            /// Allocates a fresh Diff and hands it to the overload that fills an existing instance
            /// from the stream.
            /// </summary>
            public static vim.SMarker.Diff Deserialize(global::System.IO.Stream stream)
            {
                var instance = new vim.SMarker.Diff();
                vim.SMarker.Diff.Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads a varint length prefix first and stops exactly after that many bytes.
            /// </summary>
            public static vim.SMarker.Diff DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                var instance = new vim.SMarker.Diff();
                vim.SMarker.Diff.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Same as the length-delimited form, but with the byte count supplied by the caller.
            /// </summary>
            public static vim.SMarker.Diff DeserializeLength(global::System.IO.Stream stream, int length)
            {
                var instance = new vim.SMarker.Diff();
                vim.SMarker.Diff.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Treats the whole buffer as one Diff record.
            /// </summary>
            public static vim.SMarker.Diff Deserialize(byte[] buffer)
            {
                var instance = new vim.SMarker.Diff();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    vim.SMarker.Diff.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills a caller-supplied Diff from the buffer, so fields missing from the buffer keep
            /// their earlier values.
            /// </summary>
            public static vim.SMarker.Diff Deserialize(byte[] buffer, vim.SMarker.Diff instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    vim.SMarker.Diff.Deserialize(ms, instance);
                return instance;
            }
        }
    }
}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
