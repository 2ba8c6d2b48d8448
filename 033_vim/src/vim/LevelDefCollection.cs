/*
 * Keeps a list of LevelDef records and reads and writes it as repeated field 2 (key byte 18) of a
 * protocol buffer message, each level stored as its own length-prefixed LevelDef. The readers
 * create the list when it is null and then append to it, so reusing an instance adds to what it
 * already holds. Unknown keys are decoded, rejected if their field number is 0, and skipped. The
 * three readers differ only in where they stop: at the end of the stream, at an end taken from a
 * length prefix, or after a length the caller gives.
 */
namespace vim {

    /// <summary>
    /// A new instance has levels null until a Deserialize call or the caller sets the list.
    /// </summary>
    public class LevelDefCollection {

        /// <summary>
        ///     List<Level>
        ///     Field 2: repeated levels
        /// </summary>
        public System.Collections.Generic.List<LevelDef> levels { get; set; }


        /// <summary>
        /// Reads to the end of the stream, so the stream must contain only this message.
        /// </summary>
        public static LevelDefCollection Deserialize(System.IO.Stream stream) {
            var instance = new LevelDefCollection();
            Deserialize(stream, instance);
            return instance;
        }

        public static LevelDefCollection DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new LevelDefCollection();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LevelDefCollection DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new LevelDefCollection();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LevelDefCollection Deserialize(byte[] buffer) {
            var instance = new LevelDefCollection();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Appends the levels in the buffer to any the instance already holds.
        /// </summary>
        public static LevelDefCollection Deserialize(byte[] buffer, LevelDefCollection instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LevelDefCollection Deserialize(System.IO.Stream stream, LevelDefCollection instance) {
            if (instance.levels == null)
                instance.levels = new System.Collections.Generic.List<LevelDef>();
            while (true) {
                var i = stream.ReadByte();
                if (i == -1)
                    break;
                switch (i) {
                    case 18:
                        // Field 2 with wire type 2. LevelDef reads its own length prefix and stops
                        // at its boundary, leaving the stream on the next key.
                        instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Field 1 and every other field land here and are skipped, so a stray key
                        // 10 is ignored rather than read as a level.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new System.IO.IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static LevelDefCollection DeserializeLengthDelimited(System.IO.Stream stream,
            LevelDefCollection instance) {
            if (instance.levels == null)
                instance.levels = new System.Collections.Generic.List<LevelDef>();
            // The absolute end is the prefix plus the Position after the prefix. The loop must
            // land exactly on it, and it throws if a nested level overruns it or if the stream
            // ends first.
            var len = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            len += stream.Position;
            while (true) {
                if (stream.Position >= len) {
                    if (stream.Position == len)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i) {
                    case 18:
                        instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new System.IO.IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static LevelDefCollection DeserializeLength(System.IO.Stream stream, int length,
            LevelDefCollection instance) {
            if (instance.levels == null)
                instance.levels = new System.Collections.Generic.List<LevelDef>();
            // The length comes from the caller and no prefix is read; length 0 leaves the list
            // empty but non-null.
            var endPosition = stream.Position + length;
            while (true) {
                if (stream.Position >= endPosition) {
                    if (stream.Position == endPosition)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i) {
                    case 18:
                        instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new System.IO.IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, LevelDefCollection instance) {
            // A null list writes nothing. Levels are written in list order, and the readers keep
            // that order when they append.
            if (instance.levels != null)
                foreach (var level in instance.levels) {
                    stream.WriteByte(18);
                    // A pooled buffer holds the level's bytes so their count can be written first
                    // as the varint prefix; a level of 30 bytes comes out as 18, 30, then the 30
                    // bytes.
                    using (var ms =SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
                        LevelDef.Serialize(ms, level);
                        var __pos = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __pos);
                        ms.WriteTo(stream);
                    }
                }
        }

        /// <summary>
        /// Returns an unprefixed message, the form Deserialize(byte[]) reads.
        /// </summary>
        public static byte[] SerializeToBytes(LevelDefCollection instance) {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
