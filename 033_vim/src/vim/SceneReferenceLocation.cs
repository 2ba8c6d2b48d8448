/*
 * Reads and writes, in the protocol buffers wire format, a message of sixteen double values m00
 * through m33, using SilentOrbit's ProtocolParser. Each value is a fixed 64-bit field, and for mRC
 * the field number is R*4 + C + 1, so m00 is field 1, m10 is field 5 and m33 is field 16. The read
 * methods share one loop that matches a key and stores the eight-byte double that follows. They
 * differ only in how they find the end: end of stream, a varint length prefix, or a length given
 * by the caller. Serialize always writes all sixteen fields in order, including zeros, so its
 * output has a fixed length.
 */
namespace vim {
    public class SceneReferenceLocation {
        /// <summary>
        /// Reads to end of stream, so the stream must hold only this message from its current
        /// position onward.
        /// </summary>
        public static SceneReferenceLocation Deserialize(System.IO.Stream stream)
        {
            SceneReferenceLocation instance = new SceneReferenceLocation();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint length before the fields, as written when a parent message embeds this
        /// one.
        /// </summary>
        public static SceneReferenceLocation DeserializeLengthDelimited(System.IO.Stream stream)
        {
            SceneReferenceLocation instance = new SceneReferenceLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// length is a byte count measured from the stream's current Position.
        /// </summary>
        public static SceneReferenceLocation DeserializeLength(System.IO.Stream stream, int length)
        {
            SceneReferenceLocation instance = new SceneReferenceLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Wraps buffer in a MemoryStream and reads until the end of the buffer.
        /// </summary>
        public static SceneReferenceLocation Deserialize(byte[] buffer)
        {
            SceneReferenceLocation instance = new SceneReferenceLocation();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Only fields present in buffer are overwritten, and the rest keep whatever values
        /// instance already had.
        /// </summary>
        public static SceneReferenceLocation Deserialize(byte[] buffer, SceneReferenceLocation instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills instance in place and returns it. No field is reset first, so absent fields keep
        /// their prior values; on a fresh instance that value is 0.
        /// </summary>
        public static SceneReferenceLocation Deserialize(System.IO.Stream stream, SceneReferenceLocation instance)
        {
            while (true)
            {
                // A -1 from ReadByte marks the normal end of an unbounded top-level read.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each key byte is the field number times 8 plus wire type 1 (fixed 64-bit). So 9
                // is field 1 and 17 is field 2, rising in steps of 8 up to 121 for field 15. A
                // field that appears twice simply overwrites its earlier value.
                switch (keyByte)
                {
                    case 9:
                        // ReadDouble consumes exactly eight bytes, which leaves the stream
                        // positioned on the next key.
                        instance.m00 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 17:
                        instance.m01 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 25:
                        instance.m02 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 33:
                        instance.m03 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 41:
                        instance.m10 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 49:
                        instance.m11 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 57:
                        instance.m12 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 65:
                        instance.m13 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 73:
                        instance.m20 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 81:
                        instance.m21 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 89:
                        instance.m22 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 97:
                        instance.m23 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 105:
                        instance.m30 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 113:
                        instance.m31 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 121:
                        instance.m32 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    // Field 16 needs a two-byte varint key, because 16 times 8 plus 1 is 129. It
                    // therefore cannot match a single byte and is recognised only after ReadKey
                    // decodes the full key.
                    default: {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field) {
                            case 0:
                                // Field 0 never appears in valid input, so reaching it means the
                                // stream is corrupt or out of step.
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16: {
                                // The value is taken when the wire type is Fixed64, which is the
                                // type Serialize writes for field 16.
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                                {
                                    instance.m33 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                                    continue;
                                }
                                break;
                            }
                            default:
                                // Any other field is skipped according to its wire type, so
                                // unknown fields do not stop the read.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                        break;
                    }
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Reads a varint length first and stops at that boundary. The outer stream can therefore
        /// hold further data after this message.
        /// </summary>
        public static SceneReferenceLocation DeserializeLengthDelimited(System.IO.Stream stream, SceneReferenceLocation instance)
        {
            // The prefix is the body length, and adding Position gives the absolute end. For
            // example, a prefix of 145 that leaves Position at 10 gives a limit of 155.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Bytes running out before limit means the input was truncated, which is an
                    // error in a bounded read.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 9:
                            instance.m00 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 17:
                            instance.m01 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 25:
                            instance.m02 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 33:
                            instance.m03 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 41:
                            instance.m10 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 49:
                            instance.m11 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 57:
                            instance.m12 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 65:
                            instance.m13 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 73:
                            instance.m20 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 81:
                            instance.m21 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 89:
                            instance.m22 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 97:
                            instance.m23 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 105:
                            instance.m30 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 113:
                            instance.m31 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 121:
                            instance.m32 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        // Field 16 is handled here in the same way as in the unbounded
                        // Deserialize, after its two-byte key is decoded.
                        default: {
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field) {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16: {
                                    if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                                    {
                                        instance.m33 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                                        continue;
                                    }
                                    break;
                                }
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // Stopping exactly at limit is the only clean end. Overshooting means a field
                    // crossed the declared boundary.
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Same as DeserializeLengthDelimited, except that the caller provides the byte count
        /// instead of a prefix.
        /// </summary>
        public static SceneReferenceLocation DeserializeLength(System.IO.Stream stream, int length, SceneReferenceLocation instance)
        {
            // The end is fixed before reading. For example, with Position 0 and a length of 145,
            // the loop stops at offset 145.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 9:
                            instance.m00 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 17:
                            instance.m01 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 25:
                            instance.m02 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 33:
                            instance.m03 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 41:
                            instance.m10 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 49:
                            instance.m11 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 57:
                            instance.m12 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 65:
                            instance.m13 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 73:
                            instance.m20 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 81:
                            instance.m21 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 89:
                            instance.m22 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 97:
                            instance.m23 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 105:
                            instance.m30 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 113:
                            instance.m31 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        case 121:
                            instance.m32 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            continue;
                        default: {
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field) {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16: {
                                    if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                                    {
                                        instance.m33 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                                        continue;
                                    }
                                    break;
                                }
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                            break;
                        }
                    }
                }
                else
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Writes every field unconditionally, even when its value is zero. The output is therefore
        /// always 15 one-byte keys, plus 2 key bytes for field 16, plus sixteen eight-byte values:
        /// 15 + 2 + 128 = 145 bytes.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SceneReferenceLocation instance)
        {
            // Fields go out in field-number order, each key byte followed by its eight-byte
            // double.
            stream.WriteByte(9);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m00);
            stream.WriteByte(17);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m01);
            stream.WriteByte(25);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m02);
            stream.WriteByte(33);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m03);
            stream.WriteByte(41);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m10);
            stream.WriteByte(49);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m11);
            stream.WriteByte(57);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m12);
            stream.WriteByte(65);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m13);
            stream.WriteByte(73);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m20);
            stream.WriteByte(81);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m21);
            stream.WriteByte(89);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m22);
            stream.WriteByte(97);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m23);
            stream.WriteByte(105);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m30);
            stream.WriteByte(113);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m31);
            stream.WriteByte(121);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m32);
            // Field 16 with wire type 1 gives key 129, which takes two bytes as a varint. The
            // first byte holds the low seven bits (1) with the continuation bit set, giving 129;
            // the second holds the remaining bits, 1.
            stream.Write(new byte[2]{129, 1}, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.m33);
        }
        
        /// <summary>
        /// Serializes into a pooled stream and returns a copy through ToArray. The result is always
        /// the fixed 145 bytes that Serialize writes.
        /// </summary>
        public static byte[] SerializeToBytes(vim.SceneReferenceLocation instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.SceneReferenceLocation.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
        /// <summary>
        /// Field 1, key byte 9. Like the other fifteen values, it defaults to 0 and keeps its value
        /// when the field is absent from the input.
        /// </summary>
        public double m00 { get; set; }
        
        public double m01 { get; set; }
        
        public double m02 { get; set; }

        public double m03 { get; set; }

        /// <summary>
        /// Field 5, key byte 41. It starts the second group of four, m10 to m13, which are fields 5
        /// to 8.
        /// </summary>
        public double m10 { get; set; }
        
        public double m11 { get; set; }
        
        public double m12 { get; set; }

        public double m13 { get; set; }

        /// <summary>
        /// Field 9, key byte 73. It starts the group m20 to m23, which are fields 9 to 12.
        /// </summary>
        public double m20 { get; set; }
        
        public double m21 { get; set; }
        
        public double m22 { get; set; }

        public double m23 { get; set; }

        /// <summary>
        /// Field 13, key byte 105. It starts the last group, m30 to m33, which are fields 13 to 16.
        /// </summary>
        public double m30 { get; set; }
        
        public double m31 { get; set; }
        
        public double m32 { get; set; }

        /// <summary>
        /// Field 16, the only field whose key takes two bytes. It is read through the ReadKey path
        /// and written with the explicit bytes 129, 1.
        /// </summary>
        public double m33 { get; set; }
    }
    
}
