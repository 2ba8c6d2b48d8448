/*
 * Reads and writes IssuePresetsOperation messages, which carry an integer code and a string of
 * presets, in the protocol buffers wire format. Every Deserialize overload feeds key bytes to
 * ReadField, either until end of stream or until a limit computed from a length. Serialize always
 * emits the code and emits presets only when it is non-null.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace Notifier.protocol
{

    public class IssuePresetsOperation
    {
        public IssuePresetsOperation() {}

        public int code { get; set; }

        public string presets { get; set; }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold exactly one message.
        /// </summary>
        public static IssuePresetsOperation Deserialize(global::System.IO.Stream stream)
        {
            var instance = new IssuePresetsOperation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count first, then exactly that many bytes of fields.
        /// </summary>
        public static IssuePresetsOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new IssuePresetsOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static IssuePresetsOperation DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new IssuePresetsOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is one message.
        /// </summary>
        public static IssuePresetsOperation Deserialize(byte[] buffer)
        {
            var instance = new IssuePresetsOperation();
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Merges into the given instance. If the buffer lacks field 2, any earlier presets value
        /// stays.
        /// </summary>
        public static IssuePresetsOperation Deserialize(byte[] buffer, IssuePresetsOperation instance)
        {
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        public static IssuePresetsOperation Deserialize(global::System.IO.Stream stream, IssuePresetsOperation instance)
        {
            int keyByte;
            // Exits only when ReadByte reports end of stream with -1.
            while ((keyByte = stream.ReadByte()) != -1)
            {
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static IssuePresetsOperation DeserializeLengthDelimited(global::System.IO.Stream stream, IssuePresetsOperation instance)
        {
            // The limit is the position after the prefix plus the prefix value. For example, a
            // prefix of 12 read at position 3 leaves the position at 4 and gives a limit of 16.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static IssuePresetsOperation DeserializeLength(global::System.IO.Stream stream, int length, IssuePresetsOperation instance)
        {
            // The caller's length is counted from the current position, so the stream must support
            // Position.
            return ReadUntil(stream, stream.Position + length, instance);
        }

        /// <summary>
        /// Throws EndOfStreamException if data runs out before the limit, and
        /// InvalidOperationException if the last field ends past it.
        /// </summary>
        private static IssuePresetsOperation ReadUntil(global::System.IO.Stream stream, long limit, IssuePresetsOperation instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }

        private static void ReadField(global::System.IO.Stream stream, int keyByte, IssuePresetsOperation instance)
        {
            // 8 is field 1 as a varint and 18 is field 2 length-delimited. If a field repeats, the
            // last value read wins.
            switch (keyByte)
            {
                case 8:
                    instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    return;
                case 18:
                    instance.presets = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    return;
            }
            // Other keys are decoded as full varint keys and their payloads skipped, so newer
            // fields do not break older readers.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(global::System.IO.Stream stream, IssuePresetsOperation instance)
        {
            // Code is written even when it is 0, so a decoded message always sets it.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.presets != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.presets);
            }
        }

        /// <summary>
        /// Collects Serialize output from a pooled stream and returns it as a byte array.
        /// </summary>
        public static byte[] SerializeToBytes(IssuePresetsOperation instance)
        {
            using (var memory = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Add is 0, the same value code holds on a new instance, so an unset code reads as Add.
        /// </summary>
        public enum Code
        {
            Add = 0,
            Edit = 1,
            Remove = 2,
        }

    }

}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
