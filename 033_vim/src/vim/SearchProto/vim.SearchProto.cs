/*
 * Reads and writes VisualOperation in protocol buffers format: op is field 1 and color field 2,
 * both varints, and selection is field 3, a length-delimited nested SmartSelectionCondition. The
 * three core readers either read to the end of the stream or stop at a byte limit, which comes
 * from a varint prefix in DeserializeLengthDelimited or from the caller in DeserializeLength; the
 * remaining overloads wrap them. Each reader fills the instance it is given, so passing an
 * existing one merges into it. Serialize writes the fields in order, and SerializeToBytes wraps it
 * to produce a byte array.
 */
namespace vim.SearchProto
{
    public class VisualOperation
    {
        public int op { get; set; }
        public int color { get; set; }
        public SmartSelectionCondition selection { get; set; }

        public static VisualOperation Deserialize(System.IO.Stream stream)
        {
            var instance = new VisualOperation();
            Deserialize(stream, instance);
            return instance;
        }
        /// <summary>
        /// Expects a varint length prefix before the message bytes.
        /// </summary>
        public static VisualOperation DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new VisualOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static VisualOperation DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new VisualOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// Treats the whole buffer as one message, reading until its end.
        /// </summary>
        public static VisualOperation Deserialize(byte[] buffer)
        {
            var instance = new VisualOperation();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Merges the buffer into the given instance rather than into a new one.
        /// </summary>
        public static VisualOperation Deserialize(byte[] buffer, VisualOperation instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Reads key bytes until the stream ends, so the whole rest of the stream must be this one
        /// message. Key byte 8 is field 1 with wire type 0, 16 is field 2 with wire type 0 and 26
        /// is field 3 with wire type 2 (field number shifted left by three, or'ed with the wire
        /// type). A repeated field overwrites the earlier value, except selection, which is merged
        /// into the existing object.
        /// </summary>
        public static VisualOperation Deserialize(System.IO.Stream stream, VisualOperation instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 8:
                        // The 64-bit varint is cast to int unchecked, so a negative op that
                        // Serialize sign-extended to ulong, such as -1 written as the maximum
                        // ulong value, reads back as -1.
                        instance.op = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        if (instance.selection == null)
                            instance.selection = SmartSelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.selection);

                        break;
                    default:
                        // Any other key byte is parsed as a full key, which may read more varint
                        // bytes for large field numbers; field 0 is never valid in the format, and
                        // fields this type does not know are skipped according to their wire type.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }
        public static VisualOperation DeserializeLengthDelimited(System.IO.Stream stream, VisualOperation instance)
        {
            // The prefix is read first and the limit is taken from the position after it; e.g. a
            // prefix of 5 read at offset 0 leaves the position at 1, so the message ends at 6. The
            // stream must report Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of stream before the limit means the prefix promised more bytes
                    // than exist.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.op = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 26:
                            if (instance.selection == null)
                                instance.selection = SmartSelectionCondition.DeserializeLengthDelimited(stream);
                            else
                                SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.selection);

                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }

                    continue;
                }

                // Landing exactly on the limit ends the message; a field that ran past it, such as
                // a nested value longer than the remaining bytes, throws instead.
                if (stream.Position == limit)
                    break;

                throw new System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }
        public static VisualOperation DeserializeLength(System.IO.Stream stream, int length, VisualOperation instance)
        {
            // Same loop as DeserializeLengthDelimited, but the caller supplies the byte count and
            // the limit counts from the current position.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.op = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 26:
                            if (instance.selection == null)
                                instance.selection = SmartSelectionCondition.DeserializeLengthDelimited(stream);
                            else
                                SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.selection);

                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }

                    continue;
                }

                if (stream.Position == limit)
                    break;

                throw new System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }
        /// <summary>
        /// op and color are written even when zero; selection is written only when non-null.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, VisualOperation instance)
        {
            stream.WriteByte(0x08);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.op);

            stream.WriteByte(0x10);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);

            if (instance.selection != null)
            {
                stream.WriteByte(0x1a);
                // The nested message is serialized into a pooled stream first because its byte
                // length must be written as a varint before its content.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SmartSelectionCondition.Serialize(ms, instance.selection);
                    uint instance_length = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance_length);
                    ms.WriteTo(stream);
                }
            }
        }
        public static byte[] SerializeToBytes(VisualOperation instance)
        {
            // The bytes are taken with ToArray before the using block disposes the pooled stream.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
