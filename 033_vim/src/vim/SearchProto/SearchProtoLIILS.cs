// Written for the build: the vim.SearchProto messages for picked items named by the authoring tool's own id
// (LIILS), which the plug-ins' and importers' ISelectionStorageItemLIILSProvider give and the viewer restores
// (047 SceneBuilder). Same SilentOrbit wire layout as SelectionStorageItemLIIL beside it, plus the tool id:
// cad_id=1, instance_cad_part_id=2, entity_id=3, sceneBindUniqueId=4, authoring_tool_id=5; the list: items=1.
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.SearchProto
{
    public class SelectionStorageItemLIILS
    {
        public int cad_id { get; set; }
        public int instance_cad_part_id { get; set; }
        public long entity_id { get; set; }
        public long sceneBindUniqueId { get; set; }
        public string authoring_tool_id { get; set; }

        /// <summary> The item without its authoring tool id. </summary>
        public SelectionStorageItemLIIL ToLIIL() => new SelectionStorageItemLIIL
            { cad_id = cad_id, instance_cad_part_id = instance_cad_part_id, entity_id = entity_id, sceneBindUniqueId = sceneBindUniqueId };

        public static void Serialize(Stream stream, SelectionStorageItemLIILS instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.entity_id);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
            if (instance.authoring_tool_id != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteString(stream, instance.authoring_tool_id);
            }
        }
        public static SelectionStorageItemLIILS DeserializeLengthDelimited(Stream stream) => Read(stream, Wire2.Limit(stream));
        static SelectionStorageItemLIILS Read(Stream stream, long limit)
        {
            var instance = new SelectionStorageItemLIILS();
            Wire2.ReadFields(stream, limit, k =>
            {
                switch (k)
                {
                    case 8: instance.cad_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 16: instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 24: instance.entity_id = (long)ProtocolParser.ReadUInt64(stream); return true;
                    case 32: instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream); return true;
                    case 42: instance.authoring_tool_id = ProtocolParser.ReadString(stream); return true;
                    default: return false;
                }
            });
            return instance;
        }
    }

    public class SelectionStorageItemsLIILS
    {
        public List<SelectionStorageItemLIILS> items { get; set; }

        public static void Serialize(Stream stream, SelectionStorageItemsLIILS instance)
        {
            if (instance.items == null) return;
            foreach (var item in instance.items)
                Wire2.WriteNested(stream, 10, item, SelectionStorageItemLIILS.Serialize);
        }
        public static byte[] SerializeToBytes(SelectionStorageItemsLIILS instance) => Wire2.ToBytes(instance, Serialize);
        public static SelectionStorageItemsLIILS Deserialize(byte[] buffer)
        {
            var instance = new SelectionStorageItemsLIILS { items = new List<SelectionStorageItemLIILS>() };
            using (var stream = new MemoryStream(buffer))
                Wire2.ReadFields(stream, -1, k =>
                {
                    if (k != 10) return false;
                    instance.items.Add(SelectionStorageItemLIILS.DeserializeLengthDelimited(stream));
                    return true;
                });
            return instance;
        }
    }
}
