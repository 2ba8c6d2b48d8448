/*
 * Reads and writes a protocol buffer message whose only known field is a repeated,
 * length-delimited list of ShareVisualOperation entries, using the SilentOrbit ProtocolBuffers
 * parser. The public Deserialize overloads create or take an instance and pass it to one of three
 * stream readers, which differ only in where they stop: at the end of the stream, at a length read
 * from a varint prefix, or at a length the caller gives. Each reader hands every field-1 entry to
 * ShareVisualOperation.DeserializeLengthDelimited and skips any other field. Serialize writes the
 * list back in the same tag, length, bytes form, and SerializeToBytes wraps it to return a byte
 * array.
 */
namespace Notifier.protocol
{
    public class ShareVisualOperations
    {
        /// <summary>
        /// Stays null until a deserializer or the caller sets it. Every reader below creates the
        /// list only if it is missing and then appends to it, so reading into an instance that
        /// already has items adds to them rather than replacing them.
        /// </summary>
        public System.Collections.Generic.List<ShareVisualOperation> items { get; set; }

        // static Deserialize / DeserializeLength / DeserializeLengthDelimited
        public static ShareVisualOperations Deserialize(System.IO.Stream stream)
        {
            var instance = new ShareVisualOperations();
            ShareVisualOperations.Deserialize(stream, instance);
            return instance;
        }

        public static ShareVisualOperations DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new ShareVisualOperations();
            ShareVisualOperations.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ShareVisualOperations DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new ShareVisualOperations();
            ShareVisualOperations.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ShareVisualOperations Deserialize(byte[] buffer)
        {
            var instance = new ShareVisualOperations();
            using (var ms = new System.IO.MemoryStream(buffer))
                ShareVisualOperations.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes into the caller's instance, keeping any existing items and adding the decoded
        /// ones after them.
        /// </summary>
        public static ShareVisualOperations Deserialize(byte[] buffer, ShareVisualOperations instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                ShareVisualOperations.Deserialize(ms, instance);
            return instance;
        }

        public static ShareVisualOperations Deserialize(System.IO.Stream stream, ShareVisualOperations instance)
        {
            if (instance.items == null)
                instance.items = new System.Collections.Generic.List<ShareVisualOperation>();
            // Reads until ReadByte returns -1, so the stream must hold just this message; any
            // bytes after it are read as more fields of the same instance.
            while (true)
            {
                var b = stream.ReadByte();
                if (b == -1)
                    break; // stream ended
                switch (b)
                {
                    // Byte 10 is the key for field 1 with wire type 2, since (1 << 3) | 2 = 10,
                    // which is the length-delimited form each entry is stored in.
                    case 10:
                        instance.items.Add(ShareVisualOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other key is decoded in full, which may take further bytes as a
                        // varint, and its value is skipped, so unknown fields are ignored. A field
                        // number of 0 cannot occur in valid data and aborts the read.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static ShareVisualOperations DeserializeLengthDelimited(System.IO.Stream stream, ShareVisualOperations instance)
        {
            if (instance.items == null)
                instance.items = new System.Collections.Generic.List<ShareVisualOperation>();
            // The message begins with a varint length, which becomes an absolute end position. For
            // example, a prefix of 7 with Position at 5 after the prefix gives a limit of 12. The
            // stream must report Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit = stream.Position + limit;
            while (true)
            {
                // Reaching exactly the limit ends the message. Being past it means an entry's own
                // length ran beyond this message's bounds.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit) break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                // Unlike the unbounded reader, running out of bytes before the limit is an error.
                if (b == -1)
                    throw new System.IO.EndOfStreamException();
                switch (b)
                {
                    case 10:
                        instance.items.Add(ShareVisualOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static ShareVisualOperations DeserializeLength(System.IO.Stream stream, int length, ShareVisualOperations instance)
        {
            if (instance.items == null)
                instance.items = new System.Collections.Generic.List<ShareVisualOperation>();
            // Uses the same bounded loop as DeserializeLengthDelimited, but the caller supplies
            // the length instead of the stream holding a prefix.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit) break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                if (b == -1)
                    throw new System.IO.EndOfStreamException();
                switch (b)
                {
                    case 10:
                        instance.items.Add(ShareVisualOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, ShareVisualOperations instance)
        {
            if (instance.items != null)
            {
                // An empty or null list writes nothing, which decodes back to an empty list.
                foreach (var element in instance.items)
                {
                    stream.WriteByte(10);
                    // Each entry is first written to a pooled memory stream, because its byte
                    // length has to be written before its bytes.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ShareVisualOperation.Serialize(ms, element);
                        // The buffered length goes out as a varint, and then the buffered bytes
                        // are copied after it.
                        var microMsgLen = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, microMsgLen);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(ShareVisualOperations instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
