/*
 * Reads and writes a message with one optional string, Path, stored as protobuf field 1. The
 * byte-array and single-argument overloads create or wrap a stream and forward to three readers
 * that stop at end of stream, at a varint length prefix, or at a length the caller gives; each
 * leaves Path unchanged when the field is absent. Serialize writes the field only when Path is
 * non-null.
 */
#pragma warning disable CS0612, CS3021, IDE1006

#region Designer generated code

namespace Evvirel.Clashes {
    public class StartArgs {
        public static StartArgs Deserialize(System.IO.Stream stream) {
            var instance = new StartArgs();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static StartArgs DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new StartArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static StartArgs DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new StartArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static StartArgs Deserialize(byte[] buffer) {
            var instance = new StartArgs();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static StartArgs Deserialize(byte[] buffer, StartArgs instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static StartArgs Deserialize(System.IO.Stream stream, StartArgs instance) {
            // Path is not cleared first, so decoding into a reused instance without field 1 keeps
            // the old value.
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2 (length-delimited), since 1*8+2=10.
                    case 10:
                        // The text is stored as read, with no check of its form or of whether it
                        // exists on disk; if the field repeats, the last value wins.
                        instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                // Other fields, other wire types and longer keys are decoded into a full key from
                // the byte already read.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    // Field 0 cannot occur in valid protobuf, so the stream is corrupt or
                    // misaligned.
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Unknown fields are skipped so that input with extra fields still decodes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        
        public static StartArgs DeserializeLengthDelimited(System.IO.Stream stream, StartArgs instance) {
            // The limit is the prefix plus the position after it; for example, prefix 20 ending at
            // position 1 stops at 21.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // End of stream inside the limit means the body was truncated.
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Rejects the message when the string read ran past the limit.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static StartArgs DeserializeLength(System.IO.Stream stream, int length, StartArgs instance) {
            // The caller gives the body length, and no prefix is consumed.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
        
        /// <summary>
        /// A null Path writes nothing and decodes back as null; an empty string is written and
        /// decodes as "".
        /// </summary>
        public static void Serialize(System.IO.Stream stream, StartArgs instance) {
            if (instance.Path != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Path);
            }
        }
        
        /// <summary>
        /// ToArray copies the bytes out before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(StartArgs instance) {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Null after construction until a reader finds field 1 or the caller sets it.
        /// </summary>
        public string Path { get; set; }

        public StartArgs() {
        }
    }
}

#endregion
