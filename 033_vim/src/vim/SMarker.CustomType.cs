/*
 * Reads and writes the CustomType struct in protocol buffer wire format: each field is tagged by a
 * one-byte key and dispatched through a switch, unknown keys are decoded and skipped, and the
 * writer emits the same keys in field-number order. Both readers fill a caller-owned struct passed
 * by ref, so fields absent from the input keep whatever values the struct already held, and the
 * value returned is a copy of that struct. The length-delimited reader takes its byte count from a
 * varint prefix and the other from its caller; both stop at that boundary and throw if the last
 * field ran past it.
 */
namespace vim
{
    using System;
    using System.IO;
    using SilentOrbit.ProtocolBuffers;

    public partial class SMarker
    {
        public partial struct CustomType
        {
            /// <summary>
            /// Reads a varint byte count, then consumes exactly that many bytes of fields. Key
            /// bytes are (field number &lt;&lt; 3) | wire type, so 10 is field 1 length-delimited,
            /// 24 is field 3 varint and 74 is field 9 length-delimited; all nine keys fit in one
            /// byte because the field numbers are below 16. A field that appears twice overwrites
            /// the earlier value.
            /// </summary>
            public static SMarker.CustomType DeserializeLengthDelimited(Stream stream, ref SMarker.CustomType instance)
            {
                long limit = ProtocolParser.ReadUInt32(stream);
                // The prefix counts only the bytes after itself, so the end is measured from the
                // position just past it; e.g. prefix 20 read ending at position 5 gives limit 25.
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data inside the declared length is an error here.
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 24:
                            // The varint is read as 64 bits and narrowed; in C#'s default
                            // unchecked context the ten-byte sign-extended form of a negative icon
                            // comes back as the same Int32, e.g. -1 reads back as -1.
                            instance.icon = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 32:
                            instance.iconColor = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 42:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        case 48:
                            instance.isDefault = ProtocolParser.ReadBool(stream);
                            break;

                        case 56:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 64:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        case 74:
                            instance.workflow_guid = ProtocolParser.ReadBytes(stream);
                            break;
                        default:
                            // Any other key byte, including a known field number with an
                            // unexpected wire type, is decoded as a full varint key and its value
                            // skipped by wire type; field 0 cannot occur in valid input and aborts
                            // the read.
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
                // The loop checks the boundary only between fields, so a field that started before
                // the limit but ended after it leaves the position past the limit and is rejected
                // here.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Same field handling as DeserializeLengthDelimited, but the byte count comes from the
            /// caller and no prefix is read.
            /// </summary>
            public static SMarker.CustomType DeserializeLength(Stream stream, int length, ref SMarker.CustomType instance)
            {
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 24:
                            instance.icon = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 32:
                            instance.iconColor = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 42:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        case 48:
                            instance.isDefault = ProtocolParser.ReadBool(stream);
                            break;

                        case 56:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 64:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        case 74:
                            instance.workflow_guid = ProtocolParser.ReadBytes(stream);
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

            /// <summary>
            /// Reference fields (guid, name, description, workflow_guid) are written only when
            /// non-null, while icon, iconColor and the three flags are always written, even as 0 or
            /// false, so a reader cannot tell an unset number from zero. No length prefix is
            /// written for the struct itself, so DeserializeLengthDelimited needs one written by
            /// the caller.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.CustomType instance)
            {
                if (instance.guid != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteBytes(stream, instance.guid);
                }

                if (instance.name != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteString(stream, instance.name);
                }

                stream.WriteByte(24);
                // An int converts to ulong with sign extension, so a negative value such as -1
                // becomes 0xFFFFFFFFFFFFFFFF and takes ten varint bytes.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.icon);
                stream.WriteByte(32);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.iconColor);
                if (instance.description != null)
                {
                    stream.WriteByte(42);
                    ProtocolParser.WriteString(stream, instance.description);
                }

                stream.WriteByte(48);
                ProtocolParser.WriteBool(stream, instance.isDefault);
                stream.WriteByte(56);
                ProtocolParser.WriteBool(stream, instance.isStandard);
                stream.WriteByte(64);
                ProtocolParser.WriteBool(stream, instance.isDeleted);
                if (instance.workflow_guid != null)
                {
                    stream.WriteByte(74);
                    ProtocolParser.WriteBytes(stream, instance.workflow_guid);
                }
            }

            /// <summary>
            /// Serializes into a stream from the library's recyclable pool and returns its contents
            /// as an array taken before the using block disposes the stream.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.CustomType instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    CustomType.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
    }
}
