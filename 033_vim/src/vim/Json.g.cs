using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
  public class LinkPresetOrder
  {
    public string ToBase64String()
    {
      return System.Convert.ToBase64String(SerializeToBytes(this));
    }

    #region Static

    public static LinkPresetOrder FromBase64String(string base64String)
    {
      try
      {
        if (string.IsNullOrEmpty(base64String))
          return null;
        
        return Deserialize(System.Convert.FromBase64String(base64String));
      }
      catch (Exception ex)
      {
        amazon.lib.Log.Write("Error parsing LinkPresetOrder : {0}", ex.Message);
        return null;
      }
    }
    #endregion
    #region Properties

    public List<LinkPresetOrder.Item> Items { get; set; }
    #endregion
    #region Public Static Serializer methods
    
    public static LinkPresetOrder Deserialize(Stream stream)
    {
      LinkPresetOrder instance = new LinkPresetOrder();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static LinkPresetOrder DeserializeLengthDelimited(Stream stream)
    {
      LinkPresetOrder instance = new LinkPresetOrder();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static LinkPresetOrder DeserializeLength(Stream stream, int length)
    {
      LinkPresetOrder instance = new LinkPresetOrder();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static LinkPresetOrder Deserialize(byte[] buffer)
    {
      LinkPresetOrder instance = new LinkPresetOrder();
      using (MemoryStream ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static LinkPresetOrder Deserialize(byte[] buffer, LinkPresetOrder instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static LinkPresetOrder Deserialize(Stream stream, LinkPresetOrder instance)
    {
      if(instance.Items == null)
        instance.Items = new List<LinkPresetOrder.Item>();
      while (true)
      {
        int num = stream.ReadByte();
        if (num != -1)
        {
          Key key;
          switch (num)
          {
            case 10:
              instance.Items.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
              continue;
            default:
              key = ProtocolParser.ReadKey((byte)num, stream);
              uint field = key.Field;
              if ((int) field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        else
          break;
      }
      
      return instance;
    }
    
    public static LinkPresetOrder DeserializeLengthDelimited(Stream stream, LinkPresetOrder instance)
    {
      if(instance.Items == null)
        instance.Items = new List<LinkPresetOrder.Item>();
      long num1 = (long) ProtocolParser.ReadUInt32(stream);
      long num2 = stream.Position + num1;
      while (true)
      {
        if (stream.Position < num2)
        {
          int num3 = stream.ReadByte();
          if (num3 != -1)
          {
            Key key;
            switch (num3)
            {
              case 10:
                instance.Items.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
                continue;
              default:
                key = ProtocolParser.ReadKey((byte) num3, stream);
                uint field = key.Field;
                if ((int) field == 0)
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          else
            throw new EndOfStreamException();
        }
        else
          break;
      }
      
      if (stream.Position != num2)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }
    
    public static LinkPresetOrder DeserializeLength(Stream stream, int length, LinkPresetOrder instance)
    {
      if(instance.Items == null)
        instance.Items = new List<LinkPresetOrder.Item>();
      long num = stream.Position + (long) length;
      while (true)
      {
        if (stream.Position < num)
        {
          int num1 = stream.ReadByte();
          if (num1 != -1)
          {
            Key key;
            switch (num1)
            {
              case 10:
                instance.Items.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
                continue;
              default:
                key = ProtocolParser.ReadKey((byte) num1, stream);
                uint field = key.Field;
                if ((int) field == 0)
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          else
            throw new EndOfStreamException();
        }
        else
          break;
      }
      
      if (stream.Position != num)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }
    
    public static void Serialize(Stream stream, LinkPresetOrder instance)
    {
      if(instance.Items != null)
      {
        foreach (LinkPresetOrder.Item item in instance.Items)
        {
          stream.WriteByte(10);
          using(var ms1 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            LinkPresetOrder.Item.Serialize(ms1, item);
            uint num = (uint) ms1.Length;
            ProtocolParser.WriteUInt32(stream, num);
            ms1.WriteTo(stream);
          }
        }
      }
    }
    
    public static byte[] SerializeToBytes(LinkPresetOrder instance)
    {
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        LinkPresetOrder.Serialize((MemoryStream) ms, instance);
        return ms.ToArray();
      }
    }
    #endregion
    public class Item
    {
      public Guid GUID { get; internal set; }

      public void update_guid()
      {
        if(GUID != Guid.Empty) this.guid = this.GUID.ToString();
        else this.guid = null;
      }
      public void update_GUID()
      {
        if (string.IsNullOrEmpty(guid))
        {
          this.GUID = Guid.Empty;
          return;
        }

        try
        {
          GUID = new Guid(guid);
        }
        catch
        {
          this.GUID = Guid.Empty;
        }

      }
      public void BeforeSerialize()
      {
        this.update_guid();
      }
      public void AfterDeserialize()
      {
        this.update_GUID();
      }
      #region Properties

      public string guid { get; set; }

      public int Order { get; set; }
      #endregion
      #region Public Static Serializer methods
      
      public static LinkPresetOrder.Item Deserialize(Stream stream)
      {
        LinkPresetOrder.Item instance = new LinkPresetOrder.Item();
        Deserialize(stream, instance);
        return instance;
      }
      
      public static LinkPresetOrder.Item DeserializeLengthDelimited(Stream stream)
      {
        LinkPresetOrder.Item instance = new LinkPresetOrder.Item();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      
      public static LinkPresetOrder.Item DeserializeLength(Stream stream, int length)
      {
        LinkPresetOrder.Item instance = new LinkPresetOrder.Item();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      
      public static LinkPresetOrder.Item Deserialize(byte[] buffer)
      {
        LinkPresetOrder.Item instance = new LinkPresetOrder.Item();
        using (MemoryStream ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      
      public static LinkPresetOrder.Item Deserialize(byte[] buffer, LinkPresetOrder.Item instance)
      {
        using (MemoryStream ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      
      public static LinkPresetOrder.Item Deserialize(Stream stream, LinkPresetOrder.Item instance)
        
      {
        while (true)
        {
          int num = stream.ReadByte();
          if (num != -1)
          {
            switch (num)
            {
              case 10:
                instance.guid = ProtocolParser.ReadString(stream);
                continue;
              case 16:
                instance.Order = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) num, stream);
                uint field = key.Field;
                if ((int) field == 0)
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          else
            break;
        }

        instance.AfterDeserialize();
        return instance;
      }
      
      public static LinkPresetOrder.Item DeserializeLengthDelimited(Stream stream, LinkPresetOrder.Item instance)
        
      {
        long num1 = (long) ProtocolParser.ReadUInt32(stream);
        long num2 = stream.Position + num1;
        while (true)
        {
          if (stream.Position < num2)
          {
            int num3 = stream.ReadByte();
            if (num3 != -1)
            {
              switch (num3)
              {
                case 10:
                  instance.guid = ProtocolParser.ReadString(stream);
                  continue;
                case 16:
                  instance.Order = (int) ProtocolParser.ReadUInt64(stream);
                  continue;
                default:
                  Key key = ProtocolParser.ReadKey((byte) num3, stream);
                  uint field = key.Field;
                  if ((int) field == 0)
                    throw new IOException(
                      "Invalid field id: 0, something went wrong in the stream");
                  ProtocolParser.SkipKey(stream, key);
                  continue;
              }
            }
            else
              throw new EndOfStreamException();
          }
          else
            break;
        }
        
        if (stream.Position != num2)
          throw new InvalidOperationException("Read past max limit");
        instance.AfterDeserialize();
        return instance;
      }
      
      public static LinkPresetOrder.Item DeserializeLength(Stream stream, int length, LinkPresetOrder.Item instance)
        
      {
        long num = stream.Position + (long) length;
        while (true)
        {
          if (stream.Position < num)
          {
            int num1 = stream.ReadByte();
            if (num1 != -1)
            {
              switch (num1)
              {
                case 10:
                  instance.guid = ProtocolParser.ReadString(stream);
                  continue;
                case 16:
                  instance.Order = (int) ProtocolParser.ReadUInt64(stream);
                  continue;
                default:
                  Key key = ProtocolParser.ReadKey((byte) num1, stream);
                  uint field = key.Field;
                  if ((int) field == 0)
                    throw new IOException(
                      "Invalid field id: 0, something went wrong in the stream");
                  ProtocolParser.SkipKey(stream, key);
                  continue;
              }
            }
            else
              throw new EndOfStreamException();
          }
          else
            break;
        }
        
        if (stream.Position != num)
          throw new InvalidOperationException("Read past max limit");
        instance.AfterDeserialize();
        return instance;
      }
      
      public static void Serialize(Stream stream, LinkPresetOrder.Item instance)
        
      {
        instance.BeforeSerialize();

        string str = instance.guid;
        if ((object) str != null)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteString(stream, str);
        }
        stream.WriteByte(16);
        ProtocolParser.WriteUInt64(stream, (ulong) instance.Order);
      }
      
      public static byte[] SerializeToBytes(LinkPresetOrder.Item instance)
      {
        using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          LinkPresetOrder.Item.Serialize((MemoryStream) ms, instance);
          return ms.ToArray();
        }
      }
      #endregion
    }

  }

}
