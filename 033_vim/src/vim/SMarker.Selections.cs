/*
 * Encodes and decodes selection records in the protocol-buffer wire format, using hand-written
 * readers and writers built on ProtocolParser. Each message type has up to three read modes.
 * Deserialize reads fields until the stream ends, DeserializeLengthDelimited first reads a length
 * prefix, and DeserializeLength takes the byte count from the caller; the last two stop at that
 * limit and throw if a field ran past it. Writers emit one key byte per field, and for nested
 * records they serialize into a pooled temporary stream first so the length can be written before
 * the bytes. SelectionNameStorage copies SelectionName lists into its own item type and deflates
 * them into a byte array when there are more than 100; GetSelection reverses this, so a compressed
 * instance's items are only available after that call.
 */
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;

namespace vim
{
using global::System;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.IO;
using global::System.Linq;
using global::System.Text;
using global::SilentOrbit.ProtocolBuffers;

public partial class SMarker
{
  public partial class SelectionStorage
  {
    public partial class SelectionItem
    {
      #region Standard serialization code
      /// <summary>
      /// Reads a length prefix, then reads fields until the stream position reaches the end of that
      /// span, filling the given instance and returning it. Field 1 (key 10, length-delimited) is
      /// the tool string and field 2 (key 16, varint) is the id.
      /// </summary>
      public static SMarker.SelectionStorage.SelectionItem DeserializeLengthDelimited(Stream stream, SMarker.SelectionStorage.SelectionItem instance)
      {
        long limit = ProtocolParser.ReadUInt32(stream);
        // The limit is absolute: a prefix of 12, read when the position is then 5, means fields
        // are read up to position 17.
        limit += stream.Position;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
              throw new EndOfStreamException();
          // A key byte is (field number << 3) | wire type, so 10 is field 1 with wire type 2 and
          // 16 is field 2 with wire type 0; matching the raw byte handles these single-byte keys
          // without decoding them.
          switch (keyByte)
          {
            case 10:
              instance.authoring_tool_id = ProtocolParser.ReadString(stream);
            break;
            case 16:
              instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
            break;
            default:
              // Any other byte, including the first byte of a multi-byte key for field numbers
              // above 15, is decoded fully, and unknown fields are skipped rather than rejected.
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                  // Field number 0 never occurs in valid data, so reaching it means the reader has
                  // lost its place in the stream.
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
              }
            break;
          }
        }
        // A field whose data crossed the limit leaves the position beyond it; only ending exactly
        // on the limit is accepted.
        if(stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
        return instance;
      }


      /// <summary>
      /// Same field handling as DeserializeLengthDelimited, but the byte count comes from the
      /// caller instead of from a prefix in the stream, and the limit is counted from the current
      /// position.
      /// </summary>
      public static SMarker.SelectionStorage.SelectionItem DeserializeLength(Stream stream, int length, SMarker.SelectionStorage.SelectionItem instance)
      {
        var limit = stream.Position + length;
        while(stream.Position < limit)
        {
          var keyByte = stream.ReadByte();
          if (keyByte == -1)
              throw new EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.authoring_tool_id = ProtocolParser.ReadString(stream);
              break;
            case 16:
              instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
              break;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
              }
              break;
          }
        }
        if(stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
        return instance;
      }

      /// <summary>
      /// Writes the string only when it is non-null but always writes the id, even when it is zero,
      /// so decoding always overwrites unique_evvirel_id and leaves authoring_tool_id untouched
      /// when it was null on write.
      /// </summary>
      public static void Serialize(Stream stream, SMarker.SelectionStorage.SelectionItem instance)
      {
        if(instance.authoring_tool_id != null)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteString(stream, instance.authoring_tool_id);
        }
        stream.WriteByte(16);
        // The long is reinterpreted as ulong: -1 becomes 0xFFFFFFFFFFFFFFFF and takes ten varint
        // bytes, and the reader's (long) cast turns it back into -1.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
      }

      /// <summary>
      /// Serializes into a pooled RecyclableMemoryStream and returns a copy from ToArray, taken
      /// before disposal hands the pooled buffers back.
      /// </summary>
      public static byte[] SerializeToBytes(SMarker.SelectionStorage.SelectionItem instance)
      {
        using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      #endregion
    }

    public partial class Compressed
    {
      /// <summary>
      /// Repeated field 1; each element is written as its own length-prefixed SelectionItem.
      /// </summary>
      public List<SMarker.SelectionStorage.SelectionItem> items { get; set; }

      #region Standard serialization code

      /// <summary>
      /// Creates a fresh instance and reads fields until the stream ends.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed Deserialize(Stream stream)
      {
        var instance = new SMarker.SelectionStorage.Compressed();
        Deserialize(stream, instance);
        return instance;
      }

      /// <summary>
      /// Creates a fresh instance and reads one length-prefixed message, leaving the stream
      /// positioned just after it.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed DeserializeLengthDelimited(Stream stream)
      {
        var instance = new SMarker.SelectionStorage.Compressed();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }

      /// <summary>
      /// Creates a fresh instance and reads exactly length bytes of fields.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed DeserializeLength(Stream stream, int length)
      {
        var instance = new SMarker.SelectionStorage.Compressed();
        DeserializeLength(stream, length, instance);
        return instance;
      }

      /// <summary>
      /// Wraps the whole buffer in a MemoryStream, so every byte in it is treated as part of one
      /// message.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed Deserialize(byte[] buffer)
      {
        var instance = new SMarker.SelectionStorage.Compressed();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// Same as the buffer overload above, but fills an existing instance; items are appended to
      /// any list that instance already holds.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed Deserialize(byte[] buffer, SMarker.SelectionStorage.Compressed instance)
      {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// Reads until ReadByte reports the end of the stream, so the stream must contain this
      /// message alone. A missing list is created first, so an empty stream yields an empty list
      /// rather than null, and an existing list is kept and appended to.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed Deserialize(Stream stream, SMarker.SelectionStorage.Compressed instance)
      {
        if (instance.items == null)
          instance.items = new List<SMarker.SelectionStorage.SelectionItem>();
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;

          switch (keyByte)
          {
            case 10:
              // Each element carries its own length prefix, which the item reader consumes and
              // checks against its own limit.
              instance.items.Add(SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
              // The continue here and the break after the inner switch both return to the loop;
              // the loop ends only at the end of the stream or through an exception.
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
              }
              break;
          }
        }
        return instance;
      }

      /// <summary>
      /// Bounded by a leading length prefix; the list is created before the prefix is read, so it
      /// is non-null on the instance even if reading then throws.
      /// </summary>
      public static SMarker.SelectionStorage.Compressed DeserializeLengthDelimited(Stream stream, SMarker.SelectionStorage.Compressed instance)
      {
        if (instance.items == null)
          instance.items = new List<SMarker.SelectionStorage.SelectionItem>();
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
              throw new EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.items.Add(SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
            break;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
              }
            break;
          }
        }
        if(stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
        return instance;
      }

      public static SMarker.SelectionStorage.Compressed DeserializeLength(Stream stream, int length, SMarker.SelectionStorage.Compressed instance)
      {
        if (instance.items == null)
          instance.items = new List<SMarker.SelectionStorage.SelectionItem>();
        // The length is relative to the current position, so a length of 0 reads nothing and
        // leaves an empty list.
        var limit = stream.Position + length;
        while(stream.Position < limit)
        {
          var keyByte = stream.ReadByte();
          if (keyByte == -1)
              throw new EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.items.Add(SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
              break;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
              }
              break;
          }
        }
        if(stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
        return instance;
      }

      /// <summary>
      /// A null list and an empty list both write nothing, and both decode to an empty list.
      /// </summary>
      public static void Serialize(Stream stream, SMarker.SelectionStorage.Compressed instance)
      {
        if(instance.items != null)
        {
          foreach (SMarker.SelectionStorage.SelectionItem i in instance.items)
          {
            stream.WriteByte(10);
            // The item goes to a temporary stream first because its length prefix must come before
            // its bytes; for example, a 9-byte item produces the key 10, then the length 9, then
            // the 9 bytes.
            using(var msi = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              SMarker.SelectionStorage.SelectionItem.Serialize(msi, i);
              var data = (uint)msi.Length;
              ProtocolParser.WriteUInt32(stream,data);
              msi.WriteTo(stream);
            }
          }
        }
      }

      public static byte[] SerializeToBytes(SMarker.SelectionStorage.Compressed instance)
      {
        using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      #endregion
    }

    /// <summary>
    /// Compression applied to a stored selection; None = 0 is also the value an unset field of this
    /// type holds.
    /// </summary>
    public enum CompressMethod
    {
      None = 0,
      Deflate = 1
    }
  }

  public partial class SelectionName
  {
    /// <summary>
    /// Field 1 (key 10), written only when non-null.
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// Field 2 (key 16); written as a 64-bit varint and cast back to int on read.
    /// </summary>
    public int cad_id { get; set; }

    /// <summary>
    /// Field 3 (key 24), encoded the same way as cad_id.
    /// </summary>
    public int instance_cad_part_id { get; set; }

    /// <summary>
    /// Field 4 (key 32), written as a varint of the reinterpreted 64-bit value.
    /// </summary>
    public long entity_id { get; set; }

    /// <summary>
    /// Field 5 (key 40), encoded the same way as entity_id.
    /// </summary>
    public long sceneBindUniqueId { get; set; }

    /// <summary>
    /// Field 6 (key 50), written only when non-null.
    /// </summary>
    public string ATID { get; set; }

    #region Standard serialization code

    public static SMarker.SelectionName Deserialize(Stream stream)
    {
      var instance = new SMarker.SelectionName();
      Deserialize(stream, instance);
      return instance;
    }

    public static SMarker.SelectionName DeserializeLengthDelimited(Stream stream)
    {
      var instance = new SMarker.SelectionName();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SMarker.SelectionName DeserializeLength(Stream stream, int length)
    {
      var instance = new SMarker.SelectionName();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SMarker.SelectionName Deserialize(byte[] buffer)
    {
      var instance = new SMarker.SelectionName();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SMarker.SelectionName Deserialize(byte[] buffer, SMarker.SelectionName instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads until the end of the stream. A field missing from the input keeps the value the
    /// instance already had, and when a field appears twice the last value wins.
    /// </summary>
    public static SMarker.SelectionName Deserialize(Stream stream, SMarker.SelectionName instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          case 10:
            instance.name = ProtocolParser.ReadString(stream);
            continue;
          case 16:
            // The varint is read as 64 bits, and the cast to int keeps the low 32 bits in an
            // unchecked context: a written -5 arrives as 0xFFFFFFFFFFFFFFFB and comes back as -5.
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
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  ProtocolParser.SkipKey(stream, key);
                  break;
            }
            break;
        }
      }
      return instance;
    }

    /// <summary>
    /// Same field handling as the stream-end reader, but bounded by a length prefix read first and
    /// checked against the position after the loop.
    /// </summary>
    public static SMarker.SelectionName DeserializeLengthDelimited(Stream stream, SMarker.SelectionName instance)
    {
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (stream.Position < limit)
      {
        var keyByte = stream.ReadByte();
        if (keyByte == -1)
            throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.name = ProtocolParser.ReadString(stream);
            break;
          case 16:
            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
            break;
          case 24:
            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
            break;
          case 32:
            instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
            break;
          case 40:
            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
            break;
          case 50:
            instance.ATID = ProtocolParser.ReadString(stream);
            break;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  ProtocolParser.SkipKey(stream, key);
                  break;
            }
            break;
        }
      }
      if(stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Same field handling as the other readers, with the byte count supplied by the caller and
    /// counted from the current position.
    /// </summary>
    public static SMarker.SelectionName DeserializeLength(Stream stream, int length, SMarker.SelectionName instance)
    {
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        var keyByte = stream.ReadByte();
        if (keyByte == -1)
            throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.name = ProtocolParser.ReadString(stream);
            break;
          case 16:
            instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
            break;
          case 24:
            instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
            break;
          case 32:
            instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
            break;
          case 40:
            instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
            break;
          case 50:
            instance.ATID = ProtocolParser.ReadString(stream);
            break;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  ProtocolParser.SkipKey(stream, key);
                  break;
            }
            break;
        }
      }
      if(stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Writes the fields in field-number order. The four numeric fields are written even when they
    /// are zero, so decoding always overwrites them; a null string is left out, so the target keeps
    /// its previous value for that field.
    /// </summary>
    public static void Serialize(Stream stream, SMarker.SelectionName instance)
    {
      string text = instance.name;
      if(text != null)
      {
        stream.WriteByte(10);
        ProtocolParser.WriteString(stream, text);
      }
      stream.WriteByte(16);
      // Casting an int to ulong sign-extends it, so a negative cad_id takes ten varint bytes;
      // non-negative values stay short, for example 300 takes two.
      ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
      stream.WriteByte(24);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
      stream.WriteByte(32);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.entity_id);
      stream.WriteByte(40);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
      text = instance.ATID;
      if(text != null)
      {
        stream.WriteByte(50);
        ProtocolParser.WriteString(stream, text);
      }
    }

    /// <summary>
    /// Returns a copy of the pooled stream's contents, taken before the stream is disposed.
    /// </summary>
    public static byte[] SerializeToBytes(SMarker.SelectionName instance)
    {
      using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    #endregion
  }

  public partial class SelectionNameStorage
  {
    /// <summary>
    /// Holds the plain items. The constructor sets it to null after compressing, and GetSelection
    /// fills it again from compressed.
    /// </summary>
    public List<SMarker.SelectionNameStorage.SelectionItem> items { get; set; }

    /// <summary>
    /// Tells which representation holds the data; it is written as field 2 even when it is None.
    /// </summary>
    public SMarker.SelectionNameStorage.CompressMethod compress_method { get; set; }

    /// <summary>
    /// Compressed bytes of a Compressed message that wraps the items; the constructor sets this
    /// only together with the Deflate method.
    /// </summary>
    public byte[] compressed { get; set; }

    /// <summary>
    /// Empty instance used by the deserializers; items stays null and compress_method stays None
    /// until fields are read into it.
    /// </summary>
    public SelectionNameStorage() { }

    /// <summary>
    /// Copies each SelectionName field by field into a new SelectionItem, so later changes to the
    /// input objects do not reach the storage. A null selection throws when its Count is read.
    /// </summary>
    public SelectionNameStorage(List<SMarker.SelectionName> selection, bool isCompress = true)
    {
      items = new List<SMarker.SelectionNameStorage.SelectionItem>(selection.Count);
      foreach (var sel in selection)
        items.Add(new SMarker.SelectionNameStorage.SelectionItem()
        {
          name = sel.name,
          cad_id = sel.cad_id,
          instance_cad_part_id = sel.instance_cad_part_id,
          entity_id = sel.entity_id,
          sceneBindUniqueId = sel.sceneBindUniqueId,
          ATID = sel.ATID
        });

      // Compression applies only above 100 items: 101 items are compressed, while 100 stay in
      // items with compress_method None.
      if (isCompress && items.Count > 100)
      {
        // The list is handed to the wrapper and this.items is cleared, so a compressed instance
        // serializes only the method and the byte array, not the items as well.
        var compressedSelectionStorage = new SMarker.SelectionNameStorage.Compressed() { items = this.items };
        this.items = null;

        // The items are first encoded with the wrapper's SerializeToBytes, then passed to
        // Utils.Compress; the returned stream is copied out and disposed.
        using (var reducedStream = Utils.Compress(SMarker.SelectionNameStorage.Compressed.SerializeToBytes(compressedSelectionStorage), -1))
        {
          this.compressed = reducedStream.ToArray();
        }
        // Set last, so the method says Deflate only once compressed holds the data.
        this.compress_method = SMarker.SelectionNameStorage.CompressMethod.Deflate;
      }
    }

    /// <summary>
    /// Returns a new list of SelectionName copies, or null. For Deflate with data present, the
    /// bytes are decompressed, parsed and stored in items, replacing what items held, so each call
    /// parses compressed again. For None, items is used as it is; any other compress_method value
    /// returns null.
    /// </summary>
    public List<SMarker.SelectionName> GetSelection()
    {
      switch (compress_method)
      {
        case CompressMethod.None:
          break;
        case CompressMethod.Deflate:
          if (compressed != null)
          {
            var compressedSelectionStoageStream = new MemoryStream(compressed);
            // The decompressed stream is parsed with the stream-end reader, so it must contain the
            // Compressed message and nothing else.
            var compressedSelectionStorage = SMarker.SelectionNameStorage.Compressed.Deserialize(Utils.Decompress(compressedSelectionStoageStream, null));
            this.items = compressedSelectionStorage.items;
          }
          break;
        default:
          return null;
      }
      
      // After any of the deserializers, items is a list, possibly empty, so an empty list comes
      // back; null is returned only when items was never set and nothing was decompressed into it.
      if (items != null)
      {
        var memStream = new List<SMarker.SelectionName>(items.Count);
        foreach (var sel in items) memStream.Add(new SMarker.SelectionName()
        {
          name = sel.name,
          cad_id = sel.cad_id,
          instance_cad_part_id = sel.instance_cad_part_id,
          entity_id = sel.entity_id,
          sceneBindUniqueId = sel.sceneBindUniqueId,
          ATID = sel.ATID
        });

        return memStream;
      }
      return null;
    }

    #region Standard serialization code
    public partial class SelectionItem
    {
      /// <summary>
      /// Same field layout as SelectionName, so the two types convert by copying properties one to
      /// one.
      /// </summary>
      public string name { get; set; }

      /// <summary>
      /// Like SelectionName.cad_id, an int written as a 64-bit varint.
      /// </summary>
      public int cad_id { get; set; }

      public int instance_cad_part_id { get; set; }

      public long entity_id { get; set; }

      public long sceneBindUniqueId { get; set; }

      public string ATID { get; set; }

      #region Standard serialization code
      /// <summary>
      /// Creates a fresh item and reads fields until the stream ends.
      /// </summary>
      public static SMarker.SelectionNameStorage.SelectionItem Deserialize(Stream stream)
      {
        var instance = new SMarker.SelectionNameStorage.SelectionItem();
        Deserialize(stream, instance);
        return instance;
      }

      /// <summary>
      /// Creates a fresh item and reads one length-prefixed item; this is the form used for each
      /// element of the repeated field 1.
      /// </summary>
      public static SMarker.SelectionNameStorage.SelectionItem DeserializeLengthDelimited(Stream stream)
      {
        var instance = new SMarker.SelectionNameStorage.SelectionItem();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }

      /// <summary>
      /// Creates a fresh item and reads exactly length bytes.
      /// </summary>
      public static SMarker.SelectionNameStorage.SelectionItem DeserializeLength(Stream stream, int length)
      {
        var instance = new SMarker.SelectionNameStorage.SelectionItem();        
        DeserializeLength(stream, length, instance);
        return instance;
      }

      /// <summary>
      /// Wraps the whole buffer in a MemoryStream and reads it as one item.
      /// </summary>
      public static SMarker.SelectionNameStorage.SelectionItem Deserialize(byte[] buffer)
      {
        var instance = new SMarker.SelectionNameStorage.SelectionItem();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// Wraps the buffer in a MemoryStream and reads into the given item instead of a new one.
      /// </summary>
      public static SMarker.SelectionNameStorage.SelectionItem Deserialize(byte[] buffer, SMarker.SelectionNameStorage.SelectionItem instance)
      {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      #endregion

    }


    /// <summary>
    /// Creates a fresh storage and reads fields until the stream ends.
    /// </summary>
    public static SMarker.SelectionNameStorage Deserialize(Stream stream)
    {
      var instance = new SMarker.SelectionNameStorage();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Creates a fresh storage and reads one length-prefixed message.
    /// </summary>
    public static SMarker.SelectionNameStorage DeserializeLengthDelimited(Stream stream)
    {
      var instance = new SMarker.SelectionNameStorage();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Creates a fresh storage and reads exactly length bytes.
    /// </summary>
    public static SMarker.SelectionNameStorage DeserializeLength(Stream stream, int length)
    {
      var instance = new SMarker.SelectionNameStorage();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// Wraps the whole buffer in a MemoryStream and reads it as one message.
    /// </summary>
    public static SMarker.SelectionNameStorage Deserialize(byte[] buffer)
    {
      var instance = new SMarker.SelectionNameStorage();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads the buffer into an existing storage, which keeps its current list and compressed bytes
    /// unless the input overwrites them.
    /// </summary>
    public static SMarker.SelectionNameStorage Deserialize(byte[] buffer, SMarker.SelectionNameStorage instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Creates items only if it is null and keeps an existing list, so reading into a reused
    /// instance appends to it. compress_method is reset to None on every call, because the indented
    /// line is not under the if, so input without field 2 decodes as uncompressed; compressed is
    /// not reset.
    /// </summary>
    public static SMarker.SelectionNameStorage Deserialize(Stream stream, SMarker.SelectionNameStorage instance)
    {
      if (instance.items == null)
        instance.items = new List<SMarker.SelectionNameStorage.SelectionItem>();
        instance.compress_method = SMarker.SelectionNameStorage.CompressMethod.None;
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          case 10:
            // Field 1 repeats, so each occurrence adds one length-prefixed item.
            instance.items.Add(SMarker.SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          case 16:
            // The varint is cast to the enum without a range check; any value other than 0 or 1 is
            // kept as it is and makes GetSelection return null.
            instance.compress_method = (SMarker.SelectionNameStorage.CompressMethod)ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            // Field 3 uses wire type 2 (key 26): a length followed by that many raw bytes.
            instance.compressed = ProtocolParser.ReadBytes(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  ProtocolParser.SkipKey(stream, key);
                  break;
            }
            break;
        }
      }
      return instance;
    }

    public static SMarker.SelectionNameStorage DeserializeLengthDelimited(Stream stream, SMarker.SelectionNameStorage instance)
    {
      if (instance.items == null)
        instance.items = new List<SMarker.SelectionNameStorage.SelectionItem>();
        // Like the stream-end reader, this line runs on every call, not only when items was null.
        instance.compress_method = SMarker.SelectionNameStorage.CompressMethod.None;
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (stream.Position < limit)
      {
        var keyByte = stream.ReadByte();
        if (keyByte == -1)
            throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.items.Add(SMarker.SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            break;
          case 16:
            instance.compress_method = (SMarker.SelectionNameStorage.CompressMethod)ProtocolParser.ReadUInt64(stream);
            break;
          case 26:
            instance.compressed = ProtocolParser.ReadBytes(stream);
            break;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  ProtocolParser.SkipKey(stream, key);
                  break;
            }
            break;
        }
      }
      if(stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    public static SMarker.SelectionNameStorage DeserializeLength(Stream stream, int length, SMarker.SelectionNameStorage instance)
    {
      if (instance.items == null)
        instance.items = new List<SMarker.SelectionNameStorage.SelectionItem>();
        instance.compress_method = SMarker.SelectionNameStorage.CompressMethod.None;
      // The caller's length is counted from the current position; it is checked after the loop so
      // that a field cannot run past it.
      var limit = stream.Position + length;
      while(stream.Position < limit)
      {
        var keyByte = stream.ReadByte();
        if (keyByte == -1)
            throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.items.Add(SMarker.SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            break;
          case 16:
            instance.compress_method = (SMarker.SelectionNameStorage.CompressMethod)ProtocolParser.ReadUInt64(stream);
            break;
          case 26:
            instance.compressed = ProtocolParser.ReadBytes(stream);
            break;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  ProtocolParser.SkipKey(stream, key);
                  break;
            }
            break;
        }
      }
      if(stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Writes the items as field 1, each with its own length prefix, then always writes the method
    /// as field 2, then writes compressed as field 3 if it is non-null. An instance compressed by
    /// the constructor has items set to null, so only fields 2 and 3 are written.
    /// </summary>
    public static void Serialize(Stream stream, SMarker.SelectionNameStorage instance)
    {
      if(instance.items != null)
      {
        foreach (SMarker.SelectionNameStorage.SelectionItem i in instance.items)
        {
          stream.WriteByte(10);
          using(var msi = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            SelectionItem.Serialize(msi, i);
            var data = (uint)msi.Length;
            ProtocolParser.WriteUInt32(stream,data);
            msi.WriteTo(stream);
          }
        }
      }
      // Because the method is always written, even None, decoding sets it explicitly instead of
      // relying on the reset to None.
      stream.WriteByte(16);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.compress_method);
      if (instance.compressed != null)
      {
        stream.WriteByte(26);
        ProtocolParser.WriteBytes(stream, instance.compressed);
      }
    }

    /// <summary>
    /// Serializes into a pooled stream and returns a copy of its bytes before the stream is
    /// disposed.
    /// </summary>
    public static byte[] SerializeToBytes(SMarker.SelectionNameStorage instance)
    {
      using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    #endregion
  }
}
}
