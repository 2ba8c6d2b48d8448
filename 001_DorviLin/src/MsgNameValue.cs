/*
 * Holds a pair of optional strings and converts it to and from protocol buffer wire format, with
 * name as field 1 and value as field 2, both length-delimited strings. Each deserializing overload
 * ends up in one of three loops. One reads until the stream ends, one reads a varint length prefix
 * and stops after that many bytes, and one stops after a byte count the caller gives. Serialize
 * writes only the strings that are non-null, and SerializeToBytes runs it over a pooled memory
 * stream to produce an array. MsgWebRequest reads its metadata entries through the
 * length-delimited loop.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace DorviLin
{

    public partial class MsgNameValue
    {
        /// <summary>
        /// Null means absent, and Serialize then writes no field 1 at all.
        /// </summary>
        private string _name;
        public string name
        {
            get => _name;
            set => _name = value;
        }
        private string _value;
        public string value
        {
            get => _value;
            set => _value = value;
        }

        /// <summary>
        /// Reads until the stream reports its end, so the stream must hold exactly this one message
        /// and nothing after it.
        /// </summary>
        public static MsgNameValue Deserialize(System.IO.Stream stream)
        {
            var instance = new MsgNameValue();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// For a message preceded by its varint byte length, as when it is nested inside another
        /// message.
        /// </summary>
        public static MsgNameValue DeserializeLengthDelimited(System.IO.Stream stream)
        {
            MsgNameValue instance = new MsgNameValue();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The length counts bytes from the current Position, and no prefix is read from the
        /// stream.
        /// </summary>
        public static MsgNameValue DeserializeLength(System.IO.Stream stream, int length)
        {
            MsgNameValue instance = new MsgNameValue();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole array in a MemoryStream so the entire array is parsed as one message,
        /// then disposes the stream.
        /// </summary>
        public static MsgNameValue Deserialize(byte[] buffer)
        {
            var instance = new MsgNameValue();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance rather than a new one, so fields absent from the buffer keep
        /// their earlier values.
        /// </summary>
        public static MsgNameValue Deserialize(byte[] buffer, MsgNameValue instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Each pass reads one tag byte, which for these fields is (field &lt;&lt; 3) | wire type:
        /// 10 is field 1 and 18 is field 2, both wire type 2.
        /// </summary>
        public static MsgNameValue Deserialize(System.IO.Stream stream, MsgNameValue instance)
        {
            while (true)
            {
                int num = stream.ReadByte();
                // ReadByte returning -1 between fields is the only normal exit of this unbounded
                // loop.
                if (num == -1)
                    break;
                switch (num)
                {
                    case 10:
                        // A second occurrence of field 1 overwrites the earlier value, so the last
                        // one wins.
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any other byte starts a key that this switch does not match, and ReadKey
                        // builds the full key starting from this first byte.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                        // Field number 0 is not valid in protocol buffers, so a zero here means
                        // the reader has lost its place in the data.
                        if (key.Field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped according to their wire type, so data
                        // carrying extra fields still parses.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgNameValue DeserializeLengthDelimited(System.IO.Stream stream, MsgNameValue instance)
        {
            // The prefix gives the body size, and limit is the absolute Position where the body
            // ends, so the stream must report Position.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                // Landing exactly on limit ends the message, while landing past it means a field
                // ran beyond the declared length, which throws.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int num = stream.ReadByte();
                // Inside a length-prefixed body the stream must not end early, unlike the
                // unbounded loop, where -1 is the normal exit.
                if (num == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                        if (key.Field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgNameValue DeserializeLength(System.IO.Stream stream, int length, MsgNameValue instance)
        {
            // The caller supplies the byte count: at Position 40 with length 12, fields are read
            // until Position 52.
            long limit = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int num = stream.ReadByte();
                if (num == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                        if (key.Field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, MsgNameValue instance)
        {
            // Null strings are omitted entirely, but an empty string is still written, as tag 10
            // followed by length 0, so null and empty survive a round trip.
            if (instance.name != null)
            {
                stream.WriteByte((byte)10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }
            if (instance.value != null)
            {
                stream.WriteByte((byte)18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.value);
            }
        }

        public static byte[] SerializeToBytes(MsgNameValue instance)
        {
            // ToArray copies the bytes out before disposal returns the pooled stream, so the array
            // outlives the stream.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ((System.IO.MemoryStream)ms).ToArray();
            }
        }
    }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
