/*
 * Reads and writes a PathLocation record in protocol buffers form: repeated string items, repeated
 * string tags and an optional nested ObjectDescripData. Each reader comes down to one of three
 * loops that differ only in where they stop: at end of stream, at a length prefix read from the
 * stream, or at a length the caller gives. Readers append to the instance's lists and merge into
 * an existing desc, so reusing an instance adds to its data. Serialize writes items, then tags,
 * then desc, each behind a one-byte key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  public class PathLocation
  {
    public List<string> items { get; set; }

    public List<string> tags { get; set; }

    public ObjectDescripData desc { get; set; }

    /// <summary>
    /// Reads the whole remaining stream as one message; the length-delimited form is needed when
    /// other data follows.
    /// </summary>
    public static PathLocation Deserialize(Stream stream)
    {
      PathLocation instance = new PathLocation();
      PathLocation.Deserialize(stream, instance);
      return instance;
    }

    public static PathLocation DeserializeLengthDelimited(Stream stream)
    {
      PathLocation instance = new PathLocation();
      PathLocation.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static PathLocation DeserializeLength(Stream stream, int length)
    {
      PathLocation instance = new PathLocation();
      PathLocation.DeserializeLength(stream, length, instance);
      return instance;
    }

    public static PathLocation Deserialize(byte[] buffer)
    {
      PathLocation instance = new PathLocation();
      using (MemoryStream memoryStream = new MemoryStream(buffer))
        PathLocation.Deserialize(memoryStream, instance);
      return instance;
    }

    /// <summary>
    /// The given instance is filled in place, so its existing items and tags are kept and new
    /// values are appended after them.
    /// </summary>
    public static PathLocation Deserialize(byte[] buffer, PathLocation instance)
    {
      using (MemoryStream memoryStream = new MemoryStream(buffer))
        PathLocation.Deserialize(memoryStream, instance);
      return instance;
    }

    public static PathLocation Deserialize(Stream stream, PathLocation instance)
    {
      if (instance.items == null)
        instance.items = new List<string>();
      if (instance.tags == null)
        instance.tags = new List<string>();
      // Stops only when ReadByte returns -1; reaching the end of the stream is the normal end of
      // this message.
      while (true)
      {
        int num1 = stream.ReadByte();
        if (num1 == -1)
          break;
        switch (num1)
        {
          // Keys 10, 18 and 26 are matched as single bytes and read directly; any other key byte
          // goes to the default branch.
          case 10:
            instance.items.Add(ProtocolParser.ReadString(stream));
            continue;
          case 18:
            instance.tags.Add(ProtocolParser.ReadString(stream));
            continue;
          case 26:
            // A repeated desc field is merged into the first desc object instead of replacing it.
            if (instance.desc == null)
            {
              instance.desc = ObjectDescripData.DeserializeLengthDelimited(stream);
              continue;
            }
            ObjectDescripData.DeserializeLengthDelimited(stream, instance.desc);
            continue;
          // Unknown fields are skipped with SkipKey, but a field number of 0 raises IOException.
          default:
            Key key = ProtocolParser.ReadKey((byte) num1, stream);
            uint field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static PathLocation DeserializeLengthDelimited(Stream stream, PathLocation instance)
    {
      if (instance.items == null)
        instance.items = new List<string>();
      if (instance.tags == null)
        instance.tags = new List<string>();
      // The end offset is the length prefix plus the position right after reading it; a prefix of
      // 12 read ending at position 5 gives a limit of 17.
      long num = ProtocolParser.ReadUInt32(stream) + stream.Position;
      while (stream.Position < num)
      {
        int num1 = stream.ReadByte();
        // Inside a length-delimited message, running out of bytes is an error, unlike in the
        // unbounded reader.
        if (num1 == -1)
          throw new EndOfStreamException();
        switch (num1)
        {
          case 10:
            instance.items.Add(ProtocolParser.ReadString(stream));
            continue;
          case 18:
            instance.tags.Add(ProtocolParser.ReadString(stream));
            continue;
          case 26:
            if (instance.desc == null)
            {
              instance.desc = ObjectDescripData.DeserializeLengthDelimited(stream);
              continue;
            }
            ObjectDescripData.DeserializeLengthDelimited(stream, instance.desc);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) num1, stream);
            uint field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      // A field whose contents cross the limit leaves Position past num, which raises an exception
      // here.
      if (stream.Position != num)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    public static PathLocation DeserializeLength(Stream stream, int length, PathLocation instance)
    {
      if (instance.items == null)
        instance.items = new List<string>();
      if (instance.tags == null)
        instance.tags = new List<string>();
      // Works like the length-prefixed reader, but the length comes from the caller, so no prefix
      // is read.
      long num = stream.Position + length;
      while (stream.Position < num)
      {
        int num1 = stream.ReadByte();
        if (num1 == -1)
          throw new EndOfStreamException();
        switch (num1)
        {
          case 10:
            instance.items.Add(ProtocolParser.ReadString(stream));
            continue;
          case 18:
            instance.tags.Add(ProtocolParser.ReadString(stream));
            continue;
          case 26:
            if (instance.desc == null)
            {
              instance.desc = ObjectDescripData.DeserializeLengthDelimited(stream);
              continue;
            }
            ObjectDescripData.DeserializeLengthDelimited(stream, instance.desc);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) num1, stream);
            uint field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      if (stream.Position != num)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Null lists and a null desc write nothing; list entries are written in order with one key per
    /// string.
    /// </summary>
    public static void Serialize(Stream stream, PathLocation instance)
    {
      if (instance.items != null)
      {
        foreach (string str in instance.items)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteString(stream, str);
        }
      }
      if (instance.tags != null)
      {
        foreach (string str in instance.tags)
        {
          stream.WriteByte(18);
          ProtocolParser.WriteString(stream, str);
        }
      }
      ObjectDescripData desc = instance.desc;
      if (desc == null)
        return;
      stream.WriteByte(26);
      // desc is serialized into a pooled buffer first because its byte length must be written
      // before its contents.
      using (Microsoft.IO.RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        ObjectDescripData.Serialize(memoryStream, desc);
        uint num = (uint) memoryStream.Length;
        ProtocolParser.WriteUInt32(stream, num);
        memoryStream.WriteTo(stream);
      }
    }

    /// <summary>
    /// Serializes into a pooled stream and returns its contents as a byte array.
    /// </summary>
    public static byte[] SerializeToBytes(PathLocation instance)
    {
      using (Microsoft.IO.RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        PathLocation.Serialize(memoryStream, instance);
        return memoryStream.ToArray();
      }
    }
  }
}
