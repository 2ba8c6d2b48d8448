/*
 * Holds one clash record between an object A and a colliding object B, and converts it to and from
 * the protocol buffers wire format using the SilentOrbit ProtocolParser helpers. Serialize writes
 * the fields in ascending field-number order. Each nested message gets a length prefix, built by
 * first serializing the message into a pooled temporary stream. SerializeToBytes wraps Serialize
 * to produce a byte array. Three readers share one field table and differ only in where they stop:
 * Deserialize runs to the end of the stream, DeserializeLengthDelimited first reads a varint byte
 * count, and DeserializeLength takes the byte count from the caller. The other overloads either
 * create a fresh struct or wrap a byte buffer in a MemoryStream, then fill the struct through a
 * ref parameter, while Guid values travel as byte arrays through the guid, Group_guid and
 * SingleIssue_guid properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvirel.Clashes;
#pragma warning disable CS1591, CS0612, CS0618, CS3021, IDE0079, IDE1006, RCS1036, RCS1057, RCS1085, RCS1192

namespace Evvirel.Clashes
{
    /// <summary>
    /// A value type, so assigning or passing an SClash copies every field, but the two lists and
    /// any reference-typed members such as Box or Camera are shared between the copies. That is why
    /// each reader takes the target by ref: fields set while parsing land in the caller's variable,
    /// not in a copy. Center, GridIntersectionsInProximity and Contacts are plain public fields
    /// rather than properties.
    /// </summary>
    public struct SClash
    {
        /// <summary>
        /// Found time on client side
        /// </summary>
        public DateTime FoundAt { get; set; }

        /// <summary>
        /// Name of the issue (short description)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// State of clash, 0 - default, 1 - approved
        /// </summary>
        public long state { get; set; }

        /// <summary>
        /// Number of clashes in a test
        /// </summary>
        public long Number { get; set; }

        /// <summary>
        /// User who approved this clash
        /// </summary>
        public string ApprovedBy { get; set; }

        /// <summary>
        /// Date of clash approvement
        /// </summary>
        public DateTime ApprovedAt { get; set; }

        /// <summary>
        /// A - main object in the test
        /// SceneBind unique id of the object A
        /// </summary>
        public ulong sceneBindUniqueIdA { get; set; }

        /// <summary>
        /// Evvirel id of the first instance on object A or NA if it's a bim360 test
        /// </summary>
        public ulong firstObjectA_evvirel_id { get; set; }

        /// <summary>
        /// Evvirel id of the first geometry on object A or NA if it's a bim360 test
        /// </summary>
        public ulong geometryA_evvirel_id { get; set; }

        /// <summary>
        /// B - colliding object in the test
        /// SceneBind unique id of the object B
        /// </summary>
        public ulong sceneBindUniqueIdB { get; set; }

        /// <summary>
        /// Evvirel id of the first instance on object B or NA if it's a bim360 test
        /// </summary>
        public ulong firstObjectB_evvirel_id { get; set; }

        /// <summary>
        /// Evvirel id of the first geometry on object B or NA if it's a bim360 test
        /// </summary>
        public ulong geometryB_evvirel_id { get; set; }

        /// <summary>
        /// GUID of the issue in a local database
        /// </summary>
        public byte[] guid
        {
            // Builds a new array from GUID via Utils.toBytes on every read. Serialize reads it
            // once into a local and writes field 1 only when that result is not null.
            get { return Utils.toBytes(GUID); }
            // Every reader assigns the bytes of field 1 here. What ends up stored is the Guid that
            // Utils.fromBytes produces in GUID, not the array itself.
            set { GUID = Utils.fromBytes(value); }
        }

        /// <summary>
        /// Clash center
        /// </summary>
        public SCenter Center;

        /// <summary>
        /// Collision box
        /// </summary>
        public SBox Box { get; set; }

        /// <summary>
        /// Camera settings
        /// </summary>
        public SCamera Camera { get; set; }

        /// <summary>
        /// Level name
        /// </summary>
        public string Level { get; set; }

        /// <summary>
        /// Room name
        /// </summary>
        public string Room { get; set; }

        /// <summary>
        /// Zone name
        /// </summary>
        public string Zone { get; set; }

        /// <summary>
        /// Area name
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// Space name
        /// </summary>
        public string Space { get; set; }

        /// <summary>
        /// Closest grid spacing for current clash
        /// </summary>
        public vim.SGrid ClosestGrid { get; set; }

        /// <summary>
        /// Grid spacing for current clash
        /// </summary>
        public List<vim.SGridPair> GridIntersectionsInProximity;

        /// <summary>
        /// Source project title of the object A
        /// </summary>
        public string SrcA { get; set; }

        /// <summary>
        /// Source project title of the object B
        /// </summary>
        public string SrcB { get; set; }

        /// <summary>
        /// Contact point between objects in the test
        /// </summary>
        public List<SCenter> Contacts;

        /// <summary>
        /// Single collision AABBs
        /// </summary>
        public SClashAABBs aabbs { get; set; }

        /// <summary>
        /// db_id, changed and finded are never written by Serialize and never read by any
        /// deserializer here. A ref overload leaves them as the target already had them, and a
        /// fresh instance from the non-ref overloads leaves them at their defaults.
        /// </summary>
        public long db_id;
        public bool changed;
        public bool finded;
        /// <summary>
        /// Backing values for the byte[] properties guid, Group_guid and SingleIssue_guid, which
        /// are what actually go on the wire as fields 1, 4 and 5.
        /// </summary>
        public Guid GUID;
        public Guid GroupGUID;
        public Guid SingleIssueGUID;

        /// <summary>
        /// GUID of the group of issues in a local database
        /// </summary>
        public byte[] Group_guid
        {
            // Same conversion as guid, but from GroupGUID. Serialize writes the result as field 4,
            // key byte 34, whenever it is not null.
            get { return Utils.toBytes(GroupGUID); }
            // The readers store field 4 into GroupGUID through this setter.
            set { GroupGUID = Utils.fromBytes(value); }
        }

        /// <summary>
        /// GUID of the single issue in a local database
        /// </summary>
        public byte[] SingleIssue_guid
        {
            // Same conversion for SingleIssueGUID, which Serialize writes as field 5, key byte 42,
            // when the array is not null.
            get { return Utils.toBytes(SingleIssueGUID); }
            // The readers store field 5 into SingleIssueGUID through this setter.
            set { SingleIssueGUID = Utils.fromBytes(value); }
        }

        /// <summary>
        /// Deserialize a chunk of bytes into an object
        /// </summary>
        public static SClash Deserialize(Stream stream)
        {
            // Reads until the stream runs out, so everything left in the stream must be this one
            // message. To read one message out of several in a stream, DeserializeLengthDelimited
            // stops at a prefixed byte count instead.
            var instance = new SClash();
            // The ref overload also creates both lists, so the result never has a null
            // GridIntersectionsInProximity or Contacts.
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first and stops right after that many bytes, leaving the
        /// stream at the start of whatever follows; the stream has to support Position.
        /// </summary>
        public static SClash DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SClash();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// For callers that already know the message size: no prefix is read, and parsing stops
        /// after length bytes counted from the current position.
        /// </summary>
        public static SClash DeserializeLength(Stream stream, int length)
        {
            var instance = new SClash();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is treated as one message, because the unbounded reader goes on until
        /// the MemoryStream is exhausted; the using disposes the MemoryStream once parsing ends.
        /// </summary>
        public static SClash Deserialize(byte[] buffer)
        {
            var instance = new SClash();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance. Values it already holds that the buffer does not mention
        /// are kept, and repeated entries are appended to its existing lists. The return value is a
        /// copy of the filled struct.
        /// </summary>
        public static SClash Deserialize(byte[] buffer, ref SClash instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Core unbounded reader: takes one key byte at a time until ReadByte returns -1 and
        /// assigns each recognised field. Fields may therefore come in any order. A field seen
        /// twice keeps its later value, except the two lists, which gain one entry per occurrence.
        /// Reaching end of stream is the normal way out here, unlike in the bounded readers.
        /// </summary>
        public static SClash Deserialize(Stream stream, ref SClash instance)
        {
            // The lists are created only when missing, so repeated fields 25 and 28 add to
            // whatever the instance already holds. A default struct has null lists, so this has to
            // happen before the loop can call Add.
            instance.GridIntersectionsInProximity ??= new List<vim.SGridPair>();
            instance.Contacts ??= new List<SCenter>();
            while (true)
            {
                // For fields 1 to 15 the whole key fits in one byte, computed as field number * 8
                // + wire type. The outer cases are therefore raw key bytes, not field numbers: 10
                // is field 1 with wire type 2 (length-delimited), and 81 is field 10 with wire
                // type 1 (64-bit).
                var keyByte = stream.ReadByte();
                // -1 means no byte is left, which ends the message normally; this is the only exit
                // from the loop besides the exception for field 0.
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // Key 10 is field 1, length-delimited: a length-prefixed byte array passed
                        // through the guid property into GUID.
                        instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 16:
                        // Key 16 is field 2 as a varint holding DateTime ticks. Serialize writes
                        // Ticks cast to ulong, and the cast back to long restores the same number.
                        // DateTime built from ticks alone has Kind Unspecified, so a Utc or Local
                        // kind from before writing is not restored.
                        instance.FoundAt = new DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 26:
                        // Key 26 is field 3, a length-prefixed string.
                        instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        // Key 34 is field 4, the group id bytes.
                        instance.Group_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 42:
                        // Key 42 is field 5, the single-issue id bytes.
                        instance.SingleIssue_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 48:
                        // Key 48 is field 6 as a varint. The cast undoes Serialize's (ulong) cast,
                        // so a state of -1 travels as the ten-byte varint of 18446744073709551615
                        // and reads back as -1.
                        instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        // Key 56 is field 7, read the same way as state.
                        instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        // Key 66 is field 8, a string.
                        instance.ApprovedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        // Key 72 is field 9, ticks again, with the same Kind behaviour as FoundAt.
                        instance.ApprovedAt = new DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 81:
                        // Keys 81 to 121 step by 8 over fields 10 to 15, all with wire type 1: a
                        // fixed eight-byte value read without varint decoding.
                        instance.sceneBindUniqueIdA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 89:
                        instance.firstObjectA_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 97:
                        instance.geometryA_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 105:
                        // The B-side ids mirror the A-side ones as fields 13, 14 and 15.
                        instance.sceneBindUniqueIdB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 113:
                        instance.firstObjectB_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 121:
                        instance.geometryB_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        continue;
                    default:
                        // Any other first byte is either the start of a multi-byte key for field
                        // 16 or above, or a field 1 to 15 key whose wire type was not matched
                        // above. ReadKey finishes decoding the varint key from this byte. The
                        // inner switch matches on the field number, so its case 16 is Center, not
                        // FoundAt.
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                // Unknown field numbers are skipped according to their wire type,
                                // so data carrying extra fields still reads. Fields 1 to 15 sent
                                // with an unexpected wire type also land here, because the inner
                                // switch has no cases for them.
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            case 0:
                                // Protobuf never uses field number 0, so reaching it means the
                                // parser is no longer in step with the data.
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                // Each known field from 16 up is accepted only as
                                // length-delimited, the wire type Serialize uses for all of them.
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Center is a field rather than a property, which is what allows
                                // passing it by ref to be filled in place. C# does not allow a
                                // property to be passed by ref.
                                SCenter.DeserializeLengthDelimited(stream, ref instance.Center);
                                continue;
                            case 17:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // An existing Box is handed to the overload that takes a target
                                // object, so an instance being refilled keeps its Box object; only
                                // a null Box is replaced by a newly read one.
                                if (instance.Box == null) instance.Box = SBox.DeserializeLengthDelimited(stream); else SBox.DeserializeLengthDelimited(stream, instance.Box);
                                continue;
                            case 18:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Field 18 follows the same reuse rule as Box, applied to Camera.
                                if (instance.Camera == null) instance.Camera = SCamera.DeserializeLengthDelimited(stream); else SCamera.DeserializeLengthDelimited(stream, instance.Camera);
                                continue;
                            case 19:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Fields 19 to 23 are the location strings; a later occurrence of
                                // the same field overwrites an earlier one.
                                instance.Level = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.Room = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.Zone = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 22:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.Area = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 23:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.Space = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 24:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Field 24 is ClosestGrid, reused if already present just like Box
                                // and Camera.
                                if (instance.ClosestGrid == null) instance.ClosestGrid = vim.SGrid.DeserializeLengthDelimited(stream); else vim.SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                continue;
                            case 25:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Field 25 is repeated: each occurrence is one length-prefixed
                                // SGridPair appended to the list, so the order on the wire becomes
                                // the list order.
                                instance.GridIntersectionsInProximity.Add(vim.SGridPair.DeserializeLengthDelimited(stream));
                                continue;
                            case 26:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Fields 26 and 27 are the source titles for A and B.
                                instance.SrcA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 27:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.SrcB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 28:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Field 28 is repeated like field 25, and each contact point is
                                // read with the same SCenter reader that Center uses.
                                instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
                                continue;
                            case 30:
                                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                // Field 30, aabbs, follows the same null-or-reuse rule. Field 29
                                // has no case here, so it falls to the skipping default.
                                if (instance.aabbs == null) instance.aabbs = SClashAABBs.DeserializeLengthDelimited(stream); else SClashAABBs.DeserializeLengthDelimited(stream, instance.aabbs);
                                continue;
                        }
                        continue;
                }
            }
            // Reached only after the end-of-stream break. The caller's ref variable holds the same
            // filled values as this return value.
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count, then parses exactly that many bytes with the same field
        /// mapping as the unbounded reader. The limit is computed from stream.Position, so a stream
        /// that does not support Position throws NotSupportedException before any field is read.
        /// </summary>
        public static SClash DeserializeLengthDelimited(Stream stream, ref SClash instance)
        {
            // Same list setup as in the unbounded reader, so refilling an instance appends to the
            // lists it already has.
            instance.GridIntersectionsInProximity ??= new List<vim.SGridPair>();
            instance.Contacts ??= new List<SCenter>();
            // The prefix is read as a 32-bit varint, matching the uint lengths that Serialize
            // writes in front of nested messages.
            var length = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Example: a prefix of 40 read when Position is 100 gives a limit of 140. Parsing
            // stops at byte 140, and the next message can be read from there.
            var limit = stream.Position + length;
            while (true)
            {
                // Every path inside this branch either continues the loop or throws, so the checks
                // after it run only once Position has reached or passed the limit.
                if (stream.Position < limit)
                {
                    var keyByte = stream.ReadByte();
                    // Inside the limit the bytes must still be there, so running out early is an
                    // error here, whereas the unbounded reader treats -1 as the normal end.
                    if (keyByte == -1) throw new System.IO.EndOfStreamException();

                    // The outer cases are again single-byte keys for fields 1 to 15, and the
                    // default hands longer keys to ReadKey for matching by field number.
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 16:
                            instance.FoundAt = new DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 26:
                            instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 34:
                            instance.Group_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 42:
                            instance.SingleIssue_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 48:
                            instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 56:
                            instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 66:
                            instance.ApprovedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 72:
                            instance.ApprovedAt = new DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 81:
                            instance.sceneBindUniqueIdA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 89:
                            instance.firstObjectA_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 97:
                            instance.geometryA_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 105:
                            instance.sceneBindUniqueIdB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 113:
                            instance.firstObjectB_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 121:
                            instance.geometryB_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // The nested readers advance Position themselves; the limit
                                    // check on the next pass is what notices a nested value that
                                    // ran beyond this message's end.
                                    SCenter.DeserializeLengthDelimited(stream, ref instance.Center);
                                    continue;
                                case 17:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.Box == null) instance.Box = SBox.DeserializeLengthDelimited(stream); else SBox.DeserializeLengthDelimited(stream, instance.Box);
                                    continue;
                                case 18:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.Camera == null) instance.Camera = SCamera.DeserializeLengthDelimited(stream); else SCamera.DeserializeLengthDelimited(stream, instance.Camera);
                                    continue;
                                case 19:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Level = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 20:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Room = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 21:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Zone = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 22:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Area = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 23:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Space = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 24:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.ClosestGrid == null) instance.ClosestGrid = vim.SGrid.DeserializeLengthDelimited(stream); else vim.SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                    continue;
                                case 25:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // Each grid pair is appended, so calling this overload on an
                                    // instance that already has entries keeps the old ones in
                                    // front of the new ones.
                                    instance.GridIntersectionsInProximity.Add(vim.SGridPair.DeserializeLengthDelimited(stream));
                                    continue;
                                case 26:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.SrcA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 27:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.SrcB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 28:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
                                    continue;
                                case 30:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.aabbs == null) instance.aabbs = SClashAABBs.DeserializeLengthDelimited(stream); else SClashAABBs.DeserializeLengthDelimited(stream, instance.aabbs);
                                    continue;
                            }
                            continue;
                    }
                }
                // An exact match means the last field ended right on the declared boundary, which
                // is the normal return.
                if (stream.Position == limit)
                    return instance;
                // Position beyond the limit means some field's data crossed the declared length.
                // For example, with a limit of 140 a string that ends at 143 rejects the message
                // instead of returning it.
                throw new System.InvalidOperationException("Read past max limit");
            }
        }

        /// <summary>
        /// Same bounded parse as DeserializeLengthDelimited, except that the byte count comes from
        /// the caller rather than from a prefix. The stream must therefore already sit on the first
        /// key byte.
        /// </summary>
        public static SClash DeserializeLength(Stream stream, int length, ref SClash instance)
        {
            // The lists are ensured here as well, so even an empty message yields non-null lists.
            instance.GridIntersectionsInProximity ??= new List<vim.SGridPair>();
            instance.Contacts ??= new List<SCenter>();
            // With a length of 0 the loop finds Position == limit at once and returns the instance
            // with nothing read except the list setup. A negative length puts the limit behind
            // Position and throws InvalidOperationException on the first pass.
            var limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    var keyByte = stream.ReadByte();
                    // Running out of bytes before the caller's length is used up is treated as an
                    // error.
                    if (keyByte == -1) throw new System.IO.EndOfStreamException();

                    // Field mapping is identical to the other two readers; a change to the field
                    // table has to be made in all three.
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 16:
                            instance.FoundAt = new DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 26:
                            instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 34:
                            instance.Group_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 42:
                            instance.SingleIssue_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 48:
                            instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 56:
                            instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 66:
                            instance.ApprovedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 72:
                            instance.ApprovedAt = new DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 81:
                            instance.sceneBindUniqueIdA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 89:
                            instance.firstObjectA_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 97:
                            instance.geometryA_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 105:
                            instance.sceneBindUniqueIdB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 113:
                            instance.firstObjectB_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 121:
                            instance.geometryB_evvirel_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                            continue;
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // Center is filled in place by ref here as well, which again
                                    // depends on it being a field.
                                    SCenter.DeserializeLengthDelimited(stream, ref instance.Center);
                                    continue;
                                case 17:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.Box == null) instance.Box = SBox.DeserializeLengthDelimited(stream); else SBox.DeserializeLengthDelimited(stream, instance.Box);
                                    continue;
                                case 18:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.Camera == null) instance.Camera = SCamera.DeserializeLengthDelimited(stream); else SCamera.DeserializeLengthDelimited(stream, instance.Camera);
                                    continue;
                                case 19:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Level = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 20:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Room = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 21:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Zone = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 22:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Area = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 23:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Space = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 24:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.ClosestGrid == null) instance.ClosestGrid = vim.SGrid.DeserializeLengthDelimited(stream); else vim.SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                    continue;
                                case 25:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.GridIntersectionsInProximity.Add(vim.SGridPair.DeserializeLengthDelimited(stream));
                                    continue;
                                case 26:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.SrcA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 27:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.SrcB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 28:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
                                    continue;
                                case 30:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.aabbs == null) instance.aabbs = SClashAABBs.DeserializeLengthDelimited(stream); else SClashAABBs.DeserializeLengthDelimited(stream, instance.aabbs);
                                    continue;
                            }
                            continue;
                    }
                }
                // Normal exit: the caller's length was consumed exactly.
                if (stream.Position == limit)
                    return instance;
                // A field ran past the caller's length, so the message is rejected.
                throw new System.InvalidOperationException("Read past max limit");
            }
        }

        /// <summary>
        /// Writes fields in ascending field-number order; the readers accept any order, so the
        /// order only shapes the output bytes. FoundAt, state, Number, ApprovedAt, the six ids and
        /// Center are written every time, even at default values. Strings, byte arrays,
        /// reference-typed nested objects and list entries are written only when present. No length
        /// prefix is written for the message itself.
        /// </summary>
        public static void Serialize(Stream stream, SClash instance)
        {
            // The property is read once into a local, so the conversion runs once and both the
            // null check and the write use the same array.
            var guid = instance.guid;
            if (guid != null)
            {
                // Key 10 is field 1 with wire type 2; the bytes are written with their length in
                // front so that ReadBytes can find their end.
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, guid);
            }

            // FoundAt is always written. A default DateTime writes key 16 and a zero varint, which
            // reads back as ticks 0, i.e. DateTime.MinValue.
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.FoundAt.Ticks);
            // A null Name is left out entirely, while an empty string is written as key 26 with
            // length 0. An omitted Name leaves the target's Name unchanged when read, whereas the
            // empty one sets it to "".
            if (instance.Name != null)
            {
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Name);
            }

            var group_guid = instance.Group_guid;
            if (group_guid != null)
            {
                stream.WriteByte(34);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, group_guid);
            }

            var singleIssue_guid = instance.SingleIssue_guid;
            if (singleIssue_guid != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, singleIssue_guid);
            }

            // state and Number are cast to ulong for the varint writer. A value of 0 costs one
            // byte and any negative value costs ten.
            stream.WriteByte(48);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.state);
            stream.WriteByte(56);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Number);
            if (instance.ApprovedBy != null)
            {
                stream.WriteByte(66);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ApprovedBy);
            }

            // ApprovedAt is written even when nothing set it, and then reads back as ticks 0.
            stream.WriteByte(72);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ApprovedAt.Ticks);
            // Each fixed64 id costs its key byte plus eight bytes, 54 bytes for all six, whether
            // or not the ids are zero.
            stream.WriteByte(81);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.sceneBindUniqueIdA);
            stream.WriteByte(89);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.firstObjectA_evvirel_id);
            stream.WriteByte(97);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.geometryA_evvirel_id);
            stream.WriteByte(105);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.sceneBindUniqueIdB);
            stream.WriteByte(113);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.firstObjectB_evvirel_id);
            stream.WriteByte(121);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.geometryB_evvirel_id);
            // Fields from 16 up need a two-byte key varint. The bytes 130, 1 decode as 2 + 1 * 128
            // = 130 = 16 * 8 + 2, i.e. field 16 with wire type 2, which is Center. Center is
            // always written, even when it holds only defaults.
            stream.Write(new byte[] { 130, 1 }, 0, 2);
            // A nested message's length has to come before its body. The body is therefore
            // serialized into a pooled temporary stream first, measured, and then prefixed and
            // copied out. The using block returns the stream to the pool.
            using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SCenter.Serialize(ms2, instance.Center);
                // The length is cast to uint to match the 32-bit varint the readers expect; a
                // 23-byte body, for example, is written as the single byte 23 followed by the 23
                // bytes.
                uint Center_length = (uint) ms2.Length;
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Center_length);
                ms2.WriteTo(stream);
            }

            var box = instance.Box;
            if (box != null)
            {
                // The bytes 138, 1 decode to 138 = 17 * 8 + 2, field 17 for Box, written only when
                // Box is not null.
                stream.Write(new byte[] { 138, 1 }, 0, 2);
                using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SBox.Serialize(ms2, box);
                    uint box_length = (uint) ms2.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, box_length);
                    ms2.WriteTo(stream);
                }
            }

            var camera = instance.Camera;
            if (camera != null)
            {
                // The bytes 146, 1 give 146 = 18 * 8 + 2, field 18 for Camera.
                stream.Write(new byte[] { 146, 1 }, 0, 2);
                using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SCamera.Serialize(ms2, camera);
                    uint camera_length = (uint) ms2.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, camera_length);
                    ms2.WriteTo(stream);
                }
            }

            if (instance.Level != null)
            {
                // The keys 154, 162, 170, 178 and 186, each followed by 1, are fields 19 to 23
                // with wire type 2, the five location strings. Each one is skipped when null.
                stream.Write(new byte[] { 154, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Level);
            }

            if (instance.Room != null)
            {
                stream.Write(new byte[] { 162, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Room);
            }

            if (instance.Zone != null)
            {
                stream.Write(new byte[] { 170, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Zone);
            }

            if (instance.Area != null)
            {
                stream.Write(new byte[] { 178, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Area);
            }

            if (instance.Space != null)
            {
                stream.Write(new byte[] { 186, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Space);
            }

            var closestGrid = instance.ClosestGrid;
            if (closestGrid != null)
            {
                // The bytes 194, 1 give field 24, ClosestGrid, in the same measured-then-copied
                // form as Box.
                stream.Write(new byte[] { 194, 1 }, 0, 2);
                using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SGrid.Serialize(ms2, closestGrid);
                    uint closestGrid_length = (uint) ms2.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, closestGrid_length);
                    ms2.WriteTo(stream);
                }
            }

            // A null list and an empty list both write nothing. Read into a fresh instance, either
            // one comes back as an empty list because the readers always create the lists.
            if (instance.GridIntersectionsInProximity != null)
                foreach (var item in instance.GridIntersectionsInProximity)
                {
                    // The bytes 202, 1 give field 25. The key is repeated before every entry, and
                    // each entry gets its own pooled stream and length prefix.
                    stream.Write(new byte[] { 202, 1 }, 0, 2);
                    using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SGridPair.Serialize(ms2, item);
                        uint GridIntersectionsInProximity_length = (uint) ms2.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, GridIntersectionsInProximity_length);
                        ms2.WriteTo(stream);
                    }
                }

            if (instance.SrcA != null)
            {
                // The bytes 210, 1 give field 26 for SrcA; below them, 218, 1 gives field 27 for
                // SrcB.
                stream.Write(new byte[] { 210, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.SrcA);
            }

            if (instance.SrcB != null)
            {
                stream.Write(new byte[] { 218, 1 }, 0, 2);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.SrcB);
            }

            if (instance.Contacts != null)
                foreach (var item in instance.Contacts)
                {
                    // The bytes 226, 1 give field 28, written once per contact in list order,
                    // which is the order the readers append them in.
                    stream.Write(new byte[] { 226, 1 }, 0, 2);
                    using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SCenter.Serialize(ms2, item);
                        uint Contacts_length = (uint) ms2.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Contacts_length);
                        ms2.WriteTo(stream);
                    }
                }

            // Field 29 is not used. aabbs goes out as field 30 with the key bytes 242, 1, since
            // 242 = 30 * 8 + 2.
            var aabbs = instance.aabbs;
            if (aabbs != null)
            {
                stream.Write(new byte[] { 242, 1 }, 0, 2);
                using (var ms2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SClashAABBs.Serialize(ms2, aabbs);
                    uint aabbs_length = (uint) ms2.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, aabbs_length);
                    ms2.WriteTo(stream);
                }
            }
        }

        /// <summary>
        /// The output has no length prefix in front, so these bytes pair with Deserialize(byte[])
        /// or Deserialize(Stream) rather than with DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(SClash instance)
        {
            using var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
            Serialize(stream, instance);
            // ToArray copies the bytes into a new array before the using declaration disposes the
            // stream at the end of the method and hands it back to the pool.
            return stream.ToArray();
        }
    }
}
