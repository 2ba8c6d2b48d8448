/*
 * Reads and writes an online-status message in protocol buffer wire format through the SilentOrbit
 * ProtocolParser helpers, with a nested MsgProxySetting carried as field 2. The convenience
 * overloads either create a fresh instance or wrap a byte array in a MemoryStream. They then hand
 * off to one of three reader loops, which differ only in where they stop: end of stream, a varint
 * length prefix, or a byte count given by the caller. Each loop matches the key to a property and
 * overwrites it, so reading into an existing instance merges onto it. Serialize writes fields in
 * ascending field order, and SerializeToBytes runs it on a pooled stream.
 */
#pragma warning disable CS1591, CS0612, CS3021
namespace DorviLin
{
  [global::System.Serializable, global::System.Reflection.ObfuscationAttribute(Exclude=true)]
  public class MsgOnline
  {
    /// <summary>
    /// Field 1, varint. It is written through a sign-extending cast to ulong and read back through
    /// a cast to int, so negative values survive the round trip. For example, -1 goes on the wire
    /// as 0xFFFFFFFFFFFFFFFF, which takes ten varint bytes, and truncates back to -1 when read.
    /// </summary>
    public int connected { get; set; }
    /// <summary>
    /// Field 2, an embedded message carried with a length prefix; when it is null, Serialize leaves
    /// it out.
    /// </summary>
    public global::DorviLin.MsgProxySetting proxy_setting { get; set; }
    /// <summary>
    /// DefaultValue does not assign anything, so this and the other string properties start as
    /// null. Serialize omits null strings but writes an empty string with a zero length.
    /// </summary>
    [global::System.ComponentModel.DefaultValue("")]
    public string ticket { get; set; }
    /// <summary>
    /// Field 4, a varint bool that Serialize always writes, even when false.
    /// </summary>
    public bool doesErrorHappenLogout { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string email { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string region { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string avatar { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string caps { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string pwd { get; set; }
    /// <summary>
    /// Field 10; like the other non-string scalar fields, it is always written.
    /// </summary>
    public bool remember_me { get; set; }
    /// <summary>
    /// Field 11, a varint int with the same sign-extending round trip as connected.
    /// </summary>
    public int res { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string res_info { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string key { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string code { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string method { get; set; }
    [global::System.ComponentModel.DefaultValue("")]
    public string source { get; set; }
    /// <summary>
    /// Field 17: its key, (17 &lt;&lt; 3) | 0 = 136, needs two varint bytes, 0x88 0x01, so the
    /// readers reach it only through the multi-byte key path.
    /// </summary>
    public bool ticket_temporary { get; set; }

    /// <summary>
    /// Reads until the stream reports end of data, so the stream must hold this one message and
    /// nothing after it.
    /// </summary>
    public static MsgOnline Deserialize(global::System.IO.Stream stream)
    {
      MsgOnline instance = new MsgOnline();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count ahead of the body and stops exactly at that count, so any data
    /// after the message stays unread.
    /// </summary>
    public static MsgOnline DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      MsgOnline instance = new MsgOnline();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Reads exactly length bytes from the current position; the caller supplies the size instead
    /// of a prefix.
    /// </summary>
    public static MsgOnline DeserializeLength(global::System.IO.Stream stream, int length)
    {
      MsgOnline instance = new MsgOnline();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// Wraps the whole array in a MemoryStream, so the array must contain exactly one message with
    /// no length prefix.
    /// </summary>
    public static MsgOnline Deserialize(byte[] buffer)
    {
      MsgOnline instance = new MsgOnline();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Merges the array's fields onto an existing instance; properties absent from the data keep
    /// their current values.
    /// </summary>
    public static MsgOnline Deserialize(byte[] buffer, MsgOnline instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Core reader for a message with no framing. Each turn of the loop reads one key byte.
    /// Single-byte keys for fields 1 to 15 are matched directly against their precomputed value,
    /// (field &lt;&lt; 3) | wire type; for example, 26 = (3 &lt;&lt; 3) | 2 for ticket. Any other
    /// byte goes to the default branch to be decoded as a full key. A repeated field simply
    /// overwrites the earlier value.
    /// </summary>
    public static MsgOnline Deserialize(global::System.IO.Stream stream, MsgOnline instance)
    {    
      while (true)
      {
        // Reaching end of data between fields ends the message normally.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        
        switch (keyByte)
        {
          
        // Bytes with no single-byte match land here. These are multi-byte keys, whose first byte
        // has the high bit set, as for fields 16 and 17 (first bytes 0x82 and 0x88), and known
        // fields sent with a different wire type.
        default:
          // ReadKey combines the first byte, already consumed, with any continuation bytes still
          // in the stream to give a field number and a wire type.
          global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          switch (key.Field)
          {
            default:
              // Field number 0 is not valid, so a key that decodes to it means the data is corrupt
              // or out of step, and reading stops with an exception.
              if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              
              // Unknown fields are consumed according to their wire type and discarded, which
              // keeps the reader aligned on the next key.
              global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            // Field 16 arrives as the bytes 0x82 0x01 and is read as a string when its wire type
            // is length-delimited.
            case 16:
              if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                continue;
              instance.source = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            // Field 17 is read as a bool when it arrives with the varint wire type.
            case 17:
              if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                continue;
              instance.ticket_temporary = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
          }
          
        // Field 1, wire type 0: key byte 8 = 1 << 3.
        case 8:
          instance.connected = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 18:
          // An existing proxy_setting is filled in place, so any of its fields that are not in the
          // data keep their values; a new object is created only when none exists. Either way the
          // nested bytes are read with the length prefix that Serialize writes.
          if (instance.proxy_setting == null)
            instance.proxy_setting = global::DorviLin.MsgProxySetting.DeserializeLengthDelimited(stream);
          else
            DorviLin.MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
          continue;
        case 26:
          instance.ticket = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 32:
          instance.doesErrorHappenLogout = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        // Fields 5 to 9 are strings: each key byte is (n << 3) | 2, from 42 for field 5 up to 74
        // for field 9.
        case 42:
          instance.email = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.region = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 58:
          instance.avatar = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 66:
          instance.caps = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 74:
          instance.pwd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        // 80 = 10 << 3, a varint bool.
        case 80:
          instance.remember_me = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 88:
          instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 98:
          instance.res_info = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 106:
          instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 114:
          instance.code = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        // 122 = (15 << 3) | 2 is the last key that fits in one byte; higher field numbers reach
        // the default branch.
        case 122:
          instance.method = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        }
      }
      
      return instance;
    }
	
    /// <summary>
    /// Reads a varint byte count and turns it into an absolute end position, so the stream must
    /// support Position. Example: a prefix byte 0x05 read at position 0 leaves Position at 1,
    /// giving a limit of 6, and the loop stops once Position reaches 6.
    /// </summary>
    public static MsgOnline DeserializeLengthDelimited(global::System.IO.Stream stream, MsgOnline instance)
    {
      long limit = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Stopping exactly on the limit is the normal exit. Going past it means the last field ran
        // beyond the declared length, and this is reported as an error.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        // Running out of data before the limit is an error here, unlike the reader with no
        // framing, where end of stream is the normal stop.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        
        // Field dispatch is the same as in the reader with no framing; only the rule for stopping
        // differs.
        switch (keyByte)
        {
          
        default:
          global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          switch (key.Field)
          {
            default:
              if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              
              global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            case 16:
              if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                continue;
              instance.source = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 17:
              if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                continue;
              instance.ticket_temporary = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
          }
          
        case 8:
          instance.connected = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 18:
          if (instance.proxy_setting == null)
            instance.proxy_setting = global::DorviLin.MsgProxySetting.DeserializeLengthDelimited(stream);
          else
            DorviLin.MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
          continue;
        case 26:
          instance.ticket = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 32:
          instance.doesErrorHappenLogout = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 42:
          instance.email = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.region = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 58:
          instance.avatar = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 66:
          instance.caps = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 74:
          instance.pwd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 80:
          instance.remember_me = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 88:
          instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 98:
          instance.res_info = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 106:
          instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 114:
          instance.code = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 122:
          instance.method = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        }
      }
      
      return instance;
    }
	

    /// <summary>
    /// Uses the same bounded loop as the length-delimited reader, but the byte count comes from the
    /// caller and no prefix is read; a length of 0 returns the instance unchanged.
    /// </summary>
    public static MsgOnline DeserializeLength(global::System.IO.Stream stream, int length, MsgOnline instance)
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
          switch (key.Field)
          {
            default:
              if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              
              global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            case 16:
              if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                continue;
              instance.source = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 17:
              if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                continue;
              instance.ticket_temporary = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
          }
          
        case 8:
          instance.connected = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 18:
          if (instance.proxy_setting == null)
            instance.proxy_setting = global::DorviLin.MsgProxySetting.DeserializeLengthDelimited(stream);
          else
            DorviLin.MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
          continue;
        case 26:
          instance.ticket = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 32:
          instance.doesErrorHappenLogout = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 42:
          instance.email = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 50:
          instance.region = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 58:
          instance.avatar = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 66:
          instance.caps = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 74:
          instance.pwd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 80:
          instance.remember_me = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 88:
          instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 98:
          instance.res_info = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 106:
          instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 114:
          instance.code = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 122:
          instance.method = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        }
      }
      
      return instance;
    }
	

    /// <summary>
    /// Writes fields in ascending field order, with each key emitted as literal bytes. Numeric and
    /// bool fields are always written, even at zero or false, while null strings and a null
    /// proxy_setting are omitted. No length prefix is written for this message itself.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, MsgOnline instance)
    {
      stream.WriteByte(8);
      // Casting a negative int to ulong sign-extends it, so such a value takes all ten varint
      // bytes.
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.connected);
      if(instance.proxy_setting != null)
      {
        stream.WriteByte(18);
        // The nested message is serialized into a pooled scratch stream first, because its length
        // must be written before its bytes. The scratch stream is disposed when the using block
        // ends.
        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        { 
          global::DorviLin.MsgProxySetting.Serialize(ms, instance.proxy_setting);
          // The length goes out as a varint, matching the prefix that
          // MsgProxySetting.DeserializeLengthDelimited reads back in the case 18 branch.
          uint msLen = (uint) ms.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLen);
          ms.WriteTo(stream);
        }
      }
      if(instance.ticket != null)
      {
        stream.WriteByte(26);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ticket);
      }
      stream.WriteByte(32);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.doesErrorHappenLogout);
      if(instance.email != null)
      {
        stream.WriteByte(42);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.email);
      }
      if(instance.region != null)
      {
        stream.WriteByte(50);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.region);
      }
      if(instance.avatar != null)
      {
        stream.WriteByte(58);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.avatar);
      }
      if(instance.caps != null)
      {
        stream.WriteByte(66);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.caps);
      }
      if(instance.pwd != null)
      {
        stream.WriteByte(74);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.pwd);
      }
      stream.WriteByte(80);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.remember_me);
      stream.WriteByte(88);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
      if(instance.res_info != null)
      {
        stream.WriteByte(98);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.res_info);
      }
      if(instance.key != null)
      {
        stream.WriteByte(106);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.key);
      }
      if(instance.code != null)
      {
        stream.WriteByte(114);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.code);
      }
      if(instance.method != null)
      {
        stream.WriteByte(122);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.method);
      }
      if(instance.source != null)
      {
        // Field 16's key, (16 << 3) | 2 = 130, does not fit in seven bits, so it is written as the
        // two varint bytes 0x82 0x01 (2 + 1 × 128 = 130).
        stream.WriteByte(130);
        stream.WriteByte(1);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.source);
      }
      // 136 = (17 << 3) | 0 likewise becomes 0x88 0x01; ticket_temporary is always written, as the
      // last field.
      stream.WriteByte(136);
      stream.WriteByte(1);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.ticket_temporary);
    }

    /// <summary>
    /// Serializes into a pooled stream and returns its contents as an array. The result has no
    /// length prefix and is the form Deserialize(byte[]) expects.
    /// </summary>
    public static byte[] SerializeToBytes(MsgOnline instance)
    {
      using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        MsgOnline.Serialize(stream, instance);
        return stream.ToArray();
      }
    }
    
  }
}
#pragma warning restore CS1591, CS0612, CS3021
