/*
 * Reads and writes a zones record whose only field (field 1) is a nested SearchProto.SetRef
 * message, using the protocol buffers wire format. The read overloads without a ref argument start
 * from default(SZonesModel) and pass it to one of three loops. Those loops end at end of stream,
 * after a varint length prefix, or after a byte count the caller gives. Serialize writes the
 * nested message with a length prefix, and SerializeToBytes collects it into an array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  public struct SZonesModel
  {
      /// <summary>
      /// Field 1. It stays null when the input has no field 1, and Serialize writes nothing for it
      /// when it is null.
      /// </summary>
      public SearchProto.SetRef SearchSetRef { get; set; }

      public static SZonesModel Deserialize(Stream stream)
      {
          var instance = default(SZonesModel);
          Deserialize(stream, ref instance);
          return instance;
      }

      public static SZonesModel DeserializeLengthDelimited(Stream stream)
      {
          var instance = default(SZonesModel);
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
      }

      public static SZonesModel DeserializeLength(Stream stream, int length)
      {
          var instance = default(SZonesModel);
          DeserializeLength(stream, length, ref instance);
          return instance;
      }

      public static SZonesModel Deserialize(byte[] buffer)
      {
          var instance = default(SZonesModel);
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      public static SZonesModel Deserialize(byte[] buffer, ref SZonesModel instance)
      {
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Reads until ReadByte returns -1, so the rest of the stream is taken as this message.
      /// </summary>
      public static SZonesModel Deserialize(Stream stream, ref SZonesModel instance)
      {
          while (true)
          {
              int i = stream.ReadByte();
              if (i == -1) break;
              switch (i)
              {
                  // 10 = 1 << 3 | 2: a length-delimited nested message. With no SetRef yet, a new
                  // one is decoded; otherwise the bytes are decoded into the existing object, so a
                  // repeated field 1 or a caller-supplied instance is filled in place rather than
                  // replaced.
                  case 10:
                      if (instance.SearchSetRef == null)
                          instance.SearchSetRef = SearchProto.SetRef.DeserializeLengthDelimited(stream);
                      else
                          SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.SearchSetRef);
                      continue;
                  // Other keys are skipped so that unknown fields do not throw the reader out of
                  // step; field number 0 is rejected as corrupt input.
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

      public static SZonesModel DeserializeLengthDelimited(Stream stream, ref SZonesModel instance)
      {
          // The prefix becomes an absolute end position; a prefix of 8 read when Position is 2
          // ends the loop at 10.
          long length = (long) ProtocolParser.ReadUInt32(stream);
          length += stream.Position;
          while (stream.Position < length)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      if (instance.SearchSetRef == null)
                          instance.SearchSetRef = SearchProto.SetRef.DeserializeLengthDelimited(stream);
                      else
                          SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.SearchSetRef);
                      continue;
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          // Reached if the nested message or a skipped field ran past the end position.
          if (stream.Position != length) throw new System.InvalidOperationException("Read past max limit");
          return instance;
      }

      public static SZonesModel DeserializeLength(Stream stream, int length, ref SZonesModel instance)
      {
          // Bounded by the caller's byte count instead of a prefix; a length of 0 leaves the
          // instance unchanged.
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      if (instance.SearchSetRef == null)
                          instance.SearchSetRef = SearchProto.SetRef.DeserializeLengthDelimited(stream);
                      else
                          SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.SearchSetRef);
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
      /// When SearchSetRef is null the output is empty, and that decodes back to an instance whose
      /// SearchSetRef is null.
      /// </summary>
      public static void Serialize(Stream stream, SZonesModel instance)
      {
          SearchProto.SetRef _SearchSetRef = instance.SearchSetRef;
          if (_SearchSetRef != null)
          {
              stream.WriteByte(10);
              // The nested message is written to a pooled scratch stream first, so that its length
              // can be written before its bytes.
              using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
              {
                  SearchProto.SetRef.Serialize(ms, _SearchSetRef);
                  uint msLength = (uint) ms.Length;
                  ProtocolParser.WriteUInt32(stream, msLength);
                  ms.WriteTo(stream);
              }
          }
      }

      public static byte[] SerializeToBytes(SZonesModel instance)
      {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
              Serialize(ms, instance);
              return ms.ToArray();
          }
      }
  }
}
