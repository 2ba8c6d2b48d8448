/*
 * Reads protocol-buffer wire data for a marker comment and for its internal key/value property
 * entries, and writes key/value entries back out. It also gives the comment helpers for its GUID,
 * its split difference flags, its internal properties and its attachment names. KeyValue and
 * Comment each parse in three ways: to the end of the stream, up to a varint length prefix, or up
 * to a length the caller gives. All three use the same key-byte dispatch. Comment parsers first
 * reset the type and both difference halves, then fill fields, then call AfterDeserialize so GUID
 * matches the parsed guid string. BeforeSerialize does the reverse before writing, and these calls
 * are the only places the two GUID forms are synchronised.
 */
namespace vim
{
    public partial class SMarker
    {
        public partial class InternalProperties
        {
            public partial class KeyValue
            {
                /// <summary>
                /// Fills instance from the current position until ReadByte reports end of stream,
                /// so the stream must hold exactly this one message. Keys for fields 1 to 15 are
                /// single bytes of the form (field &lt;&lt; 3) | wire type. Here 10 is field 1
                /// length-delimited (key) and 18 is field 2 length-delimited (value). A field that
                /// occurs twice overwrites the earlier value.
                /// </summary>
                public static KeyValue Deserialize(System.IO.Stream stream, KeyValue instance)
                {
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        // Running out of bytes here is the normal end of the message, not an
                        // error, because this variant has no length bound.
                        if (keyByte == -1)
                            break;
                        // Fast path: the known keys are matched on the raw byte. Anything else
                        // goes through ReadKey, which can finish decoding a key longer than one
                        // byte.
                        switch (keyByte)
                        {
                            case 10:
                                        instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                        instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            default:
                                // ReadKey is given the byte already consumed so it can complete
                                // the key varint and split it into field number and wire type.
                                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                switch (key.Field)
                                {
                                    // Field number 0 is not valid in protocol-buffer encoding, so
                                    // it is treated as corrupt input instead of being skipped.
                                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    default:
                                        // Unknown fields are skipped according to their wire type,
                                        // so data carrying extra fields still parses.
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                        }
                    }
                    return instance;
                }

                /// <summary>
                /// Reads a varint length prefix, then parses only that many bytes. Example: a
                /// prefix of 12 read with Position ending at 40 gives a limit of 52. The loop ends
                /// exactly at 52 and throws InvalidOperationException if a field read carries
                /// Position past 52.
                /// </summary>
                public static KeyValue DeserializeLengthDelimited(System.IO.Stream stream, KeyValue instance)
                {
                    long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    // Turns the relative length into an absolute end position, which requires a
                    // stream whose Position can be read.
                    limit += stream.Position;
                    while (true)
                    {
                        if (stream.Position < limit)
                        {
                            int keyByte = stream.ReadByte();
                            // Inside the bound, end of stream means the data was cut short, so
                            // unlike Deserialize this throws.
                            if (keyByte == -1)
                                throw new System.IO.EndOfStreamException();
                            switch (keyByte)
                            {
                                case 10:
                                        instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                        continue;
                                case 18:
                                        instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                        continue;
                                default:
                                    SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                    switch (key.Field)
                                    {
                                        case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        default:
                                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                            continue;
                                    }
                            }
                        }
                        else if (stream.Position == limit)
                            break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");
                    }
                    return instance;
                }

                /// <summary>
                /// Same loop as DeserializeLengthDelimited, but the caller supplies the byte count
                /// and no prefix is read. With length 0 the loop ends at once and instance is
                /// returned unchanged.
                /// </summary>
                public static KeyValue DeserializeLength(System.IO.Stream stream, int length, KeyValue instance)
                {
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
                                case 10:
                                        instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                        continue;
                                case 18:
                                        instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                        continue;
                                default:
                                    SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                    switch (key.Field)
                                    {
                                        case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        default:
                                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                            continue;
                                    }
                            }
                        }
                        else if (stream.Position == limit)
                            break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");
                    }
                    return instance;
                }

                /// <summary>
                /// Writes only non-null members, each as its one-byte key followed by a
                /// length-prefixed payload. A null key or value produces no bytes at all, so a
                /// reader parsing into an existing instance leaves that member as it was.
                /// </summary>
                public static void Serialize(System.IO.Stream stream, KeyValue instance)
                {
                    if(instance.key != null)
                    {
                        stream.WriteByte((byte)10);
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.key);
                    }
                    if(instance.value != null)
                    {
                        stream.WriteByte((byte)18);
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.value);
                    }
                }

                public static byte[] SerializeToBytes(KeyValue instance)
                {
                    // The stream comes from the RecyclableMemoryStreamManager exposed by
                    // ProtocolParser and is disposed when the using block ends. That is why
                    // ToArray is called inside the block.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }

            }

        }

        public partial class Comment
        {
            /// <summary>
            /// Each Comment parse variant sets this to CommentType.Text before reading, so it keeps
            /// that value when the data has no field-1 key (byte 8).
            /// </summary>
            public CommentType type { get; set; }
            public string reporter { get; set; }
            // Serializable form of GUID field
            public string guid { get; set; }
            /// <summary>
            /// Parsed from field 4 as a raw tick count through new DateTime(ticks), which yields
            /// DateTimeKind.Unspecified even though initDifferences fills it from UtcNow.
            /// </summary>
            public System.DateTime created { get; set; }
            public string author { get; set; }
            public string text { get; set; }
            /// <summary>
            /// This must stay a field: the parsers pass it by ref to
            /// LinksStruct.DeserializeLengthDelimited, and C# does not allow a property to be
            /// passed by ref.
            /// </summary>
            public LinksStruct links;
            public string mime_type { get; set; }
            /// <summary>
            /// Parsed from field 9 (byte 72) as an unsigned varint and cast to long.
            /// </summary>
            public long size { get; set; }
            public string filename { get; set; }
            public byte[] buffer_original { get; set; }
            public byte[] buffer_small { get; set; }
            /// <summary>
            /// Holds the low 32 bits of differences. It comes from field 13 (byte 104) and is reset
            /// to Field0.None at the start of every parse.
            /// </summary>
            public Field0 differences0 { get; set; }
            /// <summary>
            /// Both Diff members are nested length-delimited messages, fields 14 and 15 (bytes 114
            /// and 122).
            /// </summary>
            public Diff prev_marker { get; set; }
            public Diff new_marker { get; set; }

            /// <summary>
            /// Copies GUID into its string form only when GUID is non-empty. An empty GUID leaves
            /// any earlier guid string in place rather than clearing it.
            /// </summary>
            public void update_guid()
            {
                if (GUID != System.Guid.Empty)
                    guid = GUID.ToString();
            }
            /// <summary>
            /// Parses guid back into GUID. A null or empty string, or any string the Guid
            /// constructor rejects by throwing, yields Guid.Empty, so this call does not throw for
            /// bad text.
            /// </summary>
            public void update_GUID()
            {
                if (string.IsNullOrEmpty(guid))
                    GUID = System.Guid.Empty;
                else try
                    {
                        GUID = new System.Guid(guid);
                    }
                    catch { GUID = System.Guid.Empty; }
            }

            /// <summary>
            /// Call this before writing the comment so the wire string reflects a GUID that was
            /// changed in code.
            /// </summary>
            public void BeforeSerialize()
            {
                update_guid();
            }

            /// <summary>
            /// Every Comment parse variant calls this as its last step, so GUID is usable as soon
            /// as deserialization returns.
            /// </summary>
            public void AfterDeserialize()
            {
                update_GUID();
            }
            // non-serializable field, only for access
            public Marker.Field differences
            {
                // Joins the two stored halves: differences0 fills bits 0 to 31 and differences1
                // fills bits 32 to 63. Example: differences0 = 0x5 and differences1 = 0x2 give
                // 0x2_0000_0005.
                get { return (Marker.Field)((long)differences0 | ((long)differences1 << 32)); }
                set
                {
                    // Splits the value back into halves. Masking with 0xFFFFFFFF keeps the low
                    // half, and shifting right by 32 then masking gives the high half. So
                    // 0x2_0000_0005 stores 0x5 and 0x2.
                    differences0 = (Field0)((long)value & 0xFFFFFFFF);
                    differences1 = (Field1)(((long)value >> 32) & 0xFFFFFFFF);
                }
            }
            /// <summary>
            /// Read from field 16, whose key needs two bytes, so it goes through ReadKey rather
            /// than the byte switch. The varint is narrowed to int.
            /// </summary>
            public int id { get; set; }

            // Serializable field
            public System.Collections.Generic.List<Markup> markups { get; set; }
            /// <summary>
            /// Field 18 in the multi-byte key switch. That is a field number, not the key byte 18
            /// that carries reporter.
            /// </summary>
            public string sub_markups { get; set; }

            /// <summary>
            /// Null means the comment has no internal properties. The setters below create the
            /// container on demand and set it back to null once it is empty. Parsing field 19
            /// merges into an existing container.
            /// </summary>
            public InternalProperties internal_properties { get; set; }
            /// <summary>
            /// Creates the container if needed, then calls set. When set returns false and the
            /// container is left empty, the container is dropped, so a call that leaves no entries
            /// does not keep an empty object around.
            /// </summary>
            public void InternalPropertySet(string key, byte[] value)
            {
                if (internal_properties == null)
                    internal_properties = new InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }
            /// <summary>
            /// Same create-then-prune steps as the byte[] overload, for a string value.
            /// </summary>
            public void InternalPropertySet(string key, string value)
            {
                if (internal_properties == null)
                    internal_properties = new InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }
            /// <summary>
            /// Same create-then-prune steps as the byte[] overload, for a Guid value.
            /// </summary>
            public void InternalPropertySet(string key, System.Guid value)
            {
                if (internal_properties == null)
                    internal_properties = new InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }

            /// <summary>
            /// value is assigned before the null check because an out parameter must be set on
            /// every path. With no container the result is false and value is null.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out byte[] value)
            {
                value = null;
                if (internal_properties == null)
                    return false;
                return internal_properties.tryGet(key, out value);
            }
            /// <summary>
            /// String form of the lookup: it returns false with a null value when no container
            /// exists.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out string value)
            {
                value = null;
                if (internal_properties == null)
                    return false;
                return internal_properties.tryGet(key, out value);
            }
            /// <summary>
            /// Guid form of the lookup: it returns false with Guid.Empty when no container exists.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out System.Guid value)
            {
                value = System.Guid.Empty;
                if (internal_properties == null)
                    return false;
                return internal_properties.tryGet(key, out value);
            }

            /// <summary>
            /// Field 20, read as a varint and narrowed to int.
            /// </summary>
            public int sub_markups_type { get; set; }

            // Serializable
            public Field1 differences1 { get; set; }
            /// <summary>
            /// clash_sync and rclash_sync come from fields 22 and 23, each read with ReadBool.
            /// </summary>
            public bool clash_sync { get; set; }
            public bool rclash_sync { get; set; }

            // non-serializable, for internal use
            public System.Guid GUID;
            /// <summary>
            /// The parsers never set the data streams or data_path_original. Only from() and other
            /// code assign the streams, and from() shares the same stream objects rather than
            /// opening new ones.
            /// </summary>
            public System.IO.Stream data_original;
            public System.IO.Stream data_small;
            public string data_path_original;

            /// <summary>
            /// Neither the parsers nor from() touch db_id, so it survives a re-parse or a copy
            /// unchanged.
            /// </summary>
            public long db_id;

            /// <summary>
            /// The result depends only on mime_type, passed to
            /// Marker.BaseAttachmentComment.ExistSmall. No stream, buffer or file is inspected
            /// here.
            /// </summary>
            public bool ExistSmall()
            {
                return Marker.BaseAttachmentComment.ExistSmall(mime_type);
            }

            /// <summary>
            /// errPermission and errTime are not read from the wire and not copied by from().
            /// </summary>
            public Marker.Field errPermission;
            public Marker.Field errTime;


            /// <summary>
            /// Copies members one by one from s, assigning references rather than cloning.
            /// Afterwards this and s share the markups list, the internal_properties object, the
            /// Diff objects and the data streams. buffer_original, buffer_small,
            /// data_path_original, db_id, errPermission and errTime are not copied.
            /// </summary>
            public void from(Comment s)
            {
                type = s.type;
                reporter = s.reporter;
                // Both GUID and guid are copied, so the pair stays as consistent as it was in s
                // without calling update_guid.
                GUID = s.GUID;
                guid = s.guid;
                id = s.id;
                created = s.created;
                author = s.author;
                text = s.text;
                links = s.links;
                mime_type = s.mime_type;
                size = s.size;
                filename = s.filename;
                data_original = s.data_original;
                data_small = s.data_small;
                // Assigning through the combined property copies differences0 and differences1
                // together in one step.
                differences = s.differences;
                prev_marker = s.prev_marker;
                new_marker = s.new_marker;
                markups = s.markups;
                sub_markups = s.sub_markups;
                internal_properties = s.internal_properties;
                sub_markups_type = s.sub_markups_type;
                clash_sync = s.clash_sync;
                rclash_sync = s.rclash_sync;
            }

            /// <summary>
            /// Turns this instance into a differences comment: no difference flags, empty Diff
            /// objects, a fresh GUID with guid updated at once, a creation time and the given
            /// reporter. It returns this so the call can be chained after construction.
            /// </summary>
            public Comment initDifferences(string reporter)
            {
                type = CommentType.Differences;
                differences = Marker.Field.None;
                prev_marker = new Diff();
                new_marker = new Diff();
                GUID = System.Guid.NewGuid();
                // Keeps guid matching the new GUID immediately, instead of leaving it stale until
                // BeforeSerialize runs.
                update_guid();
                // UtcNow shifted by LocalClockOffset seconds. For example, an offset of -2.5 moves
                // the stored time 2.5 seconds earlier.
                created = System.DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
                this.reporter = reporter;
                return this;
            }

            /// <summary>
            /// Replaces the whole name with a fixed stem and keeps only the text from the last dot.
            /// "report.v2.pdf" gives "small.pdf" when small is true and "origin.pdf" when false.
            /// "README" gives "small" or "origin". Null or empty input is returned as is.
            /// </summary>
            public static string attachmentShortName(string FileName, bool small)
            {
                const string small_prefix = "small";
                const string original_prefix = "origin";
                string orig = FileName;

                if (string.IsNullOrEmpty(orig))
                    return orig;
                // LastIndexOf keeps only the final extension, and a leading dot counts too, so
                // ".config" becomes "origin.config".
                int index = orig.LastIndexOf('.');

                if (index >= 0)
                {
                    string ext = orig.Substring(index);
                    return small ? small_prefix + ext : original_prefix + ext;
                }
                return small ? small_prefix : original_prefix;
            }
            /// <summary>
            /// Instance form of the helper, using this comment's filename.
            /// </summary>
            public string attachmentShortName(bool small)
            {
                return attachmentShortName(filename, small);
            }


            /// <summary>
            /// Consumes the stream to its end. For a message embedded in a larger stream, use
            /// DeserializeLengthDelimited or DeserializeLength instead.
            /// </summary>
            public static Comment Deserialize(System.IO.Stream stream)
            {
                var instance = new Comment();
                Deserialize(stream, instance);
                return instance;
            }

            public static Comment DeserializeLengthDelimited(System.IO.Stream stream)
            {
                var instance = new Comment();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static Comment DeserializeLength(System.IO.Stream stream, int length)
            {
                var instance = new Comment();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Wraps the buffer in a MemoryStream so the whole array is parsed as a single message.
            /// </summary>
            public static Comment Deserialize(byte[] buffer)
            {
                var instance = new Comment();
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Parses into an existing instance. Apart from the members the parser resets, fields
            /// absent from the buffer keep their current values.
            /// </summary>
            public static Comment Deserialize(byte[] buffer, Comment instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Before reading, type, differences0 and differences1 are reset to defaults and
            /// markups is created if null. Every other member keeps its previous value when the
            /// data does not carry it, and parsed markups are appended to any entries already in
            /// the list.
            /// </summary>
            public static Comment Deserialize(System.IO.Stream stream, Comment instance)
            {
                instance.type = CommentType.Text;
                instance.differences0 = Field0.None;
                if (instance.markups == null)
                    instance.markups = new System.Collections.Generic.List<Markup>();
                instance.differences1 = Field1.None;
                // Reads one key per iteration until end of stream. Fields 1 to 15 have one-byte
                // keys matched directly. For example, 8 is field 1 varint, 26 is field 3
                // length-delimited and 104 is field 13 varint.
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 8:
                                    instance.type = (CommentType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                                    instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                                    // The varint is taken as a tick count.
                                    instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 42:
                                    instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                                    instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 58:
                                    instance.mime_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                                    // Passed by ref so the nested message is read straight into
                                    // the links field.
                                    LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            continue;
                        case 72:
                                    instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 82:
                                    instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 90:
                                    instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 98:
                                    instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 104:
                                    // Only the low half of differences comes from field 13. The
                                    // high half arrives separately in field 21, and the
                                    // differences property joins them.
                                    instance.differences0 = (Field0)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 114:
                            // A repeated field 14 merges into the existing Diff rather than
                            // replacing it. new_marker and internal_properties follow the same
                            // rule.
                            if (instance.prev_marker == null)
                                instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            continue;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            continue;
                        default:
                            // Field numbers 16 and above need a two-byte key, so they never match
                            // the one-byte cases and are decoded here. For example, field 16
                            // varint is key value 128, encoded as 0x80 0x01. The case labels below
                            // are field numbers.
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field)
                            {
                                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    // Each case checks the wire type before reading, so a field
                                    // sent with an unexpected encoding is not decoded into this
                                    // member.
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                            instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 17:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                        {
                                            // Field 17 is repeated: each occurrence adds one
                                            // Markup to the list.
                                            instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                                        }
                                    continue;
                                case 18:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                            instance.sub_markups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 19:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // Merges a repeated field 19 into the existing container, in
                                    // the same way as the Diff members.
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    continue;
                                case 20:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                            instance.sub_markups_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 21:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                            // Field 21 supplies the high 32 bits that pair with
                                            // differences0.
                                            instance.differences1 = (Field1)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 22:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                            instance.clash_sync = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                    continue;
                                case 23:
                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                            instance.rclash_sync = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                    continue;
                                default:
                                    // Unknown multi-byte fields are skipped by wire type, just
                                    // like unknown one-byte ones.
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                            continue;
                    }
                }
                // Sets GUID from the parsed guid string. Running last means it sees the final
                // value of field 3, even if that field occurred more than once.
                instance.AfterDeserialize();
                return instance;
            }

            /// <summary>
            /// Same field handling as Deserialize, but bounded by a varint length prefix that is
            /// read after the defaults are set. End of stream inside the bound throws
            /// EndOfStreamException, and overrunning the bound throws InvalidOperationException.
            /// </summary>
            public static Comment DeserializeLengthDelimited(System.IO.Stream stream, Comment instance)
            {
                instance.type = CommentType.Text;
                instance.differences0 = Field0.None;
                if (instance.markups == null)
                    instance.markups = new System.Collections.Generic.List<Markup>();
                instance.differences1 = Field1.None;
                // limit becomes the absolute position where this message ends. For example, a
                // prefix of 30 that leaves Position at 100 gives 130.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // Inside the bound, a missing byte means the message was truncated.
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                        instance.type = (CommentType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                        instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 32:
                                        instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            case 42:
                                        instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                        instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 58:
                                        instance.mime_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 66:
                                        LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                                continue;
                            case 72:
                                        instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 82:
                                        instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 90:
                                        instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            case 98:
                                        instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            case 104:
                                        instance.differences0 = (Field0)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 114:
                                if (instance.prev_marker == null)
                                    instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
                                else
                                    Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                                continue;
                            case 122:
                                if (instance.new_marker == null)
                                    instance.new_marker = Diff.DeserializeLengthDelimited(stream);
                                else
                                    Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                                continue;
                            default:
                                // Multi-byte keys for fields 16 to 23 are handled exactly as in
                                // Deserialize.
                                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    case 16:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 17:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                            {
                                                instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                                            }
                                        continue;
                                    case 18:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                                instance.sub_markups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                        continue;
                                    case 19:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.internal_properties == null)
                                            instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
                                        else
                                            InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                        continue;
                                    case 20:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.sub_markups_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 21:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.differences1 = (Field1)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 22:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.clash_sync = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                        continue;
                                    case 23:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.rclash_sync = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                        continue;
                                    default:
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                                continue;
                        }
                    }
                    else if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                // Reached only when Position lands exactly on limit, so AfterDeserialize never
                // runs on a message that overran its bound.
                instance.AfterDeserialize();
                return instance;
            }

            /// <summary>
            /// The caller gives the length in bytes, and limit = Position + length. For example,
            /// Position 10 and length 25 stop at 35. No prefix is read, but the same defaults are
            /// reset first.
            /// </summary>
            public static Comment DeserializeLength(System.IO.Stream stream, int length, Comment instance)
            {
                instance.type = CommentType.Text;
                instance.differences0 = Field0.None;
                if (instance.markups == null)
                    instance.markups = new System.Collections.Generic.List<Markup>();
                instance.differences1 = Field1.None;
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // End of stream before the given length is reached is treated as truncated
                        // input.
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                        instance.type = (CommentType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                        instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 32:
                                        instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            case 42:
                                        instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                        instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 58:
                                        instance.mime_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 66:
                                        LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                                continue;
                            case 72:
                                        instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 82:
                                        instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 90:
                                        instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            case 98:
                                        instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                continue;
                            case 104:
                                        instance.differences0 = (Field0)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 114:
                                if (instance.prev_marker == null)
                                    instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
                                else
                                    Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                                continue;
                            case 122:
                                if (instance.new_marker == null)
                                    instance.new_marker = Diff.DeserializeLengthDelimited(stream);
                                else
                                    Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                                continue;
                            default:
                                // Fields 16 to 23 follow the same wire-type checks as the other
                                // two variants.
                                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    case 16:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 17:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                            {
                                                instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                                            }
                                        continue;
                                    case 18:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                                instance.sub_markups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                        continue;
                                    case 19:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.internal_properties == null)
                                            instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
                                        else
                                            InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                        continue;
                                    case 20:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.sub_markups_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 21:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.differences1 = (Field1)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 22:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.clash_sync = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                        continue;
                                    case 23:
                                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                                instance.rclash_sync = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                        continue;
                                    default:
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                                continue;
                        }
                    }
                    else if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                // As in the other variants, GUID is rebuilt from guid once all fields are read.
                instance.AfterDeserialize();
                return instance;
            }

        }

    }
}
