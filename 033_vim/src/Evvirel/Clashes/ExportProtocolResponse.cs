/*
 * Reads and writes a response holding a Status enum as field 1, sent as a varint, and an optional
 * ErrorMessage string as field 2. Every reader sets Status to ExportProtocolStatus.Error before
 * parsing, so a message without field 1 decodes as that status, while ErrorMessage is left
 * untouched when field 2 is absent. Serialize always writes Status and writes ErrorMessage only
 * when it is non-null, and the byte-array and single-argument overloads only wrap or create a
 * stream and forward to these readers.
 */
#pragma warning disable CS0612, CS3021, IDE1006

#region Designer generated code

namespace Evvirel.Clashes {
    public class ExportProtocolResponse {
        public static ExportProtocolResponse Deserialize(System.IO.Stream stream) {
            var instance = new ExportProtocolResponse();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ExportProtocolResponse DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new ExportProtocolResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ExportProtocolResponse DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new ExportProtocolResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ExportProtocolResponse Deserialize(byte[] buffer) {
            var instance = new ExportProtocolResponse();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ExportProtocolResponse Deserialize(byte[] buffer, ExportProtocolResponse instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ExportProtocolResponse Deserialize(System.IO.Stream stream, ExportProtocolResponse instance) {
            // This reset also overwrites the status of a reused instance, but ErrorMessage is not
            // reset, so a reused instance can keep a message from an earlier decode.
            instance.Status = ExportProtocolStatus.Error;
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 8 is field 1 with wire type 0 (varint), since 1*8+0=8.
                    case 8:
                        // The number is read as a 64-bit varint and cast; a C# enum cast does not
                        // check the value, so an unknown number becomes an unnamed enum value
                        // rather than an error.
                        instance.Status = (ExportProtocolStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 18 is field 2 with wire type 2, so a length-delimited string follows; if
                    // the field repeats, the last value wins.
                    case 18:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    // Field number 0 is invalid in protobuf and signals a misaligned or corrupt
                    // stream.
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Skipping unknown fields lets responses that carry extra fields still decode.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        
        public static ExportProtocolResponse DeserializeLengthDelimited(System.IO.Stream stream, ExportProtocolResponse instance) {
            // Same Error default as the plain reader, applied before the length prefix is read.
            instance.Status = ExportProtocolStatus.Error;
            // The limit is the prefix plus the position just after it; for example, prefix 9
            // ending at position 3 stops reading at 12.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // Reaching end of stream before the limit means the body is truncated.
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.Status = (ExportProtocolStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Catches a string read or a skip that ran past the end of the body.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static ExportProtocolResponse DeserializeLength(System.IO.Stream stream, int length, ExportProtocolResponse instance) {
            instance.Status = ExportProtocolStatus.Error;
            // The caller gives the body length directly, and no prefix is read.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.Status = (ExportProtocolStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static void Serialize(System.IO.Stream stream, ExportProtocolResponse instance) {
            // Status is written even when it equals the Error default, so decoding this output
            // never depends on the reset.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
            // Only null is omitted; an empty string is still written, so a fresh instance decodes
            // it as "" rather than null.
            if (instance.ErrorMessage != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ErrorMessage);
            }
        }
        
        /// <summary>
        /// The encoded bytes are copied out with ToArray before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(ExportProtocolResponse instance) {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Holds the enum's default value after construction; only the readers set it to Error.
        /// </summary>
        public ExportProtocolStatus Status { get; set; }
        public string ErrorMessage { get; set; }

        public ExportProtocolResponse() {
        }
    }
}

#endregion
