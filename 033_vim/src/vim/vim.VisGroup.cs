/*
 * Holds a tree of visibility entries, each with flag bits, a type and identifying hash or unique
 * values, and reads and writes it in protobuf form via ProtocolParser. Every Deserialize overload
 * resets the defaults and then feeds one-byte keys to ReadField, reading children as
 * length-prefixed messages up to a byte limit. Serialize skips flags when Visible, type when Root,
 * proto3_flags when Invisible and proto3_type when None, the same values ResetDefaults assigns, so
 * these survive a round trip. isEquals compares two trees by flags, names and child structure,
 * caching child lookups on its first argument, while HasFlag and IsSheetSet test bits of flags.
 */
using ProtocolParser = global::SilentOrbit.ProtocolBuffers.ProtocolParser;

namespace vim
{
   /// <summary>
   /// visibility group
   /// Object with flags showing parent-child relationship
   /// </summary>
   public class VisGroup
   {
      /// <summary>
      /// Lookup of this group's children by hash, falling back to the hash of the lowercased name.
      /// isEquals fills it on first use while it is null and keeps it afterwards, so children added
      /// later are not found through it.
      /// </summary>
      [global::ralveto.scene.Hidden]
      public global::System.Collections.Generic.Dictionary<ulong, VisGroup> childsMap;
      /// <summary>
      /// Lookup of children by nonzero unique, filled together with childsMap. Children that share
      /// a key leave only the last one in the map.
      /// </summary>
      [global::ralveto.scene.Hidden]
      public global::System.Collections.Generic.Dictionary<ulong, VisGroup> childsMapUnique;

      /// <summary>
      /// Undefined is -1, with every bit set. Serialize writes it through ulong as 2^64-1, and the
      /// cast back to int in the default unchecked context reads it back as -1.
      /// </summary>
      public enum Flags : int
      {
        Invisible = 0,
        Visible = 1,
        Transparent = 2,
        Mixed = 3,
        Opaque = 4,
        SheetSet = 16,
        Undefined = -1,
        // the Revit plug-in's (037) names; Selected is its own bit
        enabled = Visible, Sheet_Set = SheetSet, Selected = 8,
      }

      public enum GroupType : int
      {
        None = 0,
        Root = 1,
        Scene = 2,
        Category = 3,
        Family = 4,
        Object = 5,
        Level = 6,
        // the Revit plug-in's (037) sheet groups
        GROUP_SET = 7, GROUP_FILTER = 8, Actions = 9, Sheet = 10,
      }

      public string name { get; set; }
      public VisGroup.Flags flags { get; set; }
      public System.Collections.Generic.List<VisGroup> childs { get; set; }
      public VisGroup.GroupType type { get; set; }
      public ulong hash { get; set; }
      public ulong unique { get; set; }
      public VisGroup.Flags proto3_flags { get; set; }
      public VisGroup.GroupType proto3_type { get; set; }
      
      /// <summary>
      /// Copies type, flags, name, hash and unique, and clones each child in turn with null
      /// children kept at their positions. The copy's lookup caches are left null and are built on
      /// its first comparison.
      /// </summary>
      public VisGroup clone()
      {
        var obj = new VisGroup();
        obj.type = this.type;
        obj.flags = this.flags;
        obj.name = this.name;
        obj.hash = this.hash;
        obj.unique = this.unique;
        
        if (childs != null)
        {
          obj.childs = new System.Collections.Generic.List<vim.VisGroup>(this.childs.Count);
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
      /// Matches when flags agree, names agree unless both are blank, and the children pair up and
      /// match recursively. Children are paired by unique when it is nonzero, else by hash or
      /// lowercased-name hash, else by the first group child with the same type.
      /// </summary>
      public static bool isEquals(VisGroup group, VisGroup root)
      {
        // A null group equals a null root, or a root with no child list and exactly Visible flags.
        // A deserialized root always has a list, so it does not qualify.
        if (group == null)
        {
           if (root == null)
             return true;
           if (root.childs == null && root.flags == vim.VisGroup.Flags.Visible)
              return true;
           return false;
        }
        if (root == null)
           return false;
        if (group.flags != root.flags)
            return false;
        // Names are compared only when at least one is non-empty, and then with case: null and
        // empty are equal, but Wall against wall, or against null, is not.
        if (!(string.IsNullOrEmpty(group.name) && string.IsNullOrEmpty(root.name)))
        if (group.name != root.name)
            return false;
        if (group.childs == null || group.childs.Count == 0)
        {
            if (root.childs == null || root.childs.Count == 0)
                return true;
            return false;
        }
        if (root.childs == null || root.childs.Count == 0)
        {
            return false;
        }
        if (group.childs.Count != root.childs.Count)
        {
            return false;
        }
        // Built once from the current children. Lowercasing before hashing makes the name key
        // ignore case, so Door and DOOR produce the same key.
        if (group.childsMap == null)
        {
         group.childsMap = new System.Collections.Generic.Dictionary<ulong, VisGroup>(group.childs.Count);
         group.childsMapUnique = new System.Collections.Generic.Dictionary<ulong, VisGroup>(group.childs.Count);
         foreach (var a in group.childs)
         {
            ulong hash = a.hash;
            if (hash == 0)
            if (!string.IsNullOrEmpty(a.name))
                hash=Hash.Long(a.name.ToLowerInvariant());
            if (hash != 0)
               group.childsMap[hash] = a;
            if (a.unique != 0)
               group.childsMapUnique[a.unique] = a;
         }
        }
        foreach (var a in root.childs)
        {
            VisGroup b = null;
            if (a.unique != 0)
            {
               group.childsMapUnique.TryGetValue(a.unique, out b);
            }
            else
            {
               ulong hash = a.hash;
               if (hash == 0)
               if (!string.IsNullOrEmpty(a.name))
                   hash=Hash.Long(a.name.ToLowerInvariant());
               // With no key, the first group child whose type equals a's is taken; if no child
               // has that type, b stays null and the check fails.
               if (hash == 0)
               {
                  foreach (var ch in group.childs)
                  {
                     if (ch.type != a.type)
                         continue;
                     b = ch;
                     break;
                  }
               }
               else
               {
                  if (!group.childsMap.TryGetValue(hash, out b))
                  {
                     return false;
                  }
               }
            }
            if (b == null)
            {
                return false;
            }
            if (a.flags != b.flags)
                return false;
            if (isEquals(b, a) == false)//compare full children recursively
                return false;
        }
        return true;
      }
      
      /// <summary>
      /// True when any bit of the argument is set in flags, not all of them: with flags Visible
      /// (1), HasFlag(Mixed) is true because 1 &amp; 3 is 1. Passing Invisible (0) always gives
      /// false.
      /// </summary>
      public bool HasFlag(VisGroup.Flags _flags)
      { 
        return (this.flags & _flags) != 0;
      }
      /// <summary>
      /// SheetSet is bit 16, so this holds for flags such as 17 or 18, whatever the lower bits are.
      /// </summary>
      public bool IsSheetSet
      {
        get
        {
          return this.HasFlag(VisGroup.Flags.SheetSet);
        }
      }

      public static VisGroup Deserialize(System.IO.Stream stream)
      {
        var obj = new VisGroup();
        Deserialize(stream, obj);
        return obj;
      }

      public static VisGroup DeserializeLengthDelimited(System.IO.Stream stream)
      {
        var obj = new VisGroup();
        DeserializeLengthDelimited(stream, obj);
        return obj;
      }

      public static VisGroup DeserializeLength(System.IO.Stream stream, int length)
      {
        var obj = new VisGroup();
        DeserializeLength(stream, length, obj);
        return obj;
      }

      public static VisGroup Deserialize(byte[] buffer)
      {
        var obj = new VisGroup();
        using (var ms = new System.IO.MemoryStream(buffer))
        {
          Deserialize(ms, obj);
        }
        return obj;
      }

      public static VisGroup Deserialize(byte[] buffer, VisGroup instance)
      {
        using (var ms = new System.IO.MemoryStream(buffer))
        {
          Deserialize(ms, instance);
        }
        return instance;
      }

      /// <summary>
      /// Reads to the end of the stream with no limit. ResetDefaults does not clear name, hash,
      /// unique or childs, so a reused instance keeps those when they are absent and appends the
      /// new children to the old ones.
      /// </summary>
      public static VisGroup Deserialize(System.IO.Stream stream, VisGroup instance)
      {
        ResetDefaults(instance);
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          ReadField(stream, keyByte, instance);
        }
        return instance;
      }

      /// <summary>
      /// Reads the varint length prefix and stops exactly that many bytes later; with a prefix of
      /// 20, read so that the stream sits at 3, fields are parsed until position 23.
      /// </summary>
      public static VisGroup DeserializeLengthDelimited(System.IO.Stream stream, VisGroup instance)
      {
        ResetDefaults(instance);
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        ReadUntil(stream, limit, instance);
        return instance;
      }

      public static VisGroup DeserializeLength(System.IO.Stream stream, int length, VisGroup instance)
      {
        ResetDefaults(instance);
        long limit = stream.Position + length;
        ReadUntil(stream, limit, instance);
        return instance;
      }

      /// <summary>
      /// The children list is created only if it is missing, so existing children are kept.
      /// </summary>
      private static void ResetDefaults(VisGroup instance)
      {
        instance.flags = VisGroup.Flags.Visible;
        if (instance.childs == null)
          instance.childs = new System.Collections.Generic.List<VisGroup>();
        instance.type = VisGroup.GroupType.Root;
        instance.proto3_flags = VisGroup.Flags.Invisible;
        instance.proto3_type = VisGroup.GroupType.None;
      }

      /// <summary>
      /// Each child message must end exactly at its length: an early end of data or a field
      /// crossing the limit throws.
      /// </summary>
      private static void ReadUntil(System.IO.Stream stream, long limit, VisGroup instance)
      {
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          ReadField(stream, keyByte, instance);
        }
        if (stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
      }

      /// <summary>
      /// Known keys are single protobuf bytes of field number times eight plus wire type, so 26 is
      /// field 3 length-delimited for a child and 41 is field 5 fixed64 for hash. Other bytes are
      /// decoded as a complete key and the value is skipped; field number 0 throws.
      /// </summary>
      private static void ReadField(System.IO.Stream stream, int keyByte, VisGroup instance)
      {
        switch (keyByte)
        {
          case 10:
            instance.name = ProtocolParser.ReadString(stream);
            break;
          case 16:
            // Values not named in the enum, such as 5 or 24, are kept as raw numbers.
            instance.flags = (VisGroup.Flags)(int)ProtocolParser.ReadUInt64(stream);
            break;
          case 26:
            instance.childs.Add(DeserializeLengthDelimited(stream));
            break;
          case 32:
            instance.type = (VisGroup.GroupType)(int)ProtocolParser.ReadUInt64(stream);
            break;
          case 41:
            instance.hash = ProtocolParser.ReadFixed64(stream);
            break;
          case 48:
            instance.unique = ProtocolParser.ReadUInt64(stream);
            break;
          case 56:
            instance.proto3_flags = (VisGroup.Flags)(int)ProtocolParser.ReadUInt64(stream);
            break;
          case 64:
            instance.proto3_type = (VisGroup.GroupType)(int)ProtocolParser.ReadUInt64(stream);
            break;
          default:
            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            break;
        }
      }

      /// <summary>
      /// name is written only when non-null, and hash and unique are always written, even at 0.
      /// Flags are omitted only at Visible, so Invisible (0) is written. Each child goes into a
      /// pooled stream first, so that its length prefix can be written ahead of its bytes.
      /// </summary>
      public static void Serialize(System.IO.Stream stream, VisGroup instance)
      {
        if (instance.name != null)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteString(stream, instance.name);
        }
        if (instance.flags != VisGroup.Flags.Visible)
        {
          stream.WriteByte(16);
          ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.flags);
        }
        if (instance.childs != null)
        {
          foreach (var child in instance.childs)
          {
            stream.WriteByte(26);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              Serialize(ms, child);
              ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
              ms.WriteTo(stream);
            }
          }
        }
        if (instance.type != VisGroup.GroupType.Root)
        {
          stream.WriteByte(32);
          ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
        }
        stream.WriteByte(41);
        ProtocolParser.WriteFixed64(stream, instance.hash);
        stream.WriteByte(48);
        ProtocolParser.WriteUInt64(stream, instance.unique);
        if (instance.proto3_flags != VisGroup.Flags.Invisible)
        {
          stream.WriteByte(56);
          ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.proto3_flags);
        }
        if (instance.proto3_type != VisGroup.GroupType.None)
        {
          stream.WriteByte(64);
          ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.proto3_type);
        }
      }

      public static byte[] SerializeToBytes(VisGroup instance)
      {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
   }
}
