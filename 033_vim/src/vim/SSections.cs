/*
 * Reads and writes a set of section planes together with an integer index in the protocol buffer
 * wire format. Each plane is an embedded SPlane message stored as its own length-delimited entry
 * under field 1, and singleSectionToUse is a varint under field 2. The readers share one
 * key-dispatch loop and differ only in how they find the end. Serialize writes one entry per
 * plane, with each plane buffered to get its length.
 */
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;

namespace vim {
    public class SSections {
        /// <summary>
        /// Repeated field 1: each plane has its own key and length prefix, and planes keep the
        /// order in which they were read or written.
        /// </summary>
        public System.Collections.Generic.List<SPlane> planes { get; set; }

        /// <summary>
        /// Field 2, read as a 64-bit varint and cast to int.
        /// </summary>
        public int singleSectionToUse { get; set; }


        public static SSections Deserialize(Stream stream) {
            SSections instance = new SSections();
            Deserialize(stream, instance);
            return instance;
        }

        public static SSections DeserializeLengthDelimited(Stream stream) {
            SSections instance = new SSections();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SSections DeserializeLength(Stream stream, int length) {
            SSections instance = new SSections();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SSections Deserialize(byte[] buffer) {
            SSections instance = new SSections();
            using(MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SSections Deserialize(byte[] buffer, SSections instance) {
            using(MemoryStream ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// The list is created only when it is null. Deserializing into an instance that already
        /// has planes appends to them rather than replacing them.
        /// </summary>
        public static SSections Deserialize(Stream stream, SSections instance) {
            if(instance.planes == null)
                instance.planes = new List<SPlane>();
            while(true) {
                int keyByte = stream.ReadByte();
                if(keyByte == -1) {
                    break;
                }

                switch(keyByte) {
                    case 10:
                        // SPlane.DeserializeLengthDelimited reads the plane's own length prefix,
                        // so the position lands on the next key.
                        instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
                        break;
                    case 16:
                        // Truncating to int undoes the sign extension that Serialize applies, so
                        // negative values come back unchanged.
                        instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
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
            return instance;
        }

        public static SSections DeserializeLengthDelimited(Stream stream, SSections instance) {
            if(instance.planes == null)
                instance.planes = new List<SPlane>();
            // The limit is the position after the varint prefix plus its value, and the loop must
            // end exactly on it.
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
                            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
                            break;
                        case 16:
                            instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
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
        /// Uses the caller's byte count instead of a prefix. An empty planes list results when no
        /// key-10 entry falls within the count.
        /// </summary>
        public static SSections DeserializeLength(Stream stream, int length, SSections instance) {
            if(instance.planes == null)
                instance.planes = new List<SPlane>();
            long limit = stream.Position + length;
            while(true) {
                if(stream.Position < limit) {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1) {
                        throw new EndOfStreamException();
                    }

                    switch(keyByte) {
                        case 10:
                            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
                            break;
                        case 16:
                            instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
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
        /// A null planes list writes no plane entries, and a reader then produces an empty list.
        /// Field 2 is always written, even when it is 0.
        /// </summary>
        public static void Serialize(Stream stream, SSections instance) {
            if(instance.planes != null) {
                foreach(SPlane i in instance.planes) {
                    stream.WriteByte(10);
                    // The plane is buffered so that its length can be written before its bytes.
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SPlane.Serialize(ms, i);
                        uint num = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, num);
                        ms.WriteTo(stream);
                    }
                }
            }
            stream.WriteByte(16);
            // A negative int sign-extends when cast to ulong, so -1 becomes 0xFFFFFFFFFFFFFFFF and
            // is written as a 10-byte varint; the reader's int cast turns it back into -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.singleSectionToUse);
        }

        /// <summary>
        /// The bytes are taken before the using block returns the pooled stream.
        /// </summary>
        public static byte[] SerializeToBytes(SSections instance) {
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
