/*
 * Reads and writes four nested message types in the protobuf wire format: the LinksStruct value
 * type, CDELink, SheetRevision, which embeds a CDELink, and Sheet, which embeds vectors and a
 * SheetRevision. Each decoder comes in three framings that share the same field loop. The first
 * reads until the stream ends, the second reads a varint byte-count prefix first, and the third
 * takes the byte count from the caller. Nested messages are always read through the
 * length-prefixed variant, so control passes from Sheet to SheetRevision to CDELink and back to
 * the parent at each nested limit. Serialize writes only the non-null fields, in field order, and
 * Sheet also offers a tolerance-based equality check.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
    {
        public partial class Snapshot
        {
            public partial struct LinksStruct
            {
                /// <summary>
                /// Because LinksStruct is a struct, this overload starts from a default instance.
                /// It reads the whole buffer, so the end of the MemoryStream is taken as the end of
                /// the message.
                /// </summary>
                public static LinksStruct Deserialize(byte[] buffer)
                {
                    LinksStruct instance = new LinksStruct();
                    using (var ms = new MemoryStream(buffer))
                        return Deserialize(ms, ref instance);
                }

                /// <summary>
                /// Fills the caller's instance in place. Only fields found in the buffer are
                /// assigned, so fields absent from the data keep whatever value the instance
                /// already held.
                /// </summary>
                public static LinksStruct Deserialize(byte[] buffer, ref LinksStruct instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        return Deserialize(ms, ref instance);
                }

                /// <summary>
                /// Decodes keys until ReadByte returns -1, so the message must run to the end of
                /// the stream. The instance is passed by ref, so the caller's struct is updated as
                /// well as returned.
                /// </summary>
                public static LinksStruct Deserialize(Stream stream, ref LinksStruct instance)
                {
                    while (true)
                    {
                        // A protobuf key is the varint (field number << 3) | wire type. For field
                        // numbers 1 to 15 it fits in one byte, which lets known fields be matched
                        // against the raw byte without decoding a full key.
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;
                        switch (keyByte)
                        {
                            // 10 is (1 << 3) | 2: field 1 with wire type 2 (length-delimited),
                            // read as a string into original.
                            case 10:
                                instance.original = ProtocolParser.ReadString(stream);
                                continue;
                            // 18 is (2 << 3) | 2: field 2, also a length-delimited string.
                            case 18:
                                instance.small = ProtocolParser.ReadString(stream);
                                continue;
                            // Any other byte begins a key this switch does not match, such as a
                            // multi-byte key for a field above 15 or a known field with another
                            // wire type. ReadKey finishes decoding the key starting from the byte
                            // already consumed.
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    // Field number 0 is not allowed in protobuf, so reaching it
                                    // means the reader is misaligned or the data is corrupt.
                                    // Throwing here stops the loop from reading further bytes as
                                    // fields.
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        // Unrecognised fields are skipped according to their wire
                                        // type. Data written with extra fields can still be read,
                                        // but those values are discarded.
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    return instance;
                }

                /// <summary>
                /// Reads a varint byte count first, then decodes only that many bytes. This is how
                /// a message embedded in a parent is framed. For example, a prefix of 12 with the
                /// position then at 40 gives a limit of 52.
                /// </summary>
                public static LinksStruct DeserializeLengthDelimited(Stream stream, ref LinksStruct instance)
                {
                    long length = (long)ProtocolParser.ReadUInt32(stream);
                    // The position is taken after the prefix has been read, so the limit covers
                    // only the body bytes and not the prefix itself.
                    long position = stream.Position;
                    long limit = length + position;
                    while (true)
                    {
                        if (stream.Position < limit)
                        {
                            int keyByte = stream.ReadByte();
                            // The stream ended before reaching the limit, so it is shorter than
                            // the prefix promised. This is an error here, whereas in the unframed
                            // Deserialize an end of stream is the normal way to stop.
                            if (keyByte == -1)
                                throw new EndOfStreamException();
                            switch (keyByte)
                            {
                                case 10:
                                    instance.original = ProtocolParser.ReadString(stream);
                                    continue;
                                case 18:
                                    instance.small = ProtocolParser.ReadString(stream);
                                    continue;
                                default:
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    switch (key.Field)
                                    {
                                        case 0:
                                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                        default:
                                            ProtocolParser.SkipKey(stream, key);
                                            continue;
                                    }
                            }
                        }
                        else
                        {
                            // The loop ends only when the position lands exactly on the limit. If
                            // a field read crossed it, for instance a string whose length carried
                            // the position from 50 to 55 with a limit of 52, the framing is
                            // inconsistent and an exception is raised.
                            if (stream.Position == limit)
                                break;
                            throw new InvalidOperationException("Read past max limit");
                        }
                    }
                    return instance;
                }

                /// <summary>
                /// Works like DeserializeLengthDelimited, but the body length comes from the caller
                /// and no prefix is read. A length of 0 leaves the instance unchanged. A negative
                /// length puts the limit behind the current position, so the first pass of the loop
                /// throws.
                /// </summary>
                public static LinksStruct DeserializeLength(Stream stream, int length, ref LinksStruct instance)
                {
                    long limit = stream.Position + (long)length;
                    while (true)
                    {
                        if (stream.Position < limit)
                        {
                            int keyByte = stream.ReadByte();
                            if (keyByte == -1)
                                throw new EndOfStreamException();
                            switch (keyByte)
                            {
                                case 10:
                                    instance.original = ProtocolParser.ReadString(stream);
                                    continue;
                                case 18:
                                    instance.small = ProtocolParser.ReadString(stream);
                                    continue;
                                default:
                                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                    switch (key.Field)
                                    {
                                        case 0:
                                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                        default:
                                            ProtocolParser.SkipKey(stream, key);
                                            continue;
                                    }
                            }
                        }
                        else
                        {
                            if (stream.Position == limit)
                                break;
                            throw new InvalidOperationException("Read past max limit");
                        }
                    }
                    return instance;
                }

                /// <summary>
                /// Each non-null field is written as its one-byte key followed by the protobuf
                /// string encoding. Null fields are omitted, so a reader leaves them at their
                /// default. An empty string is not null and is still written, as a key with a zero
                /// length.
                /// </summary>
                public static void Serialize(Stream stream, LinksStruct instance)
                {
                    if (instance.original != null)
                    {
                        stream.WriteByte(10);
                        ProtocolParser.WriteString(stream, instance.original);
                    }
                    if (instance.small != null)
                    {
                        stream.WriteByte(18);
                        ProtocolParser.WriteString(stream, instance.small);
                    }
                }

                /// <summary>
                /// Uses a pooled stream from RecyclableMemoryStreamManager. The bytes are taken
                /// with ToArray inside the using block, before the stream is disposed. The result
                /// has no length prefix, which matches what Deserialize(byte[]) expects.
                /// </summary>
                public static byte[] SerializeToBytes(LinksStruct instance)
                {
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        LinksStruct.Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Link record made of seven optional strings, using field numbers 1, 2 and 4 through 8. No
        /// case handles field 3, so a field 3 value in the data goes to the default branch and is
        /// skipped.
        /// </summary>
        public class CDELink
        {
            public string provider { get; set; }

            public string file_id { get; set; }

            public string name { get; set; }

            public string url { get; set; }

            public string company_id { get; set; }

            public string project_id { get; set; }

            public string version_id { get; set; }

            /// <summary>
            /// Parameterless-instance overloads: each creates a new CDELink and delegates to the
            /// matching overload that takes an instance. CDELink is a class, so the fields are
            /// filled through the reference without needing ref.
            /// </summary>
            public static CDELink Deserialize(Stream stream)
            {
                CDELink instance = new CDELink();
                return Deserialize(stream, instance);
            }

            public static CDELink DeserializeLengthDelimited(Stream stream)
            {
                CDELink instance = new CDELink();
                return DeserializeLengthDelimited(stream, instance);
            }

            public static CDELink DeserializeLength(Stream stream, int length)
            {
                CDELink instance = new CDELink();
                return DeserializeLength(stream, length, instance);
            }

            /// <summary>
            /// Decodes a buffer holding exactly one unprefixed CDELink, reading until the end of
            /// the MemoryStream.
            /// </summary>
            public static CDELink Deserialize(byte[] buffer)
            {
                CDELink instance = new CDELink();
                using (var ms = new MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// Merges the buffer into an existing CDELink: only the fields present in the data are
            /// overwritten.
            /// </summary>
            public static CDELink Deserialize(byte[] buffer, CDELink instance)
            {
                using (var ms = new MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }

            /// <summary>
            /// Same field loop as the LinksStruct decoder, ending normally when ReadByte returns
            /// -1.
            /// </summary>
            public static CDELink Deserialize(Stream stream, CDELink instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            instance.provider = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.file_id = ProtocolParser.ReadString(stream);
                            continue;
                        // 34 is (4 << 3) | 2. The key 26, for field 3, has no case here and goes
                        // to the default branch.
                        case 34:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        // 42, 50, 58 and 66 are fields 5, 6, 7 and 8, each with wire type 2, and
                        // each is read as a string.
                        case 42:
                            instance.url = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.company_id = ProtocolParser.ReadString(stream);
                            continue;
                        case 58:
                            instance.project_id = ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                            instance.version_id = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            // The same default handling as in LinksStruct: a field number of 0
                            // throws, and any other unmatched key is skipped.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Length-framed decoder. SheetRevision uses it for its embedded cde_link, so it must
            /// stop exactly at the nested limit and leave the stream on the parent's next key.
            /// </summary>
            public static CDELink DeserializeLengthDelimited(Stream stream, CDELink instance)
            {
                long length = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = length + position;
                while (true)
                {
                    // While inside the frame, each key is read and dispatched. Once the position
                    // reaches or passes the limit, the else branch decides between finishing
                    // normally and failing.
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.provider = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.file_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 34:
                                instance.name = ProtocolParser.ReadString(stream);
                                continue;
                            case 42:
                                instance.url = ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                instance.company_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 58:
                                instance.project_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 66:
                                instance.version_id = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    else
                    {
                        // Finishing exactly on the limit means the prefix and the bytes consumed
                        // agree. Overshooting means they do not, and an InvalidOperationException
                        // is thrown.
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Length supplied by the caller. The limit arithmetic is done in long, starting from
            /// the current position, so no prefix is consumed.
            /// </summary>
            public static CDELink DeserializeLength(Stream stream, int length, CDELink instance)
            {
                long limit = stream.Position + (long)length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.provider = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.file_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 34:
                                instance.name = ProtocolParser.ReadString(stream);
                                continue;
                            case 42:
                                instance.url = ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                instance.company_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 58:
                                instance.project_id = ProtocolParser.ReadString(stream);
                                continue;
                            case 66:
                                instance.version_id = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    else
                    {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Fields are written in ascending field order, 1, 2 and then 4 to 8, and any null
            /// property is left out of the output.
            /// </summary>
            public static void Serialize(Stream stream, CDELink instance)
            {
                if (instance.provider != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteString(stream, instance.provider);
                }
                if (instance.file_id != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteString(stream, instance.file_id);
                }
                if (instance.name != null)
                {
                    stream.WriteByte(34);
                    ProtocolParser.WriteString(stream, instance.name);
                }
                if (instance.url != null)
                {
                    stream.WriteByte(42);
                    ProtocolParser.WriteString(stream, instance.url);
                }
                if (instance.company_id != null)
                {
                    stream.WriteByte(50);
                    ProtocolParser.WriteString(stream, instance.company_id);
                }
                if (instance.project_id != null)
                {
                    stream.WriteByte(58);
                    ProtocolParser.WriteString(stream, instance.project_id);
                }
                if (instance.version_id != null)
                {
                    stream.WriteByte(66);
                    ProtocolParser.WriteString(stream, instance.version_id);
                }
            }

            /// <summary>
            /// Produces an unprefixed CDELink body, suitable for Deserialize(byte[]) but not for
            /// the length-delimited readers.
            /// </summary>
            public static byte[] SerializeToBytes(CDELink instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Revision record with two string identifiers and an optional embedded CDELink stored in
        /// field 3.
        /// </summary>
        public class SheetRevision
        {
            public string uuid { get; set; }

            public string project_revision_uuid { get; set; }

            public vim.SMarker.CDELink cde_link { get; set; }

            /// <summary>
            /// Each of these overloads creates a new SheetRevision and then hands it to the
            /// overload that takes an instance.
            /// </summary>
            public static SheetRevision Deserialize(Stream stream)
            {
                SheetRevision instance = new SheetRevision();
                return SheetRevision.Deserialize(stream, instance);
            }

            public static SheetRevision DeserializeLengthDelimited(Stream stream)
            {
                SheetRevision instance = new SheetRevision();
                return SheetRevision.DeserializeLengthDelimited(stream, instance);
            }

            public static SheetRevision DeserializeLength(Stream stream, int length)
            {
                SheetRevision instance = new SheetRevision();
                return SheetRevision.DeserializeLength(stream, length, instance);
            }

            public static SheetRevision Deserialize(byte[] buffer)
            {
                SheetRevision instance = new SheetRevision();
                using (var ms = new MemoryStream(buffer))
                    return SheetRevision.Deserialize(ms, instance);
            }

            public static SheetRevision Deserialize(byte[] buffer, SheetRevision instance)
            {
                using (var ms = new MemoryStream(buffer))
                    return SheetRevision.Deserialize(ms, instance);
            }

            /// <summary>
            /// Reads fields until the stream ends. The nested cde_link is delimited by its own
            /// prefix, so its body cannot run past its limit into this message's fields.
            /// </summary>
            public static SheetRevision Deserialize(Stream stream, SheetRevision instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            instance.uuid = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.project_revision_uuid = ProtocolParser.ReadString(stream);
                            continue;
                        // 26 is (3 << 3) | 2. The embedded CDELink carries its own varint length,
                        // so the length-delimited reader is used. It returns with the stream
                        // positioned on this message's next key.
                        case 26:
                            // The first occurrence allocates a new CDELink. A repeated occurrence
                            // is merged into the existing object, so later data overwrites only
                            // the fields it carries, which follows protobuf's merge rule for
                            // embedded messages.
                            if (instance.cde_link == null)
                            {
                                instance.cde_link = vim.SMarker.CDELink.DeserializeLengthDelimited(stream);
                                continue;
                            }
                            vim.SMarker.CDELink.DeserializeLengthDelimited(stream, instance.cde_link);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Length-framed SheetRevision decoder. The CDELink nested inside it is checked against
            /// its own inner limit, and this loop then checks against the outer limit.
            /// </summary>
            public static SheetRevision DeserializeLengthDelimited(Stream stream, SheetRevision instance)
            {
                long length = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = length + position;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.project_revision_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                // Same allocate-or-merge handling of cde_link as in the unframed
                                // decoder.
                                if (instance.cde_link == null)
                                {
                                    instance.cde_link = vim.SMarker.CDELink.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.SMarker.CDELink.DeserializeLengthDelimited(stream, instance.cde_link);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    else
                    {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Caller-supplied length. A length of 0 returns the instance untouched, and the nested
            /// cde_link is still read with its own prefix.
            /// </summary>
            public static SheetRevision DeserializeLength(Stream stream, int length, SheetRevision instance)
            {
                long limit = stream.Position + (long)length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.project_revision_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                if (instance.cde_link == null)
                                {
                                    instance.cde_link = vim.SMarker.CDELink.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.SMarker.CDELink.DeserializeLengthDelimited(stream, instance.cde_link);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    else
                    {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Writes uuid and project_revision_uuid as strings, then the nested cde_link if
            /// present. Null members are omitted.
            /// </summary>
            public static void Serialize(Stream stream, SheetRevision instance)
            {
                if (instance.uuid != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteString(stream, instance.uuid);
                }
                if (instance.project_revision_uuid != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteString(stream, instance.project_revision_uuid);
                }
                if (instance.cde_link != null)
                {
                    stream.WriteByte(26);
                    // The varint prefix must be written before the body, so the CDELink is first
                    // serialized into a temporary pooled stream to learn its size. For example, a
                    // 30-byte body produces 26, then 30, then the 30 body bytes.
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CDELink.Serialize(ms, instance.cde_link);
                        // The prefix has to equal the exact number of bytes copied by WriteTo,
                        // because DeserializeLengthDelimited builds its limit from it and throws
                        // if the two differ.
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            }

            /// <summary>
            /// Whole SheetRevision as an unprefixed byte array, with nested cde_link framing
            /// included.
            /// </summary>
            public static byte[] SerializeToBytes(SheetRevision instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        public partial class Sheet
        {
            /// <summary>
            /// Decoded from field 1 (key 10).
            /// </summary>
            public string name { get; set; }

            public string number { get; set; }

            /// <summary>
            /// Decoded from a varint (key 24) and narrowed from ulong to int.
            /// </summary>
            public int id { get; set; }

            public string guid { get; set; }

            /// <summary>
            /// The vector members are public fields, not properties, because the decoders pass them
            /// by ref and C# does not allow a property to be passed by ref. Each starts as a new
            /// instance.
            /// </summary>
            public Vector2 viewCenter = new Vector2();

            public float viewScale { get; set; }

            /// <summary>
            /// Decoded by ref from field 7 (key 58), in the same way as viewCenter.
            /// </summary>
            public Vector2 viewMarker = new Vector2();

            public string portId { get; set; }

            /// <summary>
            /// Compared in IsEquals only when is3d is true.
            /// </summary>
            public Vector3 position3d = new Vector3();

            public bool is3d { get; set; }

            public float aspect { get; set; }

            public string uuid { get; set; }

            /// <summary>
            /// Controls whether position3d_bind takes part in IsEquals.
            /// </summary>
            public bool exist_bind { get; set; }

            /// <summary>
            /// Compared only when both exist_bind and is3d are true.
            /// </summary>
            public Vector3d position3d_bind = new Vector3d();

            /// <summary>
            /// Embedded SheetRevision in field 15. It is null until the data carries that field.
            /// </summary>
            public vim.SMarker.SheetRevision revision { get; set; }

            /// <summary>
            /// Two nulls are equal, and exactly one null is unequal. Strings are compared with
            /// string.Equals, and id, viewScale, aspect and both flags must match exactly. Vectors
            /// are compared with the tolerance. For example, two sheets with is3d false and
            /// different position3d values are still equal.
            /// </summary>
            public static bool IsEquals(vim.SMarker.Sheet s0, vim.SMarker.Sheet s1)
            {
                if (s0 == null)
                    return (s1 == null);
                // Reached only when s0 is not null, so this always returns false when s1 is null.
                if (s1 == null)
                    return (s0 == null);
                // The tolerance applies only to the vector comparisons. The float fields viewScale
                // and aspect use ==, so 1.0f and 1.0001f differ even though they are within 0.001.
                float tol = 0.001f;
                if (!string.Equals(s0.name, s1.name))
                    return false;
                if (!string.Equals(s0.number, s1.number))
                    return false;
                if (!(s0.id == s1.id))
                    return false;
                if (!string.Equals(s0.guid, s1.guid))
                    return false;
                // Vector2.IsEquals takes its arguments by ref, which is possible because
                // viewCenter and viewMarker are fields.
                if (!vim.Vector2.IsEquals(ref s0.viewCenter, ref s1.viewCenter, tol))
                    return false;
                if (!(s0.viewScale == s1.viewScale))
                    return false;
                if (!vim.Vector2.IsEquals(ref s0.viewMarker, ref s1.viewMarker, tol))
                    return false;
                if (!string.Equals(s0.portId, s1.portId))
                    return false;
                if (!(s0.is3d == s1.is3d))
                    return false;
                // is3d has already been found equal, so testing s0 alone decides the matter for
                // both sheets.
                if (s0.is3d)
                {
                    if (!vim.Vector3.IsEquals(s0.position3d, s1.position3d, tol))
                        return false;
                }
                if (!(s0.aspect == s1.aspect))
                    return false;
                if (!string.Equals(s0.uuid, s1.uuid))
                    return false;
                if (!(s0.exist_bind == s1.exist_bind))
                    return false;
                // exist_bind is known to be equal here. The bind position is checked only for 3D
                // sheets, so a 2D sheet with exist_bind true skips it.
                if (s0.exist_bind)
                {
                    if (s0.is3d)
                    {
                        if (!vim.Vector3d.IsEquals(s0.position3d_bind, s1.position3d_bind, tol))
                            return false;
                    }
                    // Both paths after the bind checks return true: if no earlier test failed, the
                    // sheets count as equal.
                    return true;
                }
                return true;
            }

            /// <summary>
            /// Each of these overloads creates a new Sheet and then delegates to the overload that
            /// takes an instance.
            /// </summary>
            public static Sheet Deserialize(Stream stream)
            {
                Sheet instance = new Sheet();
                return Sheet.Deserialize(stream, instance);
            }

            public static Sheet DeserializeLengthDelimited(Stream stream)
            {
                Sheet instance = new Sheet();
                return Sheet.DeserializeLengthDelimited(stream, instance);
            }

            public static Sheet DeserializeLength(Stream stream, int length)
            {
                Sheet instance = new Sheet();
                return Sheet.DeserializeLength(stream, length, instance);
            }

            /// <summary>
            /// Decodes a buffer that holds one unprefixed Sheet, reading until the end of the
            /// buffer.
            /// </summary>
            public static Sheet Deserialize(byte[] buffer)
            {
                Sheet instance = new Sheet();
                using (var ms = new MemoryStream(buffer))
                    return Sheet.Deserialize(ms, instance);
            }

            public static Sheet Deserialize(byte[] buffer, Sheet instance)
            {
                using (var ms = new MemoryStream(buffer))
                    return Sheet.Deserialize(ms, instance);
            }

            /// <summary>
            /// Decodes Sheet fields until the stream ends. Embedded vectors and the revision are
            /// read with their own length prefixes, so each one stops at its inner limit.
            /// </summary>
            public static Sheet Deserialize(Stream stream, Sheet instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.number = ProtocolParser.ReadString(stream);
                            continue;
                        // 24 is (3 << 3) | 0, a varint. A negative int32 is written as a 64-bit
                        // two's-complement varint, so -1 arrives as 0xFFFFFFFFFFFFFFFF and casting
                        // it to int gives -1 again.
                        case 24:
                            instance.id = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 34:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 42:
                            // 42 is field 5 with wire type 2. The Vector2 decoder fills viewCenter
                            // in place through ref, so only the components present in the data
                            // change.
                            Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
                            continue;
                        // 53 is (6 << 3) | 5, a fixed 32-bit value, which is read as a float.
                        case 53:
                            instance.viewScale = ProtocolParser.ReadFloat(stream);
                            continue;
                        // 58 is field 7: viewMarker, a length-delimited Vector2 decoded by ref.
                        case 58:
                            Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
                            continue;
                        case 66:
                            instance.portId = ProtocolParser.ReadString(stream);
                            continue;
                        // 74 is field 9: position3d, decoded by ref with the Vector3
                        // length-delimited reader.
                        case 74:
                            Vector3.DeserializeLengthDelimited(stream, ref instance.position3d);
                            continue;
                        // 80 is (10 << 3) | 0: is3d encoded as a varint bool.
                        case 80:
                            instance.is3d = ProtocolParser.ReadBool(stream);
                            continue;
                        // 93 is (11 << 3) | 5, a fixed 32-bit float read into aspect.
                        case 93:
                            instance.aspect = ProtocolParser.ReadFloat(stream);
                            continue;
                        case 98:
                            instance.uuid = ProtocolParser.ReadString(stream);
                            continue;
                        // 104 is (13 << 3) | 0: exist_bind as a varint bool.
                        case 104:
                            instance.exist_bind = ProtocolParser.ReadBool(stream);
                            continue;
                        // 114 is (14 << 3) | 2: the Vector3d body, decoded in place into
                        // position3d_bind.
                        case 114:
                            Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
                            continue;
                        // 122 is (15 << 3) | 2. Field 15 is the highest field number whose key
                        // fits in one byte. The revision is allocated on first sight and merged on
                        // any later occurrence.
                        case 122:
                            if (instance.revision == null)
                            {
                                instance.revision = vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                                continue;
                            }
                            vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                            continue;
                        default:
                            // Any other key, including a known field number sent with an
                            // unexpected wire type, is decoded fully here. A field number of 0
                            // throws, and any other is skipped.
                            SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }
            
            /// <summary>
            /// Length-framed Sheet decoder. Nested Vector2, Vector3, Vector3d and SheetRevision
            /// bodies each end at their own prefix, and this loop must still end exactly on its
            /// outer limit.
            /// </summary>
            public static Sheet DeserializeLengthDelimited(Stream stream, Sheet instance)
            {
                long length = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = length + position;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // Hitting the end of the stream before the limit means the prefix promised
                        // more bytes than the stream holds.
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.name = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.number = ProtocolParser.ReadString(stream);
                                continue;
                            case 24:
                                instance.id = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 34:
                                instance.guid = ProtocolParser.ReadString(stream);
                                continue;
                            case 42:
                                Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
                                continue;
                            case 53:
                                instance.viewScale = ProtocolParser.ReadFloat(stream);
                                continue;
                            case 58:
                                Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
                                continue;
                            case 66:
                                instance.portId = ProtocolParser.ReadString(stream);
                                continue;
                            case 74:
                                Vector3.DeserializeLengthDelimited(stream, ref instance.position3d);
                                continue;
                            case 80:
                                instance.is3d = ProtocolParser.ReadBool(stream);
                                continue;
                            case 93:
                                instance.aspect = ProtocolParser.ReadFloat(stream);
                                continue;
                            case 98:
                                instance.uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 104:
                                instance.exist_bind = ProtocolParser.ReadBool(stream);
                                continue;
                            case 114:
                                Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
                                continue;
                            case 122:
                                // Same allocate-or-merge rule for revision as in the unframed
                                // decoder, with the nested body confined to its own prefix.
                                if (instance.revision == null)
                                {
                                    instance.revision = vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    else
                    {
                        // Ending exactly at the limit confirms the frame. Overshooting it, because
                        // a nested or string length ran too far, throws instead.
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                }
                return instance;
            }
        }
    }
}
