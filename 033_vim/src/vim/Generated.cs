/*
 * Encodes and decodes a clash record and its items in the protocol-buffer wire format, and
 * converts the record to and from a compact storage form. Clash reads its fields one key at a time
 * from a stream, either to the stream's end or up to a given length, and writes them back with
 * each nested item length-prefixed. ClashStorage replaces every string in a clash and its items
 * with an integer index into one shared string table; strings shaped like the prefix followed by a
 * number get a negative index and no table entry. With more than 100 items, the constructor can
 * pack the items and the table into one byte array marked Deflate, which GetClash unpacks before
 * mapping indexes back to strings.
 */
using System;
using System.Collections.Generic;

namespace vim {
public partial class SMarker
{
public partial class Clash
{
  /// <summary>
  /// Parse the message from a buffer
  /// </summary>
  public static Clash Deserialize(System.IO.Stream stream, Clash instance)
  {
    // The repeated items field is appended to and never cleared, so a reused instance keeps its
    // earlier items and gains the new ones; the list is only created when it is absent.
    if(instance.items == null)
      instance.items = new List<global::vim.SMarker.ClashItem>();
    // Reads until the stream ends: a -1 from ReadByte at a key boundary is the normal end of the
    // message, so this overload expects the stream to hold exactly one message with nothing after
    // it.
    while (true)
    {
      var keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      // Each case is a one-byte protobuf key, the field number shifted left three bits plus the
      // wire type: 10 is field 1 length-delimited (1<<3|2), and 56 is field 7 varint (7<<3|0). A
      // known field only reaches this switch directly when its key fits in one byte.
      switch (keyByte)
      {
        case 10:
          instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.test = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.group = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 34:
          // Each nested item carries its own length prefix, so the item reader stops at the item's
          // end and this loop resumes with the next key.
          instance.items.Add(global::vim.SMarker.ClashItem.DeserializeLengthDelimited(stream));
          continue;
        case 42:
          instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 56:
          // The varint is read as 64 bits and cast to int; a negative value that Serialize wrote
          // as a sign-extended 64-bit number truncates back to the same negative int here.
          instance.navisworks_status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 64:
          instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 74:
          instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        default:
          // Keys not matched above, including multi-byte keys for higher field numbers, are
          // decoded fully here. Unrecognised fields are stepped over by their wire type. Field 0
          // never occurs in a valid message, so it signals misaligned data.
          var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
          
    return instance;
  }
  
  /// <summary>
  /// Reads a varint length prefix and then a message body of that many bytes. The stream must
  /// support Position, because the end is tracked as an absolute offset. Example: a prefix of 20
  /// that leaves Position at 101 gives a limit of 121.
  /// </summary>
  public static Clash DeserializeLengthDelimited(System.IO.Stream stream, Clash instance)
  {
    if(instance.items == null)
      instance.items = new List<global::vim.SMarker.ClashItem>();
    long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
    limit += stream.Position;
    while (true)
    {
      // Stopping exactly on the limit ends the message. Landing past it means a field's content
      // ran over the declared length, and that is reported rather than read on into the next
      // message.
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      var keyByte = stream.ReadByte();
      // Inside a bounded message, running out of bytes is an error, unlike the unbounded overload
      // where the end of the stream ends the message.
      if (keyByte == -1)
        throw new System.IO.EndOfStreamException();
      switch (keyByte)
      {
        case 10:
          instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.test = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.group = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 34:
          instance.items.Add(global::vim.SMarker.ClashItem.DeserializeLengthDelimited(stream));
          continue;
        case 42:
          instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 56:
          instance.navisworks_status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 64:
          instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 74:
          instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        default:
          var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
          
    return instance;
  }
  
  /// <summary>
  /// Same as the length-delimited form, but the byte count comes from the caller, so no prefix is
  /// read from the stream.
  /// </summary>
  public static Clash DeserializeLength(System.IO.Stream stream, int length, Clash instance)
  {
    if(instance.items == null)
      instance.items = new List<global::vim.SMarker.ClashItem>();
    long limit = stream.Position + length;
    while (true)
    {
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      var keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new System.IO.EndOfStreamException();
      switch (keyByte)
      {
        case 10:
          instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.test = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.group = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 34:
          instance.items.Add(global::vim.SMarker.ClashItem.DeserializeLengthDelimited(stream));
          continue;
        case 42:
          instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 56:
          instance.navisworks_status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 64:
          instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 74:
          instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        default:
          var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
          
    return instance;
  }
  
  /// <summary>
  /// Writes fields in field-number order. Null strings are omitted entirely; the two ints are
  /// written unconditionally, so a zero still costs a key byte and a value byte.
  /// </summary>
  public static void Serialize(System.IO.Stream stream, Clash instance)
  {
    if (instance.name != null)
    {
      stream.WriteByte(10);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
    }
    if (instance.test != null)
    {
      stream.WriteByte(18);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.test);
    }
    if (instance.group != null)
    {
      stream.WriteByte(26);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.group);
    }
    if (instance.items != null)
    {
      foreach (var item_ in instance.items)
      {
        // Each item is encoded into a pooled scratch stream first, because its length prefix must
        // come before its bytes and is not known until the item is encoded; WriteTo then copies
        // the buffered bytes after the prefix.
        stream.WriteByte(34);
        using (var item__ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          global::vim.SMarker.ClashItem.Serialize(item__ms, item_);
          uint item__size = (uint)item__ms.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, item__size);
          item__ms.WriteTo(stream);
        }
      }
    }
    if (instance.guid != null)
    {
      stream.WriteByte(42);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
    }
    if (instance.test_guid != null)
    {
      stream.WriteByte(50);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.test_guid);
    }
    stream.WriteByte(56);
    // Casting a negative int to ulong sign-extends it, so -1 becomes a ten-byte varint; the cast
    // back to int in Deserialize restores -1.
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
    stream.WriteByte(64);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
    if (instance.assigned != null)
    {
      stream.WriteByte(74);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.assigned);
    }
  }
  
  /// <summary>
  /// The pooled stream is given back on dispose, so ToArray copies the bytes out before the using
  /// block ends.
  /// </summary>
  public static byte[] SerializeToBytes(Clash instance)
  {
    using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
    {
      global::vim.SMarker.Clash.Serialize(ms, instance);
      return ms.ToArray();
    }
  }

}
public partial class ClashStorage
{
  /// <summary>
  /// Strings made of this prefix followed by a positive integer in canonical form are stored as
  /// negative numbers instead of table entries; see the index function in the constructor.
  /// </summary>
  private const string ClashPrefix = "Clash";

  /// <summary>
  /// Null after the constructor compresses; GetClash refills it from compressed.
  /// </summary>
  public List<ClashStorageItem> items;

  /// <summary>
  /// Fields whose names start with i hold string references: 0 for null, a positive n for
  /// strings[n-1], and a negative -n for the prefix with n appended.
  /// </summary>
  public int iname { get; set; }

  public int itest { get; set; }

  public int igroup { get; set; }

  public int iguid { get; set; }

  public int itest_guid { get; set; }

  public int navisworks_status { get; set; }

  public int version { get; set; }

  /// <summary>
  /// The interning table. Its order gives every positive index its meaning, so entries must not be
  /// reordered or removed.
  /// </summary>
  public List<string> strings { get; set; }

  /// <summary>
  /// None means items and strings hold the data directly; Deflate means both are packed inside
  /// compressed.
  /// </summary>
  public CompressMethod compress_method { get; set; }

  public byte[] compressed { get; set; }

  public int iassigned { get; set; }

  /// <summary>
  /// Converts a Clash into the indexed form; clash.items must be non-null, because its Count is
  /// read. Each distinct string is stored once in strings, and duplicates across the clash and all
  /// of its items share one index.
  /// </summary>
  public ClashStorage(Clash clash, bool isCompress = true)
  {
    var dict = new Dictionary<string, int>();
    var list = new List<string>();
    // Example with a fresh table: "Wall" gives 1, "Door" gives 2, "Wall" again gives 1, null gives
    // 0, and "Clash12" gives -12 with nothing added to the table.
    Func<string, int> index = key =>
    {
      if (key == null)
        return 0;
      // Requires at least one character after the prefix and a leading digit, so signs and spaces
      // are rejected before parsing. The ToString comparison rejects forms that would not
      // round-trip, so "Clash012" and "Clash0" are interned as ordinary strings instead of being
      // encoded as 12 or 0.
      if (key.Length > ClashPrefix.Length && key.StartsWith(ClashPrefix))
      {
        var suffix = key.Substring(ClashPrefix.Length);
        if (suffix.Length > 0 && char.IsDigit(suffix[0]))
        {
          int number;
          if (int.TryParse(suffix, out number) && number > 0 && number.ToString() == suffix)
            return -number;
        }
      }
      int value;
      if (!dict.TryGetValue(key, out value))
      {
        // A new string gets the next zero-based slot, kept in dict for lookup and in list for
        // order. The returned value is shifted up by one so that 0 stays free for null.
        value = dict.Count;
        dict.Add(key, value);
        list.Add(key);
      }
      return value + 1;
    };
    // The order of these calls fixes the order of the string table but not the decoded result,
    // since each index is stored with its own field.
    iname = index(clash.name);
    itest = index(clash.test);
    igroup = index(clash.group);
    iguid = index(clash.guid);
    itest_guid = index(clash.test_guid);
    navisworks_status = clash.navisworks_status;
    version = clash.version;
    iassigned = index(clash.assigned);
    items = new List<ClashStorageItem>(clash.items.Count);
    foreach (var item in clash.items)
    {
      items.Add(new ClashStorageItem
      {
        center = item.center,
        distance = item.distance,
        isrc0 = index(item.src0),
        isrc1 = index(item.src1),
        icategory0 = index(item.category0),
        icategory1 = index(item.category1),
        discipline0 = item.discipline0,
        discipline1 = item.discipline1,
        ilevel = index(item.level),
        igrid1 = index(item.grid1),
        igrid2 = index(item.grid2),
        iauthoring_tool_id0 = index(item.authoring_tool_id0),
        iauthoring_tool_id1 = index(item.authoring_tool_id1),
        iname = index(item.name),
        navisworks_status = item.navisworks_status,
        iguid = index(item.guid)
      });
    }
    strings = list;

    // Compression applies only when it is requested and there are more than 100 items; smaller
    // clashes stay as plain fields. Items and strings are serialized together as one Compressed
    // message and passed to Utils.Compress with -1. The fields are then nulled so they are not
    // written a second time.
    if (isCompress && items.Count > 100)
    {
      var packed = new Compressed { items = items, strings = strings };
      items = null;
      strings = null;
      using (var ms = global::ralveto.Utils.Compress(Compressed.SerializeToBytes(packed), -1))
        compressed = ms.ToArray();
      compress_method = CompressMethod.Deflate;
    }
  }

  public ClashStorage()
  {
  }

  /// <summary>
  /// Rebuilds a Clash from the indexed form. Returns null when the compression method is not
  /// recognised, or when no item list or string table is available.
  /// </summary>
  public Clash GetClash()
  {
    // Reverses the constructor's index: -12 gives "Clash12", 0 gives null, and 3 gives strings[2].
    // An index beyond the table also gives null rather than throwing.
    Func<int, string> lookup = indx =>
    {
      if (indx < 0)
        return ClashPrefix + (-indx).ToString();
      if (strings == null || indx == 0 || indx > strings.Count)
        return null;
      return strings[indx - 1];
    };

    switch (compress_method)
    {
      case CompressMethod.None:
        break;
      // Decompression replaces items and strings on this instance, so the unpacked lists stay on
      // the object after the call. When compressed is null, the current fields are used as they
      // are.
      case CompressMethod.Deflate:
        if (compressed != null)
        {
          var packed = Compressed.Deserialize(global::ralveto.Utils.Decompress(new System.IO.MemoryStream(compressed), null));
          items = packed.items;
          strings = packed.strings;
        }
        break;
      default:
        return null;
    }

    // Either list may still be null here, for example when Deflate is set but compressed is
    // missing on an instance whose lists were nulled; that case yields null instead of an
    // exception below.
    if (items == null || strings == null)
      return null;

    var clash = new Clash
    {
      name = lookup(iname),
      test = lookup(itest),
      group = lookup(igroup),
      guid = lookup(iguid),
      test_guid = lookup(itest_guid),
      navisworks_status = navisworks_status,
      version = version,
      assigned = lookup(iassigned)
    };
    // Items are rebuilt in their stored order, so their positions match the list that was stored.
    clash.items = new List<ClashItem>(items.Count);
    foreach (var item in items)
    {
      clash.items.Add(new ClashItem
      {
        center = item.center,
        distance = item.distance,
        src0 = lookup(item.isrc0),
        src1 = lookup(item.isrc1),
        category0 = lookup(item.icategory0),
        category1 = lookup(item.icategory1),
        discipline0 = item.discipline0,
        discipline1 = item.discipline1,
        level = lookup(item.ilevel),
        grid1 = lookup(item.igrid1),
        grid2 = lookup(item.igrid2),
        authoring_tool_id0 = lookup(item.iauthoring_tool_id0),
        authoring_tool_id1 = lookup(item.iauthoring_tool_id1),
        name = lookup(item.iname),
        navisworks_status = item.navisworks_status,
        guid = lookup(item.iguid)
      });
    }
    return clash;
  }

  /// <summary>
  /// Parse the message from a buffer
  /// </summary>
  public static ClashStorage Deserialize(System.IO.Stream stream)
  {
    // These overloads start from a fresh instance, so the appending reads below begin with empty
    // lists.
    var instance = new ClashStorage();
    ClashStorage.Deserialize(stream, instance);
    return instance;
  }
  
  public static ClashStorage DeserializeLengthDelimited(System.IO.Stream stream)
  {
    var instance = new ClashStorage();
    ClashStorage.DeserializeLengthDelimited(stream, instance);
    return instance;
  }
  
  public static ClashStorage DeserializeLength(System.IO.Stream stream, int length)
  {
    var instance = new ClashStorage();
    ClashStorage.DeserializeLength(stream, length, instance);
    return instance;
  }
  
  /// <summary>
  /// The byte[] overloads wrap the buffer in a MemoryStream and read it to its end as one whole
  /// message.
  /// </summary>
  public static ClashStorage Deserialize(byte[] buffer)
  {
    var instance = new ClashStorage();
    using (var ms = new System.IO.MemoryStream(buffer))
      Deserialize(ms, instance);
    return instance;
  }
  
  public static ClashStorage Deserialize(byte[] buffer, ClashStorage instance)
  {
    using (var ms = new System.IO.MemoryStream(buffer))
      Deserialize(ms, instance);
    return instance;
  }
  
  /// <summary>
  /// Parse the message from a buffer
  /// </summary>
  public static ClashStorage Deserialize(System.IO.Stream stream, ClashStorage instance)
  {
    // The lists are created only when missing and are then appended to. Positions in strings give
    // the indexes their meaning, so pass an instance whose lists are empty, or every index will
    // point past the strings it was written for.
    if(instance.items == null)
      instance.items = new List<global::vim.SMarker.ClashStorage.ClashStorageItem>();
    if(instance.strings == null)
      instance.strings = new List<string>();
    // Reset before reading, so a message without field 10 decodes as None rather than keeping
    // whatever the instance held.
    instance.compress_method = global::vim.SMarker.ClashStorage.CompressMethod.None;
    while (true)
    {
      var keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      switch (keyByte)
      {
        // The index fields are ints and so use varint keys: 8 is field 1 (1<<3|0). Tag 74 (field
        // 9) repeats once per table entry, appending entries in the order they were written.
        case 8:
          instance.iname = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 16:
          instance.itest = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 24:
          instance.igroup = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 34:
          instance.items.Add(global::vim.SMarker.ClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
          continue;
        case 40:
          instance.iguid = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 48:
          instance.itest_guid = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 56:
          instance.navisworks_status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 64:
          instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 74:
          instance.strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
          continue;
        case 80:
          // The raw number is cast to the enum with no range check; a value outside the enum
          // reaches the default case in GetClash and yields null.
          instance.compress_method = (global::vim.SMarker.ClashStorage.CompressMethod)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 90:
          // Field 11, length-delimited: the compressed byte array, present only when the writer
          // had one.
          instance.compressed = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
          continue;
        case 96:
          instance.iassigned = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        default:
          var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
          
    return instance;
  }
  
  public static ClashStorage DeserializeLengthDelimited(System.IO.Stream stream, ClashStorage instance)
  {
    if(instance.items == null)
      instance.items = new List<global::vim.SMarker.ClashStorage.ClashStorageItem>();
    if(instance.strings == null)
      instance.strings = new List<string>();
    instance.compress_method = global::vim.SMarker.ClashStorage.CompressMethod.None;
    // The same bounded read as Clash.DeserializeLengthDelimited: a varint length prefix, then an
    // exact stop at Position plus that length.
    long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
    limit += stream.Position;
    while (true)
    {
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      var keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new System.IO.EndOfStreamException();
      switch (keyByte)
      {
        case 8:
          instance.iname = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 16:
          instance.itest = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 24:
          instance.igroup = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 34:
          instance.items.Add(global::vim.SMarker.ClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
          continue;
        case 40:
          instance.iguid = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 48:
          instance.itest_guid = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 56:
          instance.navisworks_status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 64:
          instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 74:
          instance.strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
          continue;
        case 80:
          instance.compress_method = (global::vim.SMarker.ClashStorage.CompressMethod)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 90:
          instance.compressed = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
          continue;
        case 96:
          instance.iassigned = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        default:
          var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
          
    return instance;
  }
  
  public static ClashStorage DeserializeLength(System.IO.Stream stream, int length, ClashStorage instance)
  {
    if(instance.items == null)
      instance.items = new List<global::vim.SMarker.ClashStorage.ClashStorageItem>();
    if(instance.strings == null)
      instance.strings = new List<string>();
    instance.compress_method = global::vim.SMarker.ClashStorage.CompressMethod.None;
    // The caller supplies the length, so no prefix is read and the limit is measured from the
    // current Position.
    long limit = stream.Position + length;
    while (true)
    {
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      var keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new System.IO.EndOfStreamException();
      switch (keyByte)
      {
        case 8:
          instance.iname = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 16:
          instance.itest = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 24:
          instance.igroup = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 34:
          instance.items.Add(global::vim.SMarker.ClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
          continue;
        case 40:
          instance.iguid = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 48:
          instance.itest_guid = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 56:
          instance.navisworks_status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 64:
          instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 74:
          instance.strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
          continue;
        case 80:
          instance.compress_method = (global::vim.SMarker.ClashStorage.CompressMethod)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 90:
          instance.compressed = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
          continue;
        case 96:
          instance.iassigned = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        default:
          var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
          
    return instance;
  }
  
  /// <summary>
  /// Writes every int field even when it is zero, and writes negative indexes as sign-extended
  /// ten-byte varints. Table entries are written in order, so a reader rebuilds the same 1-based
  /// positions.
  /// </summary>
  public static void Serialize(System.IO.Stream stream, ClashStorage instance)
  {
    stream.WriteByte(8);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iname);
    stream.WriteByte(16);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.itest);
    stream.WriteByte(24);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.igroup);
    if (instance.items != null)
    {
      foreach (var item_ in instance.items)
      {
        stream.WriteByte(34);
        using (var item__ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          global::vim.SMarker.ClashStorage.ClashStorageItem.Serialize(item__ms, item_);
          uint item__size = (uint)item__ms.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, item__size);
          item__ms.WriteTo(stream);
        }
      }
    }
    stream.WriteByte(40);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iguid);
    stream.WriteByte(48);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.itest_guid);
    stream.WriteByte(56);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
    stream.WriteByte(64);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
    if (instance.strings != null)
    {
      foreach (var string_ in instance.strings)
      {
        stream.WriteByte(74);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, string_);
      }
    }
    stream.WriteByte(80);
    // Always written, so a reader sees the method explicitly instead of relying on its reset to
    // None.
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.compress_method);
    if (instance.compressed != null)
    {
      stream.WriteByte(90);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.compressed);
    }
    stream.WriteByte(96);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iassigned);
  }
  
  /// <summary>
  /// Serializes into a pooled stream and copies the result out before the stream is given back.
  /// </summary>
  public static byte[] SerializeToBytes(ClashStorage instance)
  {
    using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
    {
      global::vim.SMarker.ClashStorage.Serialize(ms, instance);
      return ms.ToArray();
    }
  }

  public partial struct ClashStorageItem
  {
    /// <summary>
    /// Copied unchanged between ClashStorageItem and ClashItem; only the string fields go through
    /// the index table.
    /// </summary>
    public Vector3 center;

    public float distance { get; set; }

    public int isrc0 { get; set; }

    public int isrc1 { get; set; }

    public int icategory0 { get; set; }

    public int icategory1 { get; set; }

    /// <summary>
    /// These ints pass straight through without indexing, unlike the fields whose names start with
    /// i.
    /// </summary>
    public int discipline0 { get; set; }

    public int discipline1 { get; set; }

    public int ilevel { get; set; }

    public int igrid1 { get; set; }

    public int igrid2 { get; set; }

    public int iauthoring_tool_id0 { get; set; }

    public int iauthoring_tool_id1 { get; set; }

    public int iname { get; set; }

    public int navisworks_status { get; set; }

    public int iguid { get; set; }

    /// <summary>
    /// Parse the message from a buffer
    /// </summary>
    public static ClashStorageItem Deserialize(System.IO.Stream stream)
    {
      // The overloads take the struct by ref because ClashStorageItem is a value type; a by-value
      // parameter would be filled in as a copy, and the caller's variable would stay default.
      ClashStorageItem instance = new ClashStorageItem();
      ClashStorageItem.Deserialize(stream, ref instance);
      return instance;
    }
    
    public static ClashStorageItem DeserializeLengthDelimited(System.IO.Stream stream)
    {
      ClashStorageItem instance = new ClashStorageItem();
      ClashStorageItem.DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }
    
    public static ClashStorageItem DeserializeLength(System.IO.Stream stream, int length)
    {
      ClashStorageItem instance = new ClashStorageItem();
      ClashStorageItem.DeserializeLength(stream, length, ref instance);
      return instance;
    }
    
    public static ClashStorageItem Deserialize(byte[] buffer)
    {
      var instance = new ClashStorageItem();
      using (var ms = new System.IO.MemoryStream(buffer))
        ClashStorageItem.Deserialize(ms, ref instance);
      return instance;
    }
    
    /// <summary>
    /// Returns a copy of the filled struct; the ref argument holds the same values afterwards.
    /// </summary>
    public static ClashStorageItem Deserialize(byte[] buffer, ref ClashStorageItem instance)
    {
      using (var ms = new System.IO.MemoryStream(buffer))
        ClashStorageItem.Deserialize(ms, ref instance);
      return instance;
    }
  }

}
}
}
