/*
 * Encodes and decodes marker comments, selections and selection storage in the protocol buffer
 * wire format through ProtocolParser. Each message writes its fields as a key followed by a value,
 * and reads them back in a loop that passes each key byte to a ReadField switch, skipping keys it
 * does not recognise. Nested messages are first serialized into a pooled memory stream so that
 * their length can be written ahead of the body. They are read back against a stream-position
 * limit that BeforeLimit checks. SelectionStorage turns a list of Selection into its own item type
 * and, above 100 items, replaces them with a compressed blob that GetSelection expands again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim {
  [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
  [SuppressMessage("ReSharper", "UnusedMember.Global")]

  public partial class SMarker {
    /// <summary>
    /// Called with a key byte that matched no known field. ReadKey completes the full varint key
    /// from that first byte, so the two-byte keys of fields 16 and up are decoded whole, and
    /// SkipKey then moves past the value according to its wire type. Field 0 is never valid in
    /// protobuf, so seeing it means the reader has lost its place in the stream.
    /// </summary>
    static void SkipUnknownField(Stream stream, int keyByte) {
      var key = ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0)
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      ProtocolParser.SkipKey(stream, key);
    }

    /// <summary>
    /// Used inside length-bounded loops, where the limit says more bytes must follow. Reaching end
    /// of stream there means the data was cut short, so it throws rather than returning -1 the way
    /// the unbounded loops accept.
    /// </summary>
    static int ReadKeyByte(Stream stream) {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new EndOfStreamException();
      return keyByte;
    }

    /// <summary>
    /// Loop condition for bounded reads. It returns true while fields remain, false exactly at the
    /// limit, and throws when a value ran past the limit, which means the declared length and the
    /// content disagree. Example: a 5-byte body starting at position 10 gives limit 15, and reading
    /// stops cleanly at 15.
    /// </summary>
    static bool BeforeLimit(Stream stream, long limit) {
      if (stream.Position < limit)
        return true;
      if (stream.Position == limit)
        return false;
      throw new InvalidOperationException("Read past max limit");
    }

    /// <summary>
    /// A length-delimited field needs its byte length before its body. So the body is rendered into
    /// a pooled temporary stream, the length is written as a varint, and the buffered bytes are
    /// copied after it. The caller must write the key byte before calling this.
    /// </summary>
    static void WriteNested(Stream stream, Action<Stream> serialize) {
      using (var nested = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        serialize(nested);
        ProtocolParser.WriteUInt32(stream, (uint)nested.Length);
        nested.WriteTo(stream);
      }
    }

    public partial class Comment {
      // Field name "text"
      // Field name "mime_type"
      // Field name "filename"
      // Field name "size"
      // Field name "buffer_original"
      // Field name "buffer_small"
      // Field name "links"
      // Field name "differences0"
      // Field name "prev_marker"
      // Field name "new_marker"
      // Field name "sub_markups"
      // Field name "internal_properties"
      // Field name "sub_markups_type"
      
      // Field name "differences1"
      // Field name "clash_sync"
      // Field name "rclash_sync"

      public Comment() {
      }

      /// <summary>
      /// Writes the fields in ascending field-number order. Each key byte is (field &lt;&lt; 3) |
      /// wire type: 8 is field 1 varint, 18 is field 2 length-delimited, and 32 is field 4 varint.
      /// Null strings, byte arrays and messages are left out entirely, while value-typed fields are
      /// always written, even when zero or false.
      /// </summary>
      public static void Serialize(Stream stream, SMarker.Comment instance) {
        // Runs before any field is read below, so the values written are the ones present after
        // this call.
        instance.BeforeSerialize();

        stream.WriteByte(8);
        // Casting through int first sign-extends the value. A negative value such as UNKNOWN (-1)
        // therefore becomes 0xFFFFFFFFFFFFFFFF and is written as a 10-byte varint, and a reader
        // must cast back through int to recover -1.
        ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);

        var reporter = instance.reporter;
        if (reporter != null) {
          stream.WriteByte(18);
          ProtocolParser.WriteString(stream, reporter);
        }

        var guid = instance.guid;
        if (guid != null) {
          stream.WriteByte(26);
          ProtocolParser.WriteString(stream, guid);
        }

        stream.WriteByte(32);
        // Stored as its raw tick count, so a reader has to rebuild the value from ticks.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);

        var author = instance.author;
        if (author != null) {
          stream.WriteByte(42);
          ProtocolParser.WriteString(stream, author);
        }

        var text = instance.text;
        if (text != null) {
          stream.WriteByte(50);
          ProtocolParser.WriteString(stream, text);
        }

        var mimeType = instance.mime_type;
        if (mimeType != null) {
          stream.WriteByte(58);
          ProtocolParser.WriteString(stream, mimeType);
        }

        // links is a struct and cannot be null, so field 8 is always written. When both of its
        // strings are null, the nested body is empty and its varint length is 0.
        stream.WriteByte(66);
        var links = instance.links;
        WriteNested(stream, s => LinksStruct.Serialize(s, links));

        stream.WriteByte(72);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.size);

        var filename = instance.filename;
        if (filename != null) {
          stream.WriteByte(82);
          ProtocolParser.WriteString(stream, filename);
        }

        var bufferOriginal = instance.buffer_original;
        if (bufferOriginal != null) {
          stream.WriteByte(90);
          ProtocolParser.WriteBytes(stream, bufferOriginal);
        }

        var bufferSmall = instance.buffer_small;
        if (bufferSmall != null) {
          stream.WriteByte(98);
          ProtocolParser.WriteBytes(stream, bufferSmall);
        }

        stream.WriteByte(104);
        ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.differences0);

        var prevMarker = instance.prev_marker;
        if (prevMarker != null) {
          stream.WriteByte(114);
          WriteNested(stream, s => SMarker.Diff.Serialize(s, prevMarker));
        }

        var newMarker = instance.new_marker;
        if (newMarker != null) {
          stream.WriteByte(122);
          WriteNested(stream, s => SMarker.Diff.Serialize(s, newMarker));
        }

        // Field numbers from 16 up no longer fit in a one-byte key. Field 16 varint is (16 << 3) |
        // 0 = 128, which as a varint is 0x80 0x01, hence the two bytes written here and for every
        // later key.
        stream.Write(new byte[] {128, 1}, 0, 2);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.id);

        // markups is a repeated message field. Each element gets its own key {138, 1} (field 17,
        // length-delimited) and its own length prefix, and a null or empty list writes nothing.
        if (instance.markups != null) {
          foreach (var markup in instance.markups) {
            stream.Write(new byte[] {138, 1}, 0, 2);
            WriteNested(stream, s => SMarker.Markup.Serialize(s, markup));
          }
        }

        var subMarkups = instance.sub_markups;
        if (subMarkups != null) {
          // Field 18 is a length-delimited string. The separate sub_markups_type goes in field 20
          // and is written even when this string is null.
          stream.Write(new byte[] {146, 1}, 0, 2);
          ProtocolParser.WriteString(stream, subMarkups);
        }

        var internalProperties = instance.internal_properties;
        if (internalProperties != null) {
          stream.Write(new byte[] {154, 1}, 0, 2);
          WriteNested(stream, s => SMarker.InternalProperties.Serialize(s, internalProperties));
        }

        stream.Write(new byte[] {160, 1}, 0, 2);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.sub_markups_type);

        stream.Write(new byte[] {168, 1}, 0, 2);
        ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.differences1);

        // Bools are varints, true as 1 and false as 0. Both flags are always written, so every
        // serialized Comment ends with fields 22 and 23.
        stream.Write(new byte[] {176, 1}, 0, 2);
        ProtocolParser.WriteBool(stream, instance.clash_sync);

        stream.Write(new byte[] {184, 1}, 0, 2);
        ProtocolParser.WriteBool(stream, instance.rclash_sync);
      }

      /// <summary>
      /// Returns a new array copied out of the pooled stream, so the stream can be disposed back to
      /// the pool while the caller keeps the bytes.
      /// </summary>
      public static byte[] SerializeToBytes(SMarker.Comment instance) {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
      /// <summary>
      /// Comment's links message, held as a struct. The ref overloads let ReadField fill the
      /// caller's copy instead of a local copy that would be thrown away.
      /// </summary>
      public struct LinksStruct {
        public string original { get; set; }
        public string small { get; set; }

        public static LinksStruct Deserialize(Stream stream) {
          var result = default(LinksStruct);
          Deserialize(stream, ref result);
          return result;
        }

        public static LinksStruct DeserializeLengthDelimited(Stream stream) {
          var result = default(LinksStruct);
          DeserializeLengthDelimited(stream, ref result);
          return result;
        }

        public static LinksStruct DeserializeLength(Stream stream, int length) {
          var result = default(LinksStruct);
          DeserializeLength(stream, length, ref result);
          return result;
        }

        public static LinksStruct Deserialize(byte[] buffer) {
          var result = default(LinksStruct);
          using (var ms = new MemoryStream(buffer))
            Deserialize(ms, ref result);
          return result;
        }

        public static LinksStruct Deserialize(byte[] buffer, ref LinksStruct instance) {
          using (var ms = new MemoryStream(buffer))
            Deserialize(ms, ref instance);
          return instance;
        }

        /// <summary>
        /// Unbounded read for a top-level message. It takes fields until the stream ends, so it
        /// must not be used where other data follows this message.
        /// </summary>
        public static LinksStruct Deserialize(Stream stream, ref LinksStruct instance) {
          int keyByte;
          while ((keyByte = stream.ReadByte()) != -1)
            ReadField(stream, keyByte, ref instance);
          return instance;
        }

        /// <summary>
        /// Reads a varint length prefix and turns it into an absolute end position. This is how a
        /// body written by WriteNested is read back.
        /// </summary>
        public static LinksStruct DeserializeLengthDelimited(Stream stream, ref LinksStruct instance) {
          long limit = ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          while (BeforeLimit(stream, limit))
            ReadField(stream, ReadKeyByte(stream), ref instance);
          return instance;
        }

        /// <summary>
        /// Same bounded loop, but the caller supplies the length, for when the prefix has already
        /// been consumed.
        /// </summary>
        public static LinksStruct DeserializeLength(Stream stream, int length, ref LinksStruct instance) {
          long limit = stream.Position + length;
          while (BeforeLimit(stream, limit))
            ReadField(stream, ReadKeyByte(stream), ref instance);
          return instance;
        }

        /// <summary>
        /// 10 is field 1 and 18 is field 2, both length-delimited strings. If a field appears more
        /// than once, each later value overwrites the earlier one, so the last one wins.
        /// </summary>
        static void ReadField(Stream stream, int keyByte, ref LinksStruct instance) {
          switch (keyByte) {
            case 10:
              instance.original = ProtocolParser.ReadString(stream);
              break;
            case 18:
              instance.small = ProtocolParser.ReadString(stream);
              break;
            default:
              SkipUnknownField(stream, keyByte);
              break;
          }
        }

        /// <summary>
        /// Null strings are left out, so a reader keeps its default null for them.
        /// </summary>
        public static void Serialize(Stream stream, LinksStruct instance) {
          var original = instance.original;
          if (original != null) {
            stream.WriteByte(10);
            ProtocolParser.WriteString(stream, original);
          }

          var small = instance.small;
          if (small != null) {
            stream.WriteByte(18);
            ProtocolParser.WriteString(stream, small);
          }
        }

        public static byte[] SerializeToBytes(LinksStruct instance) {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }

      /// <summary>
      /// Status is 4, so FILE_DATA and SNAPSHOT take 5 and 6 implicitly. The aliases reuse those
      /// values, e.g. USER_FILE equals FILE_DATA (5) and view equals Markups (3), so different
      /// names compare equal. UNKNOWN is the only alias that adds a new value, -1.
      /// </summary>
      public enum CommentType {
        Text        = 0,
        Attachment  = 1,
        Differences = 2,
        Markups     = 3,
        Status      = 4, FILE_DATA, SNAPSHOT, 
        // 042's issue export (UploaderService) names
        ORIGINAL_MARKUP = Markups, MARKER_CHANGE = Differences, USER_COMMENT = Text, FILE = Attachment, USER_FILE = FILE_DATA, UNKNOWN = -1,
        // the viewer's (047) names: a text, a captured image attached, markups drawn over a view
        text = Text, capture = Attachment, view = Markups,
      }
    }

    // Field name "authoring_tool_id"

    //Other protos:
    // Field name "selection"
    public class Selection {
      public string authoring_tool_id { get; set; }
      public long unique_evvirel_id { get; set; }

      public Selection() {
      }

      /// <summary>
      /// The parameterless overloads create a new Selection. The instance overloads fill an
      /// existing object and overwrite only the fields the stream contains.
      /// </summary>
      public static Selection Deserialize(Stream stream) {
        var result = new Selection();
        Deserialize(stream, result);
        return result;
      }

      public static Selection DeserializeLengthDelimited(Stream stream) {
        var result = new Selection();
        DeserializeLengthDelimited(stream, result);
        return result;
      }

      public static Selection DeserializeLength(Stream stream, int length) {
        var result = new Selection();
        DeserializeLength(stream, length, result);
        return result;
      }

      public static Selection Deserialize(byte[] buffer) {
        var result = new Selection();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, result);
        return result;
      }

      public static Selection Deserialize(byte[] buffer, Selection instance) {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// Reads until end of stream. Embedded selections must use the length-bounded overloads
      /// instead.
      /// </summary>
      public static Selection Deserialize(Stream stream, Selection instance) {
        int keyByte;
        while ((keyByte = stream.ReadByte()) != -1)
          ReadField(stream, keyByte, instance);
        return instance;
      }

      /// <summary>
      /// Converts the varint length prefix into an absolute limit, so reading stops at the end of
      /// this message and not at the end of the stream.
      /// </summary>
      public static Selection DeserializeLengthDelimited(Stream stream, Selection instance) {
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (BeforeLimit(stream, limit))
          ReadField(stream, ReadKeyByte(stream), instance);
        return instance;
      }

      public static Selection DeserializeLength(Stream stream, int length, Selection instance) {
        long limit = stream.Position + length;
        while (BeforeLimit(stream, limit))
          ReadField(stream, ReadKeyByte(stream), instance);
        return instance;
      }

      /// <summary>
      /// 10 is field 1 as a string, and 16 is field 2 as a varint. The ulong is cast back to long,
      /// so a negative id written as a sign-extended ulong comes back unchanged, e.g. -1 stays -1.
      /// </summary>
      static void ReadField(Stream stream, int keyByte, Selection instance) {
        switch (keyByte) {
          case 10:
            instance.authoring_tool_id = ProtocolParser.ReadString(stream);
            break;
          case 16:
            instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
            break;
          default:
            SkipUnknownField(stream, keyByte);
            break;
        }
      }

      /// <summary>
      /// authoring_tool_id is left out when null, but unique_evvirel_id is always written, even
      /// when it is 0.
      /// </summary>
      public static void Serialize(Stream stream, Selection instance) {
        var authoringToolId = instance.authoring_tool_id;
        if (authoringToolId != null) {
          stream.WriteByte(10);
          ProtocolParser.WriteString(stream, authoringToolId);
        }

        stream.WriteByte(16);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
      }

      public static byte[] SerializeToBytes(Selection instance) {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }

    public partial class SelectionStorage {
      /// <summary>
      /// Holds the uncompressed items. After compression in the constructor it is null, and the
      /// data lives only in compressed.
      /// </summary>
      public List<vim.SMarker.SelectionStorage.SelectionItem> items { get; set; }
      public vim.SMarker.SelectionStorage.CompressMethod compress_method { get; set; }
      public byte[] compressed { get; set; }

      public SelectionStorage() {
      }

      /// <summary>
      /// Copies each Selection into a new SelectionItem. A null list throws a
      /// NullReferenceException at selection.Count.
      /// </summary>
      public SelectionStorage(List<vim.SMarker.Selection> selection, bool isCompress = true) {
        items = new List<SelectionItem>(selection.Count);
        foreach (var item in selection)
          items.Add(new SelectionItem {
            authoring_tool_id = item.authoring_tool_id,
            unique_evvirel_id = item.unique_evvirel_id
          });

        // Compression applies only above 100 items: a list of 100 stays as plain items, while 101
        // are packed. The items are serialized as a Compressed message, compressed and stored as
        // bytes with method Deflate. items is cleared so that Serialize does not write them a
        // second time.
        if (isCompress && items.Count > 100) {
          var compObj = new vim.SMarker.SelectionStorage.Compressed {items = items};
          items = null;
          // The using declaration disposes the returned stream at the end of this block, after
          // ToArray has copied its bytes out.
          using var ms = ralveto.Utils.Compress(vim.SMarker.SelectionStorage.Compressed.SerializeToBytes(compObj));
          compressed      = ms.ToArray();
          compress_method = vim.SMarker.SelectionStorage.CompressMethod.Deflate;
        }
      }
      
      /// <summary>
      /// Expands the stored data back into Selection objects. None uses items as they are, and
      /// Deflate decompresses compressed and replaces items on this instance with the result. Any
      /// other method value returns null, and so does a storage whose items are null.
      /// </summary>
      public List<vim.SMarker.Selection> GetSelection() {
        switch (compress_method) {
          case SMarker.SelectionStorage.CompressMethod.None:
            break;
          case SMarker.SelectionStorage.CompressMethod.Deflate: {
            // With Deflate but no compressed bytes, the code falls through to whatever items
            // holds. After deserialization that is at least the empty list created by
            // PrepareForRead.
            if (compressed!=null) {
              MemoryStream ms   = new MemoryStream(compressed);
              var          obj  = SMarker.SelectionStorage.Compressed.Deserialize(ralveto.Utils.Decompress(ms));
              items = obj.items;
            }
            break;
          }
          default:
            return null;
        }
        
        if (items != null) {
          // Builds new Selection objects, so changing the returned list or its elements does not
          // touch items.
          var result     = new List<vim.SMarker.Selection>(items.Count);
          foreach (var item in items)
            result.Add(new vim.SMarker.Selection {
              authoring_tool_id = item.authoring_tool_id,
              unique_evvirel_id = item.unique_evvirel_id
            });

          return result;
        }

        return null;
      }

      public static SelectionStorage Deserialize(Stream stream) {
        var result = new SelectionStorage();
        Deserialize(stream, result);
        return result;
      }

      public static SelectionStorage DeserializeLengthDelimited(Stream stream) {
        var result = new SelectionStorage();
        DeserializeLengthDelimited(stream, result);
        return result;
      }

      public static SelectionStorage DeserializeLength(Stream stream, int length) {
        var result = new SelectionStorage();
        DeserializeLength(stream, length, result);
        return result;
      }

      public static SelectionStorage Deserialize(byte[] buffer) {
        var result = new SelectionStorage();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, result);
        return result;
      }

      public static SelectionStorage Deserialize(byte[] buffer, SelectionStorage instance) {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// PrepareForRead must run before any field, so that repeated item entries have a list to
      /// append to.
      /// </summary>
      public static SelectionStorage Deserialize(Stream stream, SelectionStorage instance) {
        PrepareForRead(instance);
        int keyByte;
        while ((keyByte = stream.ReadByte()) != -1)
          ReadField(stream, keyByte, instance);
        return instance;
      }

      public static SelectionStorage DeserializeLengthDelimited(Stream stream, SelectionStorage instance) {
        PrepareForRead(instance);
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (BeforeLimit(stream, limit))
          ReadField(stream, ReadKeyByte(stream), instance);
        return instance;
      }

      public static SelectionStorage DeserializeLength(Stream stream, int length, SelectionStorage instance) {
        PrepareForRead(instance);
        long limit = stream.Position + length;
        while (BeforeLimit(stream, limit))
          ReadField(stream, ReadKeyByte(stream), instance);
        return instance;
      }

      /// <summary>
      /// Creates the item list only when it is missing, so reading into an instance that already
      /// has items appends to them. compress_method is reset to None because a stream without field
      /// 2 must mean uncompressed. compressed is not reset.
      /// </summary>
      static void PrepareForRead(SelectionStorage instance) {
        if (instance.items == null)
          instance.items = new List<SelectionItem>();
        instance.compress_method = CompressMethod.None;
      }

      /// <summary>
      /// Key 10 is field 1, length-delimited: each occurrence is one SelectionItem read with its
      /// own length prefix and appended. Key 16 is the method varint, and any integer is accepted;
      /// values other than None and Deflate make GetSelection return null. Key 26 holds the
      /// compressed bytes.
      /// </summary>
      static void ReadField(Stream stream, int keyByte, SelectionStorage instance) {
        switch (keyByte) {
          case 10:
            instance.items.Add(SelectionItem.DeserializeLengthDelimited(stream));
            break;
          case 16:
            instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
            break;
          case 26:
            instance.compressed = ProtocolParser.ReadBytes(stream);
            break;
          default:
            SkipUnknownField(stream, keyByte);
            break;
        }
      }

      /// <summary>
      /// Writes each item under key 10 with its own length prefix, then always writes
      /// compress_method, then the compressed bytes if present. A storage built with compression
      /// has null items, so only the method and the blob are written.
      /// </summary>
      public static void Serialize(Stream stream, SelectionStorage instance) {
        if (instance.items != null) {
          foreach (var item in instance.items) {
            stream.WriteByte(10);
            WriteNested(stream, s => SelectionItem.Serialize(s, item));
          }
        }

        stream.WriteByte(16);
        ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.compress_method);

        var compressedBytes = instance.compressed;
        if (compressedBytes != null) {
          stream.WriteByte(26);
          ProtocolParser.WriteBytes(stream, compressedBytes);
        }
      }

      public static byte[] SerializeToBytes(SelectionStorage instance) {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
      public partial class SelectionItem {
        /// <summary>
        /// Same field layout as Selection, so the two convert one-to-one in the constructor and in
        /// GetSelection.
        /// </summary>
        public string authoring_tool_id { get; set; }
        public long unique_evvirel_id { get; set; }

        public static SelectionItem Deserialize(Stream stream) {
          var result = new SelectionItem();
          Deserialize(stream, result);
          return result;
        }

        public static SelectionItem DeserializeLengthDelimited(Stream stream) {
          var result = new SelectionItem();
          DeserializeLengthDelimited(stream, result);
          return result;
        }

        public static SelectionItem DeserializeLength(Stream stream, int length) {
          var result = new SelectionItem();
          DeserializeLength(stream, length, result);
          return result;
        }

        public static SelectionItem Deserialize(byte[] buffer) {
          var result = new SelectionItem();
          using (var ms = new MemoryStream(buffer))
            Deserialize(ms, result);
          return result;
        }

        public static SelectionItem Deserialize(byte[] buffer, SelectionItem instance) {
          using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
          return instance;
        }

        /// <summary>
        /// Reads field 1 as a string and field 2 as a varint cast back to long, until end of
        /// stream. Inside a SelectionStorage each item is read through the length-delimited
        /// overload, so it stops at its own boundary.
        /// </summary>
        public static SelectionItem Deserialize(Stream stream, SelectionItem instance) {
          int keyByte;
          while ((keyByte = stream.ReadByte()) != -1) {
            switch (keyByte) {
              case 10:
                instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                break;
              case 16:
                instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                break;
              default:
                SkipUnknownField(stream, keyByte);
                break;
            }
          }
          return instance;
        }
      }
    }
  }
}
