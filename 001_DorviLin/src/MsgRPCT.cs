/*
 * Encodes and decodes a second RPC message in protocol buffer wire format. It is laid out like
 * MsgRPC, but names the method by a ulong hash in field 3 and adds an AppOpName string as field 6.
 * Serialize writes fields in ascending field order, and SerializeToBytes turns that output into a
 * byte array. The Deserialize overloads rebuild or refill an instance from a whole stream, a byte
 * array, a length-prefixed message or a length the caller gives. The bounded readers depend on
 * stream.Position to find where the message ends.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace DorviLin
{

  /// <summary>
  /// Field 3 here is a varint, while MsgRPC's field 3 is a string. So when bytes of one type are
  /// read as the other, that key misses the switch and the field is skipped as unknown.
  /// </summary>
  public class MsgRPCT
  {

    /// <summary>
    /// Numbers differ from MsgRPC.Code for the same names, e.g. request is 2 here but 1 there, so a
    /// value cast between the two enums changes meaning. A number outside the listed members is
    /// stored as it is, without error.
    /// </summary>
    public enum Code
    {
      action = 0, //actions that needs to be executed in the app main thread, doesn't require response
      action_broadcast =1, // same as action, but doit for all datasource.
      request = 2, //regular apps messaging
      request_progress =3, //server answer that processing still in progress
      cancel =4, //this message received by the server upon cancel
      progress =5, //report progress to client: client response back, text+value for progress, value < 0 - finished with error.
      answer = 6, //responce to request
      request_progress_enumerable = 7, //(implements IAsyncEnumerable), request to get objects as IDataSet
      enumerable_move_next = 8, //enumerable returns control to client after object created;
      enumerable_next_pack = 9, //one or more objects, serialized into one message
      enumerable_finish = 10, //end of enumeration
    }

    /// <summary>
    /// Defaults to action, and every Deserialize overload resets it to action first, so a message
    /// with no field 1 decodes as action.
    /// </summary>
    public Code code { get; set; } = Code.action;

    /// <summary>
    /// Field 2 varint; negative values are cast to ulong on write (ten bytes on the wire) and
    /// truncated back by the (int) cast on read.
    /// </summary>
    public int marker { get; set; }

    /// <summary>
    /// Always written as a field 3 varint, even when zero; the full 64 bits pass through with no
    /// cast on either side.
    /// </summary>
    public ulong method_hash { get; set; }

    /// <summary>
    /// Field 4, written only when not null; a zero-length array is still written, as a key followed
    /// by length 0.
    /// </summary>
    public byte[] data { get; set; }

    /// <summary>
    /// Field 5 varint, always written; e.g. -2 decodes back to -2 because only its low 32 bits
    /// survive the (int) cast.
    /// </summary>
    public int result { get; set; }

    /// <summary>
    /// Field 6 string, written only when not null; a reused instance keeps its old AppOpName if the
    /// incoming message lacks that field.
    /// </summary>
    public string AppOpName { get; set; }

    public static MsgRPCT Deserialize(global::System.IO.Stream stream)
    {
      MsgRPCT instance = new MsgRPCT();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgRPCT DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      MsgRPCT instance = new MsgRPCT();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgRPCT DeserializeLength(global::System.IO.Stream stream, int length)
    {
      MsgRPCT instance = new MsgRPCT();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is one message; an empty array gives a new instance holding only defaults.
    /// </summary>
    public static MsgRPCT Deserialize(byte[] buffer)
    {
      MsgRPCT instance = new MsgRPCT();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance; properties other than code that the buffer does not set keep their
    /// earlier values.
    /// </summary>
    public static MsgRPCT Deserialize(byte[] buffer, MsgRPCT instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// One key byte per pass: 24 is field 3 with wire type 0 (varint), and 50 is field 6 with wire
    /// type 2 (length-prefixed). Keys outside the switch fall through to the generic skip below.
    /// </summary>
    public static MsgRPCT Deserialize(global::System.IO.Stream stream, MsgRPCT instance)
    {
      // Reset because a missing field 1 must mean action; the other properties are not reset.
      instance.code = Code.action;
      while (true)
      {
        int keyByte = stream.ReadByte();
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
          case 24:
            instance.method_hash = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
            continue;
          case 40:
            instance.result = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.AppOpName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
        }
        // Unknown or multi-byte keys are decoded in full and skipped, so newer fields in the data
        // do not break older readers.
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        // Field 0 is never valid in protocol buffer data, so reading stops with an error instead
        // of guessing.
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static MsgRPCT DeserializeLengthDelimited(global::System.IO.Stream stream, MsgRPCT instance)
    {
      instance.code = Code.action;
      // The prefix gives the body length and adding Position turns it into an absolute limit; e.g.
      // prefix 30 with Position then at 5 gives a limit of 35.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Stopping exactly at the limit is success; overshooting means a field's encoded size
        // crossed the declared length.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // A stream that ends before the limit is reached is treated as truncated.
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
          case 24:
            instance.method_hash = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
            continue;
          case 40:
            instance.result = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.AppOpName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static MsgRPCT DeserializeLength(global::System.IO.Stream stream, int length, MsgRPCT instance)
    {
      instance.code = Code.action;
      // The caller supplies the length instead of a prefix; a length of 0 returns at once with
      // only code reset.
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
          case 24:
            instance.method_hash = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
            continue;
          case 40:
            instance.result = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.AppOpName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
    /// code, marker, method_hash and result are written even when zero; data and AppOpName are
    /// written only when not null.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, MsgRPCT instance)
    {
      stream.WriteByte(8);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
      stream.WriteByte(16);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.marker);
      stream.WriteByte(24);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.method_hash);
      if (instance.data != null)
      {
        stream.WriteByte(34);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.data);
      }
      stream.WriteByte(40);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
      if (instance.AppOpName != null)
      {
        stream.WriteByte(50);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.AppOpName);
      }
    }

    public static byte[] SerializeToBytes(MsgRPCT instance)
    {
      // Serializes into a stream from the parser's pooled manager and pulls the bytes out with
      // ToArray before the using block disposes it.
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
