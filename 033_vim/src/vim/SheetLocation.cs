/*
 * Groups an ordered list of ItemLocation entries with an optional SSheet, a page number, a
 * rotation and a flag. It compares two such groups in two ways and reads or writes them in
 * protocol-buffer wire format. IsFilesEquals looks only at the items, while IsLocalEquals also
 * checks page, rotation and the sheet's encoded bytes. The readers append items and merge into an
 * existing sheet, so reading into a reused instance accumulates data rather than replacing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{

  public class SheetLocation
  {
    public List<ItemLocation> items { get; set; }
    public SSheet sheet { get; set; }
    public int page_num { get; set; }
    public int rotation { get; set; }
    public bool fts { get; set; }
    /// <summary>
    /// Passes the item list to ItemLocation.FilesSize as stored, which can be null on an instance
    /// that was not deserialized.
    /// </summary>
    public long FilesSize { get { return ItemLocation.FilesSize(items); } }

    /// <summary>
    /// Equal when both are null, when both item lists are null, or when the lists have the same
    /// length and match pairwise in order under ItemLocation.IsFilesEquals. Page, rotation, sheet
    /// and fts are ignored, and the same items in a different order compare unequal.
    /// </summary>
    public static bool IsFilesEquals(SheetLocation items0, SheetLocation items1)
    {
      if (items0 == null && items1 != null) return false;
      if (items0 != null && items1 == null) return false;
      if (items0 == null && items1 == null) return true;
      if (items0.items == null && items1.items != null) return false;
      if (items0.items != null && items1.items == null) return false;
      if (items0.items == null && items1.items == null) return true;
      if (items0.items.Count != items1.items.Count) return false;
      int lenth = items0.items.Count;
      for (int i = 0; i < lenth; i++)
      {
        if (!ItemLocation.IsFilesEquals(items0.items[i], items1.items[i]))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Stricter than IsFilesEquals. Items are matched in order with ItemLocation.IsLocalEquals,
    /// then page_num and rotation are compared, then the sheets by their encoded bytes. fts is not
    /// compared.
    /// </summary>
    public static bool IsLocalEquals(SheetLocation items0, SheetLocation items1)
    {
      if (items0 == null && items1 != null) return false;
      if (items0 != null && items1 == null) return false;
      if (items0 == null && items1 == null) return true;
      if (items0.items == null && items1.items != null) return false;
      if (items0.items != null && items1.items == null) return false;
      // When both item lists are null there are no items to compare; page, rotation and sheet
      // still are.
      if (items0.items != null && items0.items.Count != items1.items.Count) return false;
      int lenth = items0.items?.Count ?? 0;
      for (int i = 0; i < lenth; i++)
      {
        if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]))
          return false;
      }
      if (items0.page_num != items1.page_num) return false;
      if (items0.rotation != items1.rotation) return false;

      // Comparing encoded bytes makes two separately built SSheet objects equal whenever they
      // serialize identically. A missing sheet contributes null bytes.
      var bytes0 = items0.sheet != null ? SSheet.SerializeToBytes(items0.sheet) : null;
      var bytes1 = items1.sheet != null ? SSheet.SerializeToBytes(items1.sheet) : null;

      return ralveto.Utils.IsEquals(bytes0, bytes1);
    }

    public static SheetLocation Deserialize(Stream stream)
    { var instance = new SheetLocation(); Deserialize(stream, instance); return instance; }

    public static SheetLocation DeserializeLengthDelimited(Stream stream)
    { var instance = new SheetLocation(); DeserializeLengthDelimited(stream, instance); return instance; }

    public static SheetLocation DeserializeLength(Stream stream, int length)
    { var instance = new SheetLocation(); DeserializeLength(stream, length, instance); return instance; }

    public static SheetLocation Deserialize(byte[] buffer)
    { var instance = new SheetLocation(); using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

    public static SheetLocation Deserialize(byte[] buffer, SheetLocation instance)
    { using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

    /// <summary>
    /// Reads until end of stream. Key 10 appends an item (field 1), 26 is the sheet (field 3), and
    /// 32, 40 and 48 are the varint fields 4, 5 and 6.
    /// </summary>
    public static SheetLocation Deserialize(Stream stream, SheetLocation instance)
    {
      // The list is created only when absent, so each item key appends to whatever the instance
      // already holds.
      if (instance.items == null)
        instance.items = new List<ItemLocation>();
      while (true)
      {
        int key = stream.ReadByte();
        switch (key)
        {
          case -1: return instance;
          case 10:
            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
            continue;
          // A second sheet field is read into the sheet already present instead of replacing it,
          // as protocol buffers merge embedded messages.
          case 26:
            if (instance.sheet == null)
              instance.sheet = SSheet.DeserializeLengthDelimited(stream);
            else
              SSheet.DeserializeLengthDelimited(stream, instance.sheet);
            continue;
          case 32:
            // Reads an unsigned 64-bit varint and truncates it to int in an unchecked context,
            // undoing the (ulong) cast in Serialize. For example, rotation -90 is written as
            // 18446744073709551526 and reads back as -90.
            instance.page_num = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.fts = ProtocolParser.ReadBool(stream);
            continue;
          default:
            var key1 = ProtocolParser.ReadKey((byte)key, stream);
            switch (key1.Field)
            { 
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
    }

    /// <summary>
    /// Bounded by a varint length prefix; reading must end exactly on that limit, and an early end
    /// of stream throws.
    /// </summary>
    public static SheetLocation DeserializeLengthDelimited(Stream stream, SheetLocation instance)
    {
      if(instance.items == null)
        instance.items = new List<ItemLocation>();
      long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
      while(stream.Position < limit)
      { int key = stream.ReadByte();
        if (key == -1)
          throw new System.IO.EndOfStreamException();
        switch(key)
        {
          case 10:
            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
            continue;
          case 26:
            if(instance.sheet == null)
              instance.sheet = SSheet.DeserializeLengthDelimited(stream);
            else
              SSheet.DeserializeLengthDelimited(stream, instance.sheet);
            continue;
          case 32:
            instance.page_num = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.fts = ProtocolParser.ReadBool(stream);
            continue;
          default:
            var key1 = ProtocolParser.ReadKey((byte)key, stream);
            switch(key1.Field){ 
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Same as the length-delimited reader, with the byte count given by the caller.
    /// </summary>
    public static SheetLocation DeserializeLength(Stream stream, int length, SheetLocation instance)
    {
      if(instance.items == null)
        instance.items = new List<ItemLocation>();
      long limit = stream.Position + length;
      while(stream.Position < limit)
      { int key = stream.ReadByte();
        if (key == -1)
          throw new System.IO.EndOfStreamException();
        switch(key)
        {
          case 10:
            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
            continue;
          case 26:
            if(instance.sheet == null)
              instance.sheet = SSheet.DeserializeLengthDelimited(stream);
            else
              SSheet.DeserializeLengthDelimited(stream, instance.sheet);
            continue;
          case 32:
            instance.page_num = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.fts = ProtocolParser.ReadBool(stream);
            continue;
          default:
            var key1 = ProtocolParser.ReadKey((byte)key, stream);
            switch(key1.Field){ 
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Writes each item in list order with its own tag and length prefix. A null list or null sheet
    /// writes nothing for that field, but page_num, rotation and fts are always written, even when
    /// zero or false.
    /// </summary>
    public static void Serialize(Stream stream, SheetLocation instance)
    {
      var key_items = instance.items;
      if (key_items != null)
        foreach(var i in key_items)
        {
          stream.WriteByte(0xA);
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            ItemLocation.Serialize(ms, i);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
          }
        }
      var key_sheet = instance.sheet;
      if (key_sheet != null)
      {
        stream.WriteByte(0x1A);
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          SSheet.Serialize(ms, key_sheet);
          uint length = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, length);
          ms.WriteTo(stream);
        }
      }
      stream.WriteByte(0x20);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.page_num);
      stream.WriteByte(0x28);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.rotation);
      stream.WriteByte(0x30);
      ProtocolParser.WriteBool(stream, instance.fts);
    }

    /// <summary>
    /// Encodes into a pooled stream and returns a new array.
    /// </summary>
    public static byte[] SerializeToBytes(SheetLocation instance)
    {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
