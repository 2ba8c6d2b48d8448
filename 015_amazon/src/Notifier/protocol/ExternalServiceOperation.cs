/*
 * Reads and writes ExternalServiceOperation messages in the protocol buffers wire format through
 * the SilentOrbit ProtocolParser helpers. There are two integer fields and four string fields.
 * Every Deserialize overload funnels into one of two loops, and both hand each key byte to
 * ReadField. The first loop runs to end of stream. The second, ReadUntil, runs to a computed
 * stream position. Serialize writes the fields in field-number order, and SerializeToBytes wraps
 * it to produce a byte array. The nested Code and Status enums are declared here but not
 * referenced by the serializer.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace Notifier.protocol
{

    public class ExternalServiceOperation
    {
        public ExternalServiceOperation() {}

        public int code { get; set; }

        public string service { get; set; }

        public int status { get; set; }

        public string name { get; set; }

        public string login { get; set; }

        public string resourceIdentifier { get; set; }

        /// <summary>
        /// Treats everything left in the stream as one message, so the stream must end where the
        /// message ends.
        /// </summary>
        public static ExternalServiceOperation Deserialize(global::System.IO.Stream stream)
        {
            var instance = new ExternalServiceOperation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body, the form Serialize output takes
        /// when it is nested or framed.
        /// </summary>
        public static ExternalServiceOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new ExternalServiceOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Uses a byte count the caller already knows instead of reading a prefix.
        /// </summary>
        public static ExternalServiceOperation DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new ExternalServiceOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ExternalServiceOperation Deserialize(byte[] buffer)
        {
            var instance = new ExternalServiceOperation();
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Fills an existing instance: fields missing from the buffer keep their previous values,
        /// and fields present overwrite them.
        /// </summary>
        public static ExternalServiceOperation Deserialize(byte[] buffer, ExternalServiceOperation instance)
        {
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        public static ExternalServiceOperation Deserialize(global::System.IO.Stream stream, ExternalServiceOperation instance)
        {
            int keyByte;
            // ReadByte returning -1 is the only exit, so a clean end of stream between fields is
            // the normal finish.
            while ((keyByte = stream.ReadByte()) != -1)
            {
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static ExternalServiceOperation DeserializeLengthDelimited(global::System.IO.Stream stream, ExternalServiceOperation instance)
        {
            // The prefix counts bytes after itself, so the limit is measured from the position
            // after the prefix is read. For example, prefix 5 read at position 0 leaves the
            // position at 1 and gives a limit of 6.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static ExternalServiceOperation DeserializeLength(global::System.IO.Stream stream, int length, ExternalServiceOperation instance)
        {
            return ReadUntil(stream, stream.Position + length, instance);
        }

        /// <summary>
        /// Needs a stream that reports Position. Stops once the position reaches the limit and
        /// rejects any overrun.
        /// </summary>
        private static ExternalServiceOperation ReadUntil(global::System.IO.Stream stream, long limit, ExternalServiceOperation instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of data before the declared length means the message was truncated.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            // A field whose bytes cross the limit leaves the position past it; this catches that
            // case after the loop.
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }

        private static void ReadField(global::System.IO.Stream stream, int keyByte, ExternalServiceOperation instance)
        {
            // Each key byte is field number shifted left 3 bits, OR wire type. 8 and 24 are fields
            // 1 and 3 as varints; 18, 34, 42 and 50 are fields 2, 4, 5 and 6 as length-delimited
            // strings. A single byte is enough only because every known field number is below 16.
            switch (keyByte)
            {
                case 8:
                    // The 64-bit varint is narrowed to int. In an unchecked context
                    // 0xFFFFFFFFFFFFFFFF comes back as -1.
                    instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    return;
                case 18:
                    instance.service = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    return;
                case 24:
                    instance.status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    return;
                case 34:
                    instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    return;
                case 42:
                    instance.login = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    return;
                case 50:
                    instance.resourceIdentifier = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    return;
            }
            // Any other key is decoded in full, possibly reading more bytes after keyByte, and
            // then its payload is skipped according to its wire type. Unknown fields are therefore
            // dropped, not kept.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            // Field number 0 is not allowed by the wire format, so it signals a misaligned or
            // corrupt stream.
            if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(global::System.IO.Stream stream, ExternalServiceOperation instance)
        {
            // code and status are always written, even when 0. Strings are written only when
            // non-null, so an empty string is emitted but a null one is omitted.
            stream.WriteByte(8);
            // A negative int is sign-extended to ulong, so -1 becomes a ten-byte varint.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.service != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.service);
            }
            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
            if (instance.name != null)
            {
                stream.WriteByte(34);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }
            if (instance.login != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.login);
            }
            if (instance.resourceIdentifier != null)
            {
                stream.WriteByte(50);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.resourceIdentifier);
            }
        }

        public static byte[] SerializeToBytes(ExternalServiceOperation instance)
        {
            // Takes a pooled stream from the shared manager and returns its contents as an array
            // once Serialize finishes.
            using (var memory = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The members after DeleteConnection get implicit values: AUTH is 4, CONNECTION_STATE 5
        /// and LOGOUT 6.
        /// </summary>
        public enum Code
        {
            Undefined = 0,
            CreateConnection = 1,
            UpdateStatus = 2,
            DeleteConnection = 3, AUTH, CONNECTION_STATE, LOGOUT
        }

        /// <summary>
        /// Numbering starts at 1, so the default int value 0 names no Status member; SUCCESS takes
        /// 5 implicitly.
        /// </summary>
        public enum Status
        {
            BROKEN = 1,
            INITIALIZE = 2,
            ACTIVE = 3,
            DEACTIVATED = 4, SUCCESS, 
        }

    }

}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
