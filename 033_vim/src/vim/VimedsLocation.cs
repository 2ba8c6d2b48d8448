/*
 * Holds an ordered list of ItemLocation entries and converts it to and from protocol buffers, with
 * the list as the only field (field 1, each entry length-prefixed). CreateEmpty builds a list of
 * default entries, while FilesSize and IsLocalEquals delegate to ItemLocation. The Deserialize
 * overloads follow the same three patterns as VimedTreeNode: read to end of stream, read to a
 * length prefix, or read a caller-given length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class VimedsLocation
    {
        public List<ItemLocation> list { get; set; }

        /// <summary>
        /// Pre-sizes the list and fills it with count default ItemLocation objects, so indexes 0 to
        /// count-1 can be assigned directly. A count of 0 gives an empty non-null list, and a
        /// negative count throws from the List constructor.
        /// </summary>
        public static VimedsLocation CreateEmpty(int count)
        {
            var l = new VimedsLocation();
            l.list = new List<ItemLocation>(count);
            for (int i = 0; i < count; i++)
            {
                l.list.Add(new ItemLocation());
            }
            return l;
        }
        
        /// <summary>
        /// Passes the list to ItemLocation.FilesSize unchanged, including when it is null.
        /// </summary>
        public long FilesSize => ItemLocation.FilesSize(list);

        /// <summary>
        /// Two null containers, or two null lists, count as equal, but null against non-null never
        /// does. Otherwise counts must match and entries are compared pairwise by position with
        /// ItemLocation.IsLocalEquals, so the same entries in a different order compare unequal.
        /// </summary>
        public static bool IsLocalEquals(VimedsLocation items0, VimedsLocation items1)
        {
            if (items0 == null && items1 != null) return false;
            if (items0 != null && items1 == null) return false;
            if (items0 == null && items1 == null) return true;

            if (items0.list == null && items1.list != null) return false;
            if (items0.list != null && items1.list == null) return false;
            if (items0.list == null && items1.list == null) return true;

            if (items0.list.Count != items1.list.Count) return false;
            var cnt = items0.list.Count;
            for (int i = 0; i < cnt; i++)
                if (!ItemLocation.IsLocalEquals(items0.list[i], items1.list[i]))
                    return false;
            return true;
        }

        public static VimedsLocation Deserialize(Stream stream)
        {
            var instance = new VimedsLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static VimedsLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new VimedsLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static VimedsLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new VimedsLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static VimedsLocation Deserialize(byte[] buffer)
        {
            var instance = new VimedsLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static VimedsLocation Deserialize(byte[] buffer, VimedsLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Each tag byte 10 (field 1, length-delimited) appends one entry and any other field is
        /// skipped. Reading stops at end of stream, and entries are appended to whatever list the
        /// instance already holds.
        /// </summary>
        public static VimedsLocation Deserialize(Stream stream, VimedsLocation instance)
        {
            if (instance.list == null)
                instance.list = new List<ItemLocation>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (keyByte == 10)
                {
                    instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
                    continue;
                }

                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static VimedsLocation DeserializeLengthDelimited(Stream stream, VimedsLocation instance)
        {
            if (instance.list == null)
                instance.list = new List<ItemLocation>();
            // The length prefix is added to the position just after it, giving the absolute end of
            // this message; the stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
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
                if (keyByte == 10)
                {
                    instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
                    continue;
                }

                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static VimedsLocation DeserializeLength(Stream stream, int length, VimedsLocation instance)
        {
            if (instance.list == null)
                instance.list = new List<ItemLocation>();
            // Same bounds as the prefixed reader, but the caller supplies the length, so no prefix
            // is read.
            long limit = stream.Position + length;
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
                if (keyByte == 10)
                {
                    instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
                    continue;
                }

                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// A null or empty list writes nothing, and both read back as an empty list. Each entry is
        /// first serialized into a pooled buffer so its length can be written as the prefix before
        /// its bytes.
        /// </summary>
        public static void Serialize(Stream stream, VimedsLocation instance)
        {
            if (instance.list != null)
            {
                foreach (var item in instance.list)
                {
                    stream.WriteByte(10);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ItemLocation.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// The array is copied out before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(VimedsLocation instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
