/*
 * Encodes and decodes sort rules in the protocol buffers wire format. SSorting2dRule holds one
 * rule: a string parameter name (field 1) and a boolean direction (field 2). SSorting2dRules holds
 * a list of rules as repeated nested messages in its field 1. It reads each rule through
 * SSorting2dRule.DeserializeLengthDelimited, so every nested rule carries its own length prefix.
 * Each struct has three read loops, ending at end of stream, at a varint-prefixed length, or after
 * a byte count the caller gives, plus Serialize and SerializeToBytes to write the same layout
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  public struct SSorting2dRule
  {
      /// <summary>
      /// Field 1. It is left null when the input has no field 1 and is written out only when not
      /// null, so a null name round-trips as null.
      /// </summary>
      public string parameterName { get; set; }

      /// <summary>
      /// Field 2. After decoding it is false both when the input said false and when the field was
      /// absent.
      /// </summary>
      public bool ascending { get; set; }

      public static SSorting2dRule Deserialize(Stream stream)
      {
          var instance = default(SSorting2dRule);
          Deserialize(stream, ref instance);
          return instance;
      }

      public static SSorting2dRule DeserializeLengthDelimited(Stream stream)
      {
          var instance = default(SSorting2dRule);
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
      }

      public static SSorting2dRule DeserializeLength(Stream stream, int length)
      {
          var instance = default(SSorting2dRule);
          DeserializeLength(stream, length, ref instance);
          return instance;
      }

      public static SSorting2dRule Deserialize(byte[] buffer)
      {
          var instance = default(SSorting2dRule);
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Fills a caller-supplied instance; fields not present in the buffer keep whatever values
      /// the instance already had.
      /// </summary>
      public static SSorting2dRule Deserialize(byte[] buffer, ref SSorting2dRule instance)
      {
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Reads until ReadByte returns -1, taking the rest of the stream as one rule; a later
      /// field-1 or field-2 occurrence overwrites the earlier value.
      /// </summary>
      public static SSorting2dRule Deserialize(Stream stream, ref SSorting2dRule instance)
      {
          while (true)
          {
              int i = stream.ReadByte();
              if (i == -1) break;
              switch (i)
              {
                  // 10 = 1 << 3 | 2: field 1, length-delimited; ReadString reads the byte-count
                  // prefix and then the text.
                  case 10:
                      instance.parameterName = ProtocolParser.ReadString(stream);
                      continue;
                  // 16 = 2 << 3 | 0: field 2 as a varint.
                  case 16:
                      instance.ascending = ProtocolParser.ReadBool(stream);
                      continue;
                  // Unknown fields are skipped by key, so data carrying extra fields still
                  // decodes; a key with field number 0 cannot be valid and stops the read.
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

      public static SSorting2dRule DeserializeLengthDelimited(Stream stream, ref SSorting2dRule instance)
      {
          // The length prefix plus the current position gives the absolute end. For a prefix of 6
          // read at position 3, reading stops once Position reaches 9.
          long length = (long) ProtocolParser.ReadUInt32(stream);
          length += stream.Position;
          while (stream.Position < length)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      instance.parameterName = ProtocolParser.ReadString(stream);
                      continue;
                  case 16:
                      instance.ascending = ProtocolParser.ReadBool(stream);
                      continue;
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          // If the last field ended past the computed end, the prefix understated the content and
          // the read fails.
          if (stream.Position != length) throw new System.InvalidOperationException("Read past max limit");
          return instance;
      }

      public static SSorting2dRule DeserializeLength(Stream stream, int length, ref SSorting2dRule instance)
      {
          // Same loop as the prefixed reader, bounded by the length argument instead of a value
          // read from the stream.
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      instance.parameterName = ProtocolParser.ReadString(stream);
                      continue;
                  case 16:
                      instance.ascending = ProtocolParser.ReadBool(stream);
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
      /// Writes the name first when present, then the direction, which is written even when false.
      /// The result is the exact body that SSorting2dRules wraps with a length prefix.
      /// </summary>
      public static void Serialize(Stream stream, SSorting2dRule instance)
      {
          string _parameterName = instance.parameterName;
          if (_parameterName != null)
          {
              stream.WriteByte(10);
              ProtocolParser.WriteString(stream, _parameterName);
          }

          stream.WriteByte(16);
          ProtocolParser.WriteBool(stream, instance.ascending);
      }

      public static byte[] SerializeToBytes(SSorting2dRule instance)
      {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
              Serialize(ms, instance);
              return ms.ToArray();
          }
      }
  }

  public struct SSorting2dRules
  {
      /// <summary>
      /// Repeated field 1. Decoding appends to this list and creates it when null, so reading into
      /// an instance that already has rules keeps them ahead of the new ones.
      /// </summary>
      public List<SSorting2dRule> rules;

      public static SSorting2dRules Deserialize(Stream stream)
      {
          var instance = default(SSorting2dRules);
          Deserialize(stream, ref instance);
          return instance;
      }

      public static SSorting2dRules DeserializeLengthDelimited(Stream stream)
      {
          var instance = default(SSorting2dRules);
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
      }

      public static SSorting2dRules DeserializeLength(Stream stream, int length)
      {
          var instance = default(SSorting2dRules);
          DeserializeLength(stream, length, ref instance);
          return instance;
      }

      public static SSorting2dRules Deserialize(byte[] buffer)
      {
          var instance = default(SSorting2dRules);
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      public static SSorting2dRules Deserialize(byte[] buffer, ref SSorting2dRules instance)
      {
          using (var ms = new MemoryStream(buffer))
              Deserialize(ms, ref instance);
          return instance;
      }

      /// <summary>
      /// Runs to end of stream; each tag byte 10 starts one length-prefixed rule, and rules are
      /// added in the order they appear.
      /// </summary>
      public static SSorting2dRules Deserialize(Stream stream, ref SSorting2dRules instance)
      {
          if (instance.rules == null)
              instance.rules = new List<SSorting2dRule>();
          while (true)
          {
              int i = stream.ReadByte();
              if (i == -1) break;
              switch (i)
              {
                  case 10:
                      // The nested reader consumes its own length prefix and returns a new rule,
                      // which is then copied into the list.
                      instance.rules.Add(SSorting2dRule.DeserializeLengthDelimited(stream));
                      continue;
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

      public static SSorting2dRules DeserializeLengthDelimited(Stream stream, ref SSorting2dRules instance)
      {
          // The list is created before the length prefix is read, so even a zero-length message
          // yields an empty list rather than null.
          if (instance.rules == null)
              instance.rules = new List<SSorting2dRule>();
          long length = (long) ProtocolParser.ReadUInt32(stream);
          length += stream.Position;
          while (stream.Position < length)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      instance.rules.Add(SSorting2dRule.DeserializeLengthDelimited(stream));
                      continue;
                  default:
                      Key key = ProtocolParser.ReadKey((byte) i, stream);
                      uint field = key.Field;
                      if (field == 0u) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                      ProtocolParser.SkipKey(stream, key);
                      continue;
              }
          }

          // Thrown when the last nested rule or skipped field extends beyond the outer message's
          // end.
          if (stream.Position != length) throw new System.InvalidOperationException("Read past max limit");
          return instance;
      }

      /// <summary>
      /// Bounded variant driven by the caller's byte count. For example, length 10 at position 0
      /// reads rules until Position reaches 10.
      /// </summary>
      public static SSorting2dRules DeserializeLength(Stream stream, int length, ref SSorting2dRules instance)
      {
          if (instance.rules == null)
              instance.rules = new List<SSorting2dRule>();
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
              int i = stream.ReadByte();
              if (i == -1) throw new EndOfStreamException();
              switch (i)
              {
                  case 10:
                      instance.rules.Add(SSorting2dRule.DeserializeLengthDelimited(stream));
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
      /// Each rule becomes tag 10, a varint length and the rule's bytes. A null or empty list
      /// writes nothing, and that empty output decodes to an empty list.
      /// </summary>
      public static void Serialize(Stream stream, SSorting2dRules instance)
      {
          if (instance.rules != null)
          {
              foreach (SSorting2dRule element in instance.rules)
              {
                  stream.WriteByte(10);
                  // The rule is first written to a pooled scratch stream, because its length must
                  // be known before its bytes are copied out.
                  using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                  {
                      SSorting2dRule.Serialize(ms, element);
                      uint msLength = (uint) ms.Length;
                      ProtocolParser.WriteUInt32(stream, msLength);
                      ms.WriteTo(stream);
                  }
              }
          }
      }

      public static byte[] SerializeToBytes(SSorting2dRules instance)
      {
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
              Serialize(ms, instance);
              return ms.ToArray();
          }
      }
  }
}
