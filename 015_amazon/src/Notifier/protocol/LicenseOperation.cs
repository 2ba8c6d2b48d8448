/*
 * Reads and writes LicenseOperation messages in the protocol buffers wire format. The message has
 * a code, a uuid, a 64-bit license_id and an optional nested RelatedEntity message. The outer and
 * nested classes share one structure: public Deserialize overloads pick a reading mode, ReadField
 * dispatches on the key byte, and unknown keys are skipped. When reading, the outer ReadField
 * hands field 4 to RelatedEntity's length-delimited reader, which must stop at the nested length
 * before the outer loop continues. When writing, the nested message is serialized into a temporary
 * stream first so its length can precede it.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace Notifier.protocol
{

    public class LicenseOperation
    {
        public LicenseOperation() {}

        public int code { get; set; }

        public string uuid { get; set; }

        public long license_id { get; set; }

        public RelatedEntity relatedEntity { get; set; }

        /// <summary>
        /// Treats the rest of the stream as one message.
        /// </summary>
        public static LicenseOperation Deserialize(global::System.IO.Stream stream)
        {
            var instance = new LicenseOperation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix, then that many bytes of fields.
        /// </summary>
        public static LicenseOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new LicenseOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The length is supplied by the caller and counted from the current position.
        /// </summary>
        public static LicenseOperation DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new LicenseOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LicenseOperation Deserialize(byte[] buffer)
        {
            var instance = new LicenseOperation();
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Merges into the given instance; when the buffer holds field 4, the nested message is
        /// merged into any existing relatedEntity.
        /// </summary>
        public static LicenseOperation Deserialize(byte[] buffer, LicenseOperation instance)
        {
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        public static LicenseOperation Deserialize(global::System.IO.Stream stream, LicenseOperation instance)
        {
            int keyByte;
            // Stops only at end of stream, so trailing bytes from another message would be parsed
            // as more fields.
            while ((keyByte = stream.ReadByte()) != -1)
            {
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static LicenseOperation DeserializeLengthDelimited(global::System.IO.Stream stream, LicenseOperation instance)
        {
            // The limit is the absolute position where the body ends. For example, prefix 20 read
            // at position 10 leaves the position at 11 and gives a limit of 31.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static LicenseOperation DeserializeLength(global::System.IO.Stream stream, int length, LicenseOperation instance)
        {
            return ReadUntil(stream, stream.Position + length, instance);
        }

        /// <summary>
        /// Requires a stream with a usable Position. Truncated input raises EndOfStreamException,
        /// and overrunning the limit raises InvalidOperationException.
        /// </summary>
        private static LicenseOperation ReadUntil(global::System.IO.Stream stream, long limit, LicenseOperation instance)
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

        private static void ReadField(global::System.IO.Stream stream, int keyByte, LicenseOperation instance)
        {
            // 8 and 24 are fields 1 and 3 as varints; 18 and 34 are fields 2 and 4
            // length-delimited. Matching on one byte works because every field number is below 16.
            switch (keyByte)
            {
                case 8:
                    instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    return;
                case 18:
                    instance.uuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    return;
                case 24:
                    // Casting the varint back to long keeps all 64 bits, so a negative license_id
                    // written as ulong comes back unchanged.
                    instance.license_id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    return;
                case 34:
                    // A repeated field 4 merges into the same nested object instead of replacing
                    // it, so later fields overwrite earlier ones one by one.
                    if (instance.relatedEntity == null)
                        instance.relatedEntity = RelatedEntity.DeserializeLengthDelimited(stream);
                    else
                        RelatedEntity.DeserializeLengthDelimited(stream, instance.relatedEntity);
                    return;
            }
            // Unknown keys are fully decoded, because they may span several bytes, and then
            // skipped by wire type.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            // Field number 0 cannot occur in valid data, so it means the reader has lost
            // alignment.
            if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(global::System.IO.Stream stream, LicenseOperation instance)
        {
            // code and license_id are always written, even when 0; uuid and relatedEntity are
            // written only when non-null.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.uuid != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.uuid);
            }
            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
            if (instance.relatedEntity != null)
            {
                stream.WriteByte(34);
                // The nested message goes into a pooled temporary stream because its byte length
                // must be known and written before its body.
                using (var nested = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    RelatedEntity.Serialize(nested, instance.relatedEntity);
                    // The length is written as a varint, then the buffered bytes are copied. This
                    // is the format DeserializeLengthDelimited expects when reading field 4.
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)nested.Length);
                    nested.WriteTo(stream);
                }
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and returns what was written as a byte array.
        /// </summary>
        public static byte[] SerializeToBytes(LicenseOperation instance)
        {
            using (var memory = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The nested message carried in field 4. It has an integer action and three strings, and
        /// the same read and write methods as the outer class.
        /// </summary>
        public class RelatedEntity
        {
            public RelatedEntity() {}

            public int action { get; set; }

            public string title { get; set; }

            public string uuid { get; set; }

            public string graphUuid { get; set; }

            /// <summary>
            /// Reads to end of stream. Inside a LicenseOperation, the outer class instead calls the
            /// length-delimited form.
            /// </summary>
            public static RelatedEntity Deserialize(global::System.IO.Stream stream)
            {
                var instance = new RelatedEntity();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// The form used by the outer ReadField for field 4, where a varint length precedes the
            /// nested body.
            /// </summary>
            public static RelatedEntity DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                var instance = new RelatedEntity();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads exactly length bytes from the current position.
            /// </summary>
            public static RelatedEntity DeserializeLength(global::System.IO.Stream stream, int length)
            {
                var instance = new RelatedEntity();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static RelatedEntity Deserialize(byte[] buffer)
            {
                var instance = new RelatedEntity();
                using (var memory = new global::System.IO.MemoryStream(buffer))
                {
                    Deserialize(memory, instance);
                }
                return instance;
            }

            /// <summary>
            /// Merges into the given instance; missing fields keep their earlier values.
            /// </summary>
            public static RelatedEntity Deserialize(byte[] buffer, RelatedEntity instance)
            {
                using (var memory = new global::System.IO.MemoryStream(buffer))
                {
                    Deserialize(memory, instance);
                }
                return instance;
            }

            public static RelatedEntity Deserialize(global::System.IO.Stream stream, RelatedEntity instance)
            {
                int keyByte;
                // Ends only at end of stream, so this overload must not be used on a nested body
                // inside a larger stream.
                while ((keyByte = stream.ReadByte()) != -1)
                {
                    ReadField(stream, keyByte, instance);
                }
                return instance;
            }

            public static RelatedEntity DeserializeLengthDelimited(global::System.IO.Stream stream, RelatedEntity instance)
            {
                // For example, a nested prefix of 7 read at position 40 leaves the position at 41
                // and gives a limit of 48. Reading stops there so the outer loop resumes at the
                // next outer field.
                long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                return ReadUntil(stream, limit, instance);
            }

            public static RelatedEntity DeserializeLength(global::System.IO.Stream stream, int length, RelatedEntity instance)
            {
                return ReadUntil(stream, stream.Position + length, instance);
            }

            /// <summary>
            /// Keeps the nested reader within its declared bytes. Truncation or overrun throws,
            /// which also stops the enclosing outer read.
            /// </summary>
            private static RelatedEntity ReadUntil(global::System.IO.Stream stream, long limit, RelatedEntity instance)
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

            private static void ReadField(global::System.IO.Stream stream, int keyByte, RelatedEntity instance)
            {
                // 8 is field 1 as a varint; 18, 26 and 34 are fields 2, 3 and 4 length-delimited.
                // Field numbers here are independent of the outer message, so 34 means graphUuid
                // here and relatedEntity outside.
                switch (keyByte)
                {
                    case 8:
                        // The varint is narrowed to int, so negative values written sign-extended
                        // come back as the same int in an unchecked context.
                        instance.action = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        return;
                    case 18:
                        instance.title = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        return;
                    case 26:
                        instance.uuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        return;
                    case 34:
                        instance.graphUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        return;
                }
                // Any unrecognised key is decoded and its payload skipped.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            public static void Serialize(global::System.IO.Stream stream, RelatedEntity instance)
            {
                // action is always written, so a decoded RelatedEntity always sets it, even when
                // it is 0; strings appear only when non-null.
                stream.WriteByte(8);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.action);
                if (instance.title != null)
                {
                    stream.WriteByte(18);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.title);
                }
                if (instance.uuid != null)
                {
                    stream.WriteByte(26);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.uuid);
                }
                if (instance.graphUuid != null)
                {
                    stream.WriteByte(34);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.graphUuid);
                }
            }

            /// <summary>
            /// Returns the standalone, unprefixed encoding. A length prefix is added only when the
            /// outer Serialize embeds it.
            /// </summary>
            public static byte[] SerializeToBytes(RelatedEntity instance)
            {
                using (var memory = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(memory, instance);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Create is 0, the value action holds on a new RelatedEntity.
        /// </summary>
        public enum RelatedEntityAction
        {
            Create = 0,
            Update = 1,
            Delete = 2,
        }

        /// <summary>
        /// Numbering starts at 1, so the default code 0 names no member.
        /// </summary>
        public enum Code
        {
            NewRole = 1,
            EditRole = 2,
            DeleteRole = 3,
            ProjectAdded = 4,
            ProjectDeleted = 5,
            UpdateDashboard = 6,
            UpdateGraph = 7,
            LicenseUpdated = 8,
            TeamUpdated = 9,
        }

    }

}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
