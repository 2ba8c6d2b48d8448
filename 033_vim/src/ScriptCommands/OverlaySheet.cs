/*
 * Encodes and decodes a record of two optional strings and one integer as a protocol buffers
 * message. Field 1 holds sheetName, field 2 holds viewportIndex and field 3 holds
 * viewportDetailNumber. Each convenience overload creates a new instance or wraps a byte array,
 * then calls one of three filling loops. The loops dispatch keys the same way but stop at the end
 * of the stream, at a varint length prefix's end, or at a caller-given length. Serialize writes
 * the fields in field-number order with no prefix, and SerializeToBytes turns that output into an
 * array.
 */
namespace ScriptCommands {
    public class OverlaySheet {
        public string sheetName { get; set; }
        /// <summary>
        /// Carried as a varint. A negative value goes out as a ten-byte varint because Serialize
        /// casts it to ulong.
        /// </summary>
        public int viewportIndex { get; set; }
        public string viewportDetailNumber { get; set; }

        public static OverlaySheet Deserialize(System.IO.Stream stream) {
            var instance = new OverlaySheet();
            Deserialize(stream, instance);
            return instance;
        }

        public static OverlaySheet DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new OverlaySheet();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static OverlaySheet DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new OverlaySheet();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static OverlaySheet Deserialize(byte[] buffer) {
            var instance = new OverlaySheet();
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes into the given instance, so fields missing from the buffer keep their earlier
        /// values.
        /// </summary>
        public static OverlaySheet Deserialize(byte[] buffer, OverlaySheet instance) {
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads until the stream ends, so nothing else may follow the message. Each continue
        /// returns to the while loop to read the next key.
        /// </summary>
        public static OverlaySheet Deserialize(System.IO.Stream stream, OverlaySheet instance) {
            while (true) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                {
                    switch (keyByte) {
                        // Key 10 is (1 << 3) | 2: field 1 with the length-delimited wire type,
                        // read as a length-prefixed UTF-8 string.
                        case 10:
                            instance.sheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // Key 16 is field 2 as a varint. In an unchecked context the cast to int
                        // keeps the low 32 bits, so -1 written as 0xFFFFFFFFFFFFFFFF reads back as
                        // -1.
                        case 16:
                            instance.viewportIndex = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        // Key 26 is (3 << 3) | 2, which is field 3 as a string.
                        case 26:
                            instance.viewportDetailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            {
                                // Multi-byte keys land here, and so do the three known fields when
                                // they arrive with a different wire type, since their key byte
                                // then differs.
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                switch (key.Field) {
                                    case 0:
                                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                }
                                ;
                                // Skipped fields leave the properties unchanged, including a known
                                // field number sent with an unexpected wire type.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }
            }

            return instance;
        }

        public static OverlaySheet DeserializeLengthDelimited(System.IO.Stream stream, OverlaySheet instance) {
            // The absolute end is the prefix value plus the Position after the prefix. For
            // example, Position 10 with prefix 7 stops at 17.
            long length = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length) {
                int keyByte = stream.ReadByte();
                // Running out of stream inside the declared length is an error here, whereas in
                // the read-to-end overload it marks completion.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10:
                        instance.sheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.viewportIndex = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.viewportDetailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field) {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ;
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            } // Stream length enforcement
            // Position can only pass the limit when the last field crossed it, such as a string
            // whose own length reached beyond the message end.
            if (stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static OverlaySheet DeserializeLength(System.IO.Stream stream, int length, OverlaySheet instance) {
            // The limit is taken from Position at the time of the call, so the caller must already
            // have consumed any prefix.
            long endPosition = stream.Position + length;
            while (stream.Position < endPosition) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10:
                        instance.sheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.viewportIndex = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.viewportDetailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field) {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ;
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            } // Stream length enforcement
            if (stream.Position != endPosition)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, OverlaySheet instance) {
            // A null string is omitted entirely, so decoding leaves it null. A non-null string is
            // written even when empty, as its key followed by length 0.
            if(instance.sheetName != null) {
                stream.WriteByte(0xA);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sheetName);
            }
            {
                // viewportIndex is always written, even when it is zero; a value of 5 becomes 10
                // 05.
                stream.WriteByte(0x10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.viewportIndex);
            }
            if(instance.viewportDetailNumber != null) {
                stream.WriteByte(0x1A);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.viewportDetailNumber);
            }
        }

        public static byte[] SerializeToBytes(OverlaySheet instance) {
            // ToArray copies the bytes out before the using block returns the pooled stream.
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}
