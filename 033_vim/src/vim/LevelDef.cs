/*
 * Holds one level record (name, elevation, two offsets and an id) and converts it to and from
 * protocol buffer bytes using fields 2 through 6. Field 1 is not used, so on input it is skipped
 * like any unknown field. Strings travel as wire type 2 with a length prefix, and the three floats
 * as wire type 5, four fixed bytes each. The three stream readers share one switch over key bytes
 * and differ only in where they stop: at the end of the stream, at an end computed from a length
 * prefix, or after a length the caller supplies. Serialize always writes the floats, even when
 * they are zero, and writes the strings only when they are non-null.
 */
using System;

namespace vim
{
    public class LevelDef
    {
        
        /// <summary>
        /// Returns the same fixed string on every read. Being static, it belongs to no instance and
        /// is never written or read by the serializer.
        /// </summary>
        public static string CurrentLevelId => "6c6b7100-1a28-48f4-b953-208ae17584ff";
        
        /// <summary>
        ///     Field 2: string name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        ///     Field 3: float elevation
        /// </summary>
        public float elevation { get; set; }

        /// <summary>
        ///     Field 4: float offsetToBase
        /// </summary>
        public float offsetToBase { get; set; }

        /// <summary>
        ///     Field 5: float offsetToSurvey
        /// </summary>
        public float offsetToSurvey { get; set; }

        /// <summary>
        ///     Field 6: string id
        /// </summary>
        public string id { get; set; }


        /// <summary>
        /// Reads until the stream ends, so the stream must hold exactly one unprefixed message.
        /// </summary>
        public static LevelDef Deserialize(System.IO.Stream stream)
        {
            var instance = new LevelDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint length before the message, the form LevelDefCollection writes for each
        /// level.
        /// </summary>
        public static LevelDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new LevelDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LevelDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new LevelDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LevelDef Deserialize(byte[] buffer)
        {
            var instance = new LevelDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields missing from the buffer leave the instance's existing values in place.
        /// </summary>
        public static LevelDef Deserialize(byte[] buffer, LevelDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LevelDef Deserialize(System.IO.Stream stream, LevelDef instance)
        {
            // A later occurrence of a field overwrites an earlier one.
            while (true)
            {
                var i = stream.ReadByte();
                if (i == -1)
                    break;
                switch (i)
                {
                    // 18 is field 2 << 3 | 2: the name as a length-prefixed string.
                    case 18:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // 29 is field 3 << 3 | 5: the elevation as a 32-bit float.
                    case 29:
                        instance.elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    // 37 is field 4 with wire type 5.
                    case 37:
                        instance.offsetToBase = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    // 45 is field 5 with wire type 5.
                    case 45:
                        instance.offsetToSurvey = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    // 50 is field 6 << 3 | 2: the id as a length-prefixed string.
                    case 50:
                        instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Covers keys that match no known field and wire type pair, including
                        // field 1 and any multi-byte key; ReadKey reads the rest of the key from
                        // the stream.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        // Skips the value according to its wire type, so parsing resumes at the
                        // next key.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static LevelDef DeserializeLengthDelimited(System.IO.Stream stream, LevelDef instance)
        {
            // Turns the prefix into an absolute end position; prefix 17 read at Position 3 means
            // reading stops at 20.
            var len = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            len += stream.Position;
            while (true)
            {
                if (stream.Position >= len)
                {
                    if (stream.Position == len)
                        break;
                    // Passing the end means a value ran across the message boundary.
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                // The prefix promised more bytes than the stream holds.
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i)
                {
                    case 18:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 29:
                        instance.elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 37:
                        instance.offsetToBase = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 45:
                        instance.offsetToSurvey = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 50:
                        instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static LevelDef DeserializeLength(System.IO.Stream stream, int length, LevelDef instance)
        {
            // Uses a byte count from the caller rather than a prefix; length 0 returns the
            // instance unchanged.
            var endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position >= endPosition)
                {
                    if (stream.Position == endPosition)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i)
                {
                    case 18:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 29:
                        instance.elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 37:
                        instance.offsetToBase = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 45:
                        instance.offsetToSurvey = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 50:
                        instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, LevelDef instance)
        {
            // A null name is left out and reads back as null, while an empty string is written and
            // reads back as empty.
            if (instance.name != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }

            // The floats have no presence check, so a zero is written and read back as 0, the same
            // value an absent field would leave.
            stream.WriteByte(29);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.elevation);
            stream.WriteByte(37);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.offsetToBase);
            stream.WriteByte(45);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.offsetToSurvey);
            if (instance.id != null)
            {
                stream.WriteByte(50);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.id);
            }
        }

        /// <summary>
        /// Produces an unprefixed message, matching Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(LevelDef instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
