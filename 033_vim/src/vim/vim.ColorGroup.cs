/*
 * Holds a tree of named color entries and converts it to and from protobuf bytes through
 * ProtocolParser. Serialize writes each field behind a one-byte key and nests each child as a
 * length-prefixed message. Every Deserialize overload runs ResetDefaults and then ReadField,
 * either to the end of the stream or up to a byte limit. type and proto3_type are left out on
 * write when they equal the defaults ResetDefaults sets, so they survive a round trip. isEquals
 * compares two trees by color and child structure and caches child lookups on its first argument.
 */
using ProtocolParser = global::SilentOrbit.ProtocolBuffers.ProtocolParser;

namespace vim
{
   /// <summary>
   /// Color group
   /// Specifies parents hierarchy and color for all geometry instances
   /// </summary>
   public class ColorGroup
   {
      /// <summary>
      /// Children keyed by hash, or by the hash of the lowercased name when hash is 0. isEquals
      /// builds it only while it is null, so it holds the children present at the first comparison.
      /// </summary>
      [global::ralveto.scene.Hidden]
      public global::System.Collections.Generic.Dictionary<ulong, ColorGroup> childsMap;
      /// <summary>
      /// Children keyed by nonzero unique, built together with childsMap. When keys are duplicated,
      /// the last child wins in either map.
      /// </summary>
      [global::ralveto.scene.Hidden]
      public global::System.Collections.Generic.Dictionary<ulong, ColorGroup> childsMapUnique;

      public enum GroupType : int
      {
        None = 0,
        Root = 1,
        Scene = 2,
        Category = 3,
        Family = 4,
        Object = 5,
        Level = 6,
      }

      public string name { get; set; }
      public uint color_argb { get; set; }
      public System.Collections.Generic.List<ColorGroup> childs { get; set; }
      public ColorGroup.GroupType type { get; set; }
      public ulong hash { get; set; }
      public ulong unique { get; set; }
      public ColorGroup.GroupType proto3_type { get; set; }
      
      /// <summary>
      /// Copies type, color, name, hash and unique, and clones the children recursively with null
      /// entries kept in place. The lookup caches are not copied, so the clone builds its own.
      /// </summary>
      public ColorGroup clone()
      {
        var obj = new ColorGroup();
        obj.type = this.type;
        obj.color_argb = this.color_argb;
        obj.name = this.name;
        obj.hash = this.hash;
        obj.unique = this.unique;
        if (childs != null)
        {
          obj.childs = new System.Collections.Generic.List<vim.ColorGroup>(this.childs.Count);
          foreach(var a in this.childs)
          {
            if (a != null)
              obj.childs.Add(a.clone());
            else
            obj.childs.Add(null);
          }
        }
        return obj;
      }
      /// <summary>
      /// Pairs each child of root with one of group's children: by unique when it is nonzero, else
      /// by hash or lowercased-name hash, else by the first group child of the same type. Each pair
      /// must share color and then match recursively, with group's child always passed first.
      /// </summary>
      public static bool isEquals(ColorGroup group, ColorGroup root) {
        // A null group matches a null root or a root with a null child list. A root filled by
        // Deserialize always has a list, so it fails here even when that list is empty.
        if (group == null) {
          if (root == null) {
            return true;
          }
          if (root.childs == null) {
            return true; 
          }
          return false;
        }
        if (root == null) {
          return false;
        }
        if (group.color_argb != root.color_argb) {
          return false;
        }
        if (group.childs == null || group.childs.Count == 0) {
          if (root.childs == null || root.childs.Count == 0) {
            return true;
          }
          return false;
        }
        if (root.childs == null || root.childs.Count == 0) {
          return false;
        }
        if (group.childs.Count != root.childs.Count) {
          return false;
        }
        // Lowercasing before hashing makes name keys ignore case, so Walls on one side finds WALLS
        // on the other when neither has a hash.
        if (group.childsMap == null) {
          group.childsMap = new System.Collections.Generic.Dictionary<ulong, ColorGroup>(group.childs.Count);
          group.childsMapUnique = new System.Collections.Generic.Dictionary<ulong, ColorGroup>(group.childs.Count);
          foreach (var a in group.childs){
            ulong hash = a.hash;
            if (hash == 0) {
              if (!string.IsNullOrEmpty(a.name)) {
                hash=Hash.Long(a.name.ToLowerInvariant());
              }
            }
            if (hash != 0) {
              group.childsMap[hash] = a;
            }
            if (a.unique != 0) {
              group.childsMapUnique[a.unique] = a;
            }
          }
        }
        foreach (var a in root.childs) {
          ColorGroup b = null;
          if (a.unique != 0) {
            group.childsMapUnique.TryGetValue(a.unique, out b);
          }
          else {
            ulong hash = a.hash;
            if (hash == 0) {
              if (!string.IsNullOrEmpty(a.name)) {
                hash=Hash.Long(a.name.ToLowerInvariant());
              }
            }
            // With no key at all, the first group child of the same type is used; if no child has
            // that type, b stays null and the check below fails.
            if (hash == 0) {
              foreach (var ch in group.childs) {
               if (ch.type != a.type) {
                continue;
               }
               b = ch;
               break;
              }
            }
            else {
              if (!group.childsMap.TryGetValue(hash, out b)) {
                return false;
              }
            }
          }
          if (b == null) {
            return false;
          }
          if (a.color_argb != b.color_argb) {
            return false;
          }
          if (isEquals(b, a) == false) {//compare full children recursively
            return false;
          }
        }
        return true;
      }

      public static ColorGroup Deserialize(System.IO.Stream stream) {
        var obj = new ColorGroup();
        Deserialize(stream, obj);
        return obj;
      }

      public static ColorGroup DeserializeLengthDelimited(System.IO.Stream stream) {
        var obj = new ColorGroup();
        DeserializeLengthDelimited(stream, obj);
        return obj;
      }

      public static ColorGroup DeserializeLength(System.IO.Stream stream, int length) {
        var obj = new ColorGroup();
        DeserializeLength(stream, length, obj);
        return obj;
      }

      public static ColorGroup Deserialize(byte[] buffer) {
        var obj = new ColorGroup();
        using (var ms = new System.IO.MemoryStream(buffer)) {
          Deserialize(ms, obj);
        }
        return obj;
      }

      public static ColorGroup Deserialize(byte[] buffer, ColorGroup instance) {
        using (var ms = new System.IO.MemoryStream(buffer)) {
          Deserialize(ms, instance);
        }
        return instance;
      }

      /// <summary>
      /// Reads until the stream ends. ResetDefaults does not clear name, color, hash, unique or
      /// childs, so a reused instance keeps its old values for absent fields and appends the new
      /// children.
      /// </summary>
      public static ColorGroup Deserialize(System.IO.Stream stream, ColorGroup instance) {
        ResetDefaults(instance);
        while (true) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            break;
          }
          ReadField(stream, keyByte, instance);
        }
        return instance;
      }

      /// <summary>
      /// Reads a varint length and stops that many bytes later; a length of 5, read so that the
      /// stream sits at 11, sets the limit to 16.
      /// </summary>
      public static ColorGroup DeserializeLengthDelimited(System.IO.Stream stream, ColorGroup instance) {
        ResetDefaults(instance);
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        ReadUntil(stream, limit, instance);
        return instance;
      }

      public static ColorGroup DeserializeLength(System.IO.Stream stream, int length, ColorGroup instance) {
        ResetDefaults(instance);
        long limit = stream.Position + length;
        ReadUntil(stream, limit, instance);
        return instance;
      }

      private static void ResetDefaults(ColorGroup instance) {
        if (instance.childs == null) {
          instance.childs = new System.Collections.Generic.List<ColorGroup>();
        }
        instance.type = ColorGroup.GroupType.Root;
        instance.proto3_type = ColorGroup.GroupType.None;
      }

      /// <summary>
      /// Throws EndOfStreamException if the data ends early, and InvalidOperationException when the
      /// last field ran past the limit.
      /// </summary>
      private static void ReadUntil(System.IO.Stream stream, long limit, ColorGroup instance) {
        while (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            throw new System.IO.EndOfStreamException();
          }
          ReadField(stream, keyByte, instance);
        }
        if (stream.Position != limit) {
          throw new System.InvalidOperationException("Read past max limit");
        }
      }

      /// <summary>
      /// Known keys are single protobuf bytes, field number times eight plus wire type: 10 is field
      /// 1 length-delimited and 41 is field 5 fixed64. Any other byte is parsed as a full key and
      /// its value is skipped; field 0 means the stream is misaligned.
      /// </summary>
      private static void ReadField(System.IO.Stream stream, int keyByte, ColorGroup instance) {
        switch (keyByte) {
          case 10:
            instance.name = ProtocolParser.ReadString(stream);
            break;
          case 16:
            instance.color_argb = ProtocolParser.ReadUInt32(stream);
            break;
          case 26:
            instance.childs.Add(DeserializeLengthDelimited(stream));
            break;
          case 32:
            instance.type = (ColorGroup.GroupType)(int)ProtocolParser.ReadUInt64(stream);
            break;
          case 41:
            instance.hash = ProtocolParser.ReadFixed64(stream);
            break;
          case 48:
            instance.unique = ProtocolParser.ReadUInt64(stream);
            break;
          case 56:
            instance.proto3_type = (ColorGroup.GroupType)(int)ProtocolParser.ReadUInt64(stream);
            break;
          default:
            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0) {
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            break;
        }
      }

      /// <summary>
      /// color, hash and unique are written even when zero. Each child is serialized into a pooled
      /// stream first, because its length has to precede its bytes.
      /// </summary>
      public static void Serialize(System.IO.Stream stream, ColorGroup instance) {
        if (instance.name != null) {
          stream.WriteByte(10);
          ProtocolParser.WriteString(stream, instance.name);
        }
        stream.WriteByte(16);
        ProtocolParser.WriteUInt32(stream, instance.color_argb);
        if (instance.childs != null) {
          foreach (var child in instance.childs) {
            stream.WriteByte(26);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
              Serialize(ms, child);
              ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
              ms.WriteTo(stream);
            }
          }
        }
        if (instance.type != ColorGroup.GroupType.Root) {
          stream.WriteByte(32);
          ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
        }
        stream.WriteByte(41);
        ProtocolParser.WriteFixed64(stream, instance.hash);
        stream.WriteByte(48);
        ProtocolParser.WriteUInt64(stream, instance.unique);
        if (instance.proto3_type != ColorGroup.GroupType.None) {
          stream.WriteByte(56);
          ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.proto3_type);
        }
      }

      public static byte[] SerializeToBytes(ColorGroup instance) {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
   }
}
