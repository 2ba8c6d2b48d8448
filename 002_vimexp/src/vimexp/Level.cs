/*
 * Holds one level's name, elevation, project elevation and height plus its Guid id, and converts
 * it to and from the protocol buffers wire format. Each public entry point either creates a fresh
 * Level or fills a caller's instance. All reading goes through three loops that differ only in
 * where they stop: at end of stream, after a varint length prefix, or after a byte count the
 * caller gives. Each loop reads a tag, sends known single-byte tags to the matching field reader,
 * and skips any other field through ProtocolParser. Serialize writes fields 1 to 5 in order with
 * no outer length prefix, so its bytes pair with Deserialize(byte[]).
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vimexp
{

    public class Level
    {
        public string name { get; set; }

        public float elevation { get; set; }

        public float project_elevation { get; set; }

        public float height { get; set; }

        /// <summary>
        /// A public field rather than a property, because a property cannot be passed by ref to
        /// Guid.DeserializeLengthDelimited, which fills it in place.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Reads until the stream reports its end, so the stream must hold this message and nothing
        /// after it.
        /// </summary>
        public static Level Deserialize(global::System.IO.Stream stream)
        {
            Level instance = new Level();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the fields, the form a parent message uses when
        /// it embeds a Level.
        /// </summary>
        public static Level DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            Level instance = new Level();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// For callers that already know the message size, for example from an outer prefix they
        /// read themselves.
        /// </summary>
        public static Level DeserializeLength(global::System.IO.Stream stream, int length)
        {
            Level instance = new Level();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole array is taken as one Level, which makes this the inverse of SerializeToBytes.
        /// </summary>
        public static Level Deserialize(byte[] buffer)
        {
            Level instance = new Level();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance, and fields whose tags are absent keep their earlier values,
        /// except height, which is reset to -1.
        /// </summary>
        public static Level Deserialize(byte[] buffer, Level instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Level Deserialize(global::System.IO.Stream stream, Level instance)
        {
            // Height stays at -1 when tag 45 is missing, so an unset height can be told apart from
            // 0. Elevation, project_elevation, name and Id are not reset here.
            instance.height = -1F;
            while (true)
            {
                // A tag byte is (field << 3) | wire type. End of stream here is the normal exit
                // from this loop, while the length-limited readers throw on it.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 10 = field 1, wire type 2 (length-delimited): the Id is nested bytes with
                    // their own length prefix.
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.Id);
                        
                        continue;
                    // 18 = field 2, wire type 2: a length-prefixed UTF-8 string.
                    case 18:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // 29 = field 3, wire type 5: a fixed 4-byte float. Tags 37 and 45 below are
                    // fields 4 and 5, read the same way.
                    case 29:
                        instance.elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 37:
                        instance.project_elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 45:
                        instance.height = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                }

                // Any byte not listed above lands here, including the first byte of a multi-byte
                // tag for a field number over 15. ReadKey takes that byte and reads the rest of
                // the varint.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                // Field 0 cannot occur in valid data, so a zero field means the reader has lost
                // its place in the stream.
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                // Skips the unknown field's payload according to its wire type, so data carrying
                // extra fields still loads.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static Level DeserializeLengthDelimited(global::System.IO.Stream stream, Level instance)
        {
            instance.height = -1F;
            // Worked example: a prefix of 12 read when Position then stands at 101 gives limit
            // 113, and the loop stops when Position is exactly 113. The stream must support
            // Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing past the limit means a field ran across the declared end, and this is
                // treated as corrupt input and thrown.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Inside a declared length, running out of bytes is an error, unlike in the
                // unbounded reader.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.Id);
                        
                        continue;
                    case 18:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 29:
                        instance.elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 37:
                        instance.project_elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 45:
                        instance.height = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static Level DeserializeLength(global::System.IO.Stream stream, int length, Level instance)
        {
            instance.height = -1F;
            // Works like the prefixed reader, but the caller supplies the byte count, for example
            // 20 bytes from Position 50 gives limit 70.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.Id);
                        
                        continue;
                    case 18:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 29:
                        instance.elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 37:
                        instance.project_elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 45:
                        instance.height = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, Level instance)
        {
            
            // 0x0a is the tag for field 1. Id is always written, even when it holds its default
            // value.
            stream.WriteByte(0x0a);
            // The Guid is written to a pooled scratch stream first, because its length must come
            // before its bytes. If it produced 16 bytes, the varint 0x10 would go out, followed by
            // those bytes.
            using(var msId = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Guid.Serialize(msId, instance.Id);
                var lId = (uint) msId.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lId);
                msId.WriteTo(stream);
            }
            // A null name is left out entirely and reads back as null. An empty string is written
            // as the tag plus a zero length.
            if (instance.name != null)
            {
                stream.WriteByte(0x12);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }

            
            // The three floats are written every time, so a height of -1 and zero elevations are
            // sent too.
            stream.WriteByte(0x1d);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.elevation);
            
            stream.WriteByte(0x25);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.project_elevation);
            
            stream.WriteByte(0x2d);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.height);
        }

        /// <summary>
        /// ToArray copies the bytes out before the using block returns the pooled stream.
        /// </summary>
        public static byte[] SerializeToBytes(Level instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
