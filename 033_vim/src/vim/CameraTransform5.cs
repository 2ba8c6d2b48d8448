/*
 * Reads and writes a camera record (position, forward and up vectors, field of view, view-to-world
 * scale and projection type) in the protocol buffer wire format. Each reader fills an instance by
 * looping over one-byte field keys and dispatching on them, and the three stream readers differ
 * only in where they stop: at end of stream, at a length read from the stream, or at a length the
 * caller gives. Serialize writes the same keys in field order, and SerializeToBytes wraps it to
 * produce a byte array. The nested vectors are handled by the Vector3d and Vector3 readers and
 * writers.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim {
    public class CameraTransform5 {
        /// <summary>
        /// Field 1 on the wire. It is a field rather than a property because the readers pass it by
        /// ref, and C# cannot pass a property by ref.
        /// </summary>
        public Vector3d position;

        /// <summary>
        /// Field 2 on the wire; a field for the same by-ref reason as position.
        /// </summary>
        public Vector3 forward;

        /// <summary>
        /// Field 3 on the wire; a field for the same by-ref reason as position.
        /// </summary>
        public Vector3 up;

        /// <summary>
        /// Field 4, stored as a fixed 32-bit float.
        /// </summary>
        public float fov { get; set; }

        /// <summary>
        /// Field 5, stored as a fixed 32-bit float.
        /// </summary>
        public float viewToWorldScale { get; set; }

        /// <summary>
        /// Field 6, a varint that Serialize leaves out when the value is Perspective.
        /// </summary>
        public CameraTransform5.CameraType type { get; set; }


        /// <summary>
        /// Reads until the stream ends, so the stream must hold this message and nothing after it.
        /// </summary>
        public static CameraTransform5 Deserialize(Stream stream) {
            CameraTransform5 instance = new CameraTransform5();
            Deserialize(stream, instance);
            return instance;
        }

        public static CameraTransform5 DeserializeLengthDelimited(Stream stream) {
            CameraTransform5 instance = new CameraTransform5();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CameraTransform5 DeserializeLength(Stream stream, int length) {
            CameraTransform5 instance = new CameraTransform5();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CameraTransform5 Deserialize(byte[] buffer) {
            CameraTransform5 instance = new CameraTransform5();
            using(MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static CameraTransform5 Deserialize(byte[] buffer, CameraTransform5 instance) {
            using(MemoryStream ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Resets type before reading because Serialize omits a Perspective type, so a missing
        /// field 6 must mean Perspective; a reused instance would otherwise keep Orthogonal. Other
        /// fields missing from the data keep whatever the instance held before.
        /// </summary>
        public static CameraTransform5 Deserialize(Stream stream, CameraTransform5 instance) {
            instance.type = CameraTransform5.CameraType.Perspective;
            while(true) {
                int keyByte = stream.ReadByte();
                if(keyByte == -1) {
                    break;
                }

                switch(keyByte) {
                    // Each key byte is (field number << 3) | wire type, so 10 is field 1 with wire
                    // type 2, which is length-delimited.
                    case 10:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        break;
                    case 18:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
                        break;
                    case 26:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.up);
                        break;
                    // 37 = (4 << 3) | 5: field 4 with wire type 5, a fixed 4-byte value.
                    case 37:
                        instance.fov = ProtocolParser.ReadFloat(stream);
                        break;
                    case 45:
                        instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
                        break;
                    // 48 = (6 << 3) | 0: field 6 as a varint. The enum cast keeps any number read,
                    // because a C# enum accepts any value of its underlying type.
                    case 48:
                        instance.type = (CameraTransform5.CameraType)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        // Handles keys of other fields and keys longer than one byte. Field 0 is
                        // never valid, and SkipKey steps over the value by its wire type, so data
                        // with extra fields still loads.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if(key.Field == 0) {
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Reads a varint length first and stops at the position after that many bytes. For
        /// example, if the prefix is 12 and ends at position 40, the loop stops at position 52.
        /// Position must be available, so this needs a seekable stream.
        /// </summary>
        public static CameraTransform5 DeserializeLengthDelimited(Stream stream, CameraTransform5 instance) {
            instance.type = CameraTransform5.CameraType.Perspective;
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true) {
                if(stream.Position < limit) {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1) {
                        throw new EndOfStreamException();
                    }

                    switch(keyByte) {
                        case 10:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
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
                            instance.type = (CameraTransform5.CameraType)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if(key.Field == 0) {
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else if(stream.Position == limit) {
                    break;
                }
                else {
                    // A value ran past the limit, which means the length prefix does not match the
                    // fields inside it.
                    throw new System.InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }

        /// <summary>
        /// Same loop as DeserializeLengthDelimited, but the byte count comes from the caller and no
        /// prefix is read.
        /// </summary>
        public static CameraTransform5 DeserializeLength(Stream stream, int length, CameraTransform5 instance) {
            instance.type = CameraTransform5.CameraType.Perspective;
            long limit = stream.Position + length;
            while(true) {
                if(stream.Position < limit) {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1) {
                        throw new EndOfStreamException();
                    }

                    switch(keyByte) {
                        case 10:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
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
                            instance.type = (CameraTransform5.CameraType)ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if(key.Field == 0) {
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else if(stream.Position == limit) {
                    break;
                }
                else {
                    throw new System.InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }

        /// <summary>
        /// Each vector is written to a pooled memory stream first, because its byte length has to
        /// be written as a varint before its bytes.
        /// </summary>
        public static void Serialize(Stream stream, CameraTransform5 instance) {
            stream.WriteByte(10);
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Vector3d.Serialize(ms, instance.position);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }
            stream.WriteByte(18);
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Vector3.Serialize(ms, instance.forward);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }
            stream.WriteByte(26);
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Vector3.Serialize(ms, instance.up);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }
            // fov and viewToWorldScale are always written, even when zero, at 5 bytes each (key
            // plus fixed float).
            stream.WriteByte(37);
            ProtocolParser.WriteFloat(stream, instance.fov);
            stream.WriteByte(45);
            ProtocolParser.WriteFloat(stream, instance.viewToWorldScale);
            // Only Orthogonal (value 1) writes key 48; Perspective relies on the reset the readers
            // apply.
            if(instance.type != 0) {
                stream.WriteByte(48);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            }
        }

        /// <summary>
        /// The array is taken before the using block returns the pooled stream.
        /// </summary>
        public static byte[] SerializeToBytes(CameraTransform5 instance) {
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Every name below is an alias of value 0 or value 1, so two types exist whichever name is
        /// used.
        /// </summary>
        public enum CameraType {
            Perspective = 0,
            Orthogonal = 1,
            FieldOfView = Perspective,
            Orthographic = Orthogonal,
            CameraType_Perspective = Perspective,
            CameraType_Ortho = Orthogonal,
            // 007 (MicroStation) names.
            perspective = Perspective, orthographic = Orthogonal,
            // 025 (FBX): a perspective camera orbiting freely.
            FreeOrbit = Perspective,
            PERSPECTIVE = Perspective, // name the Archicad bridge (021) uses
            ORTHOGRAPHIC = Orthogonal, // the Revit plug-in's (037) name
            CT_Perspective = Perspective, // the Inventor plug-in (046)
        }
    }
}
