/*
 * Reads and writes a progress message in protocol buffer wire format: a float fraction, a text
 * string, an int code and two 64-bit counters. The Deserialize overloads feed one of three loops,
 * which stop at end of stream, at the end given by a varint length prefix, or after a byte count
 * given by the caller. Each loop overwrites whatever properties it finds. Serialize writes the
 * fields in field order, and SerializeToBytes collects the result into a byte array.
 */
#pragma warning disable CS1591, CS0612, CS3021
namespace DorviLin
{
  [global::System.Serializable, global::System.Reflection.ObfuscationAttribute(Exclude=true)]
  public class MsgProgress
  {
    /// <summary>
    /// Field 1 with wire type 5, a fixed four-byte value: key byte 13 = (1 &lt;&lt; 3) | 5.
    /// </summary>
    public float progress { get; set; }
    /// <summary>
    /// Field 2, length-delimited. It starts as null, since DefaultValue assigns nothing, and
    /// Serialize leaves it out while it is null.
    /// </summary>
    [global::System.ComponentModel.DefaultValue("")]
    public string info { get; set; }
    /// <summary>
    /// Field 3, varint. Negative values are sign-extended to ulong when written and truncated back
    /// by the int cast when read.
    /// </summary>
    public int operation { get; set; }
    /// <summary>
    /// Fields 4 and 5 also pass through ulong; the long cast restores the original value, so a
    /// negative count such as -1 round-trips as 0xFFFFFFFFFFFFFFFF.
    /// </summary>
    public long complete { get; set; }
    public long total { get; set; }

    /// <summary>
    /// Reads until end of stream, so the stream must contain just this message.
    /// </summary>
    public static MsgProgress Deserialize(global::System.IO.Stream stream)
    {
      MsgProgress instance = new MsgProgress();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgProgress DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      MsgProgress instance = new MsgProgress();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgProgress DeserializeLength(global::System.IO.Stream stream, int length)
    {
      MsgProgress instance = new MsgProgress();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgProgress Deserialize(byte[] buffer)
    {
      MsgProgress instance = new MsgProgress();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static MsgProgress Deserialize(byte[] buffer, MsgProgress instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Single-byte keys 13, 18, 24, 32 and 40 map to fields 1 to 5. Any other byte, including a
    /// known field sent with a different wire type, is decoded as a full key and skipped.
    /// </summary>
    public static MsgProgress Deserialize(global::System.IO.Stream stream, MsgProgress instance)
    {    
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        
        switch (keyByte)
        {
          
        default:
          global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          // A field number of zero cannot occur in valid data, so it signals a stream that is
          // corrupt or out of step.
          if (key.Field == 0)
            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
        case 13:
          instance.progress = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
          continue;
        case 18:
          instance.info = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.operation = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.complete = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.total = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        }
      }
      
      return instance;
    }
	
    /// <summary>
    /// The varint prefix gives the body's byte count, and adding the position just after the prefix
    /// yields the absolute end. For example, a one-byte prefix of 12 read from position 0 gives a
    /// limit of 13.
    /// </summary>
    public static MsgProgress DeserializeLengthDelimited(global::System.IO.Stream stream, MsgProgress instance)
    {
      long limit = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Landing exactly on the limit ends the message; passing it means a field ran beyond the
        // declared length.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Running out of data before the limit is an error in the bounded readers.
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        
        switch (keyByte)
        {
          
        default:
          global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
        case 13:
          instance.progress = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
          continue;
        case 18:
          instance.info = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.operation = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.complete = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.total = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        }
      }
      
      return instance;
    }
	

    /// <summary>
    /// Works like the length-delimited reader, but the size comes from the caller and no prefix is
    /// consumed.
    /// </summary>
    public static MsgProgress DeserializeLength(global::System.IO.Stream stream, int length, MsgProgress instance)
    {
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
          
        default:
          global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
        case 13:
          instance.progress = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
          continue;
        case 18:
          instance.info = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.operation = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.complete = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.total = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        }
      }
      
      return instance;
    }
	

    /// <summary>
    /// Writes every field in field order, including zero values; only a null info is omitted. The
    /// float follows key 13 and matches the four-byte wire type 5 that ReadFloat expects.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, MsgProgress instance)
    {
      stream.WriteByte(13);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.progress);
      if(instance.info != null)
      {
        stream.WriteByte(18);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.info);
      }
      stream.WriteByte(24);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.operation);
      stream.WriteByte(32);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.complete);
      stream.WriteByte(40);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.total);
    }

    /// <summary>
    /// Returns the serialized bytes without a length prefix, the form Deserialize(byte[]) reads.
    /// </summary>
    public static byte[] SerializeToBytes(MsgProgress instance)
    {
      using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        MsgProgress.Serialize(stream, instance);
        return stream.ToArray();
      }
    }
    
  }
}
#pragma warning restore CS1591, CS0612, CS3021
