/*
 * Encodes and decodes a single unsigned 64-bit value as a protocol buffers message with one varint
 * field, numbered 1. Each convenience overload creates a fresh instance or wraps a byte array,
 * then calls one of three filling loops. The loops share the same key dispatch but stop at
 * different points: the end of the stream, the end given by a varint length prefix, or the end
 * given by a length the caller passes. Serialize writes the message without any prefix, and
 * SerializeToBytes collects that output into an array.
 */
namespace Example {
    public class Hwnd {
        /// <summary>
        /// The only field carried on the wire. Serialize always writes it, so a zero value still
        /// costs two bytes (08 00).
        /// </summary>
        public ulong Ptr { get; set; }

        public static Hwnd Deserialize(System.IO.Stream stream) {
            var instance = new Hwnd();
            Deserialize(stream, instance);
            return instance;
        }

        public static Hwnd DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new Hwnd();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Hwnd DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new Hwnd();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole array in a MemoryStream, so the read-to-end loop stops exactly at the
        /// last byte of the buffer.
        /// </summary>
        public static Hwnd Deserialize(byte[] buffer) {
            var instance = new Hwnd();
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance, so a field absent from the buffer keeps whatever value the
        /// instance already had.
        /// </summary>
        public static Hwnd Deserialize(byte[] buffer, Hwnd instance) {
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Loops until ReadByte reports end of stream, so nothing may follow the message in the
        /// stream. A repeated field 1 overwrites Ptr, so the last occurrence wins.
        /// </summary>
        public static Hwnd Deserialize(System.IO.Stream stream, Hwnd instance) {
            while (true) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte) {
                    // Key byte 8 is (1 << 3) | 0, meaning field 1 with wire type varint, so this
                    // common case needs no general key decode.
                    case 8:
                        instance.Ptr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        // Any other key goes through ReadKey, which is handed the byte already
                        // consumed so it can complete a key that spans several bytes.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field) {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ;
                        // Unknown fields are skipped according to their wire type rather than
                        // rejected, so extra fields in the input do not stop decoding.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    }
            }

            return instance;
        }

        public static Hwnd DeserializeLengthDelimited(System.IO.Stream stream, Hwnd instance) {
            // The varint prefix plus the Position after reading it gives an absolute end offset.
            // For example, prefix byte 05 read at offset 0 leaves Position at 1, so the end is 6.
            // This needs a stream that reports Position.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 8:
                        instance.Ptr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field) {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    }
            } // Stream length enforcement
            // A field whose bytes ran past the declared end leaves Position beyond the limit, and
            // that is reported here.
            if (stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static Hwnd DeserializeLength(System.IO.Stream stream, int length, Hwnd instance) {
            // The end is fixed before any byte is read, so length must cover only the message
            // body, not any prefix.
            long endPosition = stream.Position + length;
            while (stream.Position < endPosition) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 8:
                        instance.Ptr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field) {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    }
            } // Stream length enforcement
            if (stream.Position != endPosition)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, Hwnd instance) {
            {
                // Writes key 0x08 followed by the varint, so Ptr 300 becomes 08 AC 02. No length
                // prefix is written.
                stream.WriteByte(0x8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.Ptr);
            }
        }

        public static byte[] SerializeToBytes(Hwnd instance) {
            // The pooled stream is released when the using block ends, so ToArray copies the bytes
            // out first.
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}
