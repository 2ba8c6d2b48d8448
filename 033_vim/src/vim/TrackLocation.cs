/*
 * Pairs a file name with an ordered list of ItemLocation entries, a millisecond duration and a
 * first-frame string, and reads or writes them in protocol-buffer wire format. IsLocalEquals
 * checks the scalar fields before walking the items. The readers append to the item list and
 * overwrite the strings, so a reused instance gathers items across reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{

  public class TrackLocation
  {
    public string file_name { get; set; }
    public List<ItemLocation> items { get; set; }
    public int durationMS { get; set; }
    public string firstFrame { get; set; }
    /// <summary>
    /// Passes the items to ItemLocation.FilesSize as stored.
    /// </summary>
    public long FilesSize { get { return ItemLocation.FilesSize(items); } }

    /// <summary>
    /// File names compare case-insensitively with invariant culture, so "Clip.MP4" equals
    /// "clip.mp4". firstFrame uses the plain ordinal, case-sensitive comparison. Items match
    /// pairwise in order, and two null lists count as equal once the other fields agree.
    /// </summary>
    public static bool IsLocalEquals(TrackLocation items0, TrackLocation items1)
    {
      if (items0 == null && items1 != null) return false;
      if (items0 != null && items1 == null) return false;
      if (items0 == null && items1 == null) return true;
      if (!String.Equals(items0.file_name, items1.file_name, StringComparison.InvariantCultureIgnoreCase)) return false;
      if (items0.durationMS != items1.durationMS) return false;
      if (!String.Equals(items0.firstFrame, items1.firstFrame)) return false;
      if (items0.items == null && items1.items != null) return false;
      if (items0.items != null && items1.items == null) return false;
      if (items0.items == null && items1.items == null) return true;
      if (items0.items.Count != items1.items.Count) return false;
      int lenth = items0.items.Count;
      for (int i = 0; i < lenth; i++)
      {
        if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]))
          return false;
      }


      return true;
    }

    public static TrackLocation Deserialize(Stream stream)
    { var instance = new TrackLocation(); Deserialize(stream, instance); return instance; }

    public static TrackLocation DeserializeLengthDelimited(Stream stream)
    { var instance = new TrackLocation(); DeserializeLengthDelimited(stream, instance); return instance; }

    public static TrackLocation DeserializeLength(Stream stream, int length)
    { var instance = new TrackLocation(); DeserializeLength(stream, length, instance); return instance; }

    public static TrackLocation Deserialize(byte[] buffer)
    { var instance = new TrackLocation(); using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

    public static TrackLocation Deserialize(byte[] buffer, TrackLocation instance)
    { using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

    /// <summary>
    /// Reads until end of stream. Keys 10 and 34 are the strings in fields 1 and 4, 18 appends an
    /// item (field 2), and 24 is the varint duration (field 3). A repeated string field keeps its
    /// last value.
    /// </summary>
    public static TrackLocation Deserialize(Stream stream, TrackLocation instance)
    {
      if(instance.items == null)
        instance.items = new List<ItemLocation>();
      while(true)
      { int key = stream.ReadByte();
        switch(key)
        {
          case -1: return instance;
          case 10:
            instance.file_name = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
            continue;
          case 24:
            // Truncated from 64 bits in an unchecked context, so a negative duration written
            // through the (ulong) cast reads back unchanged.
            instance.durationMS = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.firstFrame = ProtocolParser.ReadString(stream);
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
    }

    /// <summary>
    /// Bounded by a varint length prefix, with the same exact-end check and early end-of-stream
    /// exception as the other bounded readers.
    /// </summary>
    public static TrackLocation DeserializeLengthDelimited(Stream stream, TrackLocation instance)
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
            instance.file_name = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
            continue;
          case 24:
            instance.durationMS = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.firstFrame = ProtocolParser.ReadString(stream);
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
    /// The caller supplies the byte count instead of a prefix.
    /// </summary>
    public static TrackLocation DeserializeLength(Stream stream, int length, TrackLocation instance)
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
            instance.file_name = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
            continue;
          case 24:
            instance.durationMS = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.firstFrame = ProtocolParser.ReadString(stream);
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
    /// file_name and firstFrame are left out when null, so a null string reads back as null;
    /// durationMS is always written, even as zero. Items keep list order, each under tag 0x12 with
    /// its own length prefix.
    /// </summary>
    public static void Serialize(Stream stream, TrackLocation instance)
    {
      var key_file_name = instance.file_name;
      if (key_file_name != null)
      {
        stream.WriteByte(0xA);
        ProtocolParser.WriteString(stream, key_file_name);
      }
      var key_items = instance.items;
      if (key_items != null)
        foreach(var i in key_items)
        {
          stream.WriteByte(0x12);
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            ItemLocation.Serialize(ms, i);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
          }
        }
      stream.WriteByte(0x18);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.durationMS);
      var key_firstFrame = instance.firstFrame;
      if (key_firstFrame != null)
      {
        stream.WriteByte(0x22);
        ProtocolParser.WriteString(stream, key_firstFrame);
      }
    }

    /// <summary>
    /// Encodes into a pooled stream and returns a new array.
    /// </summary>
    public static byte[] SerializeToBytes(TrackLocation instance)
    {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
