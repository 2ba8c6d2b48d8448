/*
 * Reads and writes Protocol Buffers messages by hand for three types: a grouping struct that holds
 * repeated grouping items and name-format items, its nested item struct with a type code and four
 * sub-messages, and a date offset class with a unit code and a value. Each type has three read
 * modes that share one loop: read to the end of the stream, read a varint length prefix and stop
 * after that many bytes, or stop after a length the caller gives. In the loop, a one-byte key
 * picks the field. Known keys call the matching nested reader, and unknown keys are decoded and
 * skipped. Writers emit each key as a single byte, and they write each nested message into a
 * pooled temporary stream first so that its length can be written before its bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace Evvirel.Clashes{
    /// <summary>
    /// Test grouping version.
    /// </summary>
    public struct SClashesTestGrouping
    {
        /// <summary>
        /// Repeated field 1, where each element travels as its own length-delimited message.
        /// Readers create the list when it is null and then append to it, so reading into an
        /// instance that already holds items keeps those items.
        /// </summary>
        public List<Item> Items;
        /// <summary>
        /// Repeated field 2, handled like Items. Elements are appended in the order they appear on
        /// the wire.
        /// </summary>
        public List<SClashesNameFormatItem> NameFormat;


        /// <summary>
        /// Starts from a default struct whose lists are null. The ref overload creates them, so the
        /// result has non-null lists even when the stream is empty.
        /// </summary>
        public static SClashesTestGrouping Deserialize(Stream stream)
        {
            SClashesTestGrouping instance = new SClashesTestGrouping ();
            SClashesTestGrouping.Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body. The ref overload shows how the end
        /// of the body is found.
        /// </summary>
        public static SClashesTestGrouping DeserializeLengthDelimited(Stream stream)
        {
            SClashesTestGrouping instance = new SClashesTestGrouping ();
            SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Takes the body length from the caller instead of reading a prefix, for when the length
        /// is already known.
        /// </summary>
        public static SClashesTestGrouping DeserializeLength(Stream stream, int length)
        {
            SClashesTestGrouping instance = new SClashesTestGrouping ();
            SClashesTestGrouping.DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole buffer in a memory stream, so the message must fill the buffer exactly.
        /// Any trailing bytes would be read as more fields.
        /// </summary>
        public static SClashesTestGrouping Deserialize(byte[] buffer)
        {
            var instance = new SClashesTestGrouping ();
            using (var ms = new MemoryStream(buffer))
            {
                SClashesTestGrouping.Deserialize(ms, ref instance);
            }
			return instance;
        }

        /// <summary>
        /// Fills the caller's instance through the ref parameter and also returns a copy of the
        /// struct after reading.
        /// </summary>
        public static SClashesTestGrouping Deserialize(byte[] buffer, ref SClashesTestGrouping instance)
        {
			using (var ms = new MemoryStream(buffer))
            {
				SClashesTestGrouping.Deserialize(ms, ref instance);
			}
			return instance;
        }

        /// <summary>
        /// Reads fields until the stream ends, so the message must run to the end of the stream.
        /// Because the struct is passed by ref, the list creation and appends are visible to the
        /// caller.
        /// </summary>
        public static SClashesTestGrouping Deserialize(Stream stream, ref SClashesTestGrouping instance)
        {
			// Lists are created inside the reader rather than in the wrappers, so a caller who
			// passes a default struct by ref also gets lists it can use.
			if (instance.Items == null)
				instance.Items = new List<SClashesTestGrouping.Item>();
			if (instance.NameFormat == null)
				instance.NameFormat = new List<SClashesNameFormatItem>();
			while (true)
            {
                // A key is a varint of the field number shifted left three bits, plus the wire
                // type. Every known key here fits in one byte, so the fast path compares the raw
                // byte.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    // In this mode, end of stream is the normal end of a message, not an error. An
                    // empty stream yields an instance with two empty lists.
                    break;
                }

                switch (keyByte)
                {
                    // 10 is field 1 with wire type 2 (length-delimited), which is one Items
                    // element carrying its own length prefix.
                    case 10:
                        instance.Items.Add(Item.DeserializeLengthDelimited(stream));
                        continue;
                    // 18 is field 2 with wire type 2, which is one NameFormat element.
                    case 18:
                        instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                    {
                        // Any other byte may be the first byte of a multi-byte key, so the parser
                        // reads the rest of the varint before the field number is known.
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                // Field number 0 is never valid in Protocol Buffers, so it signals
                                // a misaligned or corrupt stream rather than an unknown field.
                                if (key.Field == 0u)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                // Unknown fields are skipped according to their wire type, which
                                // lets data that carries extra fields still be read.
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }
            }
            // Returns a copy of the filled struct; the caller's ref variable already holds the
            // same values.
            return instance;
        }

        /// <summary>
        /// Needs a stream whose Position can be read, because the end is tracked by position rather
        /// than by the stream running out.
        /// </summary>
        public static SClashesTestGrouping DeserializeLengthDelimited(Stream stream, ref SClashesTestGrouping instance)
        {
			// Same list setup as the read-to-end overload, so a default struct passed by ref comes
			// back with usable lists.
			if (instance.Items == null)
				instance.Items = new List<SClashesTestGrouping.Item>();
			if (instance.NameFormat == null)
				instance.NameFormat = new List<SClashesNameFormatItem>();
			// The prefix counts only body bytes, so the end is the position after the prefix plus
			// that count. For example, if the prefix is 5 and Position is 12 once it has been
			// read, reading stops at 17.
			long length = (long) ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // Reaching the limit exactly ends the message. Going past it means a nested field
                // claimed more bytes than the body holds, and that throws.
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Unlike the read-to-end mode, running out of data before the limit means the
                // message is truncated, so it throws.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.Items.Add(Item.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                    {
                        // A key that spans several bytes belongs to field number 16 or higher. No
                        // known field is that large, so such keys fall through to the field-zero
                        // check and skipping.
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Uses the same bounded loop as the length-delimited reader, but no prefix is read and the
        /// limit is the current position plus the given length. A length of 0 returns at once with
        /// empty lists.
        /// </summary>
        public static SClashesTestGrouping DeserializeLength(Stream stream, int length, ref SClashesTestGrouping instance)
        {
			if (instance.Items == null)
				instance.Items = new List<SClashesTestGrouping.Item>();
			if (instance.NameFormat == null)
				instance.NameFormat = new List<SClashesNameFormatItem>();
			long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.Items.Add(Item.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                    {
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes every Items element before every NameFormat element, while the readers accept the
        /// two interleaved in any order. Null or empty lists write nothing, and reading such output
        /// back gives empty lists, not null ones.
        /// </summary>
        public static void Serialize(Stream stream, SClashesTestGrouping instance)
        {
            if (instance.Items != null)
            {
                foreach (var element in instance.Items)
                {
                    //Key for Items
                    stream.WriteByte(0x0a);
                    // The element goes to a pooled stream first because its varint length prefix
                    // must come before its bytes, and the length is unknown until the element has
                    // been written.
                    using (var msItems = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        // serialize
                        Item.Serialize(msItems, element);
                        // get length
                        uint msItemsLen = (uint)msItems.Length;
                        // write length to stream
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msItemsLen); 
                        // write stream to stream
                        msItems.WriteTo(stream); 
                    }
                }
            }

            // Uses the same key, length and body pattern, with key byte 0x12 (field 2, wire type
            // 2).
            if (instance.NameFormat != null)
            {
                foreach (var element in instance.NameFormat)
                {
                    //Key for NameFormat
                    stream.WriteByte(0x12);
                    using (var msNameFormat = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        // serialize
                        SClashesNameFormatItem.Serialize(msNameFormat, element);
                        // get length
                        uint msNameFormatLen = (uint) msNameFormat.Length;
                        // write length to stream
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msNameFormatLen); 
                        // write stream to stream
                        msNameFormat.WriteTo(stream); 
                    }
                }
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and returns ToArray, which is a new array, so the pooled
        /// stream can be disposed and reused.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestGrouping instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The values are set explicitly, so reordering the members would not change the number
        /// each name maps to.
        /// </summary>
        public enum NameFormatKeys
        {
            Text = 0,
            SelectionElementA = 1,
            SelectionElementB = 2,
            SelectionGeometryA = 3,
            SelectionGeometryB = 4,
            SelectionLevel = 5,
            SelectionGrid = 6,
            SelectionRoom = 7,
            SelectionZone = 8,
            SelectionArea = 9,
            SelectionSpace = 10,
            PropertyElementA = 11,
            PropertyElementB = 12,
            PropertyGeometryA = 13,
            PropertyGeometryB = 14,
        }       

        /// <summary>
        /// The values are implicit, from 0 for Selection to 10 for GroupAllTogether. Inserting or
        /// reordering members shifts the numbers of every member after the change.
        /// </summary>
        public enum TypeEnum
        {
            Selection,
            Level,
            Grid,
            Room,
            Zone,
            Area,
            Space,
            Proximity,
            ChainedProximity,
            Property,
            GroupAllTogether,
        }

        /// <summary>
        /// Nested message with a varint type code at field 1 and four sub-messages at fields 2 to
        /// 5. All four are written on every serialize, whatever the type code is.
        /// </summary>
        public struct Item
        {
            /// <summary>
            /// Stored as an int but carried on the wire as a 64-bit varint. Serializing casts it to
            /// ulong, so -1 becomes 0xFFFFFFFFFFFFFFFF (ten bytes), and the reader's cast back to
            /// int keeps the low 32 bits, which gives -1 again.
            /// </summary>
            public int Type { readonly get; set; }
            public SGroupingBySelection Selection;
            public SGroupingByProximity Proximity;
            public SGroupingByChainedProximity ChainedProximity;
            public SGroupingByProperty Property;


            public static Item Deserialize(Stream stream)
            {
                Item instance = new Item ();
                Item.Deserialize(stream, ref instance);
                return instance;
            }

            public static Item DeserializeLengthDelimited(Stream stream)
            {
                Item instance = new Item ();
                Item.DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            public static Item DeserializeLength(Stream stream, int length)
            {
                Item instance = new Item ();
                Item.DeserializeLength(stream, length, ref instance);
                return instance;
            }

            public static Item Deserialize(byte[] buffer)
            {
                var instance = new Item ();
                using (var ms = new MemoryStream(buffer))
                {
                    Item.Deserialize(ms, ref instance);
                }
			    return instance;
            }

            public static Item Deserialize(byte[] buffer, ref Item instance)
            {
			    using (var ms = new MemoryStream(buffer))
                {
				    Item.Deserialize(ms, ref instance);
			    }
			    return instance;
            }

            /// <summary>
            /// Nothing needs to be created first, because the fields are one value and four
            /// structs. Any field that is absent from the stream keeps whatever value the instance
            /// already had.
            /// </summary>
            public static Item Deserialize(Stream stream, ref Item instance)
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
                        // 8 is field 1 with wire type 0 (varint).
                        case 8:
                            instance.Type = (int) ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            // 18, 26, 34 and 42 are fields 2 to 5 with wire type 2. Each
                            // sub-message is read through a ref to its field, so the nested reader
                            // writes into the struct held in this instance rather than into a
                            // copy.
                            SGroupingBySelection.DeserializeLengthDelimited(stream, ref instance.Selection);
                            continue;
                        case 26:
                            SGroupingByProximity.DeserializeLengthDelimited(stream, ref instance.Proximity);
                            continue;
                        case 34:
                            SGroupingByChainedProximity.DeserializeLengthDelimited(stream, ref instance.ChainedProximity);
                            continue;
                        case 42:
                            SGroupingByProperty.DeserializeLengthDelimited(stream, ref instance.Property);
                            continue;
                        default:
                        {
                            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0u)
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                        }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Reads the varint byte count first, then stops when Position reaches the end it
            /// marks. Overshooting the end, or an early end of stream, throws.
            /// </summary>
            public static Item DeserializeLengthDelimited(Stream stream, ref Item instance)
            {
                long length = (long) ProtocolParser.ReadUInt32(stream);
                length += stream.Position;
                while (true)
                {
                    if (stream.Position >= length)
                    {
                        if (stream.Position == length)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.Type = (int) ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            SGroupingBySelection.DeserializeLengthDelimited(stream, ref instance.Selection);
                            continue;
                        case 26:
                            SGroupingByProximity.DeserializeLengthDelimited(stream, ref instance.Proximity);
                            continue;
                        case 34:
                            SGroupingByChainedProximity.DeserializeLengthDelimited(stream, ref instance.ChainedProximity);
                            continue;
                        case 42:
                            SGroupingByProperty.DeserializeLengthDelimited(stream, ref instance.Property);
                            continue;
                        default:
                        {
                            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0u)
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                        }
                    }
                }

                return instance;
            }

            public static Item DeserializeLength(Stream stream, int length, ref Item instance)
            {
                // Unlike the grouping readers, nothing is initialized first, so a zero length
                // returns the instance unchanged.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.Type = (int) ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            SGroupingBySelection.DeserializeLengthDelimited(stream, ref instance.Selection);
                            continue;
                        case 26:
                            SGroupingByProximity.DeserializeLengthDelimited(stream, ref instance.Proximity);
                            continue;
                        case 34:
                            SGroupingByChainedProximity.DeserializeLengthDelimited(stream, ref instance.ChainedProximity);
                            continue;
                        case 42:
                            SGroupingByProperty.DeserializeLengthDelimited(stream, ref instance.Property);
                            continue;
                        default:
                        {
                            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0u)
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                        }
                    }
                }

                return instance;
            }

            /// <summary>
            /// Emits the type code, then all four sub-messages in field order, each as a key byte,
            /// a varint length and a body, even when a sub-message holds only defaults.
            /// </summary>
            public static void Serialize(Stream stream, SClashesTestGrouping.Item instance)
            {
                stream.WriteByte(0x08);
                // The int is widened with a ulong cast; see Type for how negative codes
                // round-trip.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);

                //Key for Selection(message)
                stream.WriteByte(0x12);
                // 0x12 is 18, the key for field 2 length-delimited. The sub-message is buffered in
                // a pooled stream so that its length is known before it is written.
                using (var msSelection = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // serialize
                    SGroupingBySelection.Serialize(msSelection, instance.Selection);
                    // get length
                    uint msSelectionLen = (uint)msSelection.Length;
                    // write length to stream
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msSelectionLen); 
                    // write stream to stream
                    msSelection.WriteTo(stream); 
                }
                //Key for Proximity(message)
                stream.WriteByte(0x1a);
                // 0x1a is 26, the key for field 3, written with the same buffered length-then-body
                // pattern.
                using (var msProximity = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // serialize
                    SGroupingByProximity.Serialize(msProximity, instance.Proximity);
                    // get length
                    uint msProximityLen = (uint)msProximity.Length;
                    // write length to stream
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msProximityLen); 
                    // write stream to stream
                    msProximity.WriteTo(stream); 
                }
                //Key for ChainedProximity(message)
                stream.WriteByte(0x22);
                // 0x22 is 34, the key for field 4.
                using (var msChainedProximity = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // serialize
                    SGroupingByChainedProximity.Serialize(msChainedProximity, instance.ChainedProximity);
                    // get length
                    uint msChainedProximityLen = (uint)msChainedProximity.Length;
                    // write length to stream
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msChainedProximityLen); 
                    // write stream to stream
                    msChainedProximity.WriteTo(stream); 
                }
                //Key for Property(message)
                stream.WriteByte(0x2a);
                // 0x2a is 42, the key for field 5.
                using (var msProperty = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // serialize
                    SGroupingByProperty.Serialize(msProperty, instance.Property);
                    // get length
                    uint msPropertyLen = (uint)msProperty.Length;
                    // write length to stream
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msPropertyLen); 
                    // write stream to stream
                    msProperty.WriteTo(stream); 
                }
            }

            /// <summary>
            /// Same pattern as the grouping's SerializeToBytes: write to a pooled stream, then
            /// return a fresh array copy.
            /// </summary>
            public static byte[] SerializeToBytes(SClashesTestGrouping.Item instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
    }
    /// <summary>
    /// SDateOffset
    /// </summary>
    public class SDateOffset
    {
        /// <summary>
        /// Varint field 1. It is stored as an int and written through a ulong cast, and readers
        /// store whatever integer arrives without matching it to the Units members.
        /// </summary>
        public int units { get; set; }
        /// <summary>
        /// Varint field 2. A negative value is written as its two's-complement ulong, which takes
        /// ten bytes on the wire, and the reader's cast back to long restores it, so -3 round-trips
        /// as -3.
        /// </summary>
        public long value { get; set; }


        /// <summary>
        /// Because this is a class, the overload that takes an instance fills that object in place;
        /// this overload just supplies a new one.
        /// </summary>
        public static SDateOffset Deserialize(Stream stream)
        {
            SDateOffset instance = new SDateOffset ();
            SDateOffset.Deserialize(stream, instance);
            return instance;
        }

        public static SDateOffset DeserializeLengthDelimited(Stream stream)
        {
            SDateOffset instance = new SDateOffset ();
            SDateOffset.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SDateOffset DeserializeLength(Stream stream, int length)
        {
            SDateOffset instance = new SDateOffset ();
            SDateOffset.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SDateOffset Deserialize(byte[] buffer)
        {
            var instance = new SDateOffset ();
            using (var ms = new MemoryStream(buffer))
            {
                SDateOffset.Deserialize(ms, instance);
            }
			return instance;
        }

        /// <summary>
        /// Changes and returns the same object that was passed in.
        /// </summary>
        public static SDateOffset Deserialize(byte[] buffer, SDateOffset instance)
        {
			using (var ms = new MemoryStream(buffer))
            {
				SDateOffset.Deserialize(ms, instance);
			}
			return instance;
        }

        /// <summary>
        /// Reads to the end of the stream. Fields that are not present keep their current values,
        /// so a fresh instance read from an empty stream gives 0 for both.
        /// </summary>
        public static SDateOffset Deserialize(Stream stream, SDateOffset instance)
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
                    // 8 is field 1 (units) and 16 is field 2 (value), both with wire type 0.
                    case 8:
                        instance.units = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        // The ulong is reinterpreted as a long, so a ten-byte varint that encodes
                        // a negative number comes back negative.
                        instance.value = (long) ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                    {
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Uses the same bounded loop as the grouping's length-delimited reader: read the prefix,
        /// then stop at the position after the prefix plus its count.
        /// </summary>
        public static SDateOffset DeserializeLengthDelimited(Stream stream, SDateOffset instance)
        {
			long length = (long) ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.units = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.value = (long) ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                    {
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// The limit comes from the caller, and a zero length leaves the instance untouched.
        /// </summary>
        public static SDateOffset DeserializeLength(Stream stream, int length, SDateOffset instance)
        {
			long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.units = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.value = (long) ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                    {
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0u)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Always writes both fields, even when they are zero, so the output is never empty; it is
        /// at least four bytes, since a key byte and a one-byte varint 0 are written for each
        /// field.
        /// </summary>
        public static void Serialize(Stream stream, SDateOffset instance)
        {
            // 0x08 and 0x10 are the keys for fields 1 and 2 with wire type 0.
            stream.WriteByte(0x08);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
            stream.WriteByte(0x10);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.value);
        }

        /// <summary>
        /// Uses the pooled stream and returns a fresh array, the same way as the other
        /// SerializeToBytes methods.
        /// </summary>
        public static byte[] SerializeToBytes(SDateOffset instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Implicit values from 0 for Days to 2 for Months.
        /// </summary>
        public enum Units
        {
            Days,
            Weeks,
            Months,
        }
    }
}
