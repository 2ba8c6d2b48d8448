/*
 * Carries a single target path and converts it to and from the protocol buffers wire format, where
 * the path is field 1 (key byte 10) encoded as a string. The Deserialize overloads create an
 * instance or take one, then pass it to one of three stream readers. Those readers differ only in
 * where they stop: at end of stream, after a varint length prefix, or after a byte count the
 * caller gives. Serialize writes the path only when it is not null, and SerializeToBytes wraps
 * Serialize over a pooled memory stream.
 */
using System;
using System.IO;

namespace DorviLin
{
  public class ExportSheetsToExcelPayload
  {
    public string TargetPath { get; set; }

    /// <summary>
    /// Deserialize the instance from a stream (Binary format).
    /// </summary>
    public static ExportSheetsToExcelPayload Deserialize(Stream stream)
    {
      ExportSheetsToExcelPayload instance = new ExportSheetsToExcelPayload();
      Deserialize(stream, instance);
      return instance;
    }

    public static ExportSheetsToExcelPayload DeserializeLengthDelimited(Stream stream)
    {
      ExportSheetsToExcelPayload instance = new ExportSheetsToExcelPayload();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ExportSheetsToExcelPayload DeserializeLength(Stream stream, int length)
    {
      ExportSheetsToExcelPayload instance = new ExportSheetsToExcelPayload();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole buffer is read as one unprefixed message, ending at the buffer's end.
    /// </summary>
    public static ExportSheetsToExcelPayload Deserialize(byte[] buffer)
    {
      ExportSheetsToExcelPayload instance = new ExportSheetsToExcelPayload();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    ///<summary>
    ///Deserialize a instance from a stream (Binary format) into a existing instance.
    ///</summary>
    public static ExportSheetsToExcelPayload Deserialize(byte[] buffer, ExportSheetsToExcelPayload instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads keys until end of stream. A repeated field 1 overwrites, so the last path wins. With
    /// no field 1, the passed instance keeps its current TargetPath.
    /// </summary>
    public static ExportSheetsToExcelPayload Deserialize(Stream stream, ExportSheetsToExcelPayload instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
        {
          break;
        }

        switch (keyByte)
        {
          // This break leaves only the switch, and the loop still reads the next key.
          case 10:
            instance.TargetPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          default:
            // Other keys, including multi-byte ones, are completed by ReadKey and skipped. Field 0
            // is invalid and throws.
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

    public static ExportSheetsToExcelPayload DeserializeLengthDelimited(Stream stream, ExportSheetsToExcelPayload instance)
    {
      // The body length comes first. Adding the position after the prefix gives the end. Example:
      // a prefix of 12 read at position 4 leaves the position at 5, so the end is 17.
      long num = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      num += stream.Position;
      while (true)
      {
        // The loop must stop exactly at the end. Overshooting means the string crossed the
        // boundary, so it throws.
        if (stream.Position >= num)
        {
          if (stream.Position == num)
            break;
          throw new InvalidOperationException("Read past max limit");
        }

        int keyByte = stream.ReadByte();
        // Running out of stream before the declared end is an error here.
        if (keyByte == -1)
          throw new EndOfStreamException();

        switch (keyByte)
        {
          case 10:
            instance.TargetPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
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

    public static ExportSheetsToExcelPayload DeserializeLength(Stream stream, int length, ExportSheetsToExcelPayload instance)
    {
      // The caller gives the body size directly. A length of 0 reads nothing.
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
            break;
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

    public static void Serialize(Stream stream, ExportSheetsToExcelPayload instance)
    {
      // A null path produces an empty message, which reads back as null. An empty string is still
      // written.
      if (instance.TargetPath != null)
      {
        stream.WriteByte(10);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.TargetPath);
      }
    }

    public static byte[] SerializeToBytes(ExportSheetsToExcelPayload instance)
    {
      // ToArray copies the bytes out before the pooled stream is disposed.
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
