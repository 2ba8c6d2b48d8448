/*
 * Holds a camera pose (position, forward, up, target), a field of view, a scale value, a
 * projection type and a second set of vectors suffixed _bind, and converts it to and from protocol
 * buffer wire format. Three instance readers share one field switch and differ only in where they
 * stop: Deserialize reads until the stream ends, while DeserializeLengthDelimited and
 * DeserializeLength stop at a byte count taken from a varint prefix or from the caller; the
 * overloads without an instance argument, and those taking a byte array, allocate or wrap and then
 * delegate to them. Every reader first resets type to Perspective and otherwise only overwrites
 * fields present in the input. Serialize writes all thirteen fields unconditionally, sizing each
 * nested vector in a pooled temporary stream to produce its length prefix.
 */
namespace vim
{
    using System;
    using System.IO;
    using SilentOrbit.ProtocolBuffers;

    public partial class SMarker
    {
        public class CameraTransform
        {
            public float fov { get; set; }
            public float viewToWorldScale { get; set; }
            public CameraType type { get; set; }
            /// <summary>
            /// Stored as field 7; neither Serialize nor the readers consult it, so target is
            /// written and read regardless of its value.
            /// </summary>
            public bool exist_target { get; set; }
            /// <summary>
            /// Likewise not consulted: the four _bind vectors are written and read whatever this
            /// holds.
            /// </summary>
            public bool exist_bind { get; set; }
            /// <summary>
            /// Parses everything up to the end of the stream as fields of one new instance, so any
            /// data after the message would be read as further fields.
            /// </summary>
            public static SMarker.CameraTransform Deserialize(Stream stream)
            {
                SMarker.CameraTransform instance = new SMarker.CameraTransform();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint byte-count prefix before the fields and reads exactly that many
            /// bytes.
            /// </summary>
            public static SMarker.CameraTransform DeserializeLengthDelimited(Stream stream)
            {
                SMarker.CameraTransform instance = new SMarker.CameraTransform();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// The caller supplies the byte count; no prefix is read.
            /// </summary>
            public static SMarker.CameraTransform DeserializeLength(Stream stream, int length)
            {
                SMarker.CameraTransform instance = new SMarker.CameraTransform();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Wraps the whole array in a MemoryStream and reads to its end, so the array must hold
            /// one message with no length prefix.
            /// </summary>
            public static SMarker.CameraTransform Deserialize(byte[] buffer)
            {
                var instance = new SMarker.CameraTransform();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills an existing instance; fields absent from the buffer keep their previous
            /// values, except type, which the reader resets.
            /// </summary>
            public static SMarker.CameraTransform Deserialize(byte[] buffer, SMarker.CameraTransform instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.CameraTransform Deserialize(Stream stream, SMarker.CameraTransform instance)
            {
                // type is reset to Perspective (0) before reading, so an input without field 6
                // yields Perspective even on a reused instance; no other field is reset.
                instance.type = CameraType.Perspective;
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    // End of stream is the normal end of the message here, not an error.
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            // position is a field, not a property, so it can be passed by ref and
                            // filled in place by the nested reader, which consumes its own length
                            // prefix.
                            Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                            break;

                        case 18:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
                            break;

                        case 26:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.up);
                            break;

                        // 37 is (4 << 3) | 5: field 4 with wire type 5, a fixed 32-bit value read
                        // as four bytes rather than a varint; 45 is field 5 the same way.
                        case 37:
                            instance.fov = ProtocolParser.ReadFloat(stream);
                            break;

                        case 45:
                            instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
                            break;

                        case 48:
                            // The varint is cast straight to the enum; values other than 0 and 1
                            // are kept as they are, not checked against the defined members.
                            instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 56:
                            instance.exist_target = ProtocolParser.ReadBool(stream);
                            break;

                        case 66:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.target);
                            break;

                        case 72:
                            instance.exist_bind = ProtocolParser.ReadBool(stream);
                            break;

                        case 82:
                            // position_bind and target_bind are read with Vector3d while
                            // forward_bind and up_bind use Vector3, so the nested payloads for
                            // fields 10 and 13 follow Vector3d's encoding.
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind);
                            break;

                        case 90:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.forward_bind);
                            break;

                        case 98:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.up_bind);
                            break;

                        case 106:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind);
                            break;
                        default:
                            // Unknown key bytes, or a known field with an unexpected wire type,
                            // are decoded as a full key and skipped by wire type; field 0 is
                            // invalid and stops the read with an IOException.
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

            public static SMarker.CameraTransform DeserializeLengthDelimited(Stream stream, SMarker.CameraTransform instance)
            {
                instance.type = CameraType.Perspective;
                // The varint prefix gives the byte count after itself; e.g. a prefix of 60 whose
                // read leaves the position at 10 sets limit to 70, and fields are read until the
                // position reaches 70.
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Inside a declared length, running out of data is an error, unlike the
                    // whole-stream Deserialize.
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                            break;

                        case 18:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
                            break;

                        case 26:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.up);
                            break;

                        case 37:
                            instance.fov = ProtocolParser.ReadFloat(stream);
                            break;

                        case 45:
                            instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
                            break;

                        case 48:
                            instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 56:
                            instance.exist_target = ProtocolParser.ReadBool(stream);
                            break;

                        case 66:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.target);
                            break;

                        case 72:
                            instance.exist_bind = ProtocolParser.ReadBool(stream);
                            break;

                        case 82:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind);
                            break;

                        case 90:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.forward_bind);
                            break;

                        case 98:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.up_bind);
                            break;

                        case 106:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind);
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
                // The limit is checked only before each key, so a last field that ran past the end
                // is caught here.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            public static SMarker.CameraTransform DeserializeLength(Stream stream, int length, SMarker.CameraTransform instance)
            {
                instance.type = CameraType.Perspective;
                // No prefix is read; e.g. position 0 and length 40 reads fields until the position
                // reaches 40.
                long limit = stream.Position + length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                            break;

                        case 18:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
                            break;

                        case 26:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.up);
                            break;

                        case 37:
                            instance.fov = ProtocolParser.ReadFloat(stream);
                            break;

                        case 45:
                            instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
                            break;

                        case 48:
                            instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 56:
                            instance.exist_target = ProtocolParser.ReadBool(stream);
                            break;

                        case 66:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.target);
                            break;

                        case 72:
                            instance.exist_bind = ProtocolParser.ReadBool(stream);
                            break;

                        case 82:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind);
                            break;

                        case 90:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.forward_bind);
                            break;

                        case 98:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.up_bind);
                            break;

                        case 106:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind);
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
                // Same overshoot check as in DeserializeLengthDelimited.
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes every field in field-number order with no length prefix for the message
            /// itself. Each nested vector is serialized first into a pooled stream so its byte
            /// count can be written as a varint ahead of its bytes, because the wire format needs
            /// the length before the payload.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.CameraTransform instance)
            {
                stream.WriteByte(10);
                using (var msPos = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3.Serialize(msPos, instance.position);
                    // The temporary stream's length is the nested message size; WriteTo then
                    // copies the buffered bytes after the prefix, e.g. a 15-byte vector becomes
                    // the prefix byte 15 followed by those 15 bytes.
                    uint lengthPos = (uint)msPos.Length;
                    ProtocolParser.WriteUInt32(stream, lengthPos);
                    msPos.WriteTo(stream);
                }

                stream.WriteByte(18);
                using (var msFor = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3.Serialize(msFor, instance.forward);
                    uint lengthFor = (uint)msFor.Length;
                    ProtocolParser.WriteUInt32(stream, lengthFor);
                    msFor.WriteTo(stream);
                }


                stream.WriteByte(26);
                using (var msUp = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3.Serialize(msUp, instance.up);
                    uint lengthUp = (uint)msUp.Length;
                    ProtocolParser.WriteUInt32(stream, lengthUp);
                    msUp.WriteTo(stream);
                }


                stream.WriteByte(37);
                ProtocolParser.WriteFloat(stream, instance.fov);
                stream.WriteByte(45);
                ProtocolParser.WriteFloat(stream, instance.viewToWorldScale);
                stream.WriteByte(48);
                // Casting the enum to ulong writes 0 for Perspective and 1 for Orthogonal as
                // one-byte varints.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
                stream.WriteByte(56);
                ProtocolParser.WriteBool(stream, instance.exist_target);
                // target is written even when exist_target is false, so the output carries a
                // target vector in every case.
                stream.WriteByte(66);
                using (var msT = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3.Serialize(msT, instance.target);
                    uint lengthT = (uint)msT.Length;
                    ProtocolParser.WriteUInt32(stream, lengthT);
                    msT.WriteTo(stream);
                }
                stream.WriteByte(72);
                ProtocolParser.WriteBool(stream, instance.exist_bind);
                // Field 10 uses Vector3d.Serialize, matching the Vector3d reader for key 82.
                stream.WriteByte(82);
                using (var msPos_b = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3d.Serialize(msPos_b, instance.position_bind);
                    uint lengthPos_b = (uint)msPos_b.Length;
                    ProtocolParser.WriteUInt32(stream, lengthPos_b);
                    msPos_b.WriteTo(stream);
                }
                stream.WriteByte(90);
                using (var msFor_b = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3.Serialize(msFor_b, instance.forward_bind);
                    uint lengthFor_b = (uint)msFor_b.Length;
                    ProtocolParser.WriteUInt32(stream, lengthFor_b);
                    msFor_b.WriteTo(stream);
                }
                stream.WriteByte(98);
                using (var msUp_b = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3.Serialize(msUp_b, instance.up_bind);
                    uint lengthUp_b = (uint)msUp_b.Length;
                    ProtocolParser.WriteUInt32(stream, lengthUp_b);
                    msUp_b.WriteTo(stream);
                }
                stream.WriteByte(106);
                using (var msT_b = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Vector3d.Serialize(msT_b, instance.target_bind);
                    uint lengthT_b = (uint)msT_b.Length;
                    ProtocolParser.WriteUInt32(stream, lengthT_b);
                    msT_b.WriteTo(stream);
                }
            }

            /// <summary>
            /// Serializes into a pooled stream and returns its contents as an array obtained before
            /// the stream is disposed.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.CameraTransform instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    CameraTransform.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
            /// <summary>
            /// Stored as the varint of field 6; Perspective is the value each reader assigns before
            /// parsing.
            /// </summary>
            public enum CameraType
            {
                Perspective = 0,
                Orthogonal = 1,
            }

            /// <summary>
            /// These are public fields rather than properties because the readers pass them by ref
            /// to the nested DeserializeLengthDelimited calls, which C# does not allow for
            /// properties.
            /// </summary>
            public Vector3 position, forward, up, target;
            public Vector3d position_bind, target_bind;
            public Vector3 forward_bind, up_bind;
        }
    }
}
