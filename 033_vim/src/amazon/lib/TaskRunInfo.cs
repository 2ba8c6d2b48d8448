using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace amazon.lib
{
  public struct TaskRunInfo
  {
    public string TaskType { get; set; }

    public string CadPublicId { get; set; }

    public string TaskName { get; set; }

    public string ProjectName { get; set; }

    #region TaskRunInfo
    /// <summary>Deserialize the instance from the stream.</summary>
    /// <param name="stream">Binary data stream.</param>
    /// <returns>Instance.</returns>
    public static amazon.lib.TaskRunInfo Deserialize(Stream stream)
    {
      amazon.lib.TaskRunInfo instance = new amazon.lib.TaskRunInfo();
      Deserialize(stream, ref instance);
      return instance;
    }

    /// <summary>Deserializes the length delimited from the stream into the supplied instance.</summary>
    /// <param name="stream">Binary data stream.</param>
    /// <returns>Instance.</returns>
    public static amazon.lib.TaskRunInfo DeserializeLengthDelimited(Stream stream)
    {
      amazon.lib.TaskRunInfo instance = new amazon.lib.TaskRunInfo();
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    /// <summary>Deserialize the instance from the stream.</summary>
    /// <param name="stream">Binary data stream.</param>
    /// <param name="length">Number of bytes to read.</param>
    /// <returns>Instance.</returns>
    public static amazon.lib.TaskRunInfo DeserializeLength(Stream stream, int length)
    {
      amazon.lib.TaskRunInfo instance = new amazon.lib.TaskRunInfo();
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    /// <summary>Deserialize the instance from the byte array.</summary>
    /// <param name="buffer">Bytes to parse.</param>
    /// <returns>Instance.</returns>
    public static amazon.lib.TaskRunInfo Deserialize(byte[] buffer)
    {
      amazon.lib.TaskRunInfo instance = new amazon.lib.TaskRunInfo();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Same as Deserialize(Stream, ref) on the whole array; the instance is updated in place and
    /// also returned.
    /// </summary>
    public static amazon.lib.TaskRunInfo Deserialize(byte[] buffer, ref amazon.lib.TaskRunInfo instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>Deserialize the instance from the stream.</summary>
    /// <param name="stream">Binary data stream.</param>
    /// <param name="instance">Instance to overwrite (should be new or fully reset).</param>
    public static amazon.lib.TaskRunInfo Deserialize(Stream stream, ref amazon.lib.TaskRunInfo instance)
    {
     
      // With no length given, the record runs to end of stream; a clean end at a key boundary ends
      // parsing, while an end inside a value is left to ProtocolParser.
      while (true)
      {
   
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        // Each tag byte is (field number << 3) | wire type 2 (length-delimited): 10, 18, 26 and 34
        // are fields 1 to 4 holding strings, so a single byte covers them.
        switch (keyByte)
        {
          case 10:
            instance.TaskType = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.CadPublicId = ProtocolParser.ReadString(stream);
            continue;
          case 26:
            instance.TaskName = ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.ProjectName = ProtocolParser.ReadString(stream);
            continue;
          default:
            // Any other byte may start a multi-byte varint key, so it is handed back to ReadKey as
            // the first byte and the rest of the key is read from the stream.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            // Field number 0 is never valid in the protocol buffers format; seeing it means the
            // stream is misaligned, so parsing stops instead of skipping garbage.
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            // Unknown fields are skipped rather than rejected, so records written with extra
            // fields still read; their values are dropped and not written back by Serialize.
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      
      return instance;
    }

    /// <summary>
    /// Deserializes with the length prefix from the start of the stream
    /// </summary>
    /// <returns>
    /// The instance.
    /// </returns>
    /// <param name='stream'>
    /// Stream.
    /// </param>
    /// <param name='instance'>
    /// Instance.
    /// </param>
    public static amazon.lib.TaskRunInfo DeserializeLengthDelimited(Stream stream, ref amazon.lib.TaskRunInfo instance)
    {
      long length = ProtocolParser.ReadUInt32(stream);
      // The loop stops once the position reaches the limit, but a field that straddles it is still
      // read whole, so the position can end past the limit.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        // Inside a length-bounded record, running out of bytes means the data is truncated, unlike
        // the unbounded reader, where it means normal completion.
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.TaskType = ProtocolParser.ReadString(stream);
            break;
          case 18:
            instance.CadPublicId = ProtocolParser.ReadString(stream);
            break;
          case 26:
            instance.TaskName = ProtocolParser.ReadString(stream);
            break;
          case 34:
            instance.ProjectName = ProtocolParser.ReadString(stream);
            break;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            break;
        }
      }

      // Catches a final field that ran past the stated length, which would otherwise eat bytes of
      // the next record.
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Parse the stream, starting from at current position
    /// </summary>
    /// <param name='stream'>
    /// Stream.
    /// </param>
    /// <param name='length'>
    /// Length of the message
    /// </param>
    /// <param name='instance'>
    /// Instance.
    /// </param>
    public static amazon.lib.TaskRunInfo DeserializeLength(Stream stream, int length, ref amazon.lib.TaskRunInfo instance)
    {
      // Needs a seekable stream, since Position is read before and during parsing; a length of 0
      // reads nothing and leaves the instance unchanged.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.TaskType = ProtocolParser.ReadString(stream);
            break;
          case 18:
            instance.CadPublicId = ProtocolParser.ReadString(stream);
            break;
          case 26:
            instance.TaskName = ProtocolParser.ReadString(stream);
            break;
          case 34:
            instance.ProjectName = ProtocolParser.ReadString(stream);
            break;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            break;
        }
      }

      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Fields are written in field-number order, and no length prefix is written, so output suits
    /// Deserialize(Stream) or DeserializeLength, not DeserializeLengthDelimited.
    /// </summary>
    public static void Serialize(Stream stream, amazon.lib.TaskRunInfo instance)
    {
      // A null string is left out entirely, so it reads back as null, while an empty string is
      // written as tag plus zero length and reads back as empty.
      if (instance.TaskType != null)
      {
        stream.WriteByte(0x0a);
        ProtocolParser.WriteString(stream, instance.TaskType);
      }
      if (instance.CadPublicId != null)
      {
        stream.WriteByte(0x12);
        ProtocolParser.WriteString(stream, instance.CadPublicId);
      }
      if (instance.TaskName != null)
      {
        stream.WriteByte(0x1a);
        ProtocolParser.WriteString(stream, instance.TaskName);
      }
      if (instance.ProjectName != null)
      {
        stream.WriteByte(0x22);
        ProtocolParser.WriteString(stream, instance.ProjectName);
      }
    }

    /// <summary>
    /// Serializes the object to a byte array
    /// </summary>
    /// <returns>The to bytes.</returns>
    /// <param name="instance">The object to serialize.</param>
    public static byte[] SerializeToBytes(amazon.lib.TaskRunInfo instance)
    {
      // Uses a pooled stream; ToArray copies the bytes out before disposal returns the buffers to
      // the pool.
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        amazon.lib.TaskRunInfo.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    #endregion
  }
  #region Extensions
  #endregion
}
#pragma warning restore 1591, 0612, 3021, 8981
