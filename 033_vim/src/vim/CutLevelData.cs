/*
 * Reads and writes a two-string message in the protocol buffers wire format through SilentOrbit's
 * ProtocolParser. Name is field 1 and Id is field 2, both length-delimited strings, so their key
 * bytes are 10 and 18. The Deserialize variants differ only in where a message ends: at the end of
 * the stream, after a varint length prefix read from the stream, or after a length the caller
 * passes in. The overloads without an instance create one and delegate to the filling ones.
 */
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Xml.Serialization;

namespace vim
{    
  public class CutLevelData
  {
    
    public string Name { get; set; }
    
    public string Id { get; set; }
    
    public static CutLevelData Deserialize(Stream stream)
    {
      var instance = new CutLevelData();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static CutLevelData DeserializeLengthDelimited(Stream stream)
    {
      var instance = new CutLevelData();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
          
    public static CutLevelData DeserializeLength(Stream stream, int length)
    {
      var instance = new CutLevelData();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static CutLevelData Deserialize(byte[] buffer)
    {
      var instance = new CutLevelData();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static CutLevelData Deserialize(byte[] buffer, CutLevelData instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Reads until ReadByte returns -1, so the whole rest of the stream is taken as this message. A
    /// field seen twice keeps its last value, and an absent field leaves the instance's current
    /// value untouched.
    /// </summary>
    public static CutLevelData Deserialize(Stream stream, CutLevelData instance)
    {
      while(true)
      {
            int keyByte = stream.ReadByte();
        if(keyByte == -1)
        {
          break;
        }
        
        switch(keyByte)
        {
          
          // Key byte 10 is field 1 with wire type 2, because (1 << 3) | 2 = 10. One byte suffices
          // because field numbers up to 15 fit in a single key byte.
          case 10:
            instance.Name = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.Id = ProtocolParser.ReadString(stream);
            continue;
          default:
            // Any other byte starts a key that may span several bytes, and ReadKey decodes it.
            // Field 0 is rejected as invalid, and other unknown fields are skipped by wire type,
            // so data with extra fields still parses.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
    
      return instance;
    }
    
    public static CutLevelData DeserializeLengthDelimited(Stream stream, CutLevelData instance)
    {
      // The prefix counts the bytes after itself, so adding the position after reading it gives
      // the absolute end. For example, a prefix of 12 whose read ends at position 5 gives a limit
      // of 17.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while(stream.Position < limit)
      {
            int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        
        switch(keyByte)
        {
          
          case 10:
            instance.Name = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.Id = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
    
      // A field whose encoding crosses the limit leaves the position past it, and that case is
      // reported here.
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
    
    public static CutLevelData DeserializeLength(Stream stream, int length, CutLevelData instance)
    {
      long limit = stream.Position + length;
      while(stream.Position < limit)
      {
            int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        
        switch(keyByte)
        {
          
          case 10:
            instance.Name = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.Id = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
    
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
  
    
    /// <summary>
    /// Null strings are omitted, so a reader leaves its own value unchanged; an empty string is
    /// still written.
    /// </summary>
    public static void Serialize(Stream stream, CutLevelData instance)
    {
      if(instance.Name != null)
      {
        stream.WriteByte((byte)10);
        ProtocolParser.WriteString(stream, instance.Name);
      }
      
      if(instance.Id != null)
      {
        stream.WriteByte((byte)18);
        ProtocolParser.WriteString(stream, instance.Id);
      }
      
    }
    
    /// <summary>
    /// ToArray copies the written bytes before the pooled stream is disposed.
    /// </summary>
    public static byte[] SerializeToBytes(CutLevelData instance)
    {
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    
  }
}
