/*
 * Holds one user viewport's settings and converts them to and from the Protocol Buffers wire
 * format through SilentOrbit.ProtocolBuffers.ProtocolParser. The settings are a name, a whole-page
 * flag, a UV position and size, and preset or custom page and scene scale values. The Deserialize
 * variants fill an instance by reading one key byte at a time and dispatching on it. They differ
 * only in where reading stops: at the end of the stream, at a varint length prefix read first, or
 * at a length the caller gives. Serialize writes the fields in ascending key order and frames the
 * two nested Vector2 values with length prefixes, so its output reads back through the same
 * switch. Fields absent from the input keep whatever value the instance already held.
 */
namespace vim
{
    public class SUserViewPort
    {

        public string name { get; set; }
        public bool isWholePage { get; set; }
        /// <summary>
        /// uvPos and uvSize are plain fields rather than properties because the deserializers pass
        /// them by ref to Vector2.DeserializeLengthDelimited, and C# cannot pass a property by ref.
        /// </summary>
        public vim.Vector2 uvPos;
        public vim.Vector2 uvSize;
        public bool isUsingPresetScale { get; set; }
        public int presetScale { get; set; }
        public double customScalePageValue { get; set; }
        public int customScalePageUnits { get; set; }
        public double customScaleSceneValue { get; set; }
        public int customScaleSceneUnits { get; set; }

        #region orbit
        /// <summary>
        /// Reads the stream up to its end as one message into a new instance, so the stream must
        /// hold this message and nothing after it; the loop has no other stopping point.
        /// </summary>
        public static SUserViewPort Deserialize(global::System.IO.Stream stream)
        {
            var instance = new SUserViewPort();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count first and then exactly that many bytes, which lets this
        /// message sit inside a larger stream followed by other data.
        /// </summary>
        public static SUserViewPort DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new SUserViewPort();
        	DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Works like DeserializeLengthDelimited, except that the byte count comes from the caller
        /// rather than from a prefix in the stream.
        /// </summary>
        public static SUserViewPort DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new SUserViewPort();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wrapping the buffer in a MemoryStream makes the end of the buffer the end of the
        /// message; the stream is disposed as soon as parsing returns.
        /// </summary>
        public static SUserViewPort Deserialize(byte[] buffer)
        {
            var instance = new SUserViewPort();
        	using(var ms = new global::System.IO.MemoryStream(buffer))
        		Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Refills an existing instance, so any field not present in the buffer keeps its current
        /// value; a reused instance is merged into, not reset.
        /// </summary>
        public static SUserViewPort Deserialize(byte[] buffer, SUserViewPort instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The loop ends normally when ReadByte returns -1, unlike the bounded variants where that
        /// is an error. Each case label is a complete one-byte protobuf key, (field number &lt;&lt;
        /// 3) | wire type.
        /// </summary>
        public static SUserViewPort Deserialize(global::System.IO.Stream stream, SUserViewPort instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 10 is field 1 with wire type 2: a varint byte count followed by the string
                    // bytes.
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // 16 is field 2 as a varint, read as a bool.
                        instance.isWholePage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 26:
                        // 26 is field 3 with wire type 2; the nested Vector2 reads its own length
                        // prefix and is filled in place through the ref field.
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.uvPos);
                        continue;
                    case 34:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.uvSize);
                        continue;
                    case 40:
                        instance.isUsingPresetScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        // 48 is field 6 as a varint, read as ulong and cast to int. This
                        // round-trips what Serialize writes: -1 goes out as (ulong)-1,
                        // 0xFFFFFFFFFFFFFFFF in ten varint bytes, and the cast back truncates it
                        // to -1 again.
                        instance.presetScale = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 57:
                        // 57 is field 7 with wire type 1, an eight-byte fixed double; 73 below is
                        // field 9 in the same form.
                        instance.customScalePageValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 64:
                        instance.customScalePageUnits = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 73:
                        instance.customScaleSceneValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 80:
                        instance.customScaleSceneUnits = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Any key byte not listed above is decoded into its full key here,
                        // together with any varint bytes that follow. Field number 0 never occurs
                        // in valid protobuf and means the reader has lost its place in the data,
                        // so parsing stops with an exception.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unrecognised fields are skipped according to their wire type, so data
                        // carrying extra fields still loads. Those fields are not kept, so
                        // serializing the instance again drops them.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Needs a stream that reports Position. The limit is absolute: a prefix of 20 that leaves
        /// the stream at position 100 gives a limit of 120.
        /// </summary>
        public static SUserViewPort DeserializeLengthDelimited(global::System.IO.Stream stream, SUserViewPort instance)
        {
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message. Being past it means the last
                // field ran beyond the declared length, so an exception is thrown instead of
                // returning the instance.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Inside a declared length, running out of bytes means the data was cut short.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.isWholePage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 26:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.uvPos);
                        continue;
                    case 34:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.uvSize);
                        continue;
                    case 40:
                        instance.isUsingPresetScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.presetScale = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 57:
                        instance.customScalePageValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 64:
                        instance.customScalePageUnits = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 73:
                        instance.customScaleSceneValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 80:
                        instance.customScaleSceneUnits = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Uses the same bounded loop with limit = Position + length; a length of 0 returns the
        /// instance untouched without reading a byte.
        /// </summary>
        public static SUserViewPort DeserializeLength(global::System.IO.Stream stream, int length, SUserViewPort instance)
        {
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
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.isWholePage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 26:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.uvPos);
                        continue;
                    case 34:
                        vim.Vector2.DeserializeLengthDelimited(stream, ref instance.uvSize);
                        continue;
                    case 40:
                        instance.isUsingPresetScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.presetScale = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 57:
                        instance.customScalePageValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 64:
                        instance.customScalePageUnits = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 73:
                        instance.customScaleSceneValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        continue;
                    case 80:
                        instance.customScaleSceneUnits = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes every field except name, default values included, in ascending key order. A null
        /// instance throws on the first member access.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SUserViewPort instance)
        {
            // A null name is left out entirely; reading that output leaves name as the target
            // instance already had it, which is null for a new instance.
            if(instance.name != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.isWholePage);
            stream.WriteByte(26);
            uint objuvPosSize;
            // The Vector2 is encoded into a pooled scratch stream first, because its length prefix
            // has to come before its bytes and is known only after encoding; disposing the scratch
            // stream returns it to the pool.
            using (var objuvPosStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              vim.Vector2.Serialize(objuvPosStream, instance.uvPos);
              objuvPosSize = (uint)objuvPosStream.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objuvPosSize);
              // WriteTo copies the scratch contents after the prefix; the same pattern follows for
              // uvSize under key 34.
              objuvPosStream.WriteTo(stream);
            }
            stream.WriteByte(34);
            uint objuvSizeSize;
            using (var objuvSizeStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              vim.Vector2.Serialize(objuvSizeStream, instance.uvSize);
              objuvSizeSize = (uint)objuvSizeStream.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objuvSizeSize);
              objuvSizeStream.WriteTo(stream);
            }
            stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.isUsingPresetScale);
            stream.WriteByte(48);
            // Casting to ulong sign-extends negative ints, so a negative presetScale always takes
            // ten varint bytes; the readers cast back to int.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.presetScale);
            stream.WriteByte(57);
            // Doubles are written as eight fixed bytes regardless of value, to match the wire type
            // 1 keys 57 and 73.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.customScalePageValue);
            stream.WriteByte(64);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.customScalePageUnits);
            stream.WriteByte(73);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.customScaleSceneValue);
            stream.WriteByte(80);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.customScaleSceneUnits);
        }

        /// <summary>
        /// ToArray copies the bytes out before the using block disposes the pooled stream, so the
        /// returned array stays valid after the stream is reused.
        /// </summary>
        public static byte[] SerializeToBytes(SUserViewPort instance)
        {
            using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
        #endregion
    }    
}
