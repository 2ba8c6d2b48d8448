/*
 * Encodes and decodes an export progress record as protocol buffers by hand. It holds 3D-model and
 * view flags, a sheet index and batch size, and lists of existing sheet names and batch sizes. It
 * also holds optional nested SheetStats and DocInfo messages and three initial-state flags. Every
 * deserialize entry point calls PrepareForRead first and then passes each key byte to ReadField,
 * either to the end of the stream or up to a limit through ReadUntil. Serialize emits fields in
 * ascending tag order and frames nested messages with a length prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class ExportState
    {
        public bool model3d { get; set; }

        public bool initial_model3d { get; set; }

        public bool views { get; set; }

        public bool initial_views { get; set; }

        public bool initial_sheets { get; set; }

        public int sheet_index { get; set; }

        public int sheet_batch_size { get; set; }

        public bool commited { get; set; }

        public string? userInfo { get; set; }

        public List<string>? existing_sheets { get; set; }

        public bool has_more_sheets { get; set; }

        public List<int>? batch_sizes { get; set; }

        public SheetStats? sheetStats { get; set; }

        public List<DocInfo>? docInfos { get; set; }

        public static ExportState Deserialize(Stream stream) => Deserialize(stream, new ExportState());

        public static ExportState DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new ExportState());

        public static ExportState DeserializeLength(Stream stream, int length) => DeserializeLength(stream, length, new ExportState());

        public static ExportState Deserialize(byte[] buffer) => Deserialize(buffer, new ExportState());

        public static ExportState Deserialize(byte[] buffer, ExportState instance)
        {
            using (var memoryStream = new MemoryStream(buffer))
                Deserialize(memoryStream, instance);
            return instance;
        }

        public static ExportState Deserialize(Stream stream, ExportState instance)
        {
            // PrepareForRead runs first, so its defaults remain only where the message lacks the
            // field.
            PrepareForRead(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static ExportState DeserializeLengthDelimited(Stream stream, ExportState instance)
        {
            PrepareForRead(instance);
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static ExportState DeserializeLength(Stream stream, int length, ExportState instance)
        {
            PrepareForRead(instance);
            return ReadUntil(stream, stream.Position + length, instance);
        }

        /// <summary>
        /// sheet_batch_size is reset to 1 even on a reused instance, so a message without field 4
        /// yields 1, not 0 or a stale value. Lists are created only when null, so an instance
        /// passed in keeps its existing items and repeated fields append after them.
        /// </summary>
        private static void PrepareForRead(ExportState instance)
        {
            instance.sheet_batch_size = 1;
            instance.existing_sheets ??= new List<string>();
            instance.batch_sizes ??= new List<int>();
            instance.docInfos ??= new List<DocInfo>();
        }

        private static ExportState ReadUntil(Stream stream, long limit, ExportState instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ExportState instance)
        {
            switch (keyByte)
            {
                // The key byte is (field << 3) | wire type, so 8, 16, 24 up to 112 are fields 1 to
                // 14. Tags 50, 58, 82 and 90 carry wire type 2 (length-delimited) and the rest are
                // varints; only fields up to 15 fit in one key byte.
                case 8:
                    instance.model3d = ProtocolParser.ReadBool(stream);
                    return;
                case 16:
                    instance.views = ProtocolParser.ReadBool(stream);
                    return;
                case 24:
                    instance.sheet_index = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 32:
                    instance.sheet_batch_size = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 40:
                    instance.commited = ProtocolParser.ReadBool(stream);
                    return;
                case 50:
                    instance.userInfo = ProtocolParser.ReadString(stream);
                    return;
                case 58:
                    // The ! relies on PrepareForRead having created the list; each tag 58 appends
                    // one name in stream order.
                    instance.existing_sheets!.Add(ProtocolParser.ReadString(stream));
                    return;
                case 64:
                    instance.has_more_sheets = ProtocolParser.ReadBool(stream);
                    return;
                case 72:
                    // Batch sizes arrive unpacked, one varint per element, matching the
                    // per-element tag 72 that Serialize writes.
                    instance.batch_sizes!.Add((int)ProtocolParser.ReadUInt64(stream));
                    return;
                case 82:
                    // An existing SheetStats is filled in place, so fields absent from the nested
                    // message keep their old values; otherwise a new one is created.
                    if (instance.sheetStats == null)
                        instance.sheetStats = SheetStats.DeserializeLengthDelimited(stream);
                    else
                        SheetStats.DeserializeLengthDelimited(stream, instance.sheetStats);
                    return;
                case 90:
                    // Each entry is read into a new DocInfo that consumes exactly its
                    // length-prefixed bytes.
                    instance.docInfos!.Add(DocInfo.DeserializeLengthDelimited(stream));
                    return;
                case 96:
                    instance.initial_model3d = ProtocolParser.ReadBool(stream);
                    return;
                case 104:
                    instance.initial_views = ProtocolParser.ReadBool(stream);
                    return;
                case 112:
                    instance.initial_sheets = ProtocolParser.ReadBool(stream);
                    return;
            }

            // Unmatched keys, including multi-byte keys for fields above 15, are decoded in full
            // and their payloads skipped, so unknown fields are tolerated; field 0 is rejected.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, ExportState instance)
        {
            // Scalar fields are always written, even false and 0; only null references and empty
            // lists produce no output.
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.model3d);
            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.views);
            stream.WriteByte(24);
            // A negative int becomes a large ulong through this cast, e.g. -1 becomes
            // 18446744073709551615, and the (int) cast in ReadField restores -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_index);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_batch_size);
            stream.WriteByte(40);
            ProtocolParser.WriteBool(stream, instance.commited);

            string? user = instance.userInfo;
            if (user != null)
            {
                stream.WriteByte(50);
                ProtocolParser.WriteString(stream, user);
            }

            // Each list element gets its own tag, so a list of three names writes tag 58 three
            // times.
            if (instance.existing_sheets != null)
            {
                foreach (string sheet in instance.existing_sheets)
                {
                    stream.WriteByte(58);
                    ProtocolParser.WriteString(stream, sheet);
                }
            }

            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.has_more_sheets);

            if (instance.batch_sizes != null)
            {
                foreach (int batchSize in instance.batch_sizes)
                {
                    stream.WriteByte(72);
                    ProtocolParser.WriteUInt64(stream, (ulong)batchSize);
                }
            }

            SheetStats? stats = instance.sheetStats;
            if (stats != null)
            {
                // The nested message is serialized into a temporary pooled stream first because
                // its byte length must precede its content; e.g. a 12-byte SheetStats goes out as
                // 82, 12, then the 12 bytes.
                stream.WriteByte(82);
                using (var nested = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SheetStats.Serialize(nested, stats);
                    ProtocolParser.WriteUInt32(stream, (uint)nested.Length);
                    nested.WriteTo(stream);
                }
            }

            if (instance.docInfos != null)
            {
                foreach (DocInfo docInfo in instance.docInfos)
                {
                    // Each DocInfo is framed separately with its own tag and length, which is the
                    // layout DocInfo.DeserializeLengthDelimited reads back.
                    stream.WriteByte(90);
                    using (var nested = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        DocInfo.Serialize(nested, docInfo);
                        ProtocolParser.WriteUInt32(stream, (uint)nested.Length);
                        nested.WriteTo(stream);
                    }
                }
            }

            // The initial_* flags carry the highest tags, so they follow the repeated and nested
            // fields in the output.
            stream.WriteByte(96);
            ProtocolParser.WriteBool(stream, instance.initial_model3d);
            stream.WriteByte(104);
            ProtocolParser.WriteBool(stream, instance.initial_views);
            stream.WriteByte(112);
            ProtocolParser.WriteBool(stream, instance.initial_sheets);
        }

        public static byte[] SerializeToBytes(ExportState instance)
        {
            using (var memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Equality compares only model3d, sheet_index, has_more_sheets and views, so states that
        /// differ in user info, lists, batch size or the initial_* flags compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;

            if (obj is not ExportState other) return false;

            return model3d == other.model3d
                && sheet_index == other.sheet_index
                && has_more_sheets == other.has_more_sheets
                && views == other.views;
        }

        public override int GetHashCode()
        {
            // Hashes the same four fields that Equals compares, so equal states always hash
            // equally.
            vim.Hash.State32 hash = vim.Hash.Reset32(0u);
            hash.Update(model3d ? 1 : 0);
            hash.Update(sheet_index);
            hash.Update(has_more_sheets ? 1 : 0);
            hash.Update(views ? 1 : 0);
            return (int)hash.Get();
        }
    }
}
