/*
 * Reads and writes clash records, a container of them with a string list, and visibility and
 * colour selection settings in the protocol buffers wire format through the SilentOrbit parser.
 * Readers come as an unbounded read to end of stream, a read bounded by a varint length prefix, a
 * read bounded by a caller-given length, and byte array helpers, and each of these feeds one
 * field-dispatch loop per type. Writers emit each field's key and then its value. Nested messages
 * are encoded into a pooled temporary stream first, so their byte length can be written as a
 * prefix before the body. VisSelect and ColorSelect also offer cloning and null-aware equality.
 */
using Evvirel.Clashes;

namespace vim {
  public partial class SMarker {
    
    public partial class RClashStorage {
      public partial struct ClashStorageItem {
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static ClashStorageItem DeserializeLength(System.IO.Stream stream, int length, ref ClashStorageItem instance) {
          // Both repeated-field lists are created only when null. An instance that already holds
          // entries keeps them, and entries read from the stream are appended after them. The
          // struct is filled in place through ref and is also returned.
          if (instance.GridIntersectionsInProximity==null)
            instance.GridIntersectionsInProximity = new System.Collections.Generic.List<IGridPair>();
          if (instance.Contacts==null)
            instance.Contacts = new System.Collections.Generic.List<SCenter>();
          // The bound comes from the caller rather than from a prefix read here. With Position 100
          // and length 20, the limit is 120, and the loop stops as soon as Position reaches 120.
          long limit = stream.Position + length;
          while (stream.Position<limit) {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new System.IO.EndOfStreamException();
            // A single-byte key packs field number times 8 plus wire type. So 10 is field 1
            // length-delimited, 16 is field 2 varint, 65 is field 8 fixed64 and 114 is field 14
            // length-delimited. The cases match these bytes directly without decoding them.
            switch (keyByte) {
              case 10:
                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                continue;
              case 16:
                // Field 2 carries DateTime ticks as a varint, matching Serialize, which writes
                // FoundAt.Ticks. Only ticks are stored, so the rebuilt DateTime has
                // DateTimeKind.Unspecified.
                instance.FoundAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 24:
                // Int fields are read as 64-bit varints and truncated to 32 bits, which undoes the
                // sign-extending cast in Serialize. An iName of -1 is written as
                // 0xFFFFFFFFFFFFFFFF, a ten-byte varint, and the cast back to int keeps the low 32
                // bits, giving -1 again.
                instance.iName = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 32:
                // state and Number are longs, so the cast from the ulong read restores negative
                // values bit for bit.
                instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 40:
                instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 48:
                instance.iApprovedBy = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 56:
                instance.ApprovedAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 65:
                // Keys 65 to 105 are fields 8 to 13 with wire type 1. Each is an eight-byte fixed
                // value: three ids for A, then three for B, in the same order Serialize writes
                // them.
                instance.sceneBindUniqueIdA = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                continue;
              case 73:
                instance.firstObjectA_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                continue;
              case 81:
                instance.geometryA_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                continue;
              case 89:
                instance.sceneBindUniqueIdB = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                continue;
              case 97:
                instance.firstObjectB_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                continue;
              case 105:
                instance.geometryB_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                continue;
              case 114:
                // Field 14 is decoded by ref straight into the center field through SCenter's
                // length-delimited reader, which consumes the nested prefix itself.
                SCenter.DeserializeLengthDelimited(stream, ref instance.center);
                continue;
              case 120:
                instance.iLevel = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              default: {
                // Fields 16 and up no longer fit in a one-byte key: field 16 varint encodes as the
                // two-byte varint 128, 1. ReadKey takes the byte already read plus the bytes that
                // follow and yields the field number and wire type, and fields 16 to 24 are
                // matched on that decoded number.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                  // Field number 0 is never valid in the wire format, so a zero field means
                  // misaligned or corrupt input, and the read aborts.
                  case 0:
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                  case 16:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                      instance.iRoom = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                  case 17:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                      instance.iZone = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                  case 18:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                      instance.iArea = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                  case 19:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                      instance.iSpace = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                  case 20:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) {
                      // An existing ClosestGrid is passed to the overload that takes an instance
                      // rather than being replaced. A new one is allocated only when the field is
                      // null.
                      if (instance.ClosestGrid == null)
                        instance.ClosestGrid = IGrid.DeserializeLengthDelimited(stream);
                      else
                        IGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                    }
                    break;
                  case 21:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                      instance.GridIntersectionsInProximity.Add(IGridPair.DeserializeLengthDelimited(stream));
                    break;
                  case 22:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                      instance.isrcA = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                  case 23:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                      instance.isrcB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                  case 24:
                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                      instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
                    break;
                  default:
                    // Unknown fields are skipped according to their wire type, so extra fields
                    // from a writer do not stop this reader.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                }
                break;
              }
            }
          }
          // If a nested value ran past the limit, Position ends beyond it and the read fails here
          // instead of accepting the overlap. Ending exactly on the limit is the only outcome that
          // returns.
          if (stream.Position!=limit)
            throw new System.InvalidOperationException("Read past max limit");
          return instance;
        }
        
        /// <summary>Serialize the instance into the stream</summary>
        public static void Serialize(System.IO.Stream stream, ClashStorageItem instance) {
          // Only guid is conditional among the scalar fields. Every other scalar is written even
          // when zero, so a default instance still emits keys for fields 2 to 19, 22 and 23, plus
          // field 14 for center.
          if (instance.guid!=null) {
            stream.WriteByte((byte)10);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.guid);
          }
          stream.WriteByte((byte)16);
          // DateTime values are stored as raw Ticks. The cast to ulong keeps the 64-bit pattern,
          // and the reader's cast back to long restores it.
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.FoundAt.Ticks);
          stream.WriteByte((byte)24);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iName);
          stream.WriteByte((byte)32);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
          stream.WriteByte((byte)40);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
          stream.WriteByte((byte)48);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iApprovedBy);
          stream.WriteByte((byte)56);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);
          stream.WriteByte((byte)65);
          // WriteFixed64 writes eight bytes each time, matching wire type 1 in keys 65 to 105.
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.sceneBindUniqueIdA);
          stream.WriteByte((byte)73);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.firstObjectA_evvirel_id);
          stream.WriteByte((byte)81);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.geometryA_evvirel_id);
          stream.WriteByte((byte)89);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.sceneBindUniqueIdB);
          stream.WriteByte((byte)97);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.firstObjectB_evvirel_id);
          stream.WriteByte((byte)105);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, instance.geometryB_evvirel_id);
          // center has no null check here and is always emitted as field 14.
          stream.WriteByte((byte)114);
          uint pos;
          // The nested message is encoded into a pooled temporary stream because its byte length
          // must be written as a varint prefix before the body. WriteTo then copies the buffered
          // bytes into the output.
          using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            SCenter.Serialize(ms, instance.center);
            pos = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos);
            ms.WriteTo(stream);
          }
          stream.WriteByte((byte)120);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iLevel);
          // Keys for fields 16 and above are written as literal two-byte varints. 128, 1 is 0 + 1
          // * 128 = 128 = 16 * 8 + 0, which is field 16 varint. Likewise 136, 144 and 152 give
          // fields 17, 18 and 19.
          stream.Write(new byte[]{128, 1}, 0, 2);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iRoom);
          stream.Write(new byte[]{136, 1}, 0, 2);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iZone);
          stream.Write(new byte[]{144, 1}, 0, 2);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iArea);
          stream.Write(new byte[]{152, 1}, 0, 2);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.iSpace);
          // ClosestGrid is written only when set. When field 20 is absent, the reader leaves the
          // instance's ClosestGrid as it was.
          IGrid ClosestGridInstance = instance.ClosestGrid;
          if (ClosestGridInstance!=null) {
            // 162, 1 decodes to 34 + 128 = 162 = 20 * 8 + 2, which is field 20 length-delimited.
            stream.Write(new byte[]{162, 1}, 0, 2);
            using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
              IGrid.Serialize(ms, ClosestGridInstance);
              pos = (uint)ms.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos);
              ms.WriteTo(stream);
            }
          }
          // Each list entry becomes its own field 21 record with its own length prefix, the
          // repeated layout the reader appends from. A null or empty list writes nothing.
          if (instance.GridIntersectionsInProximity!=null)
            foreach (var instance_GridIntersectionsInProximity_item in instance.GridIntersectionsInProximity) {
              stream.Write(new byte[]{170, 1}, 0, 2);
              using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                IGridPair.Serialize(ms, instance_GridIntersectionsInProximity_item);
                pos = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos);
                ms.WriteTo(stream);
              }
            }
          // 176, 1 and 184, 1 decode to 176 and 184, which are fields 22 and 23 with varint wire
          // type.
          stream.Write(new byte[]{176, 1}, 0, 2);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.isrcA);
          stream.Write(new byte[]{184, 1}, 0, 2);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.isrcB);
          if (instance.Contacts!=null)
            foreach (var instance_Contacts_item in instance.Contacts) {
              // 194, 1 is 66 + 128 = 194 = 24 * 8 + 2, field 24 length-delimited, the key the
              // reader's case 24 expects for Contacts.
              stream.Write(new byte[]{194, 1}, 0, 2);
              using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                SCenter.Serialize(ms, instance_Contacts_item);
                pos = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos);
                ms.WriteTo(stream);
              }
            }
        }
        
        /// <summary>Helper: Serialize to a byte array</summary>
        public static byte[] SerializeToBytes(ClashStorageItem instance) {
          // Encodes into a pooled stream and returns ToArray's copy, so the returned array stays
          // usable after the pooled stream is disposed.
          using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }
      
      /// <summary>
      /// Container message with repeated field 1 holding ClashStorageItem records and repeated
      /// field 2 holding strings. Its methods move these lists to and from the wire.
      /// </summary>
      public class Compressed {
        
        /// <summary>
        /// Written and read as repeated field 1. Readers create the list when null and append to it
        /// otherwise.
        /// </summary>
        public System.Collections.Generic.List<ClashStorageItem> items;
        /// <summary>
        /// Written and read as repeated field 2, one string per record.
        /// </summary>
        public System.Collections.Generic.List<System.String> strings {
          get;
          set;
        }
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static Compressed Deserialize(System.IO.Stream stream) {
          // Reads until the stream ends, so the stream must hold this message alone with nothing
          // after it.
          Compressed instance = new Compressed();
          Compressed.Deserialize(stream, instance);
          return instance;
        }
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static Compressed DeserializeLengthDelimited(System.IO.Stream stream) {
          // Expects a varint length prefix before the body, the form Serialize uses when this type
          // is nested.
          Compressed instance = new Compressed();
          DeserializeLengthDelimited(stream, instance);
          return instance;
        }
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static Compressed DeserializeLength(System.IO.Stream stream, int length) {
          // Takes the body length from the caller, for a stream where the prefix has already been
          // consumed.
          Compressed instance = new Compressed();
          Compressed.DeserializeLength(stream, length, instance);
          return instance;
        }
        
        /// <summary>Helper: Deserialize fixed from byte array</summary>
        public static Compressed Deserialize(byte[] buffer) {
          // The MemoryStream spans the whole buffer, so the buffer must contain exactly one
          // message with no length prefix.
          Compressed instance = new Compressed();
          using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
            Compressed.Deserialize(ms, instance);
          return instance;
        }
        
        /// <summary>Helper: Deserialize into an existing instance from byte array</summary>
        public static Compressed Deserialize(byte[] buffer, Compressed instance) {
          using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
            Compressed.Deserialize(ms, instance);
          return instance;
        }
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static Compressed Deserialize(System.IO.Stream stream, Compressed instance) {
          // Lists are created when missing and appended to otherwise, so reusing an instance
          // accumulates items and strings from earlier reads.
          if (instance.items==null)
            instance.items = new System.Collections.Generic.List<ClashStorageItem>();
          if (instance.strings==null)
            instance.strings = new System.Collections.Generic.List<System.String>();
          // No length bound applies here. The loop ends only when ReadByte reports end of stream
          // between fields.
          while (true) {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              break;
            switch (keyByte) {
              case 10:
                // Key 10 is field 1 length-delimited, and each record is read as a full
                // ClashStorageItem through its own prefix.
                instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                continue;
              case 18:
                // Key 18 is field 2 length-delimited, read as a string.
                instance.strings.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              default: {
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                  case 0:
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                }
                break;
              }
            }
          }
          return instance;
        }
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static Compressed DeserializeLengthDelimited(System.IO.Stream stream, Compressed instance) {
          if (instance.items==null)
            instance.items = new System.Collections.Generic.List<ClashStorageItem>();
          if (instance.strings==null)
            instance.strings = new System.Collections.Generic.List<System.String>();
          // The prefix is a varint read as uint32 and added to the Position just after it. A
          // prefix of 40 read when the stream then sits at 10 gives a limit of 50.
          long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          while (stream.Position<limit) {
            int keyByte = stream.ReadByte();
            // Inside a bounded read, running out of bytes before the limit is an error. The
            // unbounded Deserialize treats the same event as the normal end.
            if (keyByte == -1)
              throw new System.IO.EndOfStreamException();
            switch (keyByte) {
              case 10:
                instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                continue;
              case 18:
                instance.strings.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              default: {
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                  case 0:
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                }
                break;
              }
            }
          }
          if (stream.Position!=limit)
            throw new System.InvalidOperationException("Read past max limit");
          return instance;
        }
        
        /// <summary>Deserialize the instance from the stream.</summary>
        public static Compressed DeserializeLength(System.IO.Stream stream, int length, Compressed instance) {
          if (instance.items==null)
            instance.items = new System.Collections.Generic.List<ClashStorageItem>();
          if (instance.strings==null)
            instance.strings = new System.Collections.Generic.List<System.String>();
          // Same loop as DeserializeLengthDelimited, except the length comes from the caller
          // instead of from a prefix in the stream.
          long limit = stream.Position + length;
          while (stream.Position<limit) {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new System.IO.EndOfStreamException();
            switch (keyByte) {
              case 10:
                instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
                continue;
              case 18:
                instance.strings.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              default: {
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                  case 0:
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                }
                break;
              }
            }
          }
          if (stream.Position!=limit)
            throw new System.InvalidOperationException("Read past max limit");
          return instance;
        }
        
        /// <summary>Serialize the instance into the stream</summary>
        public static void Serialize(System.IO.Stream stream, Compressed instance) {
          // All items are written before all strings. The readers accept either field in any
          // position, so this grouping is not required for reading back.
          if (instance.items!=null)
            foreach (var instance_items_item in instance.items) {
              stream.WriteByte((byte)10);
              using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                ClashStorageItem.Serialize(ms, instance_items_item);
                uint pos = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos);
                ms.WriteTo(stream);
              }
            }
          // A null list and an empty list both write nothing, so the reader cannot tell them apart
          // and returns empty lists for both.
          if (instance.strings!=null)
            foreach (var instance_strings_item in instance.strings) {
              stream.WriteByte((byte)18);
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance_strings_item);
            }
        }
        
        /// <summary>Helper: Serialize to a byte array</summary>
        public static byte[] SerializeToBytes(Compressed instance) {
          // Same pooled-buffer pattern as ClashStorageItem.SerializeToBytes: the array returned is
          // a copy of the pooled stream's content.
          using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }
      
      /// <summary>
      /// LayoutKind.Auto lets the runtime arrange the dictionary and list fields in any order, so
      /// this struct has no fixed memory layout for interop.
      /// </summary>
      [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
      internal struct StringTable {
        
        public System.Collections.Generic.Dictionary<System.String, System.Int32> dict;
        
        public System.Collections.Generic.List<System.String> list;
      }
      
      /// <summary>
      /// Both values are explicit, so their numeric form stays the same if members are reordered.
      /// </summary>
      public enum CompressMethod {
        None = 0,
        Deflate = 1,
      }
    }
    
    /// <summary>
    /// Holds an optional VisGroup and two integer settings, carried on the wire as fields 1, 2 and
    /// 3.
    /// </summary>
    public class VisSelect {
      
      public VisGroup group {
        get;
        set;
      }
      
      public int discipline {
        get;
        set;
      }
      
      public int sceneVisibility {
        get;
        set;
      }
      
      /// <summary>clone a VisSelect</summary>
      public SMarker.VisSelect clone() {
        // The group is copied through VisGroup.clone rather than by assigning the reference. A
        // null group stays null in the copy, and the two ints are copied as values.
        var s = new SMarker.VisSelect();
        if (group != null)
          s.group = this.group.clone();
        s.discipline = this.discipline;
        s.sceneVisibility = this.sceneVisibility;
        return s;
      }
      
      /// <summary>isEquals VisSelect</summary>
      public static bool IsEquals(SMarker.VisSelect s0, SMarker.VisSelect s1) {
        // Two nulls are equal, and exactly one null is unequal. Otherwise the two int comparisons
        // run first, and only when they match are the groups, which may be null, passed to
        // VisGroup.isEquals.
        if (s0 == null) {
          if (s1 == null)
            return true;
          else
            return false;
        } else if (s1 == null) {
          return false;
        }
        if (s0.discipline != s1.discipline)
          return false;
        if (s0.sceneVisibility != s1.sceneVisibility)
          return false;
        return VisGroup.isEquals(s0.group, s1.group);
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static VisSelect Deserialize(System.IO.Stream stream) {
        VisSelect instance = new VisSelect();
        VisSelect.Deserialize(stream, instance);
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static VisSelect DeserializeLengthDelimited(System.IO.Stream stream) {
        VisSelect instance = new VisSelect();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static VisSelect DeserializeLength(System.IO.Stream stream, int length) {
        VisSelect instance = new VisSelect();
        VisSelect.DeserializeLength(stream, length, instance);
        return instance;
      }
      
      /// <summary>Helper: Deserialize fixed from byte array</summary>
      public static VisSelect Deserialize(byte[] buffer) {
        VisSelect instance = new VisSelect();
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
          VisSelect.Deserialize(ms, instance);
        return instance;
      }
      
      /// <summary>Helper: Deserialize into an existing instance from byte array</summary>
      public static VisSelect Deserialize(byte[] buffer, VisSelect instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
          VisSelect.Deserialize(ms, instance);
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static VisSelect Deserialize(System.IO.Stream stream, VisSelect instance) {
        // Reads until end of stream. Key 10 is field 1 length-delimited, while 16 and 24 are
        // fields 2 and 3 varint.
        while (true) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          switch (keyByte) {
            case 10:
              // An existing group is passed to the overload that takes an instance instead of
              // being replaced. A new one is created only when the property is null.
              if (instance.group == null)
                instance.group = VisGroup.DeserializeLengthDelimited(stream);
              else
                VisGroup.DeserializeLengthDelimited(stream, instance.group);
              continue;
            case 16:
              // Truncating the 64-bit varint to int recovers negative values written by the
              // sign-extending cast in Serialize.
              instance.discipline = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.sceneVisibility = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default: {
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
              }
              break;
            }
          }
        }
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static VisSelect DeserializeLengthDelimited(System.IO.Stream stream, VisSelect instance) {
        // Reads a varint length, adds the current Position, and bounds the loop by the result. It
        // throws if bytes run out before the limit or if a nested field overruns it.
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (stream.Position<limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              if (instance.group == null)
                instance.group = VisGroup.DeserializeLengthDelimited(stream);
              else
                VisGroup.DeserializeLengthDelimited(stream, instance.group);
              continue;
            case 16:
              instance.discipline = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.sceneVisibility = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default: {
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
              }
              break;
            }
          }
        }
        if (stream.Position!=limit)
          throw new System.InvalidOperationException("Read past max limit");
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static VisSelect DeserializeLength(System.IO.Stream stream, int length, VisSelect instance) {
        // Same field handling as the prefixed reader, but the limit comes from the caller's
        // length, so no prefix is read here.
        long limit = stream.Position + length;
        while (stream.Position<limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              if (instance.group == null)
                instance.group = VisGroup.DeserializeLengthDelimited(stream);
              else
                VisGroup.DeserializeLengthDelimited(stream, instance.group);
              continue;
            case 16:
              instance.discipline = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.sceneVisibility = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default: {
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
              }
              break;
            }
          }
        }
        if (stream.Position!=limit)
          throw new System.InvalidOperationException("Read past max limit");
        return instance;
      }
      
      /// <summary>Serialize the instance into the stream</summary>
      public static void Serialize(System.IO.Stream stream, VisSelect instance) {
        // group is read once into a local and written only when non-null. discipline and
        // sceneVisibility are always written, so zero values still produce keys 16 and 24.
        VisGroup groupInstance = instance.group;
        if (groupInstance!=null) {
          stream.WriteByte((byte)10);
          // As with every nested message here, the group is encoded into a pooled buffer first so
          // its length can precede it as a varint.
          using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            VisGroup.Serialize(ms, groupInstance);
            uint pos = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos);
            ms.WriteTo(stream);
          }
        }
        //key discipline
        stream.WriteByte((byte)16);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
        //key sceneVisibility
        stream.WriteByte((byte)24);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
      }
      
      /// <summary>Helper: Serialize to a byte array</summary>
      public static byte[] SerializeToBytes(VisSelect instance) {
        // Returns a copy of the pooled stream's content, built by the Serialize above.
        using (Microsoft.IO.RecyclableMemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
    
    public partial class ColorSelect {
      
      /// <summary>
      /// The only data field. On the wire it is field 1 with key 10.
      /// </summary>
      public ColorGroup group {
        get;
        set;
      }
      
      /// <summary>clone a ColorSelect</summary>
      public SMarker.ColorSelect clone() {
        // The group is copied through ColorGroup.clone, and a null group leaves the copy's group
        // null.
        var s = new SMarker.ColorSelect();
        if (group != null)
          s.group = this.group.clone();
        return s;
      }
      
      /// <summary>isEquals ColorSelect</summary>
      public static bool IsEquals(SMarker.ColorSelect s0, SMarker.ColorSelect s1) {
        // Null handling matches VisSelect.IsEquals. When both are present, ColorGroup.isEquals on
        // the two groups alone decides the result.
        if (s0 == null) {
          if (s1 == null)
            return true;
          else
            return false;
        } else if (s1 == null) {
          return false;
        }
        return ColorGroup.isEquals(s0.group, s1.group);
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static ColorSelect Deserialize(System.IO.Stream stream) {
        ColorSelect instance = new ColorSelect();
        ColorSelect.Deserialize(stream, instance);
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static ColorSelect DeserializeLengthDelimited(System.IO.Stream stream) {
        ColorSelect instance = new ColorSelect();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static ColorSelect DeserializeLength(System.IO.Stream stream, int length) {
        ColorSelect instance = new ColorSelect();
        ColorSelect.DeserializeLength(stream, length, instance);
        return instance;
      }
      
      /// <summary>Helper: Deserialize fixed from byte array</summary>
      public static ColorSelect Deserialize(byte[] buffer) {
        ColorSelect instance = new ColorSelect();
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
          ColorSelect.Deserialize(ms, instance);
        return instance;
      }
      
      /// <summary>Helper: Deserialize into an existing instance from byte array</summary>
      public static ColorSelect Deserialize(byte[] buffer, ColorSelect instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
          ColorSelect.Deserialize(ms, instance);
        return instance;
      }
      
      /// <summary>Deserialize the instance from the stream.</summary>
      public static ColorSelect Deserialize(System.IO.Stream stream, ColorSelect instance) {
        // Reads until end of stream. Key 10 is the only field handled directly, and every other
        // key is skipped after the field-zero check.
        while (true) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          switch (keyByte) {
            case 10: {
              // An existing group is passed to the overload that takes an instance, so repeated
              // field 1 records merge into one object instead of replacing it.
              if (instance.group == null)
                instance.group = ColorGroup.DeserializeLengthDelimited(stream);
              else
                ColorGroup.DeserializeLengthDelimited(stream, instance.group);
              continue;
            }
            default: {
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                default:
                  SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
              }
              break;
            }
          }
        }
        return instance;
      }
    }
  }
}
