/*
 * Defines the Snapshot part of SMarker: a file name, two link strings held in LinksStruct, two
 * byte buffers, an integer type code and two Stream and two string fields marked NonSerialized,
 * along with protocol buffer readers and a writer for it. IsEquals compares two snapshots by name,
 * links and type code only. The readers share one field switch and differ in where they stop: end
 * of stream, a varint length prefix, or a caller-given length; each fills an instance and leaves
 * fields not in the input unchanged. Serialize always writes the links as a length-prefixed nested
 * message and sub_markups_type, and writes the other fields only when non-null.
 */
namespace vim
{
    using System;
    using System.IO;
    using SilentOrbit.ProtocolBuffers;

    public partial class SMarker
    {
        public partial class Snapshot
        {
            /// <summary>
            /// links is a public field of struct type so the readers can pass it by ref and have
            /// LinksStruct fill it in place; as a property it could not be passed by ref, and its
            /// getter would return a copy.
            /// </summary>
            public SMarker.Snapshot.LinksStruct links;
            public string filename { get; set; }
            public byte[] buffer_original { get; set; }
            public byte[] buffer_small { get; set; }
            /// <summary>
            /// Written as a varint under key 40 (field 5, wire type 0); a negative value
            /// sign-extends to ten bytes on write and is narrowed back to Int32 on read.
            /// </summary>
            public global::System.Int32 sub_markups_type { get; set; }
            /// <summary>
            /// data_original and the other NonSerialized fields are never read or written by the
            /// protobuf methods here, and the attribute also keeps them out of .NET runtime
            /// serialization.
            /// </summary>
            [global::System.NonSerialized]
            public Stream data_original;
            [global::System.NonSerialized]
            public Stream data_small;

            [global::System.NonSerialized]
            public string data_path_original;

            [global::System.NonSerialized]
            public string data_mime_type;
            /// <summary>
            /// Two nulls are equal and one null is not. Otherwise compares filename, both link
            /// strings and sub_markups_type, using the static string.Equals, which is ordinal and
            /// treats two null strings as equal; buffer_original, buffer_small and the
            /// NonSerialized fields are ignored, so snapshots that differ only in buffer contents
            /// compare equal.
            /// </summary>
            public static bool IsEquals(Snapshot s0, Snapshot s1)
            {
                if (s0 == null)
                {
                    if (s1 == null)
                        return true;
                    else
                        return false;
                }
                if (s1 == null)
                    return false;
                if (!string.Equals(s0.filename, s1.filename)) return false;
                if (!string.Equals(s0.links.original, s1.links.original)) return false;
                if (!string.Equals(s0.links.small, s1.links.small)) return false;
                if (!(s0.sub_markups_type == s1.sub_markups_type)) return false;

                return true;
            }


            public partial struct LinksStruct
            {
                public string original { get; set; }
                public string small { get; set; }
                /// <summary>
                /// Builds a default LinksStruct and fills it through the ref overload; being a
                /// struct, it is copied into the return value.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct Deserialize(Stream stream)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    Deserialize(stream, ref instance);
                    return instance;
                }
                /// <summary>
                /// Same pattern, reading a varint length prefix before the fields.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct DeserializeLengthDelimited(Stream stream)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance);
                    return instance;
                }
                public static SMarker.Snapshot.LinksStruct DeserializeLength(Stream stream, int length)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    SMarker.Snapshot.LinksStruct.DeserializeLength(stream, length, ref instance);
                    return instance;
                }
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot Deserialize(Stream stream)
            {
                // Allocates a new Snapshot and parses everything up to the end of the stream into
                // it.
                SMarker.Snapshot instance = new SMarker.Snapshot();
                Snapshot.Deserialize(stream, instance);
                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot DeserializeLengthDelimited(Stream stream)
            {
                SMarker.Snapshot instance = new SMarker.Snapshot();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot DeserializeLength(Stream stream, int length)
            {
                SMarker.Snapshot instance = new SMarker.Snapshot();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot Deserialize(byte[] buffer)
            {
                // Wraps the array in a MemoryStream and parses all of it, so the buffer must hold
                // one message without a length prefix.
                var instance = new SMarker.Snapshot();
                using (var ms = new MemoryStream(buffer))
                    Snapshot.Deserialize(ms, instance);
                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot Deserialize(byte[] buffer, SMarker.Snapshot instance)
            {
                // Fills the given instance; unlike the CameraTransform readers, nothing is reset
                // first, so every field absent from the buffer keeps its old value.
                using (var ms = new MemoryStream(buffer))
                    Snapshot.Deserialize(ms, instance);
                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot Deserialize(Stream stream, SMarker.Snapshot instance)
            {
                // Reads keys until ReadByte reports end of stream, so the message must be the last
                // thing in the stream.
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            // Key 10 is field 1, length-delimited: the nested reader consumes the
                            // links' own length prefix and writes straight into instance.links.
                            SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            break;

                        case 18:
                            instance.filename = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            // A later occurrence of key 26 replaces the earlier array rather than
                            // appending to it.
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
                            break;

                        case 34:
                            instance.buffer_small = ProtocolParser.ReadBytes(stream);
                            break;

                        case 40:
                            instance.sub_markups_type = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            // Unknown keys, including fields 1 to 5 with an unexpected wire type,
                            // are decoded and skipped; field 0 throws.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }

                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot DeserializeLengthDelimited(Stream stream, SMarker.Snapshot instance)
            {
                // The prefix is the byte count after itself; e.g. a prefix of 300 takes two varint
                // bytes, so when read from position 0 it ends at position 2 and gives limit 302.
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            break;

                        case 18:
                            instance.filename = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
                            break;

                        case 34:
                            instance.buffer_small = ProtocolParser.ReadBytes(stream);
                            break;

                        case 40:
                            instance.sub_markups_type = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                // Rejects a last field that started inside the limit but ended beyond it.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            ///<summary>
            /// Deserialize
            ///</summary>
            public static SMarker.Snapshot DeserializeLength(Stream stream, int length, SMarker.Snapshot instance)
            {
                // Same loop as DeserializeLengthDelimited, with the limit given as the position
                // plus the caller's length.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            break;

                        case 18:
                            instance.filename = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
                            break;

                        case 34:
                            instance.buffer_small = ProtocolParser.ReadBytes(stream);
                            break;

                        case 40:
                            instance.sub_markups_type = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            ///<summary>
            /// Serialize
            ///</summary>
            public static void Serialize(Stream stream, SMarker.Snapshot instance)
            {
                // links is written unconditionally, since the struct has no null state; its bytes
                // are buffered in a pooled stream first so their count can be written as a varint
                // prefix ahead of them.
                stream.WriteByte(10);
                uint pos;
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SMarker.Snapshot.LinksStruct.Serialize(ms, instance.links);
                    pos = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, pos);
                    ms.WriteTo(stream);
                }
                // filename and both buffers are omitted when null, so on a fresh instance they
                // read back as null; an empty string or array is still written.
                if (instance.filename != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteString(stream, instance.filename);
                }

                if (instance.buffer_original != null)
                {
                    stream.WriteByte(26);
                    ProtocolParser.WriteBytes(stream, instance.buffer_original);
                }

                if (instance.buffer_small != null)
                {
                    stream.WriteByte(34);
                    ProtocolParser.WriteBytes(stream, instance.buffer_small);
                }

                // Written even when 0.
                stream.WriteByte(40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.sub_markups_type);
            }

            /// <summary>
            /// Serializes into a pooled stream and returns its contents as an array obtained before
            /// the stream is disposed.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.Snapshot instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Snapshot.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
    }
}
