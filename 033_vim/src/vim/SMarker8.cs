/*
 * Reads and writes protocol buffer messages for selection items, a list container of them, and
 * clash records, using the SilentOrbit ProtocolParser helpers. Each type has an unbounded
 * Deserialize that reads until the stream ends. It also has a length-prefixed variant that reads a
 * varint length and hands off to a bounded DeserializeLength, and a Serialize that writes tag
 * bytes followed by values. Nested messages, such as each item in Compressed and the center of a
 * ClashItem, are first written to a pooled memory stream so their byte length can precede them.
 * Deserializing into an existing instance overwrites the scalar fields found in the input and
 * appends to lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
  public partial class SMarker
  {
    public partial class SelectionNameStorage
    {
      public partial class SelectionItem
      {
        /// <summary>
        /// Reads key/value pairs until ReadByte returns -1, so the rest of the stream is taken as
        /// one message. Each single key byte is a protobuf tag: the field number shifted left three
        /// bits plus the wire type. For example, 16 is field 2 as a varint and 50 is field 6 as
        /// length-delimited. Fields absent from the input keep whatever value instance already
        /// held.
        /// </summary>
        public static SelectionItem Deserialize(Stream stream, SelectionItem instance)
        {
          while (true)
          {
            int b = stream.ReadByte();
            // Here the end of the stream is the normal end of the message, unlike in
            // DeserializeLength, where it throws.
            if (b == -1)
              break;
            switch (b)
            {
              case 10:
                instance.name = ProtocolParser.ReadString(stream);
                continue;
              case 16:
                // Varints come back as ulong, and this cast keeps the low 32 bits. So a negative
                // int written through Serialize's (ulong) cast reads back as the same negative
                // value.
                instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                continue;
              case 24:
                instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                continue;
              case 32:
                instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
                continue;
              case 40:
                instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                continue;
              case 50:
                instance.ATID = ProtocolParser.ReadString(stream);
                continue;
              default:
                // Any key not matched as one byte is decoded in full, whether an unknown field or
                // a tag of 128 and above. SkipKey can then pass over its value by wire type, so
                // fields this code does not know are ignored rather than breaking the read.
                Key key = ProtocolParser.ReadKey((byte)b, stream);
                switch (key.Field)
                {
                  // Field number 0 is never valid in the protobuf encoding, so reaching it means
                  // the reader is out of step with the data.
                  case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }

          return instance;
        }

        public static SelectionItem DeserializeLengthDelimited(Stream stream, SelectionItem instance)
        {
          // The prefix is a varint byte count; for example, a prefix byte 0x07 means the next
          // seven bytes form the message.
          long limit = ProtocolParser.ReadUInt32(stream);
          return DeserializeLength(stream, (int)limit, instance);
        }

        public static SelectionItem DeserializeLength(Stream stream, int length, SelectionItem instance)
        {
          // Needs a stream that reports Position. The message ends at an absolute offset; for
          // example, Position 20 and length 7 give a limit of 27.
          long limit = stream.Position + length;
          while (true)
          {
            // Landing exactly on the limit ends the message. Going past it means a field value ran
            // across the boundary, and an exception is raised instead of reading on into the
            // following bytes.
            if (stream.Position >= limit)
            {
              if (stream.Position == limit)
                break;
              else throw new System.InvalidOperationException("Read past max limit");
            }
            int b = stream.ReadByte();
            // Inside a declared length, running out of data is an error rather than a normal end.
            if (b == -1) throw new System.IO.EndOfStreamException();
            switch (b)
            {
              case 10:
                instance.name = ProtocolParser.ReadString(stream);
                continue;
              case 16:
                instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                continue;
              case 24:
                instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                continue;
              case 32:
                instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
                continue;
              case 40:
                instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                continue;
              case 50:
                instance.ATID = ProtocolParser.ReadString(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte)b, stream);
                switch (key.Field)
                {
                  case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }

          return instance;
        }

        /// <summary>
        /// Writes fields in field-number order. Strings are omitted when null, while the four
        /// integers are always written, zero included. A negative int cast to ulong becomes a large
        /// unsigned value and takes the full ten varint bytes.
        /// </summary>
        public static void Serialize(Stream stream, SelectionItem instance)
        {
          if (instance.name != null)
          {
            stream.WriteByte(10);
            ProtocolParser.WriteString(stream, instance.name);
          }

          stream.WriteByte(16);
          ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);

          stream.WriteByte(24);
          ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);

          stream.WriteByte(32);
          ProtocolParser.WriteUInt64(stream, (ulong)instance.entity_id);

          stream.WriteByte(40);
          ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);

          if (instance.ATID != null)
          {
            stream.WriteByte(50);
            ProtocolParser.WriteString(stream, instance.ATID);
          }

        }

        /// <summary>
        /// Serializes into a pooled stream and copies its bytes out with ToArray before the using
        /// block disposes the stream.
        /// </summary>
        public static byte[] SerializeToBytes(SelectionItem instance)
        {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }


      /// <summary>
      /// Message whose only known field is a repeated field 1 holding length-prefixed SelectionItem
      /// messages.
      /// </summary>
      public class Compressed
      {

        public List<vim.SMarker.SelectionNameStorage.SelectionItem> items {get;set;}
        /// <summary>
        /// Each single-argument overload creates a fresh Compressed and forwards to the overload of
        /// the same name that takes an instance.
        /// </summary>
        public static Compressed Deserialize(Stream stream)
        {
          var instance = new Compressed();
          Deserialize(stream, instance);
          return instance;
        }

        public static Compressed DeserializeLengthDelimited(Stream stream)
        {
          var instance = new Compressed();
          DeserializeLengthDelimited(stream, instance);
          return instance;
        }

        public static Compressed DeserializeLength(Stream stream, int length)
        {
          var instance = new Compressed();
          DeserializeLength(stream, length, instance);
          return instance;
        }

        /// <summary>
        /// The whole buffer is read as one message, since the unbounded reader stops only at the
        /// end of the MemoryStream.
        /// </summary>
        public static Compressed Deserialize(byte[] buffer)
        {
          var instance = new Compressed();
          using(var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
          return instance;
        }

        public static Compressed Deserialize(byte[] buffer, Compressed instance)
        {
          using(var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
          return instance;
        }

        /// <summary>
        /// Creates items if it is null, then appends one entry per field-1 record. On an instance
        /// that already holds items, the new ones are added after them instead of replacing them.
        /// Each item carries its own length prefix, so the item reader stops at its boundary while
        /// this loop runs to the end of the stream.
        /// </summary>
        public static Compressed Deserialize(Stream stream, Compressed instance)
        {
          if(instance.items == null)
            instance.items = new List<vim.SMarker.SelectionNameStorage.SelectionItem>();
          while(true)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              break;
            switch (keyByte)
            {
              case 10:
                instance.items.Add(vim.SMarker.SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                  case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          return instance;
        }

        /// <summary>
        /// The list is created before the length prefix is read, so even a zero-length message
        /// leaves items non-null.
        /// </summary>
        public static Compressed DeserializeLengthDelimited(Stream stream, Compressed instance)
        {
          if(instance.items == null)
            instance.items = new List<vim.SMarker.SelectionNameStorage.SelectionItem>();
          long limit = ProtocolParser.ReadUInt32(stream);
          return DeserializeLength(stream, (int)limit, instance);
        }

        public static Compressed DeserializeLength(Stream stream, int length, Compressed instance)
        {
          if(instance.items == null)
            instance.items = new List<vim.SMarker.SelectionNameStorage.SelectionItem>();
          // The same bounded loop as SelectionItem.DeserializeLength; overshooting the limit
          // throws, and reaching it exactly ends the read.
          long limit = stream.Position + length;
          while (true)
          {
            if (stream.Position >= limit)
            {
              if (stream.Position == limit)
                break;
              else throw new System.InvalidOperationException("Read past max limit");
            }
            int b = stream.ReadByte();
            if (b == -1) throw new System.IO.EndOfStreamException();
            switch (b)
            {
              case 10:
                instance.items.Add(vim.SMarker.SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte)b, stream);
                switch (key.Field)
                {
                  case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }

          return instance;
        }

        /// <summary>
        /// Each item gets tag byte 10, then its length, then its bytes. The item is serialized into
        /// a pooled stream first because the length prefix has to be written before the content. A
        /// null items list writes nothing, which a reader turns back into an empty list.
        /// </summary>
        public static void Serialize(Stream stream, Compressed instance)
        {
          if(instance.items != null)
          {
            foreach(var item in instance.items)
            {
              stream.WriteByte(10);
              using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
              {
                vim.SMarker.SelectionNameStorage.SelectionItem.Serialize(ms, item);
                // The nested length is written as a uint varint. For example, a 12-byte item
                // produces the single prefix byte 12 before its contents.
                uint msLengthValue4 = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, msLengthValue4);
                ms.WriteTo(stream);
              }
            }
          }

        }

        public static byte[] SerializeToBytes(Compressed instance)
        {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }


      /// <summary>
      /// Values 0 and 1 are the only named members; the shown code never reads or writes them.
      /// </summary>
      public enum CompressMethod
      {
        None = 0,
        Deflate = 1,
      }
    }


    /// <summary>
    /// Value type, so the deserializers take it by ref in order to fill the caller's own copy.
    /// center is a public field rather than a property because C# can pass only fields and
    /// variables by ref, as the call into Vector3.DeserializeLengthDelimited does.
    /// </summary>
    public struct ClashItem
    {
      public Vector3 center;
      public float distance {get;set;}
      public string src0 {get;set;}
      public string src1 {get;set;}
      public string category0 {get;set;}
      public string category1 {get;set;}
      public int discipline0 {get;set;}
      public int discipline1 {get;set;}
      public string level {get;set;}
      public string grid1 {get;set;}
      public string grid2 {get;set;}
      public string authoring_tool_id0 {get;set;}
      public string authoring_tool_id1 {get;set;}
      public string name {get;set;}
      public int navisworks_status {get;set;}
      public string guid {get;set;}
      public static ClashItem Deserialize(Stream stream)
      {
        // Starting from default means every field missing from the input stays null, zero, or a
        // default Vector3.
        var instance = default(ClashItem);
        Deserialize(stream, ref instance);
        return instance;
      }

      public static ClashItem DeserializeLengthDelimited(Stream stream)
      {
        var instance = default(ClashItem);
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }

      public static ClashItem DeserializeLength(Stream stream, int length)
      {
        var instance = default(ClashItem);
        DeserializeLength(stream, length, ref instance);
        return instance;
      }

      public static ClashItem Deserialize(byte[] buffer)
      {
        var instance = default(ClashItem);
        using(var ms = new MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      public static ClashItem Deserialize(byte[] buffer, ref ClashItem instance)
      {
        using(var ms = new MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      /// <summary>
      /// Tag 21 is field 2 with wire type 5, a 4-byte value read as float. Tag 122 is field 15,
      /// length-delimited. Fields 16 and 17 have tags 128 and 138, which need two varint bytes and
      /// cannot match a single byte, so they are resolved after ReadKey in the inner switch.
      /// </summary>
      public static ClashItem Deserialize(Stream stream, ref ClashItem instance)
      {
        while(true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          switch (keyByte)
          {
            case 10:
              // Reads the nested length-prefixed message straight into the center field of the
              // caller's struct.
              vim.Vector3.DeserializeLengthDelimited(stream, ref instance.center);
              continue;
            case 21:
              instance.distance = ProtocolParser.ReadFloat(stream);
              continue;
            case 26:
              instance.src0 = ProtocolParser.ReadString(stream);
              continue;
            case 34:
              instance.src1 = ProtocolParser.ReadString(stream);
              continue;
            case 42:
              instance.category0 = ProtocolParser.ReadString(stream);
              continue;
            case 50:
              instance.category1 = ProtocolParser.ReadString(stream);
              continue;
            case 56:
              instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 64:
              instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 74:
              instance.level = ProtocolParser.ReadString(stream);
              continue;
            case 82:
              instance.grid1 = ProtocolParser.ReadString(stream);
              continue;
            case 90:
              instance.grid2 = ProtocolParser.ReadString(stream);
              continue;
            case 98:
              instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
              continue;
            case 106:
              instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
              continue;
            case 122:
              instance.name = ProtocolParser.ReadString(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                // The value is accepted only with the expected wire type. On a mismatch, break
                // leaves the inner switch and SkipKey passes over the value instead of misreading
                // it.
                case 16: if(key.WireType != Wire.Varint) break; instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream); continue;
                case 17: if(key.WireType != Wire.LengthDelimited) break; instance.guid = ProtocolParser.ReadString(stream); continue;
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }

        return instance;
      }

      public static ClashItem DeserializeLengthDelimited(Stream stream, ref ClashItem instance)
      {
        // The varint prefix gives the byte count that DeserializeLength uses to compute its end
        // offset.
        long limit = ProtocolParser.ReadUInt32(stream);
        return DeserializeLength(stream, (int)limit, ref instance);
      }

      public static ClashItem DeserializeLength(Stream stream, int length, ref ClashItem instance)
      {
        // The end offset is absolute, so the bounded loop works only on streams whose Position is
        // meaningful.
        long limit = stream.Position + length;
        while (true)
        {
          if (stream.Position >= limit)
          {
            if (stream.Position == limit)
              break;
            else throw new System.InvalidOperationException("Read past max limit");
          }
          int b = stream.ReadByte();
          if (b == -1) throw new System.IO.EndOfStreamException();
          switch (b)
          {
            case 10:
              vim.Vector3.DeserializeLengthDelimited(stream, ref instance.center);
              continue;
            case 21:
              instance.distance = ProtocolParser.ReadFloat(stream);
              continue;
            case 26:
              instance.src0 = ProtocolParser.ReadString(stream);
              continue;
            case 34:
              instance.src1 = ProtocolParser.ReadString(stream);
              continue;
            case 42:
              instance.category0 = ProtocolParser.ReadString(stream);
              continue;
            case 50:
              instance.category1 = ProtocolParser.ReadString(stream);
              continue;
            case 56:
              instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 64:
              instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 74:
              instance.level = ProtocolParser.ReadString(stream);
              continue;
            case 82:
              instance.grid1 = ProtocolParser.ReadString(stream);
              continue;
            case 90:
              instance.grid2 = ProtocolParser.ReadString(stream);
              continue;
            case 98:
              instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
              continue;
            case 106:
              instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
              continue;
            case 122:
              instance.name = ProtocolParser.ReadString(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)b, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                // Same wire-type guard as the unbounded reader: a wrong wire type falls through to
                // SkipKey.
                case 16: if(key.WireType != Wire.Varint) break; instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream); continue;
                case 17: if(key.WireType != Wire.LengthDelimited) break; instance.guid = ProtocolParser.ReadString(stream); continue;
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }

        return instance;
      }

      /// <summary>
      /// center and distance are always written. center goes out as a nested message with a length
      /// prefix, and distance with tag 21 as a 4-byte float. The optional strings follow in field
      /// order, each only when non-null.
      /// </summary>
      public static void Serialize(Stream stream, ClashItem instance)
      {
        stream.WriteByte(10);
        using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          vim.Vector3.Serialize(ms, instance.center);
          // The center's encoded length is known only after it has been serialized into the pooled
          // stream, which is why that step comes first.
          uint msLengthValue19 = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, msLengthValue19);
          ms.WriteTo(stream);
        }

        stream.WriteByte(21);
        ProtocolParser.WriteFloat(stream, instance.distance);

        if (instance.src0 != null)
        {
          stream.WriteByte(26);
          ProtocolParser.WriteString(stream, instance.src0);
        }

        if (instance.src1 != null)
        {
          stream.WriteByte(34);
          ProtocolParser.WriteString(stream, instance.src1);
        }

        if (instance.category0 != null)
        {
          stream.WriteByte(42);
          ProtocolParser.WriteString(stream, instance.category0);
        }

        if (instance.category1 != null)
        {
          stream.WriteByte(50);
          ProtocolParser.WriteString(stream, instance.category1);
        }

        stream.WriteByte(56);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline0);

        stream.WriteByte(64);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline1);

        if (instance.level != null)
        {
          stream.WriteByte(74);
          ProtocolParser.WriteString(stream, instance.level);
        }

        if (instance.grid1 != null)
        {
          stream.WriteByte(82);
          ProtocolParser.WriteString(stream, instance.grid1);
        }

        if (instance.grid2 != null)
        {
          stream.WriteByte(90);
          ProtocolParser.WriteString(stream, instance.grid2);
        }

        if (instance.authoring_tool_id0 != null)
        {
          stream.WriteByte(98);
          ProtocolParser.WriteString(stream, instance.authoring_tool_id0);
        }

        if (instance.authoring_tool_id1 != null)
        {
          stream.WriteByte(106);
          ProtocolParser.WriteString(stream, instance.authoring_tool_id1);
        }

        if (instance.name != null)
        {
          stream.WriteByte(122);
          ProtocolParser.WriteString(stream, instance.name);
        }


        // Field 16 as a varint has tag 128, encoded as the two varint bytes 128 and 1: the low
        // seven bits with the continuation bit set, then 1. navisworks_status is always written,
        // even when zero.
        stream.Write(new byte[]{128,1}, 0, 2);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);

        if (instance.guid != null)
        {
          // Field 17, length-delimited, has tag 17 shifted left three bits plus 2, which is 138;
          // as a varint that is the two bytes 138 and 1.
          stream.Write(new byte[]{138,1}, 0, 2);
          ProtocolParser.WriteString(stream, instance.guid);
        }

      }

      public static byte[] SerializeToBytes(ClashItem instance)
      {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }

    public partial class Clash
    {
      /// <summary>
      /// A public field, unlike the other members, which are properties.
      /// </summary>
      public List<vim.SMarker.ClashItem> items;
      public string name {get;set;}
      public string test {get;set;}
      public string group {get;set;}
      public string guid {get;set;}
      public string test_guid {get;set;}
      public int navisworks_status {get;set;}
      public int version {get;set;}
      public string assigned {get;set;}
      /// <summary>
      /// Each static overload here creates a new Clash and forwards to the overload of the same
      /// name that takes an existing instance.
      /// </summary>
      public static Clash Deserialize(Stream stream)
      {
        var instance = new Clash();
        Deserialize(stream, instance);
        return instance;
      }

      public static Clash DeserializeLengthDelimited(Stream stream)
      {
        var instance = new Clash();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }

      public static Clash DeserializeLength(Stream stream, int length)
      {
        var instance = new Clash();
        DeserializeLength(stream, length, instance);
        return instance;
      }

      /// <summary>
      /// The buffer is wrapped in a MemoryStream and read to its end as a single Clash message.
      /// </summary>
      public static Clash Deserialize(byte[] buffer)
      {
        var instance = new Clash();
        using(var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      public static Clash Deserialize(byte[] buffer, Clash instance)
      {
        using(var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
    }
  }

}
