/*
 * Reads and writes a message of two optional strings, DisplayName as field 1 and Guid as field 2.
 * Guid is kept as text and is never parsed or checked for format. The three stream readers stop at
 * end of stream, at a varint length prefix, or at a caller-given length, and only set the fields
 * that occur, so absent fields keep any values already on the instance and a repeated field ends
 * with its last value. Serialize writes each string only when it is non-null.
 */
#pragma warning disable CS0612, CS3021, IDE1006

#region Designer generated code

namespace Evvirel.Clashes {
    public class ShortClashTestDescription {
        public static ShortClashTestDescription Deserialize(System.IO.Stream stream) {
            var instance = new ShortClashTestDescription();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ShortClashTestDescription DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new ShortClashTestDescription();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ShortClashTestDescription DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new ShortClashTestDescription();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ShortClashTestDescription Deserialize(byte[] buffer) {
            var instance = new ShortClashTestDescription();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ShortClashTestDescription Deserialize(byte[] buffer, ShortClashTestDescription instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ShortClashTestDescription Deserialize(System.IO.Stream stream, ShortClashTestDescription instance) {
            // No field is cleared before reading, so decoding into a reused instance overwrites
            // only the fields present in the input.
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2, so a length-delimited string follows.
                    case 10:
                        instance.DisplayName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // Key 18 is field 2 with wire type 2; the text is stored as read, with no
                        // check that it is a valid GUID.
                        instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                // Other fields, other wire types and keys longer than one byte are decoded into a
                // full key, starting from the byte already read.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    // Field number 0 is invalid in protobuf and indicates a corrupt or misaligned
                    // stream.
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Unknown fields are skipped so that input with extra fields still decodes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        
        public static ShortClashTestDescription DeserializeLengthDelimited(System.IO.Stream stream, ShortClashTestDescription instance) {
            // The limit is the prefix plus the position after it; for example, prefix 14 ending at
            // position 2 stops reading at 16.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // End of stream before the limit means the body is truncated.
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.DisplayName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // A string that runs past the limit leaves Position beyond it, and this check rejects
            // the message.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static ShortClashTestDescription DeserializeLength(System.IO.Stream stream, int length, ShortClashTestDescription instance) {
            // The caller gives the body length, and no prefix is read here.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.DisplayName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
        /// A null string is omitted, while an empty one is written, so a fresh instance decodes it
        /// as "" and keeps null for the omitted one.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, ShortClashTestDescription instance) {
            if (instance.DisplayName != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.DisplayName);
            }
            if (instance.Guid != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Guid);
            }
        }
        
        /// <summary>
        /// The bytes are copied out with ToArray before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(ShortClashTestDescription instance) {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Both strings are null after construction until a reader finds their field or the caller
        /// sets them.
        /// </summary>
        public string DisplayName { get; set; }
        public string Guid { get; set; }

        public ShortClashTestDescription() {
        }
    }
}

#endregion
