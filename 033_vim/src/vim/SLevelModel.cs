/*
 * Reads and writes a level record in the protocol buffers wire format: one nested link entry
 * (field 1) and a boolean (field 2). The read overloads without a ref argument start from
 * default(SLevelModel) and pass it to one of three read loops. Those loops end at end of stream,
 * at an offset given by a varint prefix, or after a byte count the caller gives. Serialize writes
 * both fields, and SerializeToBytes collects them into a byte array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  public struct SLevelModel
  {
      /// <summary>
      /// Field 1. The readers decode into this field in place through a ref, so a second field-1
      /// occurrence in the input is read into the same value rather than replacing it with a fresh
      /// default.
      /// </summary>
      public sPermanentLinkIdNamed linkIdNamed;

      public bool IsUseLevelAbovePoint { get; set; }

      public static SLevelModel Deserialize(Stream stream)
      {
          var instance = default(SLevelModel);
          Deserialize(stream, ref instance);
          return instance;
      }

      public static SLevelModel DeserializeLengthDelimited(Stream stream)
      {
          var instance = default(SLevelModel);
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
      }

      public static SLevelModel DeserializeLength(Stream stream, int length)
      {
          var instance = default(SLevelModel);
          DeserializeLength(stream, length, ref instance);
          return instance;
      }

      public static SLevelModel Deserialize(byte[] buffer)
      {
          var instance = default(SLevelModel);
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      public static SLevelModel Deserialize(byte[] buffer, ref SLevelModel instance)
      {
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Consumes the stream until ReadByte returns -1, so everything remaining is taken as this
      /// one message.
      /// </summary>
      public static SLevelModel Deserialize(Stream stream, ref SLevelModel instance)
      {
          while (true)
          {
              int i = stream.ReadByte();
              if (i == -1) break;
              switch (i)
              {
                  // 10 = 1 << 3 | 2: field 1, length-delimited; the nested reader consumes the
                  // length prefix itself.
                  case 10:
                      sPermanentLinkIdNamed.DeserializeLengthDelimited(stream, ref instance.linkIdNamed);
                      continue;
                  // 16 = 2 << 3 | 0: field 2 encoded as a varint.
                  case 16:
                      instance.IsUseLevelAbovePoint = ProtocolParser.ReadBool(stream);
                      continue;
                  // An unrecognised key is parsed in full and its value skipped, so later known
                  // fields are still found; field number 0 is rejected as corrupt input.
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          return instance;
      }

      public static SLevelModel DeserializeLengthDelimited(Stream stream, ref SLevelModel instance)
      {
          // The prefix is converted to an absolute end position. For example, a prefix of 4 read
          // when Position is 20 makes the loop run while Position is below 24.
          long length = (long) ProtocolParser.ReadUInt32(stream);
          length += stream.Position;
          while (stream.Position < length)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      sPermanentLinkIdNamed.DeserializeLengthDelimited(stream, ref instance.linkIdNamed);
                      continue;
                  case 16:
                      instance.IsUseLevelAbovePoint = ProtocolParser.ReadBool(stream);
                      continue;
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          // Reached when the last field read ran past the end position, which means the prefix and
          // the field data disagree.
          if (stream.Position != length) throw new System.InvalidOperationException("Read past max limit");
          return instance;
      }

      /// <summary>
      /// Bounded by a byte count passed in instead of one read from the stream; a length of 0 reads
      /// nothing and returns the instance unchanged.
      /// </summary>
      public static SLevelModel DeserializeLength(Stream stream, int length, ref SLevelModel instance)
      {
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      sPermanentLinkIdNamed.DeserializeLengthDelimited(stream, ref instance.linkIdNamed);
                      continue;
                  case 16:
                      instance.IsUseLevelAbovePoint = ProtocolParser.ReadBool(stream);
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
      /// Both fields are always written, and the nested entry is written with no null check, so the
      /// output for a default struct still holds tag 10 and tag 16.
      /// </summary>
      public static void Serialize(Stream stream, SLevelModel instance)
      {
          stream.WriteByte(10);
          // The nested entry goes to a pooled scratch stream first, so that its size can be
          // written as a varint before it.
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
              sPermanentLinkIdNamed.Serialize(ms, instance.linkIdNamed);
              uint msLength = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, msLength);
              ms.WriteTo(stream);
          }

          stream.WriteByte(16);
          ProtocolParser.WriteBool(stream, instance.IsUseLevelAbovePoint);
      }

      public static byte[] SerializeToBytes(SLevelModel instance)
      {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
              Serialize(ms, instance);
              return ms.ToArray();
          }
      }
  }
}
