/*
 * Four message types are read from and written to the protocol buffers wire format by hand, each
 * with the same set of static members. For each type, the convenience overloads create an instance
 * or wrap a byte array in a MemoryStream, then pass it to one of three core readers. One core
 * reader stops at end of stream, one at a length read from a varint prefix, and one at a length
 * the caller supplies. Serialize writes the known fields in ascending field order, and
 * SerializeToBytes collects that output into an array. Two of the types hold lists of
 * ItemLocation, which are nested as length-delimited submessages through ItemLocation's own
 * DeserializeLengthDelimited and Serialize. The two bounded readers use stream.Position, so they
 * need a stream that reports its position.
 */
using System.Collections.Generic;
using System.IO;
using System.Buffers;
using ralveto;
using Microsoft.IO;
using System;
using System.Linq;
using System.Data;
using System.Xml.Serialization;

using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Wire layout: folder is field 1 (tag byte 10, a length-delimited string) and items is field 2
    /// (tag byte 18, which repeats once per ItemLocation submessage, in list order).
    /// </summary>
    public class CadPartLocation
    {
        public string folder { get; set; }
        public List<ItemLocation> items { get; set; }

        /// <summary>
        /// Computed again by ItemLocation.FilesSize on every read; nothing is cached, so changes to
        /// items show up at once.
        /// </summary>
        public long FilesSize => ItemLocation.FilesSize(items);

        /// <summary>
        /// Both the capacity and the length of the list equal count, and each slot holds its own
        /// new ItemLocation, so callers can fill slots by index. For example, count 3 gives three
        /// distinct default objects. A negative count makes the List constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static CadPartLocation CreateEmpty(string folder, int count = 0)
        {
            var item = new CadPartLocation();
            item.folder = folder;
            item.items = new List<ItemLocation>(count);
            for (int i = 0; i < count; i++)
                item.items.Add(new ItemLocation());
            return item;
        }

        /// <summary>
        /// The null cases are checked first: two nulls are equal, and one null is unequal. After
        /// that, folder is compared with string.Equals, which is an ordinal comparison. Two null
        /// item lists count as equal, but a null list and an empty list do not. Because
        /// deserializing always yields a non-null list, a null list and its round-tripped copy
        /// compare as different.
        /// </summary>
        public static bool IsLocalEquals(CadPartLocation items0, CadPartLocation items1)
        {
            if (items0 == null && items1 != null)
                return false;
            else if (items0 != null && items1 == null)
                return false;
            else if (items0 == null && items1 == null)
                return true;
            else if (!string.Equals(items0.folder, items1.folder))
                return false;
            else if (items0.items == null && items1.items != null)
                return false;
            else if (items0.items != null && items1.items == null)
                return false;
            else if (items0.items == null && items1.items == null)
                return true;
            else if (!(items0.items.Count == items1.items.Count))
                return false;

            // Items are compared pairwise by index, so the same items in a different order are
            // unequal. The first mismatch returns at once.
            int count = items0.items.Count;
            for (int i = 0; i < count; ++i)
                if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// The whole rest of the stream is treated as one message. Reading stops only when the
        /// stream reports its end, so any data after the message is read as more fields.
        /// </summary>
        public static CadPartLocation Deserialize(System.IO.Stream stream)
        {
            CadPartLocation instance = new CadPartLocation();
            CadPartLocation.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body. This is the form Serialize uses for
        /// nested messages.
        /// </summary>
        public static CadPartLocation DeserializeLengthDelimited(System.IO.Stream stream)
        {
            CadPartLocation instance = new CadPartLocation();
            CadPartLocation.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the body length, so no prefix is read from the stream.
        /// </summary>
        public static CadPartLocation DeserializeLength(System.IO.Stream stream, int length)
        {
            CadPartLocation instance = new CadPartLocation();
            CadPartLocation.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The entire buffer is decoded as a single message. A null buffer makes the MemoryStream
        /// constructor throw.
        /// </summary>
        public static CadPartLocation Deserialize(byte[] buffer)
        {
            CadPartLocation instance = new CadPartLocation();
            using (var ms = new MemoryStream(buffer))
                CadPartLocation.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance. Items already in its list are kept, and the decoded items
        /// are appended after them. folder changes only if the buffer contains field 1.
        /// </summary>
        public static CadPartLocation Deserialize(byte[] buffer, CadPartLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                CadPartLocation.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core reader for an unbounded message. It loops one field at a time and returns the same
        /// instance it was given once the stream ends.
        /// </summary>
        public static CadPartLocation Deserialize(System.IO.Stream stream, CadPartLocation instance)
        {
            // Creates the list before any append. This also means a decoded instance never has a
            // null items list, even when the stream holds no field 2.
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            while (true)
            {
                // The first byte of each field key is read directly. A one-byte key covers field
                // numbers 1 to 15, which includes every field handled here.
                int num = stream.ReadByte();
                switch (num)
                {
                    // In this unbounded reader, reaching the end of the stream is the normal way
                    // to finish, not an error.
                    case -1:
                        return instance;
                    // 10 is (1 << 3) | 2, which means field 1 with wire type 2 (length-delimited).
                    // If folder appears more than once, the last value wins.
                    case 10:
                        instance.folder = ProtocolParser.ReadString(stream);
                        continue;
                    // 18 is (2 << 3) | 2. Each occurrence adds one ItemLocation, which reads its
                    // own length prefix and stops at the end of its own bytes.
                    case 18:
                        instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other byte is the start of a key for a field this type does not
                        // handle. The byte already consumed is passed to ReadKey so that it can
                        // finish decoding the key.
                        Key key = ProtocolParser.ReadKey((byte)num, stream);
                        switch (key.Field)
                        {
                            // Field number 0 is never valid in the wire format, so it is treated
                            // as corruption rather than skipped.
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                // Fields with any other number are skipped according to their wire
                                // type, so data that carries extra fields still loads.
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
        }

        /// <summary>
        /// Bounded reader that ends at a length given by a varint prefix. It is the form used for
        /// nested submessages.
        /// </summary>
        public static CadPartLocation DeserializeLengthDelimited(System.IO.Stream stream, CadPartLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            // The prefix is a varint byte count for the body that follows it.
            long num1 = (long)ProtocolParser.ReadUInt32(stream);
            // The absolute end position is computed after the prefix has been read. For example, a
            // prefix of 6 read so that Position is 4 gives an end of 10.
            long num2 = num1 + stream.Position;
            while (true)
            {
                // Fields are read until Position reaches the end, so bytes after the end are left
                // for the caller.
                if (stream.Position < num2)
                {
                    int num3 = stream.ReadByte();
                    switch (num3)
                    {
                        // The stream ended before the declared length was reached, so the input is
                        // truncated and an error is thrown instead of returning a partial
                        // instance.
                        case -1:
                            throw new EndOfStreamException();
                        case 10:
                            instance.folder = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num3, stream);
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
                    break;
            }
            // A field that starts before the end but runs past it is caught here. For example,
            // with an end of 10, a 3-byte string whose content starts at 9 leaves Position at 12.
            if (stream.Position != num2)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited reader, except the caller passes the byte count. A length
        /// of 0 reads nothing and returns the instance with only its list created.
        /// </summary>
        public static CadPartLocation DeserializeLength(System.IO.Stream stream, int length, CadPartLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            // The end is measured from the current position, which must be where the message body
            // starts.
            long num1 = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position < num1)
                {
                    int num2 = stream.ReadByte();
                    switch (num2)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 10:
                            instance.folder = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num2, stream);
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
                    break;
            }
            if (stream.Position != num1)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Fields are written in ascending order. A null folder is left out entirely. A null items
        /// list writes nothing, exactly like an empty list, and it reads back as an empty list.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, CadPartLocation instance)
        {
            if (instance.folder != null)
            {
                // Tag byte for field 1, length-delimited. WriteString then writes the length and
                // the text.
                stream.WriteByte((byte)10);
                ProtocolParser.WriteString(stream, instance.folder);
            }
            if (instance.items != null)
            {
                foreach (ItemLocation geometryLocation in instance.items)
                {
                    // One tag is written for each element, which is how the repeated field is
                    // encoded.
                    stream.WriteByte((byte)18);
                    // The item is serialized into a pooled scratch stream first, because its byte
                    // length has to be written before its bytes.
                    using (var memstream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ItemLocation.Serialize(memstream, geometryLocation);
                        // The length is read from the buffered stream and written as the varint
                        // prefix that DeserializeLengthDelimited expects.
                        uint num = (uint)memstream.Length;
                        ProtocolParser.WriteUInt32(stream, num);
                        // Copies the buffered item bytes to the output right after the prefix.
                        memstream.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes into a pooled stream. ToArray copies the bytes out before the using block
        /// disposes the stream, so the returned array does not depend on the pool.
        /// </summary>
        public static byte[] SerializeToBytes(CadPartLocation instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
namespace vim
{
    /// <summary>
    /// Wire layout: format is field 1 (tag 8, varint), items is field 2 (tag 18, repeated
    /// submessages), and storage is field 3 (tag 26, raw bytes).
    /// </summary>
    public class ViewPointLocation
    {
        /// <summary>
        /// The format property is a plain int rather than this enum, so values outside these two
        /// are stored and round-tripped unchanged.
        /// </summary>
        public enum Format
        {
            UNKNOWN = 0,
            V5 = 1
        }

        public int format { get; set; }
        public List<ItemLocation> items { get; set; }
        public byte[] storage { get; set; }

        /// <summary>
        /// Delegates to ItemLocation.FilesSize with the current list on every read.
        /// </summary>
        public long FilesSize { get => ItemLocation.FilesSize(items); }

        /// <summary>
        /// The null and list-length checks follow the same order as CadPartLocation.IsLocalEquals.
        /// format is never compared. storage is compared through ralveto.Utils.IsEquals, both when
        /// the two lists are null and after the item loop.
        /// </summary>
        public static bool IsLocalEquals(ViewPointLocation items0, ViewPointLocation items1)
        {
            if (items0 == null && items1 != null)
                return false;
            else if (items0 != null && items1 == null)
                return false;
            else if (items0 == null && items1 == null)
                return true;
            else if (items0.items == null && items1.items != null)
                return false;
            else if (items0.items != null && items1.items == null)
                return false;
            else if (items0.items == null && items1.items == null)
                return ralveto.Utils.IsEquals(items0.storage, items1.storage);
            else if (!(items0.items.Count == items1.items.Count))
                return false;

            // Items are compared by index, and the loop stops at the first mismatch.
            int count = items0.items.Count;
            for (int i = 0; i < count; ++i)
                if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]))
                    return false;

            // Reached only when every item matches, so storage decides the result.
            return ralveto.Utils.IsEquals(items0.storage, items1.storage);
        }

        public static ViewPointLocation Deserialize(System.IO.Stream stream)
        {
            ViewPointLocation instance = new ViewPointLocation();
            ViewPointLocation.Deserialize(stream, instance);
            return instance;
        }

        public static ViewPointLocation DeserializeLengthDelimited(System.IO.Stream stream)
        {
            ViewPointLocation instance = new ViewPointLocation();
            ViewPointLocation.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ViewPointLocation DeserializeLength(System.IO.Stream stream, int length)
        {
            ViewPointLocation instance = new ViewPointLocation();
            ViewPointLocation.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ViewPointLocation Deserialize(byte[] buffer)
        {
            ViewPointLocation instance = new ViewPointLocation();
            using (var ms = new MemoryStream(buffer))
                ViewPointLocation.Deserialize(ms, instance);
            return instance;
        }

        public static ViewPointLocation Deserialize(byte[] buffer, ViewPointLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                ViewPointLocation.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core unbounded reader. It ends normally when the stream ends and appends items to any
        /// already in the list.
        /// </summary>
        public static ViewPointLocation Deserialize(System.IO.Stream stream, ViewPointLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            while (true)
            {
                int num = stream.ReadByte();
                switch (num)
                {
                    case -1:
                        return instance;
                    // 8 is (1 << 3) | 0, which means field 1 as a varint. Casting the ulong to int
                    // keeps the low 32 bits, so a negative format written by Serialize reads back
                    // as the same value. For example, -1 is written as 0xFFFFFFFFFFFFFFFF and read
                    // back as -1.
                    case 8:
                        instance.format = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                        continue;
                    // 26 is (3 << 3) | 2. Each occurrence replaces storage rather than adding to
                    // it, so the last one wins.
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        // Passes the consumed first byte to ReadKey so that it can decode the rest
                        // of the key of an unhandled field.
                        Key key = ProtocolParser.ReadKey((byte)num, stream);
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
        }

        /// <summary>
        /// Bounded by a varint length prefix. A -1 read before the end is truncation, and a field
        /// that crosses the end triggers the final position check.
        /// </summary>
        public static ViewPointLocation DeserializeLengthDelimited(System.IO.Stream stream, ViewPointLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            long num1 = (long)ProtocolParser.ReadUInt32(stream);
            long num2 = num1 + stream.Position;
            while (true)
            {
                if (stream.Position < num2)
                {
                    int num3 = stream.ReadByte();
                    switch (num3)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 8:
                            instance.format = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.storage = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num3, stream);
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
                    break;
            }
            if (stream.Position != num2)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Bounded by a length the caller passes. The end is the current position plus length.
        /// </summary>
        public static ViewPointLocation DeserializeLength(System.IO.Stream stream, int length, ViewPointLocation instance)
        {
            if (instance.items == null)
                instance.items = new List<ItemLocation>();
            long num1 = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position < num1)
                {
                    int num2 = stream.ReadByte();
                    switch (num2)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 8:
                            instance.format = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.storage = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num2, stream);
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
                    break;
            }
            if (stream.Position != num1)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// format is always written, even when it is 0: the bytes 08 00. A negative format is
        /// sign-extended to 64 bits and takes 10 varint bytes. storage is left out when null, but
        /// an empty array is still written as a tag with a zero length.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, ViewPointLocation instance)
        {
            stream.WriteByte((byte)8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            if (instance.items != null)
            {
                foreach (ItemLocation observationLocation in instance.items)
                {
                    stream.WriteByte((byte)18);
                    // Each item is buffered in a pooled stream so that its length prefix can be
                    // written before its bytes.
                    using (var memstream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ItemLocation.Serialize(memstream, observationLocation);
                        uint num = (uint)memstream.Length;
                        ProtocolParser.WriteUInt32(stream, num);
                        memstream.WriteTo(stream);
                    }
                }
            }
            if (instance.storage != null)
            {
                stream.WriteByte((byte)26);
                ProtocolParser.WriteBytes(stream, instance.storage);
            }
        }

        /// <summary>
        /// Collects Serialize output through a pooled stream and copies it out with ToArray before
        /// the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(ViewPointLocation instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
namespace vim
{
    /// <summary>
    /// Wire layout: format is field 1 (tag 8, varint), all is field 2 (tag 16, varint bool), and
    /// storage is field 3 (tag 26, bytes). There is no nested list, so the readers have nothing to
    /// create before decoding.
    /// </summary>
    public class SavedHeadsLoaded
    {
        /// <summary>
        /// Only value 0 is defined. The format property is an int, so other numbers pass through
        /// unchanged.
        /// </summary>
        public enum Format
        {
            PermanentInstanceCadPartId = 0
        }

        public int format { get; set; }
        public bool all { get; set; }
        public byte[] storage { get; set; }

        public static SavedHeadsLoaded Deserialize(System.IO.Stream stream)
        {
            SavedHeadsLoaded instance = new SavedHeadsLoaded();
            SavedHeadsLoaded.Deserialize(stream, instance);
            return instance;
        }

        public static SavedHeadsLoaded DeserializeLengthDelimited(System.IO.Stream stream)
        {
            SavedHeadsLoaded instance = new SavedHeadsLoaded();
            SavedHeadsLoaded.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SavedHeadsLoaded DeserializeLength(System.IO.Stream stream, int length)
        {
            SavedHeadsLoaded instance = new SavedHeadsLoaded();
            SavedHeadsLoaded.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SavedHeadsLoaded Deserialize(byte[] buffer)
        {
            SavedHeadsLoaded instance = new SavedHeadsLoaded();
            using (var ms = new MemoryStream(buffer))
                SavedHeadsLoaded.Deserialize(ms, instance);
            return instance;
        }

        public static SavedHeadsLoaded Deserialize(byte[] buffer, SavedHeadsLoaded instance)
        {
            using (var ms = new MemoryStream(buffer))
                SavedHeadsLoaded.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core unbounded reader. Each known field overwrites the instance's value, so the last
        /// occurrence wins. It returns when the stream ends.
        /// </summary>
        public static SavedHeadsLoaded Deserialize(System.IO.Stream stream, SavedHeadsLoaded instance)
        {
            while (true)
            {
                int num = stream.ReadByte();
                switch (num)
                {
                    case -1:
                        return instance;
                    case 8:
                        instance.format = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 16 is (2 << 3) | 0, which means field 2 as a varint, decoded as a bool.
                    case 16:
                        instance.all = ProtocolParser.ReadBool(stream);
                        continue;
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)num, stream);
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
        }

        /// <summary>
        /// Reads a varint length prefix and then fields up to that end. Running out of data early,
        /// or ending a field past the end, throws.
        /// </summary>
        public static SavedHeadsLoaded DeserializeLengthDelimited(System.IO.Stream stream, SavedHeadsLoaded instance)
        {
            long num1 = (long)ProtocolParser.ReadUInt32(stream);
            long num2 = num1 + stream.Position;
            while (true)
            {
                if (stream.Position < num2)
                {
                    int num3 = stream.ReadByte();
                    switch (num3)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 8:
                            instance.format = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.all = ProtocolParser.ReadBool(stream);
                            continue;
                        case 26:
                            instance.storage = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num3, stream);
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
                    break;
            }
            if (stream.Position != num2)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Reads fields for length bytes from the current position. Running out of data early, or
        /// overrunning that range, throws.
        /// </summary>
        public static SavedHeadsLoaded DeserializeLength(System.IO.Stream stream, int length, SavedHeadsLoaded instance)
        {
            long num1 = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position < num1)
                {
                    int num2 = stream.ReadByte();
                    switch (num2)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 8:
                            instance.format = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.all = ProtocolParser.ReadBool(stream);
                            continue;
                        case 26:
                            instance.storage = ProtocolParser.ReadBytes(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num2, stream);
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
                    break;
            }
            if (stream.Position != num1)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// format and all are always written, and storage only when it is non-null. For example,
        /// format 0, all true and storage null gives the four bytes 08 00 10 01.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SavedHeadsLoaded instance)
        {
            stream.WriteByte((byte)8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            stream.WriteByte((byte)16);
            ProtocolParser.WriteBool(stream, instance.all);
            if (instance.storage != null)
            {
                stream.WriteByte((byte)26);
                ProtocolParser.WriteBytes(stream, instance.storage);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and returns a copy of its contents made before disposal.
        /// </summary>
        public static byte[] SerializeToBytes(SavedHeadsLoaded instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
namespace vim
{
    /// <summary>
    /// This is a value type, so the core readers take it by ref. Their field writes then land in
    /// the caller's variable, and the returned value is a separate copy.
    /// </summary>
    public struct sPermanentLinkIdNamed
    {
        /// <summary>
        /// Field 1 (tag 8, varint). The long is stored through a ulong cast.
        /// </summary>
        public long sceneBindUniqueId { get; set; }
        /// <summary>
        /// Field 2 (tag 18, length-delimited string).
        /// </summary>
        public string Name { get; set; }

        public static sPermanentLinkIdNamed Deserialize(System.IO.Stream stream)
        {
            // Starts from the default struct, which has id 0 and a null Name. Fields missing from
            // the stream keep those values.
            sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed();
            sPermanentLinkIdNamed.Deserialize(stream, ref instance);
            return instance;
        }

        public static sPermanentLinkIdNamed DeserializeLengthDelimited(System.IO.Stream stream)
        {
            sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed();
            sPermanentLinkIdNamed.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static sPermanentLinkIdNamed DeserializeLength(System.IO.Stream stream, int length)
        {
            sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed();
            sPermanentLinkIdNamed.DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static sPermanentLinkIdNamed Deserialize(byte[] buffer)
        {
            sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// The caller's variable is updated in place, and a copy of it is also returned.
        /// </summary>
        public static sPermanentLinkIdNamed Deserialize(byte[] buffer, ref sPermanentLinkIdNamed instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Core unbounded reader. It returns a copy of the filled struct when the stream ends.
        /// </summary>
        public static sPermanentLinkIdNamed Deserialize(System.IO.Stream stream, ref sPermanentLinkIdNamed instance)
        {
            while (true)
            {
                int num = stream.ReadByte();
                switch (num)
                {
                    case -1:
                        return instance;
                    case 8:
                        // The ulong is cast back to long, which restores the original bit pattern,
                        // so negative ids round-trip. For example, -5 is written as
                        // 0xFFFFFFFFFFFFFFFB and read back as -5.
                        instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // Here 18 is field 2 as a string. If Name appears more than once, the last
                        // value wins.
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)num, stream);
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
        }

        /// <summary>
        /// Reads a varint byte count and then fields up to that end. It throws on truncation or on
        /// a field that crosses the end.
        /// </summary>
        public static sPermanentLinkIdNamed DeserializeLengthDelimited(System.IO.Stream stream, ref sPermanentLinkIdNamed instance)
        {
            long num1 = (long)ProtocolParser.ReadUInt32(stream);
            long num2 = num1 + stream.Position;
            while (true)
            {
                if (stream.Position < num2)
                {
                    int num3 = stream.ReadByte();
                    switch (num3)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 8:
                            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num3, stream);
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
                    break;
            }
            if (stream.Position != num2)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Reads fields for length bytes from the current position. It throws on truncation or on
        /// an overrun.
        /// </summary>
        public static sPermanentLinkIdNamed DeserializeLength(System.IO.Stream stream, int length, ref sPermanentLinkIdNamed instance)
        {
            long num1 = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position < num1)
                {
                    int num2 = stream.ReadByte();
                    switch (num2)
                    {
                        case -1:
                            throw new EndOfStreamException();
                        case 8:
                            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.Name = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)num2, stream);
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
                    break;
            }
            if (stream.Position != num1)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// The id is always written, so a default struct still produces 08 00. A null Name is left
        /// out and reads back as null.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, sPermanentLinkIdNamed instance)
        {
            stream.WriteByte((byte)8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
            if (instance.Name != null)
            {
                stream.WriteByte((byte)18);
                ProtocolParser.WriteString(stream, instance.Name);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and copies the bytes out with ToArray before disposal.
        /// </summary>
        public static byte[] SerializeToBytes(sPermanentLinkIdNamed instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
