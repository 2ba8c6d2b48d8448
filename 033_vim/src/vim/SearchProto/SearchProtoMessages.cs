// Written for the build: the vim.SearchProto messages the search-set code reads and writes but that
// are missing from the generated files: Set (with Token), SmartSelectionCondition,
// SelectionCondition, SelectionStorageSlot and SelectionStorageItemLIIL. Same SilentOrbit wire
// layout as the generated classes beside them (varints, length-delimited nested messages).
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.SearchProto
{
    static class Wire2
    {
        /// <summary>Writes key, then the nested message as a length-prefixed block.</summary>
        public static void WriteNested<T>(Stream stream, byte key, T value, Action<Stream, T> serialize)
        {
            stream.WriteByte(key);
            using (var ms = new MemoryStream())
            {
                serialize(ms, value);
                ProtocolParser.WriteBytes(stream, ms.ToArray());
            }
        }
        /// <summary>Reads fields up to the absolute limit (or to the end when limit is -1).</summary>
        public static void ReadFields(Stream stream, long limit, Func<int, bool> field)
        {
            while (true)
            {
                if (limit >= 0)
                {
                    if (stream.Position == limit) break;
                    if (stream.Position > limit) throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0) break;
                    throw new EndOfStreamException();
                }
                if (field(keyByte)) continue;
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
        }
        public static long Limit(Stream stream)
        {
            long length = ProtocolParser.ReadUInt32(stream);
            return stream.Position + length;
        }
        public static byte[] ToBytes<T>(T value, Action<Stream, T> serialize)
        {
            using (var ms = new MemoryStream()) { serialize(ms, value); return ms.ToArray(); }
        }
    }

    /// <summary>A set expression: tokens in order (conditions and bracket/operator tokens).
    /// prune_below=1, resolution=2, expression=3.</summary>
    public class Set
    {
        public bool prune_below { get; set; }
        public int resolution { get; set; }
        public List<Token> expression { get; set; } = new List<Token>();
        /// <summary>resolution values (Project.Props5 Set.ResolutionEnum order): any match, or the element (first object) matched.</summary>
        public enum Resolution { ANY = 0, ELEMENT = 1 }

        /// <summary>type=1 (a TokenType value), condition=2 (only for CONDITION tokens).</summary>
        public class Token
        {
            /// <summary>Token kinds, in the order of Project.Props5.Search.Set.TokenEnum.</summary>
            public static class TokenType
            {
                public const int CONDITION = 0;
                public const int LEFT_BRACKET = 1;
                public const int RIGHT_BRACKET = 2;
                public const int OR = 3;
                public const int AND = 4;
                public const int NOT = 5;
                public const int SEARCH_IN = 6;
            }
            /// <summary>The same kinds by the names the Revit plug-in (037 PlansExporter) uses.</summary>
            public enum Type { CONDITION = TokenType.CONDITION, LEFT_BRACKET = TokenType.LEFT_BRACKET, RIGHT_BRACKET = TokenType.RIGHT_BRACKET,
                OP_OR = TokenType.OR, OP_AND = TokenType.AND, OP_NOT = TokenType.NOT, SEARCH_IN = TokenType.SEARCH_IN }
            public int type { get; set; }
            public Condition condition { get; set; }

            public static void Serialize(Stream stream, Token instance)
            {
                stream.WriteByte(8);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
                if (instance.condition != null)
                    Wire2.WriteNested(stream, 18, instance.condition, Condition.Serialize);
            }
            public static Token DeserializeLengthDelimited(Stream stream) => Read(stream, Wire2.Limit(stream), new Token());
            static Token Read(Stream stream, long limit, Token instance)
            {
                Wire2.ReadFields(stream, limit, k =>
                {
                    switch (k)
                    {
                        case 8: instance.type = (int)ProtocolParser.ReadUInt64(stream); return true;
                        case 18: instance.condition = Condition.DeserializeLengthDelimited(stream); return true;
                        default: return false;
                    }
                });
                return instance;
            }
        }

        public static void Serialize(Stream stream, Set instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.prune_below);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.resolution);
            if (instance.expression != null)
                foreach (var t in instance.expression)
                    Wire2.WriteNested(stream, 26, t, Token.Serialize);
        }
        public static byte[] SerializeToBytes(Set instance) => Wire2.ToBytes(instance, Serialize);
        public static Set Deserialize(Stream stream) => Read(stream, -1, new Set());
        public static Set Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer)) return Deserialize(ms);
        }
        public static Set DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new Set());
        public static Set DeserializeLengthDelimited(Stream stream, Set instance) => Read(stream, Wire2.Limit(stream), instance ?? new Set());
        static Set Read(Stream stream, long limit, Set instance)
        {
            if (instance.expression == null) instance.expression = new List<Token>();
            Wire2.ReadFields(stream, limit, k =>
            {
                switch (k)
                {
                    case 8: instance.prune_below = ProtocolParser.ReadBool(stream); return true;
                    case 16: instance.resolution = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 26: instance.expression.Add(Token.DeserializeLengthDelimited(stream)); return true;
                    default: return false;
                }
            });
            return instance;
        }
    }

    /// <summary>A group of conditions combined by mode. mode=1, items=2.</summary>
    public class SmartSelectionCondition
    {
        public int mode { get; set; }
        public List<Condition> items { get; set; } = new List<Condition>();
        // The mode values callers name (written from SceneBuilder's search-set visual operation: UNION, the default 0).
        public static class Mode { public const int UNION = 0; }

        public static void Serialize(Stream stream, SmartSelectionCondition instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.mode);
            if (instance.items != null)
                foreach (var c in instance.items)
                    Wire2.WriteNested(stream, 18, c, Condition.Serialize);
        }
        public static byte[] SerializeToBytes(SmartSelectionCondition instance) => Wire2.ToBytes(instance, Serialize);
        public static SmartSelectionCondition Deserialize(Stream stream) => Read(stream, -1, new SmartSelectionCondition());
        public static SmartSelectionCondition Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer)) return Deserialize(ms);
        }
        public static SmartSelectionCondition DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new SmartSelectionCondition());
        public static SmartSelectionCondition DeserializeLengthDelimited(Stream stream, SmartSelectionCondition instance) =>
            Read(stream, Wire2.Limit(stream), instance ?? new SmartSelectionCondition());
        static SmartSelectionCondition Read(Stream stream, long limit, SmartSelectionCondition instance)
        {
            if (instance.items == null) instance.items = new List<Condition>();
            Wire2.ReadFields(stream, limit, k =>
            {
                switch (k)
                {
                    case 8: instance.mode = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 18: instance.items.Add(Condition.DeserializeLengthDelimited(stream)); return true;
                    default: return false;
                }
            });
            return instance;
        }
    }

    /// <summary>Items picked by hand, kept in a storage slot. operaion=1, storage_slot=2.</summary>
    public class SelectionCondition
    {
        public enum SelectionOpEnum { SOE_ADD = 0, SOE_REMOVE = 1 }
        /// <summary>operaion values: 0 adds the stored items to the selection (the plug-ins' "in").</summary>
        public static class Operation { public const int Add = 0; }
        public int operaion { get; set; }
        public SelectionStorageSlot storage_slot { get; set; }

        public static void Serialize(Stream stream, SelectionCondition instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.operaion);
            if (instance.storage_slot != null)
                Wire2.WriteNested(stream, 18, instance.storage_slot, SelectionStorageSlot.Serialize);
        }
        public static SelectionCondition Deserialize(Stream stream) => Read(stream, -1, new SelectionCondition());
        public static SelectionCondition DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new SelectionCondition());
        public static SelectionCondition DeserializeLengthDelimited(Stream stream, SelectionCondition instance) =>
            Read(stream, Wire2.Limit(stream), instance ?? new SelectionCondition());
        static SelectionCondition Read(Stream stream, long limit, SelectionCondition instance)
        {
            Wire2.ReadFields(stream, limit, k =>
            {
                switch (k)
                {
                    case 8: instance.operaion = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 18: instance.storage_slot = SelectionStorageSlot.DeserializeLengthDelimited(stream); return true;
                    default: return false;
                }
            });
            return instance;
        }
    }

    /// <summary>Names the Archicad bridge (021) uses for SelectionCondition.operaion and
    /// SelectionStorageSlot.storage_format (the other bridges write 0 and 2 for the same).</summary>
    public static class SelectionOperation { public const int ADD_WITH_EDIT = 0; }
    public enum StorageFormat { LIIL = 0, JSON_LIILS_ARRAY = 2 }
    /// <summary>The AutoCAD plug-in's (011) names for the same values.</summary>
    public static class DSubject { public const int set_external = SelectionOperation.ADD_WITH_EDIT; }
    public static class DStorageFormat { public const int STORAGE_LIILS_3 = (int)StorageFormat.JSON_LIILS_ARRAY; }

    /// <summary>Packed selection items; storage_hash names the blob once it is moved to the cloud.
    /// count=1, storage_format=2, storage_hash=3, storage=4.</summary>
    public class SelectionStorageSlot
    {
        public enum StorageFormat
        {
            LIIL = 0,
            VimBinaryLIILS = LIIL, // the Revit plug-in's (037) name
        }
        public int count { get; set; }
        public int storage_format { get; set; }
        public long storage_hash { get; set; }
        public byte[] storage { get; set; }

        public static void Serialize(Stream stream, SelectionStorageSlot instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.count);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.storage_format);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.storage_hash);
            if (instance.storage != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, instance.storage);
            }
        }
        public static SelectionStorageSlot Deserialize(Stream stream) => Read(stream, -1, new SelectionStorageSlot());
        public static SelectionStorageSlot DeserializeLengthDelimited(Stream stream) => Read(stream, Wire2.Limit(stream), new SelectionStorageSlot());
        static SelectionStorageSlot Read(Stream stream, long limit, SelectionStorageSlot instance)
        {
            Wire2.ReadFields(stream, limit, k =>
            {
                switch (k)
                {
                    case 8: instance.count = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 16: instance.storage_format = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 24: instance.storage_hash = (long)ProtocolParser.ReadUInt64(stream); return true;
                    case 34: instance.storage = ProtocolParser.ReadBytes(stream); return true;
                    default: return false;
                }
            });
            return instance;
        }
    }

    /// <summary>One picked item: the linked model (cad_id, instance_cad_part_id, sceneBindUniqueId)
    /// and the entity in it. cad_id=1, instance_cad_part_id=2, entity_id=3, sceneBindUniqueId=4.</summary>
    public struct SelectionStorageItemLIIL : IEquatable<SelectionStorageItemLIIL>
    {
        public int cad_id { get; set; }
        public int instance_cad_part_id { get; set; }
        public long entity_id { get; set; }
        public long sceneBindUniqueId { get; set; }

        // No item stored: every field still zero.
        public bool IsEmpty => Equals(default(SelectionStorageItemLIIL));

        public bool Equals(SelectionStorageItemLIIL o) =>
            cad_id == o.cad_id && instance_cad_part_id == o.instance_cad_part_id && entity_id == o.entity_id && sceneBindUniqueId == o.sceneBindUniqueId;
        public override bool Equals(object obj) => obj is SelectionStorageItemLIIL o && Equals(o);
        public override int GetHashCode() => cad_id ^ (instance_cad_part_id << 8) ^ entity_id.GetHashCode() ^ sceneBindUniqueId.GetHashCode();

        public static void Serialize(Stream stream, SelectionStorageItemLIIL instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.entity_id);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
        }
        public static byte[] SerializeToBytes(SelectionStorageItemLIIL instance) => Wire2.ToBytes(instance, Serialize);
        public static SelectionStorageItemLIIL Deserialize(Stream stream)
        {
            var i = new SelectionStorageItemLIIL();
            Read(stream, -1, ref i);
            return i;
        }
        public static SelectionStorageItemLIIL Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer)) return Deserialize(ms);
        }
        public static SelectionStorageItemLIIL DeserializeLength(Stream stream, int length)
        {
            var i = new SelectionStorageItemLIIL();
            Read(stream, stream.Position + length, ref i);
            return i;
        }
        public static SelectionStorageItemLIIL DeserializeLengthDelimited(Stream stream)
        {
            var i = new SelectionStorageItemLIIL();
            return DeserializeLengthDelimited(stream, ref i);
        }
        public static SelectionStorageItemLIIL DeserializeLengthDelimited(Stream stream, ref SelectionStorageItemLIIL instance)
        {
            Read(stream, Wire2.Limit(stream), ref instance);
            return instance;
        }
        static void Read(Stream stream, long limit, ref SelectionStorageItemLIIL instance)
        {
            var i = instance;
            Wire2.ReadFields(stream, limit, k =>
            {
                switch (k)
                {
                    case 8: i.cad_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 16: i.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 24: i.entity_id = (long)ProtocolParser.ReadUInt64(stream); return true;
                    case 32: i.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream); return true;
                    default: return false;
                }
            });
            instance = i;
        }
    }
}
