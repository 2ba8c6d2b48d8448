/*
 * Reads and writes a grid settings record in the protocol buffers wire format: a repeated nested
 * link entry (field 1), a float (field 3) and a boolean (field 4). The read overloads without a
 * ref argument start from default(SGridModels) and pass it by ref to one of three read loops.
 * Those loops differ only in where the message ends: at end of stream, at an offset set by a
 * varint length prefix, or after a byte count the caller gives. Serialize writes the same layout
 * back, and SerializeToBytes collects its output from a pooled memory stream into an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  public struct SGridModels
  {
      /// <summary>
      /// Repeated field 1. Each occurrence read adds one entry, and every read loop creates the
      /// list when it is null, so a decoded value never holds null here even when the input had no
      /// entries.
      /// </summary>
      public List<sPermanentLinkIdNamed> linkIdNameds;
      public float ProximityOfGridIntersections { get; set; }

      public bool IsStoreGridIntersectionsInProximity { get; set; }

      public static SGridModels Deserialize(Stream stream)
      {
          var instance = default(SGridModels);
          Deserialize(stream, ref instance);
          return instance;
      }

      public static SGridModels DeserializeLengthDelimited(Stream stream)
      {
          var instance = default(SGridModels);
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
      }

      public static SGridModels DeserializeLength(Stream stream, int length)
      {
          var instance = default(SGridModels);
          DeserializeLength(stream, length, ref instance);
          return instance;
      }

      public static SGridModels Deserialize(byte[] buffer)
      {
          var instance = default(SGridModels);
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Fills the caller's instance rather than a fresh one, so entries already in linkIdNameds
      /// are kept and new ones are appended after them; the value returned is a copy of the struct
      /// after filling.
      /// </summary>
      public static SGridModels Deserialize(byte[] buffer, ref SGridModels instance)
      {
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Treats the entire rest of the stream as one message, because the loop ends only when
      /// ReadByte returns -1.
      /// </summary>
      public static SGridModels Deserialize(Stream stream, ref SGridModels instance)
      {
          if (instance.linkIdNameds == null)
              instance.linkIdNameds = new List<sPermanentLinkIdNamed>();
          while (true)
          {
              int i = stream.ReadByte();
              if (i == -1) break;
              switch (i)
              {
                  // Tag byte 10 is field 1 with wire type 2 (1 << 3 | 2); the nested entry's
                  // reader consumes its own length prefix.
                  case 10:
                      instance.linkIdNameds.Add(sPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
                      continue;
                  // 29 = 3 << 3 | 5: field 3 with a fixed 32-bit payload.
                  case 29:
                      instance.ProximityOfGridIntersections = ProtocolParser.ReadFloat(stream);
                      continue;
                  // 32 = 4 << 3 | 0: field 4 as a varint.
                  case 32:
                      instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
                      continue;
                  // Any other byte starts the key of a field this struct does not handle; ReadKey
                  // completes the key from that first byte and SkipKey steps over its value so
                  // later fields still line up.
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      // Field number 0 is not valid in the format, so it signals corrupt or
                      // misaligned input.
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          return instance;
      }

      public static SGridModels DeserializeLengthDelimited(Stream stream, ref SGridModels instance)
      {
          if (instance.linkIdNameds == null)
              instance.linkIdNameds = new List<sPermanentLinkIdNamed>();
          // The varint prefix gives the message size, and adding the current position turns it
          // into an absolute end offset. For example, prefix 5 read when the stream is at 12 gives
          // an end of 17. The stream's Position must be readable.
          long length = (long) ProtocolParser.ReadUInt32(stream);
          length += stream.Position;
          while (stream.Position < length)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      instance.linkIdNameds.Add(sPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
                      continue;
                  case 29:
                      instance.ProximityOfGridIntersections = ProtocolParser.ReadFloat(stream);
                      continue;
                  case 32:
                      instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
                      continue;
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          // The loop can stop beyond the end offset if a field straddles it: a float tag read at
          // 15 with end 17 leaves Position at 20, and that case throws.
          if (stream.Position != length) throw new System.InvalidOperationException("Read past max limit");
          return instance;
      }

      public static SGridModels DeserializeLength(Stream stream, int length, ref SGridModels instance)
      {
          if (instance.linkIdNameds == null)
              instance.linkIdNameds = new List<sPermanentLinkIdNamed>();
          // Works like the length-delimited reader, except that the byte count comes from the
          // caller rather than from a prefix in the stream.
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      instance.linkIdNameds.Add(sPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
                      continue;
                  case 29:
                      instance.ProximityOfGridIntersections = ProtocolParser.ReadFloat(stream);
                      continue;
                  case 32:
                      instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
                      continue;
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
          return instance;
      }

      /// <summary>
      /// Writes fields in the order 1, 3, 4. A null or empty list writes no field-1 entries, and
      /// both decode back to an empty list.
      /// </summary>
      public static void Serialize(Stream stream, SGridModels instance)
      {
          if (instance.linkIdNameds != null)
          {
              foreach (sPermanentLinkIdNamed element in instance.linkIdNameds)
              {
                  stream.WriteByte(10);
                  // Each entry is serialized into a pooled scratch stream first, because its byte
                  // length must be written before its bytes.
                  using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                  {
                      sPermanentLinkIdNamed.Serialize(ms, element);
                      uint msLength = (uint) ms.Length;
                      ProtocolParser.WriteUInt32(stream, msLength);
                      ms.WriteTo(stream);
                  }
              }
          }

          // The float and the flag are written even when they are zero or false, so their tags
          // always appear in the output.
          stream.WriteByte(29);
          ProtocolParser.WriteFloat(stream, instance.ProximityOfGridIntersections);
          stream.WriteByte(32);
          ProtocolParser.WriteBool(stream, instance.IsStoreGridIntersectionsInProximity);
      }

      public static byte[] SerializeToBytes(SGridModels instance)
      {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
              Serialize(ms, instance);
              return ms.ToArray();
          }
      }
  }
}
