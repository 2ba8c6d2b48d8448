/*
 * Reads and writes a plane (a normal vector and a distance) in the protocol buffer wire format. It
 * uses field numbers 3 and 4, and any other key falls through to the skip path. The readers share
 * one key-dispatch loop and differ only in where they stop: at end of stream, at a length read as
 * a varint prefix, or at a caller-given length. Serialize buffers the nested normal so that it can
 * write the length first.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim {
    public class SPlane5 {
        /// <summary>
        /// Field 3, with key 26 = (3 &lt;&lt; 3) | 2, length-delimited. It is a field so that it
        /// can be passed by ref to Vector3.DeserializeLengthDelimited.
        /// </summary>
        public Vector3 normal;

        /// <summary>
        /// Field 4, with key 33 = (4 &lt;&lt; 3) | 1, a fixed 8-byte double.
        /// </summary>
        public double dist { get; set; }

        public SPlane5() { }

        public SPlane5(Vector3 normal, double dist) {
            this.normal = normal;
            this.dist = dist;
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must contain only this plane.
        /// </summary>
        public static SPlane5 Deserialize(Stream stream) {
            SPlane5 instance = new SPlane5();
            Deserialize(stream, instance);
            return instance;
        }

        public static SPlane5 DeserializeLengthDelimited(Stream stream) {
            SPlane5 instance = new SPlane5();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SPlane5 DeserializeLength(Stream stream, int length) {
            SPlane5 instance = new SPlane5();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SPlane5 Deserialize(byte[] buffer) {
            SPlane5 instance = new SPlane5();
            using(MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SPlane5 Deserialize(byte[] buffer, SPlane5 instance) {
            using(MemoryStream ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// No field is reset first: a normal or dist missing from the data keeps the instance's
        /// earlier value, which is the default vector and 0.0 for a new instance.
        /// </summary>
        public static SPlane5 Deserialize(Stream stream, SPlane5 instance) {
            while(true) {
                int keyByte = stream.ReadByte();
                if(keyByte == -1) {
                    break;
                }

                switch(keyByte) {
                    case 26:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
                        break;
                    case 33:
                        instance.dist = ProtocolParser.ReadDouble(stream);
                        break;
                    default:
                        // Covers every key other than 26 and 33, including fields 1 and 2. Field 0
                        // is treated as corrupt input, and any other field is skipped by its wire
                        // type.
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

        public static SPlane5 DeserializeLengthDelimited(Stream stream, SPlane5 instance) {
            // For example, a prefix of 14 read when the stream sits at position 3 sets the limit
            // to 17. Reading stops exactly there, and an overrun throws.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true) {
                if(stream.Position < limit) {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1) {
                        throw new EndOfStreamException();
                    }

                    switch(keyByte) {
                        case 26:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
                            break;
                        case 33:
                            instance.dist = ProtocolParser.ReadDouble(stream);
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
        /// The caller supplies the byte count instead of a prefix. A count too small for the last
        /// field makes Position pass the limit, and that throws.
        /// </summary>
        public static SPlane5 DeserializeLength(Stream stream, int length, SPlane5 instance) {
            long limit = stream.Position + length;
            while(true) {
                if(stream.Position < limit) {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1) {
                        throw new EndOfStreamException();
                    }

                    switch(keyByte) {
                        case 26:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
                            break;
                        case 33:
                            instance.dist = ProtocolParser.ReadDouble(stream);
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
        /// Both fields are always written: the normal as key 26 plus a varint length plus its
        /// bytes, and the distance as key 33 plus 8 bytes.
        /// </summary>
        public static void Serialize(Stream stream, SPlane5 instance) {
            stream.WriteByte(26);
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Vector3.Serialize(ms, instance.normal);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }
            stream.WriteByte(33);
            ProtocolParser.WriteDouble(stream, instance.dist);
        }

        /// <summary>
        /// ToArray runs inside the using block, before the pooled stream is given back.
        /// </summary>
        public static byte[] SerializeToBytes(SPlane5 instance) {
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
