/*
 * Holds one node of a scene tree (ids, names, transform, bounding box, stats and child nodes) and
 * converts it to and from the protocol buffer wire format through SilentOrbit's ProtocolParser.
 * Serialize writes a node's fields as tagged values and nests each child as a length-prefixed
 * message of the same type, so one call writes the whole subtree. The Deserialize family reads
 * that back, recursing through DeserializeLengthDelimited for each child. The traverseChilds
 * overloads walk the same childs lists depth first in pre-order. SceneName and DisplayName derive
 * labels from the name fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;
using ralveto.scene;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  /// <summary>
  /// Only properties that have a tag in Serialize are written and read; nestedLinks, userData,
  /// worldTransform, EvvirelId and ExternalUuid are never written or read here and exist only in
  /// memory.
  /// </summary>
  public class VimedTreeNode
  {
    [Hidden]
    public HashSet<string> nestedLinks;

    [Hidden]
    public object userData;

    /// <summary>
    /// Field 1, a varint. A negative index is cast to ulong, so it takes ten bytes, and it reads
    /// back to the same value through the unchecked (int) cast.
    /// </summary>
    public int index { get; set; }
    public Transform_d transform { get; set; }
    /// <summary>
    /// Every Deserialize overload replaces a null list with an empty one before reading, so a
    /// deserialized node always has a non-null childs list, possibly empty.
    /// </summary>
    public List<VimedTreeNode> childs { get; set; }
    public string vimed_id { get; set; }
    public string source_id { get; set; }
    public string source_name { get; set; }
    public BoundingBoxXYZ aabb { get; set; }
    /// <summary>
    /// Field 10, tag 81 (10 &lt;&lt; 3 | 1). It is the only field written as a fixed 8-byte value,
    /// and it is written even when zero.
    /// </summary>
    public ulong unique_id { get; set; }
    public string cad_model_id { get; set; }
    public string display_name { get; set; }
    public string UserName { get; set; } // the name the user gave the model (a Revit cloud model's), shown before DisplayName; null when none
    public SceneStats stats { get; set; }
    /// <summary>
    /// Field 15, tag 120. Serialize always writes it, even when false.
    /// </summary>
    public bool invisible { get; set; }
    /// <summary>
    /// Fields 16 and 17 store IfcGuidAttribs / IfcGuidFormat values as plain ints. Their field
    /// numbers exceed 15, so their keys take two bytes and are only recognised after the generic
    /// ReadKey step in Deserialize.
    /// </summary>
    public int ifcGuidAttrib { get; set; }
    public int ifcGuidFormat { get; set; }

    /// <summary>
    /// NoIfcGuid and None are aliases of Default, so all three are the same value 0 and compare
    /// equal.
    /// </summary>
    public enum IfcGuidAttribs
    {
      Default = 0,
      BATId = 1,
      NoIfcGuid = Default,
      None = Default,
      /// <summary>The IFC GUID an IFC exporter wrote (Navisworks IFC models).</summary>
      IfcExporterEvvirelId = 2,
    } // enum IfcGuidAttribs

    public enum IfcGuidFormat
    {
      Default = 0,
      Guid = 1,
      NoIfcGuid = Default,
      None = Default,
    } // enum IfcGuidFormat

    /// <summary>
    /// Example: source_name null and source_id "models/a.rvt" gives "a.rvt", because
    /// Path.GetFileName keeps only the text after the last directory separator. If both fields are
    /// null, the result is null.
    /// </summary>
    public string SceneName => Path.GetFileName(string.IsNullOrEmpty(source_name) ? source_id : source_name);

    /// <summary>
    /// Falls back to SceneName only when display_name is null or empty, so a whitespace-only
    /// display_name is still returned as is.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(display_name) ? SceneName : display_name;

    /// <summary>
    /// Visits this node and every descendant down to max_depth with no way to stop early, by
    /// wrapping action in a predicate that always returns true and starting depth at 0.
    /// </summary>
    public void traverseChilds(Action<VimedTreeNode> action, int max_depth = 99999)
    {
      traverseChilds(node =>
      {
        action(node);
        return true;
      }, max_depth, 0);
    }

    /// <summary>
    /// Pre-order walk: action runs on a node before its children, and a false return stops the
    /// whole walk and propagates false up every level. depth counts from the starting node, and a
    /// node at depth &gt;= max_depth is visited but its children are not. Example: max_depth 1
    /// visits the root (depth 0) and its direct children (depth 1) but no grandchildren, and
    /// max_depth 0 visits only this node.
    /// </summary>
    public bool traverseChilds(Func<VimedTreeNode, bool> action, int max_depth = 99999, int depth = 0, Func<VimedTreeNode, string> getLogNodeText = null)
    {
      // When getLogNodeText is null, the using statement gets null, which C# allows, so nothing is
      // created or disposed. Otherwise an object from Utils.LogStopwatch.New wraps this node's
      // whole subtree, and getLogNodeText is passed down so each descendant gets its own.
      using (getLogNodeText == null ? null : Utils.LogStopwatch.New(getLogNodeText(this), null, true, true, 10))
      {
        if (!action(this)) { 
          return false; }
        if (depth >= max_depth) { 
          // Reaching max_depth is not a stop: returning true lets siblings and the rest of the
          // tree still be visited.
          return true; }

        if(childs != null)
        foreach (var i in childs)
        {
            if(!i.traverseChilds(action, max_depth, depth + 1, getLogNodeText))
            {
              return false;
            }
        }
        return true;
      }
    }

    /// <summary>
    /// Same pre-order walk and early stop as the overload above, but without logging, and the
    /// callback also receives each node's depth relative to the starting node.
    /// </summary>
    public bool traverseChilds(Func<VimedTreeNode, int, bool> action, int max_depth = 99999, int depth = 0)
    {
        if (!action(this, depth)) { return false; }
        if (depth >= max_depth) { return true; }

        if (childs != null)
            foreach (var i in childs)
        {
            if (!i.traverseChilds(action, max_depth, depth + 1))
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Threads a value from parent to child. The starting node's action gets the parent argument,
    /// and each node's return value is what all of its children receive, so siblings get the same
    /// value. The action cannot stop the walk, and this overload returns true in every case.
    /// </summary>
    internal bool traverseChilds(Func<VimedTreeNode, object, object> action, object parent, int max_depth = 99999, int depth = 0)
    {
        parent = action(this, parent);
      if (depth >= max_depth) { return true; }

      if (childs != null)
        foreach (var i in childs)
        {
          if (!i.traverseChilds(action, parent, max_depth, depth + 1))
          {
            return false;
          }
        }
      return true;
    }

    [Hidden]
    public Transform_d worldTransform { get; set; }

    public ulong EvvirelId { get; set; }
    public string ExternalUuid { get; set; }

    /// <summary>
    /// Computed once when the type is initialised, from a fixed string through HashV4.Long, and
    /// kept as its decimal text.
    /// </summary>
    [Hidden]
    public static readonly string NavisRootNodeId = HashV4.Long("NavisRootNode").ToString();

    /// <summary>
    /// Each wrapper creates a new instance and hands it to the matching reader. The byte[] forms
    /// wrap the buffer in a MemoryStream and parse it to its end.
    /// </summary>
    public static VimedTreeNode Deserialize(Stream stream)
    {
        var instance = new VimedTreeNode();
        Deserialize(stream, instance);
        return instance;
    }

    public static VimedTreeNode DeserializeLengthDelimited(Stream stream)
    {
        var instance = new VimedTreeNode();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static VimedTreeNode DeserializeLength(Stream stream, int length)
    {
        var instance = new VimedTreeNode();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static VimedTreeNode Deserialize(byte[] buffer)
    {
        var instance = new VimedTreeNode();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Fills a caller-supplied instance. Fields absent from the buffer keep their old values, and
    /// children are appended to any already present.
    /// </summary>
    public static VimedTreeNode Deserialize(byte[] buffer, VimedTreeNode instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Reads until the stream ends, so the stream must hold exactly this one message. Keys that fit
    /// in one byte are matched directly in the first switch; all other keys go through ReadKey. A
    /// repeated scalar field overwrites the earlier value, a repeated transform, aabb or stats is
    /// merged into the existing object, and each field-3 entry appends one child.
    /// </summary>
    public static VimedTreeNode Deserialize(Stream stream, VimedTreeNode instance)
    {
        if (instance.childs == null)
            instance.childs = new List<VimedTreeNode>();
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            switch (keyByte)
            {
                case 8:
                    instance.index = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 18:
                    if (instance.transform == null)
                        instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    else
                        Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                    continue;
                case 26:
                    // Tag 26 is field 3, length-delimited. Each child is read recursively into a
                    // new node bounded by its own length prefix.
                    instance.childs.Add(DeserializeLengthDelimited(stream));
                    continue;
                case 34:
                    instance.vimed_id = ProtocolParser.ReadString(stream);
                    continue;
                case 42:
                    instance.source_id = ProtocolParser.ReadString(stream);
                    continue;
                case 50:
                    instance.source_name = ProtocolParser.ReadString(stream);
                    continue;
                case 66:
                    if (instance.aabb == null)
                        instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    else
                        BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                    continue;
                case 81:
                    instance.unique_id = ProtocolParser.ReadFixed64(stream);
                    continue;
                case 90:
                    instance.cad_model_id = ProtocolParser.ReadString(stream);
                    continue;
                case 106:
                    instance.display_name = ProtocolParser.ReadString(stream);
                    continue;
                case 114:
                    if (instance.stats == null)
                        instance.stats = SceneStats.DeserializeLengthDelimited(stream);
                    else
                        SceneStats.DeserializeLengthDelimited(stream, instance.stats);
                    continue;
                case 120:
                    instance.invisible = ProtocolParser.ReadBool(stream);
                    continue;
            }

            // Reached only for keys not matched above. ReadKey decodes the full varint key
            // starting from the byte already read; for example, bytes 128,1 give field 16 with
            // wire type varint, and 136,1 give field 17.
            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                    if (key.WireType != Wire.Varint)
                        break;
                    instance.ifcGuidAttrib = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 17:
                    if (key.WireType != Wire.Varint)
                        break;
                    instance.ifcGuidFormat = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                default:
                    // Unknown fields are skipped according to their wire type, so messages with
                    // extra fields still load.
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        return instance;
    }

    /// <summary>
    /// Reads a varint byte length first and stops exactly at that position, so the stream must
    /// support Position. Overshooting the limit throws InvalidOperationException and an early end
    /// of stream throws EndOfStreamException, whereas Deserialize(Stream) treats end of stream as
    /// the normal finish.
    /// </summary>
    public static VimedTreeNode DeserializeLengthDelimited(Stream stream, VimedTreeNode instance)
    {
        if (instance.childs == null)
            instance.childs = new List<VimedTreeNode>();
        // The limit is absolute. Example: a prefix of 20 that leaves Position at 100 gives a limit
        // of 120.
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
            if (stream.Position >= limit)
            {
                // Landing exactly on the limit ends the message; a position beyond it means a
                // nested read consumed bytes past this message's end.
                if (stream.Position == limit)
                    break;
                throw new InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new EndOfStreamException();
            switch (keyByte)
            {
                case 8:
                    instance.index = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 18:
                    if (instance.transform == null)
                        instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    else
                        Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                    continue;
                case 26:
                    instance.childs.Add(DeserializeLengthDelimited(stream));
                    continue;
                case 34:
                    instance.vimed_id = ProtocolParser.ReadString(stream);
                    continue;
                case 42:
                    instance.source_id = ProtocolParser.ReadString(stream);
                    continue;
                case 50:
                    instance.source_name = ProtocolParser.ReadString(stream);
                    continue;
                case 66:
                    if (instance.aabb == null)
                        instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    else
                        BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                    continue;
                case 81:
                    instance.unique_id = ProtocolParser.ReadFixed64(stream);
                    continue;
                case 90:
                    instance.cad_model_id = ProtocolParser.ReadString(stream);
                    continue;
                case 106:
                    instance.display_name = ProtocolParser.ReadString(stream);
                    continue;
                case 114:
                    if (instance.stats == null)
                        instance.stats = SceneStats.DeserializeLengthDelimited(stream);
                    else
                        SceneStats.DeserializeLengthDelimited(stream, instance.stats);
                    continue;
                case 120:
                    instance.invisible = ProtocolParser.ReadBool(stream);
                    continue;
            }

            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                    if (key.WireType != Wire.Varint)
                        break;
                    instance.ifcGuidAttrib = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 17:
                    if (key.WireType != Wire.Varint)
                        break;
                    instance.ifcGuidFormat = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        return instance;
    }

    /// <summary>
    /// Same loop as DeserializeLengthDelimited, except that the caller supplies the byte count
    /// instead of the stream carrying a prefix.
    /// </summary>
    public static VimedTreeNode DeserializeLength(Stream stream, int length, VimedTreeNode instance)
    {
        if (instance.childs == null)
            instance.childs = new List<VimedTreeNode>();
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
            switch (keyByte)
            {
                case 8:
                    instance.index = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                case 18:
                    if (instance.transform == null)
                        instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    else
                        Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                    continue;
                case 26:
                    instance.childs.Add(DeserializeLengthDelimited(stream));
                    continue;
                case 34:
                    instance.vimed_id = ProtocolParser.ReadString(stream);
                    continue;
                case 42:
                    instance.source_id = ProtocolParser.ReadString(stream);
                    continue;
                case 50:
                    instance.source_name = ProtocolParser.ReadString(stream);
                    continue;
                case 66:
                    if (instance.aabb == null)
                        instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    else
                        BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                    continue;
                case 81:
                    instance.unique_id = ProtocolParser.ReadFixed64(stream);
                    continue;
                case 90:
                    instance.cad_model_id = ProtocolParser.ReadString(stream);
                    continue;
                case 106:
                    instance.display_name = ProtocolParser.ReadString(stream);
                    continue;
                case 114:
                    if (instance.stats == null)
                        instance.stats = SceneStats.DeserializeLengthDelimited(stream);
                    else
                        SceneStats.DeserializeLengthDelimited(stream, instance.stats);
                    continue;
                case 120:
                    instance.invisible = ProtocolParser.ReadBool(stream);
                    continue;
            }

            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                    if (key.WireType != Wire.Varint)
                        break;
                    instance.ifcGuidAttrib = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 17:
                    if (key.WireType != Wire.Varint)
                        break;
                    instance.ifcGuidFormat = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        return instance;
    }

    /// <summary>
    /// Writes fields in ascending field order. index, unique_id, invisible, ifcGuidAttrib and
    /// ifcGuidFormat are always written, even at default values, while null strings and nested
    /// messages are skipped and so read back as null. Each nested message is first written into a
    /// pooled memory stream, so its byte length is known and can precede its bytes.
    /// </summary>
    public static void Serialize(Stream stream, VimedTreeNode instance)
    {
        stream.WriteByte(8);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.index);
        if (instance.transform != null)
        {
            stream.WriteByte(18);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Transform_d.Serialize(ms, instance.transform);
                ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                ms.WriteTo(stream);
            }
        }
        if (instance.childs != null)
        {
            foreach (var child in instance.childs)
            {
                stream.WriteByte(26);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // Recursion buffers each child's subtree in its own stream, so a deep node's
                    // bytes are copied once into each ancestor's buffer on the way up.
                    Serialize(ms, child);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    ms.WriteTo(stream);
                }
            }
        }
        if (instance.vimed_id != null)
        {
            stream.WriteByte(34);
            ProtocolParser.WriteString(stream, instance.vimed_id);
        }
        if (instance.source_id != null)
        {
            stream.WriteByte(42);
            ProtocolParser.WriteString(stream, instance.source_id);
        }
        if (instance.source_name != null)
        {
            stream.WriteByte(50);
            ProtocolParser.WriteString(stream, instance.source_name);
        }
        if (instance.aabb != null)
        {
            stream.WriteByte(66);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                BoundingBoxXYZ.Serialize(ms, instance.aabb);
                ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                ms.WriteTo(stream);
            }
        }
        stream.WriteByte(81);
        ProtocolParser.WriteFixed64(stream, instance.unique_id);
        if (instance.cad_model_id != null)
        {
            stream.WriteByte(90);
            ProtocolParser.WriteString(stream, instance.cad_model_id);
        }
        if (instance.display_name != null)
        {
            stream.WriteByte(106);
            ProtocolParser.WriteString(stream, instance.display_name);
        }
        if (instance.stats != null)
        {
            stream.WriteByte(114);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SceneStats.Serialize(ms, instance.stats);
                ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                ms.WriteTo(stream);
            }
        }
        stream.WriteByte(120);
        ProtocolParser.WriteBool(stream, instance.invisible);
        // Two-byte varint keys for fields 16 and 17, because a field number above 15 does not fit
        // in a one-byte key.
        stream.Write(new byte[] { 128, 1 }, 0, 2);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.ifcGuidAttrib);
        stream.Write(new byte[] { 136, 1 }, 0, 2);
        ProtocolParser.WriteUInt64(stream, (ulong)instance.ifcGuidFormat);
    }

    /// <summary>
    /// The array is copied out before the pooled stream is disposed and returned to
    /// RecyclableMemoryStreamManager.
    /// </summary>
    public static byte[] SerializeToBytes(VimedTreeNode instance)
    {
        using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }
    }
}
