/*
 * Holds a target path and a list of column names, and converts them to and from the protocol
 * buffers wire format through SilentOrbit's ProtocolParser. Each Deserialize overload creates an
 * instance or takes one, then hands it to one of three stream readers. The three readers differ
 * only in where they stop: at end of stream, after a varint length prefix, or after a byte count
 * the caller gives. Every reader puts field 1 into TargetPath, appends each field 2 to
 * ColumnsNames and skips other fields. Serialize writes the same two fields, and SerializeToBytes
 * runs it over a pooled memory stream to get a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviLin
{
  public class ExportModelsToExcelPayload
  {
    public string TargetPath { get; set; }
    /// <summary>
    /// A repeated field: each field-2 record read appends one entry, so reading into an instance
    /// that already has names adds to them rather than replacing them.
    /// </summary>
    public List<string> ColumnsNames { get; set; }
    /// <summary>
    /// Deserialize the instance from a stream (Binary format).
    /// </summary>
    public static ExportModelsToExcelPayload Deserialize(Stream stream)
    {
      ExportModelsToExcelPayload instance = new ExportModelsToExcelPayload();
      Deserialize(stream, instance);
      return instance;
    }

    public static ExportModelsToExcelPayload DeserializeLengthDelimited(Stream stream)
    {
      ExportModelsToExcelPayload instance = new ExportModelsToExcelPayload();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ExportModelsToExcelPayload DeserializeLength(Stream stream, int length)
    {
      ExportModelsToExcelPayload instance = new ExportModelsToExcelPayload();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole buffer is wrapped in a MemoryStream, so it must hold one message with no length
    /// prefix, and reading stops at the buffer's end.
    /// </summary>
    public static ExportModelsToExcelPayload Deserialize(byte[] buffer)
    {
      ExportModelsToExcelPayload instance = new ExportModelsToExcelPayload();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    ///<summary>
    ///Deserialize a instance from a stream (Binary format) into a existing instance.
    ///</summary>
    public static ExportModelsToExcelPayload Deserialize(byte[] buffer, ExportModelsToExcelPayload instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static ExportModelsToExcelPayload Deserialize(Stream stream, ExportModelsToExcelPayload instance)
    {
      // Creating the list up front means a message with no field-2 records still gives an empty
      // list rather than null.
      if (instance.ColumnsNames == null)
        instance.ColumnsNames = new List<string>();
      while (true)
      {
        // Key bytes for fields 1 to 15 fit in one byte. Here end of stream is the normal end of
        // the message, not an error.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
        {
          break;
        }

        switch (keyByte)
        {
          // 10 is (1 << 3) | 2, which is field 1 with wire type 2 (length-delimited), read as a
          // string. A repeated field 1 overwrites the earlier one, so the last path wins.
          case 10:
            instance.TargetPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.ColumnsNames.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            // Any other key, including multi-byte keys for higher field numbers, is completed by
            // ReadKey from this first byte, and its value is then skipped so unknown fields are
            // ignored.
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            uint field = key.Field;
            if (field == 0u)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static ExportModelsToExcelPayload DeserializeLengthDelimited(Stream stream, ExportModelsToExcelPayload instance)
    {
      if (instance.ColumnsNames == null)
        instance.ColumnsNames = new List<string>();
      // The varint prefix gives the body size, and adding the position after the prefix gives the
      // absolute end. Example: a prefix of 7 read at position 0 leaves the position at 1, so the
      // end is 8.
      long num = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      num += stream.Position;
      while (true)
      {
        // Reading stops exactly at the end. Landing past it means a field ran over the boundary,
        // so it throws. This needs a stream whose Position can be read.
        if (stream.Position >= num)
        {
          if (stream.Position == num)
            break;
          throw new InvalidOperationException("Read past max limit");
        }

        int keyByte = stream.ReadByte();
        // Unlike the open-ended reader, running out of stream before the declared end is an error
        // here.
        if (keyByte == -1)
          throw new EndOfStreamException();

        switch (keyByte)
        {
          case 10:
            instance.TargetPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.ColumnsNames.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            uint field = key.Field;
            if (field == 0u)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static ExportModelsToExcelPayload DeserializeLength(Stream stream, int length, ExportModelsToExcelPayload instance)
    {
      if (instance.ColumnsNames == null)
        instance.ColumnsNames = new List<string>();
      // This is the same bounded loop, but the caller supplies the byte count, so a length of 0
      // reads nothing and leaves the fields unchanged.
      long num = stream.Position + (long)length;
      while (true)
      {
        if (stream.Position >= num)
        {
          if (stream.Position == num)
            break;
          throw new InvalidOperationException("Read past max limit");
        }

        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();

        switch (keyByte)
        {
          case 10:
            instance.TargetPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.ColumnsNames.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            uint field = key.Field;
            if (field == 0u)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static void Serialize(Stream stream, ExportModelsToExcelPayload instance)
    {
      // A null TargetPath writes nothing and reads back as null. An empty string is written and
      // reads back as empty.
      if (instance.TargetPath != null)
      {
        stream.WriteByte(10);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.TargetPath);
      }
      if (instance.ColumnsNames != null)
      {
        // Each name gets its own key byte 18 (field 2, wire type 2), which is the unpacked form
        // the readers expect.
        foreach (string ColumnsName in instance.ColumnsNames)
        {
          stream.WriteByte(18);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, ColumnsName);
        }
      }
    }

    public static byte[] SerializeToBytes(ExportModelsToExcelPayload instance)
    {
      // The pooled stream is disposed only after ToArray has copied its bytes out.
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
