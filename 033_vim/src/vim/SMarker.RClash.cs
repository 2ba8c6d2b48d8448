/*
 * Reads and writes clash records in the Protocol Buffers wire format, using the ProtocolParser
 * helpers for varints, fixed 64-bit values, strings and byte arrays. RClashItem is a struct, so
 * its three readers take the target by ref, fill it field by field, and then return a copy of it.
 * RClash is a class whose readers either build a fresh instance or fill one that is passed in.
 * Each RClash entry in its items list is read from its own length-prefixed block inside the outer
 * message. Readers accept fields in any order, keep the last value for scalar and string fields,
 * append for repeated ones, and skip field numbers they don't know.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace vim
{
    public partial class SMarker
    {
        public partial struct RClashItem
        {
            /// <summary>
            /// Wraps the buffer in a MemoryStream and reads until its end, so the array must hold
            /// exactly one unprefixed RClashItem. Fields absent from the buffer keep whatever the
            /// caller's instance already held.
            /// </summary>
            public static RClashItem Deserialize(byte[] buffer, ref RClashItem instance)
            {
                // The using block disposes the stream once reading ends, including when a field
                // fails to parse and an exception leaves the method.
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                // Returns a copy of the struct after the ref variable has been filled, so the
                // caller sees the same values through both the variable and the return value.
                return instance;
            }

            /// <summary>
            /// Reads keys until ReadByte reports end of stream, so this overload suits a stream
            /// holding one message and nothing after it. Any trailing bytes would be taken as more
            /// fields of the same item.
            /// </summary>
            public static RClashItem Deserialize(Stream stream, ref RClashItem instance)
            {
                // The two repeated-field lists are created only when null. Lists already present
                // are kept, so reading into a used instance appends to its old entries instead of
                // replacing them.
                if(instance.GridIntersectionsInProximity == null)
                    instance.GridIntersectionsInProximity = new List<SGridPair>();
                if(instance.Contacts == null)
                    instance.Contacts = new List<Evvirel.Clashes.SCenter>();
                while (true)
                {
                    // Each protobuf key is the field number shifted left three bits, OR'd with the
                    // wire type. Fields 1 to 15 fit in one byte, which is why they can be matched
                    // directly here without decoding a varint first.
                    int keyByte = stream.ReadByte();
                    // -1 marks the end of the stream, which is the only normal way out of this
                    // loop.
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2 = 10.
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 16:
                            // 16 is field 2 with wire type 0 (varint), and the varint holds
                            // DateTime ticks. The DateTime(long) constructor gives Kind
                            // Unspecified and throws ArgumentOutOfRangeException when the decoded
                            // value exceeds DateTime.MaxValue.Ticks.
                            instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 26:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            // A negative long travels as its two's-complement ulong, so the cast
                            // back restores the sign. For example, -1 is stored as the ten-byte
                            // varint of 0xFFFFFFFFFFFFFFFF.
                            instance.state = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 50:
                            instance.ApprovedBy = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 65:
                            // 65 is field 8 with wire type 1 (fixed 64-bit): (8 << 3) | 1 = 65.
                            // The value always takes eight bytes, however small it is.
                            instance.sceneBindUniqueIdA = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 73:
                            instance.firstObjectA_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 81:
                            instance.geometryA_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 89:
                            instance.sceneBindUniqueIdB = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 97:
                            instance.firstObjectB_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 105:
                            instance.geometryB_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 114:
                            // 114 is field 14, length-delimited. The center field is passed by
                            // ref, so the nested reader fills this item's existing center in place
                            // and does not return a separate value.
                            Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
                            continue;
                        case 122:
                            // 122 is (15 << 3) | 2, the highest field number that still fits a
                            // single-byte key.
                            instance.Level = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            // Any other byte starts either a multi-byte key or a field 1 to 15
                            // with a wire type not listed above. ReadKey finishes decoding the
                            // key, starting from the byte already read.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    // Field number 0 never occurs in valid protobuf data, so
                                    // reaching it means the reader has lost its place in the
                                    // stream.
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                // Fields 16 and up need two key bytes. Room's key is (16 << 3) | 2
                                // = 130, which is written as the varint bytes 130, 1 and decoded
                                // back to field 16 here.
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Room = ProtocolParser.ReadString(stream);
                                    continue;
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Zone = ProtocolParser.ReadString(stream);
                                    continue;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Area = ProtocolParser.ReadString(stream);
                                    continue;
                                case 19:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Space = ProtocolParser.ReadString(stream);
                                    continue;
                                case 20:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    // ClosestGrid is a reference. When it is absent a new SGrid is
                                    // built; otherwise the nested reader fills the existing
                                    // object, so an SGrid the caller already attached is reused.
                                    if (instance.ClosestGrid == null)
                                        instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
                                    else
                                        SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                    continue;
                                // Repeated field: each occurrence adds one SGridPair, so the list
                                // order follows the order of the entries in the stream.
                                case 21:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
                                    continue;
                                case 22:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.SrcA = ProtocolParser.ReadString(stream);
                                    continue;
                                case 23:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.SrcB = ProtocolParser.ReadString(stream);
                                    continue;
                                // Each field 24 entry appends one contact, so two entries in the
                                // stream yield two list items.
                                case 24:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
                                    continue;
                                default:
                                    // Unknown field numbers are skipped according to their wire
                                    // type, so data carrying extra fields still reads.
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Reads a varint length prefix, then reads fields only up to that many bytes further
            /// on. This lets an item sit inside a larger message, as the RClash readers use it for
            /// each entry of items.
            /// </summary>
            public static RClashItem DeserializeLengthDelimited(Stream stream, ref RClashItem instance)
            {
                if (instance.GridIntersectionsInProximity == null)
                    instance.GridIntersectionsInProximity = new List<SGridPair>();
                if (instance.Contacts == null)
                    instance.Contacts = new List<Evvirel.Clashes.SCenter>();
                // The end offset is absolute, computed from Position, so the stream must support
                // reading Position; non-seekable streams throw NotSupportedException there.
                long num = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position + num;
                while (true)
                {
                    // The loop ends only when the reader lands exactly on the end offset. If a
                    // field overruns it, the prefix and the content disagree, so the method throws
                    // instead of reading on into the next message's bytes.
                    if (stream.Position >= position)
                    {
                        if (stream.Position == position)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    // Inside a declared length, running out of bytes means the data is truncated.
                    // This differs from the unprefixed reader, where end of stream ends the
                    // message normally.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 16:
                            instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 26:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            instance.state = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 50:
                            instance.ApprovedBy = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 65:
                            instance.sceneBindUniqueIdA = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 73:
                            instance.firstObjectA_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 81:
                            instance.geometryA_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 89:
                            // 89 is (11 << 3) | 1, another fixed 64-bit field read as eight raw
                            // bytes.
                            instance.sceneBindUniqueIdB = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 97:
                            instance.firstObjectB_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 105:
                            instance.geometryB_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 114:
                            // The center's own length prefix and body are consumed inside this
                            // item's byte range, so they count toward the limit checked at the top
                            // of the loop.
                            Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
                            continue;
                        case 122:
                            instance.Level = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Room = ProtocolParser.ReadString(stream);
                                    continue;
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Zone = ProtocolParser.ReadString(stream);
                                    continue;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Area = ProtocolParser.ReadString(stream);
                                    continue;
                                case 19:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Space = ProtocolParser.ReadString(stream);
                                    continue;
                                case 20:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    // Nested grid bytes also advance Position; the next pass of
                                    // the loop checks them against this item's end offset.
                                    if (instance.ClosestGrid == null)
                                        instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
                                    else
                                        SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                    continue;
                                case 21:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
                                    continue;
                                case 22:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.SrcA = ProtocolParser.ReadString(stream);
                                    continue;
                                case 23:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.SrcB = ProtocolParser.ReadString(stream);
                                    continue;
                                case 24:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
                                    continue;
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Same reader as the length-delimited one, but the caller supplies the byte count
            /// instead of it being read from the stream.
            /// </summary>
            public static RClashItem DeserializeLength(Stream stream, int length, ref RClashItem instance)
            {
                if (instance.GridIntersectionsInProximity == null)
                    instance.GridIntersectionsInProximity = new List<SGridPair>();
                if (instance.Contacts == null)
                    instance.Contacts = new List<Evvirel.Clashes.SCenter>();
                // With length 0 the loop exits on its first check, and only the list creation
                // above takes effect. A negative length puts the end offset behind Position, which
                // throws "Read past max limit".
                long position = stream.Position + (long)length;
                while (true)
                {
                    if (stream.Position >= position)
                    {
                        if (stream.Position == position)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    // End of stream before the supplied length is used up throws, because the
                    // message is incomplete.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 16:
                            instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 26:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            instance.state = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 50:
                            instance.ApprovedBy = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 65:
                            instance.sceneBindUniqueIdA = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 73:
                            instance.firstObjectA_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 81:
                            instance.geometryA_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 89:
                            instance.sceneBindUniqueIdB = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 97:
                            instance.firstObjectB_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 105:
                            instance.geometryB_evvirel_id = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 114:
                            Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
                            continue;
                        case 122:
                            instance.Level = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Room = ProtocolParser.ReadString(stream);
                                    continue;
                                case 17:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Zone = ProtocolParser.ReadString(stream);
                                    continue;
                                case 18:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Area = ProtocolParser.ReadString(stream);
                                    continue;
                                case 19:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Space = ProtocolParser.ReadString(stream);
                                    continue;
                                case 20:
                                    if (key.WireType != Wire.LengthDelimited)
                                        continue;
                                    // Behaves as in the other readers: a new SGrid when none is
                                    // attached, otherwise the existing one is filled.
                                    if (instance.ClosestGrid == null)
                                        instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
                                    else
                                        SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                    continue;
                                case 21:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
                                    continue;
                                case 22:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.SrcA = ProtocolParser.ReadString(stream);
                                    continue;
                                case 23:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.SrcB = ProtocolParser.ReadString(stream);
                                    continue;
                                case 24:
                                    if (key.WireType == Wire.LengthDelimited)
                                        instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
                                    continue;
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Writes fields in ascending field-number order. The guid bytes, the strings and
            /// ClosestGrid are written only when non-null. FoundAt, state, Number, ApprovedAt, the
            /// six 64-bit ids and center are always written, even at default values, so a round
            /// trip always produces those keys.
            /// </summary>
            public static void Serialize(Stream stream, RClashItem instance)
            {
                byte[] guid = instance.guid;
                if (guid != null)
                {
                    // Key byte 10 is followed by a length prefix and the raw bytes, both written
                    // by WriteBytes.
                    stream.WriteByte((byte)10);
                    ProtocolParser.WriteBytes(stream, guid);
                }
                stream.WriteByte((byte)16);
                // Only the ticks are stored, so the reader's new DateTime(ticks) does not bring
                // back the original DateTime.Kind.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.FoundAt.Ticks);
                if (instance.Name != null)
                {
                    stream.WriteByte((byte)26);
                    ProtocolParser.WriteString(stream, instance.Name);
                }
                stream.WriteByte((byte)32);
                // 32 is (4 << 3) | 0, a varint; a negative state is cast to ulong and written as a
                // ten-byte varint.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
                stream.WriteByte((byte)40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
                if (instance.ApprovedBy != null)
                {
                    stream.WriteByte((byte)50);
                    ProtocolParser.WriteString(stream, instance.ApprovedBy);
                }
                stream.WriteByte((byte)56);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);
                // Each fixed 64-bit field costs its one-byte key plus eight bytes, so the six ids
                // take 6 × 9 = 54 bytes.
                stream.WriteByte((byte)65);
                ProtocolParser.WriteFixed64(stream, instance.sceneBindUniqueIdA);
                stream.WriteByte((byte)73);
                ProtocolParser.WriteFixed64(stream, instance.firstObjectA_evvirel_id);
                stream.WriteByte((byte)81);
                ProtocolParser.WriteFixed64(stream, instance.geometryA_evvirel_id);
                stream.WriteByte((byte)89);
                ProtocolParser.WriteFixed64(stream, instance.sceneBindUniqueIdB);
                stream.WriteByte((byte)97);
                ProtocolParser.WriteFixed64(stream, instance.firstObjectB_evvirel_id);
                stream.WriteByte((byte)105);
                ProtocolParser.WriteFixed64(stream, instance.geometryB_evvirel_id);
                // The key comes first. The body goes into a pooled buffer because its length
                // prefix must precede it and is not known until the body has been serialized.
                stream.WriteByte((byte)114);
                using (RecyclableMemoryStream memStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Evvirel.Clashes.SCenter.Serialize(memStream, instance.center);
                    // The length is written as a 32-bit varint, matching the ReadUInt32 that the
                    // readers use for nested prefixes.
                    uint num = (uint)memStream.Length;
                    ProtocolParser.WriteUInt32(stream, num);
                    // WriteTo copies the buffered body into the target stream; disposing the using
                    // block then returns the buffer to the pool.
                    memStream.WriteTo(stream);
                }
                if (instance.Level != null)
                {
                    stream.WriteByte((byte)122);
                    ProtocolParser.WriteString(stream, instance.Level);
                }
                if (instance.Room != null)
                {
                    // 130, 1 is the two-byte varint of 130 = (16 << 3) | 2, the length-delimited
                    // key for field 16.
                    stream.Write(new byte[2] { (byte)130, (byte)1 }, 0, 2);
                    ProtocolParser.WriteString(stream, instance.Room);
                }
                if (instance.Zone != null)
                {
                    // Each following field adds 8 to the first key byte while the second stays 1:
                    // 138 for 17, 146 for 18, 154 for 19, and so on up to 194 for 24.
                    stream.Write(new byte[2] { (byte)138, (byte)1 }, 0, 2);
                    ProtocolParser.WriteString(stream, instance.Zone);
                }
                if (instance.Area != null)
                {
                    stream.Write(new byte[2] { (byte)146, (byte)1 }, 0, 2);
                    ProtocolParser.WriteString(stream, instance.Area);
                }
                if (instance.Space != null)
                {
                    stream.Write(new byte[2] { (byte)154, (byte)1 }, 0, 2);
                    ProtocolParser.WriteString(stream, instance.Space);
                }
                // When ClosestGrid is null, no key is written, so the reader leaves that reference
                // as it was.
                SGrid closestGrid = instance.ClosestGrid;
                if (closestGrid != null)
                {
                    // 162, 1 encodes (20 << 3) | 2, the key for field 20.
                    stream.Write(new byte[2] { (byte)162, (byte)1 }, 0, 2);
                    using (RecyclableMemoryStream memStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SGrid.Serialize(memStream, closestGrid);
                        uint num = (uint)memStream.Length;
                        ProtocolParser.WriteUInt32(stream, num);
                        memStream.WriteTo(stream);
                    }
                }
                if (instance.GridIntersectionsInProximity != null)
                {
                    // Each list entry gets its own key and length-prefixed block, which is the
                    // repeated layout the reader's field-21 case appends from. An empty list
                    // writes nothing.
                    foreach (SGridPair gridIntersectionsInProximity in instance.GridIntersectionsInProximity)
                    {
                        stream.Write(new byte[2] { (byte)170, (byte)1 }, 0, 2);
                        // A fresh pooled stream for each entry keeps each length prefix limited to
                        // that single entry.
                        using (RecyclableMemoryStream memStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                        {
                            SGridPair.Serialize(memStream, gridIntersectionsInProximity);
                            uint num = (uint)memStream.Length;
                            ProtocolParser.WriteUInt32(stream, num);
                            memStream.WriteTo(stream);
                        }
                    }
                }
                if (instance.SrcA != null)
                {
                    stream.Write(new byte[2] { (byte)178, (byte)1 }, 0, 2);
                    ProtocolParser.WriteString(stream, instance.SrcA);
                }
                if (instance.SrcB != null)
                {
                    stream.Write(new byte[2] { (byte)186, (byte)1 }, 0, 2);
                    ProtocolParser.WriteString(stream, instance.SrcB);
                }
                // Contacts follow the same one-block-per-entry layout under key bytes 194, 1
                // (field 24).
                if (instance.Contacts != null)
                {
                    foreach (Evvirel.Clashes.SCenter contact in instance.Contacts)
                    {
                        stream.Write(new byte[2] { (byte)194, (byte)1 }, 0, 2);
                        using (RecyclableMemoryStream memStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                        {
                            Evvirel.Clashes.SCenter.Serialize(memStream, contact);
                            uint num = (uint)memStream.Length;
                            ProtocolParser.WriteUInt32(stream, num);
                            memStream.WriteTo(stream);
                        }
                    }
                }
            }

            /// <summary>
            /// Serializes into a pooled stream and copies it out with no outer length prefix, so
            /// the result is what the byte-array Deserialize overload expects.
            /// </summary>
            public static byte[] SerializeToBytes(RClashItem instance)
            {
                using (RecyclableMemoryStream memStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(memStream, instance);
                    // ToArray makes the copy before the using block returns the pooled buffer, so
                    // the returned array stays valid afterwards.
                    return memStream.ToArray();
                }
            }
        }

        public partial class RClash
        {
            /// <summary>
            /// Filled from field 7 entries by the readers, which create the list when it is null
            /// and otherwise append to it.
            /// </summary>
            public List<RClashItem> items;
            public string Name { get; set; }
            public long state { get; set; }
            public long Number { get; set; }
            public string test { get; set; }
            public int ColorSelectionA { get; set; }
            public int ColorSelectionB { get; set; }
            public int ColorResolvedIgnored { get; set; }
            /// <summary>
            /// GUID is the only storage for the identifier. The guid property below has no field of
            /// its own and converts through toBytes and fromBytes on every get and set.
            /// </summary>
            public Guid GUID;
            public byte[] guid
            {
                get { return toBytes(GUID); }
                set { GUID = fromBytes(value); }
            }
            /// <summary>
            /// testGUID stores the value behind test_guid in the same way GUID stores the value
            /// behind guid.
            /// </summary>
            public Guid testGUID;
            public byte[] test_guid
            {
                get { return toBytes(testGUID); }
                set { testGUID = fromBytes(value); }
            }

            /// <summary>
            /// Each factory builds an empty RClash and passes it to the matching reader, so items
            /// starts as null and that reader creates it.
            /// </summary>
            public static RClash Deserialize(Stream stream)
            {
                var instance = new RClash();
                Deserialize(stream, instance);
                return instance;
            }

            public static RClash DeserializeLengthDelimited(Stream stream)
            {
                var instance = new RClash();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// The caller-supplied length is passed to the reader that takes an explicit byte
            /// count, which stops at exactly that many bytes.
            /// </summary>
            public static RClash DeserializeLength(Stream stream, int length)
            {
                var instance = new RClash();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The whole buffer is treated as one unprefixed RClash message.
            /// </summary>
            public static RClash Deserialize(byte[] buffer)
            {
                var instance = new RClash();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills the caller's instance, so fields missing from the buffer keep their old values
            /// and items are appended to any list it already has.
            /// </summary>
            public static RClash Deserialize(byte[] buffer, RClash instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads until end of stream. All ten known fields are numbered 1 to 10, so each has a
            /// single-byte key of (field &lt;&lt; 3) | wire type.
            /// </summary>
            public static RClash Deserialize(Stream stream, RClash instance)
            {
                if(instance.items == null)
                    instance.items = new List<RClashItem>();
                while(true)
                {
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1)
                        break;
                    switch(keyByte)
                    {
                        case 10:
                            // Assigning guid goes through the property, so the bytes are converted
                            // into GUID immediately.
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 18:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        case 24:
                            instance.state = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            instance.test = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            // Assigning test_guid likewise converts the bytes into testGUID at
                            // once.
                            instance.test_guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 58:
                            // 58 is (7 << 3) | 2. Each entry carries its own length prefix, so
                            // RClashItem's length-delimited reader stops exactly at the entry's
                            // end and the outer loop resumes at the next key.
                            instance.items.Add(RClashItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 64:
                            // 64 is (8 << 3) | 0. The value is read as a 64-bit varint and then
                            // narrowed to int.
                            instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 72:
                            instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 80:
                            instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            // No known field needs a two-byte key, so every decoded key other than
                            // field 0 is skipped. This includes a known field number that arrives
                            // with a wire type not matched above.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field)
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
            /// The length-prefixed form reads a 32-bit varint length, then stops exactly at the
            /// resulting end offset, throwing if it is overrun or if the stream ends first.
            /// </summary>
            public static RClash DeserializeLengthDelimited(Stream stream, RClash instance)
            {
                if(instance.items == null)
                    instance.items = new List<RClashItem>();
                long num = (long)ProtocolParser.ReadUInt32(stream);
                // Each nested item's reader moves Position forward by its own prefixed length, so
                // this end offset bounds the combined progress of the whole message.
                long position = stream.Position + num;
                while(true)
                {
                    if(stream.Position >= position)
                    {
                        if(stream.Position == position)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1)
                        throw new EndOfStreamException();
                    switch(keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 18:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        case 24:
                            instance.state = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.Number = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            instance.test = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.test_guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 58:
                            // Items read here are appended in stream order, just as in the
                            // unprefixed reader.
                            instance.items.Add(RClashItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 64:
                            instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 72:
                            instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 80:
                            instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                // Returns the same instance that was passed in, now filled.
                return instance;
            }
        }
    }
}
