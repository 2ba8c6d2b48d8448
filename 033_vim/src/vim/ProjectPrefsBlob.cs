// Written for the build: vim.ProjectPrefsBlob, the project preferences stored as one protobuf blob
// in the project's params table (ralveto.Project GetPrefs*/SetPrefs*): a list of key/value slots.
// Fields: ProjectPrefsBlob.slots=1; Slot.key=1, item=2; Item.as_string=1, as_int=2, as_float=3,
// as_int64=4, as_double=5, as_bytes=6, as_list_ints=7 (repeated varint), as_list_strings=8.
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class ProjectPrefsBlob
    {
        public List<Slot> slots;

        public class Item
        {
            public string as_string;
            public int as_int;
            public float as_float;
            public long as_int64;
            public double as_double;
            public byte[] as_bytes;
            public List<int> as_list_ints;
            public List<string> as_list_strings;

            internal static void Write(Stream stream, Item item)
            {
                if (item.as_string != null) { stream.WriteByte(10); ProtocolParser.WriteString(stream, item.as_string); }
                stream.WriteByte(16); ProtocolParser.WriteUInt64(stream, (ulong)(long)item.as_int);
                stream.WriteByte(29); ProtocolParser.WriteFloat(stream, item.as_float);
                stream.WriteByte(32); ProtocolParser.WriteUInt64(stream, (ulong)item.as_int64);
                stream.WriteByte(41); ProtocolParser.WriteDouble(stream, item.as_double);
                if (item.as_bytes != null) { stream.WriteByte(50); ProtocolParser.WriteBytes(stream, item.as_bytes); }
                if (item.as_list_ints != null)
                    foreach (var v in item.as_list_ints) { stream.WriteByte(56); ProtocolParser.WriteUInt64(stream, (ulong)(long)v); }
                if (item.as_list_strings != null)
                    foreach (var v in item.as_list_strings) { stream.WriteByte(66); ProtocolParser.WriteString(stream, v ?? ""); }
            }

            internal static Item Read(Stream stream, long limit)
            {
                var item = new Item();
                while (stream.Position < limit)
                {
                    int key = stream.ReadByte();
                    switch (key)
                    {
                        case 10: item.as_string = ProtocolParser.ReadString(stream); break;
                        case 16: item.as_int = (int)(long)ProtocolParser.ReadUInt64(stream); break;
                        case 29: item.as_float = ProtocolParser.ReadFloat(stream); break;
                        case 32: item.as_int64 = (long)ProtocolParser.ReadUInt64(stream); break;
                        case 41: item.as_double = ProtocolParser.ReadDouble(stream); break;
                        case 50: item.as_bytes = ProtocolParser.ReadBytes(stream); break;
                        case 56: (item.as_list_ints ??= new List<int>()).Add((int)(long)ProtocolParser.ReadUInt64(stream)); break;
                        case 66: (item.as_list_strings ??= new List<string>()).Add(ProtocolParser.ReadString(stream)); break;
                        case -1: throw new EndOfStreamException();
                        default: ProtocolParser.SkipKey(stream, ProtocolParser.ReadKey((byte)key, stream)); break;
                    }
                }
                return item;
            }
        }

        public class Slot
        {
            public string key;
            public Item item;
        }

        public static byte[] SerializeToBytes(ProjectPrefsBlob instance)
        {
            using (var ms = new MemoryStream())
            {
                if (instance.slots != null)
                {
                    foreach (var slot in instance.slots)
                    {
                        using (var sm = new MemoryStream())
                        {
                            if (slot.key != null) { sm.WriteByte(10); ProtocolParser.WriteString(sm, slot.key); }
                            if (slot.item != null)
                            {
                                using (var im = new MemoryStream())
                                {
                                    Item.Write(im, slot.item);
                                    sm.WriteByte(18);
                                    ProtocolParser.WriteBytes(sm, im.ToArray());
                                }
                            }
                            ms.WriteByte(10);
                            ProtocolParser.WriteBytes(ms, sm.ToArray());
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        public static ProjectPrefsBlob Deserialize(byte[] buffer)
        {
            var res = new ProjectPrefsBlob { slots = new List<Slot>() };
            using (var ms = new MemoryStream(buffer))
            {
                while (true)
                {
                    int key = ms.ReadByte();
                    if (key == -1) break;
                    if (key != 10) { ProtocolParser.SkipKey(ms, ProtocolParser.ReadKey((byte)key, ms)); continue; }
                    long limit = ProtocolParser.ReadUInt32(ms) + ms.Position;
                    var slot = new Slot();
                    while (ms.Position < limit)
                    {
                        int k = ms.ReadByte();
                        if (k == 10) slot.key = ProtocolParser.ReadString(ms);
                        else if (k == 18)
                        {
                            long l = ProtocolParser.ReadUInt32(ms) + ms.Position;
                            slot.item = Item.Read(ms, l);
                        }
                        else if (k == -1) throw new EndOfStreamException();
                        else ProtocolParser.SkipKey(ms, ProtocolParser.ReadKey((byte)k, ms));
                    }
                    res.slots.Add(slot);
                }
            }
            return res;
        }
    }
}
