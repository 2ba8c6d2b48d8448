/*
 * Reads and writes proxy settings (an on flag, host, port, a local bypass flag and credentials) in
 * protocol buffer wire format; MsgOnline embeds this message as its length-prefixed field 2. The
 * three reader loops differ only in where they stop: end of stream, the end given by a varint
 * length prefix, or a byte count given by the caller. Readers overwrite only the fields present,
 * which lets MsgOnline merge into an existing instance. Serialize writes fields 1 to 6 in order
 * and omits null strings.
 */
#pragma warning disable CS1591, CS0612, CS3021
namespace DorviLin
{
  [global::System.Serializable, global::System.Reflection.ObfuscationAttribute(Exclude=true)]
  public class MsgProxySetting
  {
    /// <summary>
    /// Field 1, a varint bool that is always written.
    /// </summary>
    public bool IsOn { get; set; }
    /// <summary>
    /// host, Password and UserName start as null because DefaultValue assigns nothing. Serialize
    /// omits them when null and writes them with a zero length when empty.
    /// </summary>
    [global::System.ComponentModel.DefaultValue("")]
    public string host { get; set; }
    /// <summary>
    /// Field 3, varint. It is written through a sign-extending ulong cast and truncated back to int
    /// when read, so any int value round-trips.
    /// </summary>
    public int port { get; set; }
    /// <summary>
    /// Field 4, a varint bool that is always written.
    /// </summary>
    public bool BypassOnLocal { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string Password { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string UserName { get; set; }

    public static MsgProxySetting Deserialize(global::System.IO.Stream stream)
    {
      MsgProxySetting instance = new MsgProxySetting();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Used by MsgOnline for its field 2. It reads the varint length that MsgOnline.Serialize
    /// writes ahead of the nested bytes and stops exactly at that boundary, so the outer reader
    /// resumes at its next key.
    /// </summary>
    public static MsgProxySetting DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      MsgProxySetting instance = new MsgProxySetting();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgProxySetting DeserializeLength(global::System.IO.Stream stream, int length)
    {
      MsgProxySetting instance = new MsgProxySetting();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgProxySetting Deserialize(byte[] buffer)
    {
      MsgProxySetting instance = new MsgProxySetting();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Fields missing from the buffer keep the values already on instance.
    /// </summary>
    public static MsgProxySetting Deserialize(byte[] buffer, MsgProxySetting instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Key bytes 8, 18, 24, 32, 42 and 50 are (field &lt;&lt; 3) | wire type for fields 1 to 6.
    /// Bytes not listed, such as a known field sent with another wire type or any multi-byte key,
    /// are decoded in full and skipped.
    /// </summary>
    public static MsgProxySetting Deserialize(global::System.IO.Stream stream, MsgProxySetting instance)
    {    
      while (true)
      {
        // End of stream between fields is the normal finish for this form with no framing.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        
        switch (keyByte)
        {
          
        default:
          global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          // Field number 0 is invalid, so decoding it means the reader is out of step with the
          // data.
          if (key.Field == 0)
            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
        case 8:
          instance.IsOn = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 18:
          instance.host = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.port = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.BypassOnLocal = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 42:
          instance.Password = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.UserName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        }
      }
      
      return instance;
    }
	
    /// <summary>
    /// Turns the varint prefix into an absolute end offset. Example: when this message is nested in
    /// MsgOnline after key byte 18, a prefix of 9 that leaves Position at 20 gives a limit of 29,
    /// and the loop stops at exactly 29.
    /// </summary>
    public static MsgProxySetting DeserializeLengthDelimited(global::System.IO.Stream stream, MsgProxySetting instance)
    {
      long limit = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Reaching the limit exactly is the only normal exit; going past it raises an error
        // instead of reading on into the outer message's fields.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Data that ends before the limit means the prefix promised more bytes than the stream
        // holds.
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
        case 8:
          instance.IsOn = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 18:
          instance.host = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.port = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.BypassOnLocal = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 42:
          instance.Password = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.UserName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        }
      }
      
      return instance;
    }
	

    /// <summary>
    /// Uses the same bounded loop, with a length given by the caller and no prefix; a length of 0
    /// leaves instance unchanged.
    /// </summary>
    public static MsgProxySetting DeserializeLength(global::System.IO.Stream stream, int length, MsgProxySetting instance)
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
        case 8:
          instance.IsOn = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 18:
          instance.host = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.port = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.BypassOnLocal = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 42:
          instance.Password = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.UserName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        }
      }
      
      return instance;
    }
	

    /// <summary>
    /// Writes only the body, with no length prefix; MsgOnline adds the prefix itself when embedding
    /// this message. The bools and the port are always written, and the strings only when not null.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, MsgProxySetting instance)
    {
      stream.WriteByte(8);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsOn);
      if(instance.host != null)
      {
        stream.WriteByte(18);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.host);
      }
      stream.WriteByte(24);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.port);
      stream.WriteByte(32);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.BypassOnLocal);
      if(instance.Password != null)
      {
        stream.WriteByte(42);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Password);
      }
      if(instance.UserName != null)
      {
        stream.WriteByte(50);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.UserName);
      }
    }

    /// <summary>
    /// Returns the body with no length prefix, the form Deserialize(byte[]) reads.
    /// </summary>
    public static byte[] SerializeToBytes(MsgProxySetting instance)
    {
      using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        MsgProxySetting.Serialize(stream, instance);
        return stream.ToArray();
      }
    }
    
  }
}
#pragma warning restore CS1591, CS0612, CS3021
