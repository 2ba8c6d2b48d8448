/*
 * Reads and writes clash-test settings as Protocol Buffers messages, with one struct per message
 * type and the same set of static entry points on each. Every Deserialize overload ends in a
 * private ReadField that dispatches on the raw key byte. It runs either until the stream ends
 * (top-level reads) or until a byte limit taken from a length prefix or a caller-given length
 * (ReadToLimit). Nested and repeated messages are read through the child type's
 * DeserializeLengthDelimited. They are written by serializing the child into a pooled scratch
 * stream first, so its length can be written before its bytes. Passing an existing instance by ref
 * merges into it: scalar fields are overwritten and list entries are appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using static ralveto.Project.Props5.Search;

namespace Evvirel.Clashes
{
    /// <summary>
    /// Message with two flags on fields 1 and 3 and one embedded SPermanentLinkIdNamed on field 2.
    /// It has no list, so unlike the other structs its Deserialize paths need no null check before
    /// reading.
    /// </summary>
    public struct SClashesTestLevelModel
    {
        public bool IsUseThisSettings { get; set; }
        /// <summary>
        /// A public field rather than a property, so it can be passed by ref in ReadField and
        /// filled in place by the child's merging deserializer.
        /// </summary>
        public SPermanentLinkIdNamed linkIdNamed;
        public bool IsUseLevelAboveClash { get; set; }

        /// <summary>
        /// Starts from a default instance, so fields missing from the stream stay false or default;
        /// reads to the end of the stream.
        /// </summary>
        public static SClashesTestLevelModel Deserialize(Stream stream)
        {
            var instance = default(SClashesTestLevelModel);
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint length prefix before the message body, as written for embedded
        /// messages.
        /// </summary>
        public static SClashesTestLevelModel DeserializeLengthDelimited(Stream stream)
        {
            var instance = default(SClashesTestLevelModel);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the body length, so no prefix is read from the stream.
        /// </summary>
        public static SClashesTestLevelModel DeserializeLength(Stream stream, int length)
        {
            var instance = default(SClashesTestLevelModel);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole array as one message and reads it to its end.
        /// </summary>
        public static SClashesTestLevelModel Deserialize(byte[] buffer)
        {
            var instance = default(SClashesTestLevelModel);
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merges into the caller's instance; the returned value is a copy of that same struct
        /// after the merge.
        /// </summary>
        public static SClashesTestLevelModel Deserialize(byte[] buffer, ref SClashesTestLevelModel instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SClashesTestLevelModel Deserialize(Stream stream, ref SClashesTestLevelModel instance)
        {
            // End of stream is only accepted here, at a key boundary; this is the normal end of a
            // top-level message.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        public static SClashesTestLevelModel DeserializeLengthDelimited(Stream stream, ref SClashesTestLevelModel instance)
        {
            // C# evaluates operands left to right, so ReadUInt32 consumes the prefix before
            // Position is read. Example: a one-byte prefix 5 at position 0 leaves Position at 1,
            // so limit is 6.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            return ReadToLimit(stream, limit, ref instance);
        }

        public static SClashesTestLevelModel DeserializeLength(Stream stream, int length, ref SClashesTestLevelModel instance)
        {
            // No prefix is consumed, so the limit counts from wherever the stream currently is.
            long limit = stream.Position + length;
            return ReadToLimit(stream, limit, ref instance);
        }

        private static SClashesTestLevelModel ReadToLimit(Stream stream, long limit, ref SClashesTestLevelModel instance)
        {
            while (true)
            {
                // Landing exactly on the limit is the clean end. Going past it means the last
                // field ran over the declared length, and that throws rather than leaving the
                // parent reader misaligned.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Unlike the top-level loop, ending before the limit is an error, because the
                // prefix promised more bytes.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ref SClashesTestLevelModel instance)
        {
            // A key byte is the field number shifted left by three, OR'd with the wire type: 8 is
            // field 1 varint, 18 is field 2 length-delimited, 24 is field 3 varint.
            switch (keyByte)
            {
                case 8:
                    instance.IsUseThisSettings = ProtocolParser.ReadBool(stream);
                    break;
                case 18:
                    SPermanentLinkIdNamed.DeserializeLengthDelimited(stream, ref instance.linkIdNamed);
                    break;
                case 24:
                    instance.IsUseLevelAboveClash = ProtocolParser.ReadBool(stream);
                    break;
                default:
                    // An unmatched byte may be the first byte of a longer varint key. ReadKey
                    // finishes decoding it and SkipKey consumes the value by its wire type, so
                    // unknown fields are passed over instead of breaking the read.
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    // Field number 0 is never valid in protobuf; seeing it means the reader is no
                    // longer aligned on a key.
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, SClashesTestLevelModel instance)
        {
            // All three fields are written on every call, including false flags and a default
            // link, in field-number order.
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.IsUseThisSettings);

            stream.WriteByte(18);
            // The child's length is unknown until it is serialized, so it is written to a pooled
            // scratch stream first. The length is then emitted as a varint, followed by the
            // buffered bytes.
            using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SPermanentLinkIdNamed.Serialize(buffer, instance.linkIdNamed);
                ProtocolParser.WriteUInt32(stream, (uint)buffer.Length);
                buffer.WriteTo(stream);
            }

            stream.WriteByte(24);
            ProtocolParser.WriteBool(stream, instance.IsUseLevelAboveClash);
        }

        /// <summary>
        /// ToArray copies the bytes out before the pooled stream is disposed and returned.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestLevelModel instance)
        {
            using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(buffer, instance);
                return buffer.ToArray();
            }
        }
    }

    /// <summary>
    /// Message with a repeated link on field 1, a float on field 3 and a flag on field 4.
    /// </summary>
    public struct SClashesTestGridModels
    {
        public List<SPermanentLinkIdNamed> linkIdNameds;
        public float ProximityOfGridIntersections { get; set; }
        public bool IsStoreGridIntersectionsInProximity { get; set; }

        public static SClashesTestGridModels Deserialize(Stream stream)
        {
            var instance = default(SClashesTestGridModels);
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesTestGridModels DeserializeLengthDelimited(Stream stream)
        {
            var instance = default(SClashesTestGridModels);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesTestGridModels DeserializeLength(Stream stream, int length)
        {
            var instance = default(SClashesTestGridModels);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashesTestGridModels Deserialize(byte[] buffer)
        {
            var instance = default(SClashesTestGridModels);
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SClashesTestGridModels Deserialize(byte[] buffer, ref SClashesTestGridModels instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SClashesTestGridModels Deserialize(Stream stream, ref SClashesTestGridModels instance)
        {
            // The list is created only if missing, so ReadField can Add to it. An existing list is
            // kept, so reading twice into one instance appends the entries twice.
            if (instance.linkIdNameds == null)
                instance.linkIdNameds = new List<SPermanentLinkIdNamed>();

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        public static SClashesTestGridModels DeserializeLengthDelimited(Stream stream, ref SClashesTestGridModels instance)
        {
            // Same on-demand list creation as the stream overload; ReadField would fail on a null
            // list.
            if (instance.linkIdNameds == null)
                instance.linkIdNameds = new List<SPermanentLinkIdNamed>();

            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            return ReadToLimit(stream, limit, ref instance);
        }

        public static SClashesTestGridModels DeserializeLength(Stream stream, int length, ref SClashesTestGridModels instance)
        {
            if (instance.linkIdNameds == null)
                instance.linkIdNameds = new List<SPermanentLinkIdNamed>();

            long limit = stream.Position + length;
            return ReadToLimit(stream, limit, ref instance);
        }

        private static SClashesTestGridModels ReadToLimit(Stream stream, long limit, ref SClashesTestGridModels instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ref SClashesTestGridModels instance)
        {
            switch (keyByte)
            {
                case 10:
                    // Each occurrence of field 1 is one element, appended in stream order.
                    instance.linkIdNameds.Add(SPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
                    break;
                // 29 is field 3 with wire type 5 (fixed32): a four-byte float, not a varint.
                case 29:
                    instance.ProximityOfGridIntersections = ProtocolParser.ReadFloat(stream);
                    break;
                // 32 is field 4 with varint wire type.
                case 32:
                    instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, SClashesTestGridModels instance)
        {
            // A null list and an empty list both write no entries; reading either back yields an
            // empty list, not null.
            if (instance.linkIdNameds != null)
            {
                foreach (var item in instance.linkIdNameds)
                {
                    // The key is repeated before every element, as protobuf requires for unpacked
                    // repeated messages.
                    stream.WriteByte(10);
                    using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SPermanentLinkIdNamed.Serialize(buffer, item);
                        ProtocolParser.WriteUInt32(stream, (uint)buffer.Length);
                        buffer.WriteTo(stream);
                    }
                }
            }

            // Written even when zero, followed by the flag, also written unconditionally.
            stream.WriteByte(29);
            ProtocolParser.WriteFloat(stream, instance.ProximityOfGridIntersections);

            stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.IsStoreGridIntersectionsInProximity);
        }

        public static byte[] SerializeToBytes(SClashesTestGridModels instance)
        {
            using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(buffer, instance);
                return buffer.ToArray();
            }
        }
    }

    /// <summary>
    /// Message whose only field is a repeated list of name format items on field 1.
    /// </summary>
    public struct SClashesTestClashNaming
    {
        public List<SClashesNameFormatItem> NameFormat;

        /// <summary>
        /// Nothing in this code ties these values to SClashesNameFormatItem.Key, which is a plain
        /// int.
        /// </summary>
        public enum NameFormatKeys
        {
            Text = 0,
            GeometryA = 1,
            ElementA = 2,
            GeometryB = 3,
            ElementB = 4
        }

        public static SClashesTestClashNaming Deserialize(Stream stream)
        {
            var instance = default(SClashesTestClashNaming);
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesTestClashNaming DeserializeLengthDelimited(Stream stream)
        {
            var instance = default(SClashesTestClashNaming);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesTestClashNaming DeserializeLength(Stream stream, int length)
        {
            var instance = default(SClashesTestClashNaming);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashesTestClashNaming Deserialize(byte[] buffer)
        {
            var instance = default(SClashesTestClashNaming);
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SClashesTestClashNaming Deserialize(byte[] buffer, ref SClashesTestClashNaming instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SClashesTestClashNaming Deserialize(Stream stream, ref SClashesTestClashNaming instance)
        {
            // Ensures the list exists before appending, and keeps an existing list so entries
            // merge onto it.
            if (instance.NameFormat == null)
                instance.NameFormat = new List<SClashesNameFormatItem>();

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        public static SClashesTestClashNaming DeserializeLengthDelimited(Stream stream, ref SClashesTestClashNaming instance)
        {
            if (instance.NameFormat == null)
                instance.NameFormat = new List<SClashesNameFormatItem>();

            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            return ReadToLimit(stream, limit, ref instance);
        }

        public static SClashesTestClashNaming DeserializeLength(Stream stream, int length, ref SClashesTestClashNaming instance)
        {
            if (instance.NameFormat == null)
                instance.NameFormat = new List<SClashesNameFormatItem>();

            long limit = stream.Position + length;
            return ReadToLimit(stream, limit, ref instance);
        }

        private static SClashesTestClashNaming ReadToLimit(Stream stream, long limit, ref SClashesTestClashNaming instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ref SClashesTestClashNaming instance)
        {
            // Only key byte 10 (field 1, length-delimited) is known; any other key is decoded and
            // skipped below.
            if (keyByte == 10)
            {
                instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
                return;
            }

            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, SClashesTestClashNaming instance)
        {
            // A null list writes zero bytes, which is a valid empty message; reading it back
            // yields an empty list.
            if (instance.NameFormat == null)
                return;

            foreach (var item in instance.NameFormat)
            {
                stream.WriteByte(10);
                using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SClashesNameFormatItem.Serialize(buffer, item);
                    ProtocolParser.WriteUInt32(stream, (uint)buffer.Length);
                    buffer.WriteTo(stream);
                }
            }
        }

        public static byte[] SerializeToBytes(SClashesTestClashNaming instance)
        {
            using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(buffer, instance);
                return buffer.ToArray();
            }
        }
    }

    /// <summary>
    /// Message holding an int Key on field 1, a string Text on field 2, and a PropertyCondition
    /// carried as bytes on field 3 through condition_storage.
    /// </summary>
    public struct SClashesNameFormatItem
    {
        public int Key { get; set; }

        public string Text { get; set; }


        public PropertyCondition Condition { get; set; }

        /// <summary>
        /// Bridges the Condition object and the wire bytes of vim.SearchProto.PropertyCondition.
        /// Each get rebuilds the proto and allocates a new array; nothing is cached.
        /// </summary>
        public byte[] condition_storage
        {
            get
            {
                // No condition means no bytes, which makes Serialize omit field 3.
                if (Condition == null)
                    return null;

                var proto = Condition.create();
                var uint8 = vim.SearchProto.PropertyCondition.SerializeToBytes(proto);
                return uint8;
            }
            set
            {
                // Null clears the condition. When field 3 is absent from the stream, this setter
                // is never called and Condition simply stays at its prior value.
                if (value == null)
                {
                    Condition = null;
                    return;
                }

                // The bytes are parsed into the wire proto, then wrapped in a new
                // PropertyCondition.
                var proto = vim.SearchProto.PropertyCondition.Deserialize(value);
                Condition = new PropertyCondition(proto);
            }
        }

        public static SClashesNameFormatItem Deserialize(Stream stream)
        {
            var instance = default(SClashesNameFormatItem);
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesNameFormatItem DeserializeLengthDelimited(Stream stream)
        {
            var instance = default(SClashesNameFormatItem);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesNameFormatItem DeserializeLength(Stream stream, int length)
        {
            var instance = default(SClashesNameFormatItem);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashesNameFormatItem Deserialize(byte[] buffer)
        {
            var instance = default(SClashesNameFormatItem);
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SClashesNameFormatItem Deserialize(byte[] buffer, ref SClashesNameFormatItem instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// This struct has no list, so, unlike the list-bearing types, there is nothing to
        /// initialise before reading.
        /// </summary>
        public static SClashesNameFormatItem Deserialize(Stream stream, ref SClashesNameFormatItem instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        public static SClashesNameFormatItem DeserializeLengthDelimited(Stream stream, ref SClashesNameFormatItem instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            return ReadToLimit(stream, limit, ref instance);
        }

        public static SClashesNameFormatItem DeserializeLength(Stream stream, int length, ref SClashesNameFormatItem instance)
        {
            long limit = stream.Position + length;
            return ReadToLimit(stream, limit, ref instance);
        }

        private static SClashesNameFormatItem ReadToLimit(Stream stream, long limit, ref SClashesNameFormatItem instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ref SClashesNameFormatItem instance)
        {
            switch (keyByte)
            {
                case 8:
                    // Keys are read as 64-bit varints and truncated to int. Paired with the
                    // sign-extending (ulong) cast on write, -1 is written as a ten-byte varint and
                    // reads back as -1.
                    instance.Key = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    // A later field 2 overwrites an earlier one; only the last Text survives.
                    instance.Text = ProtocolParser.ReadString(stream);
                    break;
                case 26:
                    // Assigning through the property runs the setter, which turns the bytes into a
                    // PropertyCondition straight away.
                    instance.condition_storage = ProtocolParser.ReadBytes(stream);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, SClashesNameFormatItem instance)
        {
            stream.WriteByte(8);
            // The key is always written; a negative value becomes a ten-byte varint because of the
            // 64-bit cast.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Key);

            var text = instance.Text;
            // A null Text is omitted and reads back as null; an empty string is written as a
            // zero-length string.
            if (text != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, text);
            }

            // Read once into a local because every get of condition_storage re-serializes the
            // condition.
            var storage = instance.condition_storage;
            if (storage != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, storage);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and copies the result out before the stream is returned.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesNameFormatItem instance)
        {
            using (var buffer = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(buffer, instance);
                return buffer.ToArray();
            }
        }
    }
}
