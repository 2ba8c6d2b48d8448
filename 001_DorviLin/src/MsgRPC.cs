/*
 * Encodes and decodes an RPC message in protocol buffer wire format. The message carries a Code
 * kind, an int marker, a method name, a raw data payload and an int result. Serialize writes the
 * fields in ascending field order through the SilentOrbit ProtocolParser, and SerializeToBytes
 * uses it to produce a byte array. The Deserialize overloads either build a new instance or fill a
 * given one. The stream and byte[] forms read until the end of the stream, while
 * DeserializeLengthDelimited and DeserializeLength stop at a byte limit measured from
 * stream.Position.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace DorviLin
{

  /// <summary>
  /// Plain holder with no validation: whatever is set on the properties goes onto the wire as it
  /// is.
  /// </summary>
  public class MsgRPC
  {
    public enum Code
    {
      action = 0, //actions that needs to be executed in the app main thread, doesn't require response
      request = 1, //regular apps messaging
      answer = 2, //responce to apps request
      task_request = 3, //start async task, outside of app main thread
      task_answer = 4, //finish async task, skipped if task was canceled
      task_cancel = 5, //if request from app, task might be cancelled
      task_progress = 6, //task progress
      task_request_pipe = 7, //initiate pipe
      task_control_pipe_to_host = 8, //invoke events from plugin to host, invoke return type
      task_control_pipe_from_host = 9, //invoke events from host to plugin, invoke return type
      task_data_pipe_to_host = 10, //send data upstream, plugin > host
      task_data_pipe_from_host = 11, //send data downstream, host > plugin
    }

    /// <summary>
    /// Defaults to action, and every Deserialize overload resets it to action before reading, so a
    /// message with no field 1 decodes as action.
    /// </summary>
    public Code code { get; set; } = Code.action;

    /// <summary>
    /// Sent as a field 2 varint. A negative value is cast to ulong and so takes ten bytes; the
    /// (int) cast on read restores it, e.g. -1 goes out as 0xFFFFFFFFFFFFFFFF and decodes back to
    /// -1.
    /// </summary>
    public int marker { get; set; }

    /// <summary>
    /// Null means absent: Serialize writes no field 3, and Deserialize leaves the property
    /// unchanged when the stream carries no field 3.
    /// </summary>
    public string method { get; set; }

    public byte[] data { get; set; }

    public int result { get; set; }

    /// <summary>
    /// Reads fields until the stream ends, so the stream must hold exactly this one message and
    /// nothing after it.
    /// </summary>
    public static MsgRPC Deserialize(global::System.IO.Stream stream)
    {
      MsgRPC instance = new MsgRPC();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgRPC DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      MsgRPC instance = new MsgRPC();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgRPC DeserializeLength(global::System.IO.Stream stream, int length)
    {
      MsgRPC instance = new MsgRPC();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is treated as one message; an empty array gives a new instance holding only
    /// defaults.
    /// </summary>
    public static MsgRPC Deserialize(byte[] buffer)
    {
      MsgRPC instance = new MsgRPC();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance rather than a new one; apart from code, any property the buffer
    /// does not carry keeps the value the instance already had.
    /// </summary>
    public static MsgRPC Deserialize(byte[] buffer, MsgRPC instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Each pass reads one key byte, which is field number times eight plus wire type. For example,
    /// 8 is field 1 varint and 26 is field 3 with wire type 2 (length-prefixed); the switch handles
    /// the single-byte keys of the known fields.
    /// </summary>
    public static MsgRPC Deserialize(global::System.IO.Stream stream, MsgRPC instance)
    {
      // Reset first because a missing field 1 means the default; the other properties are not
      // reset, so a reused instance merges with its old values.
      instance.code = Code.action;
      while (true)
      {
        int keyByte = stream.ReadByte();
        // Running out of bytes between fields is the normal way out of the loop.
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          case 8:
            instance.code = (Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.marker = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.method = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
            continue;
          case 40:
            instance.result = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        // Any key not matched above, such as an unknown field or a key longer than one byte, is
        // decoded in full here and then skipped, so unknown fields do not stop reading.
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        // Field number 0 never occurs in valid protocol buffer data, so it means the stream is
        // misaligned or corrupt.
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static MsgRPC DeserializeLengthDelimited(global::System.IO.Stream stream, MsgRPC instance)
    {
      instance.code = Code.action;
      // The varint length prefix becomes an absolute stop position; e.g. a prefix of 12 that
      // leaves Position at 40 gives a limit of 52.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Landing exactly on the limit ends the message; being past it means a field ran over the
        // declared length, which throws.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Unlike the unbounded form, running out of bytes before the limit is an error.
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.code = (Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.marker = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.method = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
            continue;
          case 40:
            instance.result = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static MsgRPC DeserializeLength(global::System.IO.Stream stream, int length, MsgRPC instance)
    {
      instance.code = Code.action;
      // Same as the length-delimited form, except that the caller gives the length and no prefix
      // is read. A length of 0 returns at once with only code reset.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.code = (Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.marker = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.method = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
            continue;
          case 40:
            instance.result = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    /// <summary>
    /// code, marker and result are written even when zero, while method and data are written only
    /// when not null.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, MsgRPC instance)
    {
      stream.WriteByte(8);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
      stream.WriteByte(16);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.marker);
      if (instance.method != null)
      {
        stream.WriteByte(26);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.method);
      }
      if (instance.data != null)
      {
        stream.WriteByte(34);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.data);
      }
      stream.WriteByte(40);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
    }

    public static byte[] SerializeToBytes(MsgRPC instance)
    {
      // Takes a stream from the parser's pooled manager and pulls its bytes out with ToArray
      // before the using block disposes the stream.
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
