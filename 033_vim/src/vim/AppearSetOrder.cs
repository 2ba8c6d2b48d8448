/*
 * Converts a list of ordered entries, each a GUID with an integer order, to and from protocol
 * buffer bytes and Base64 text. AppearSetOrder holds the list as repeated field 1, with each entry
 * nested as a length-prefixed Item message. Item carries the GUID as string field 1 and the order
 * as varint field 2. Serializing measures each Item in a scratch stream before writing it, while
 * the outer deserialize loop hands each field-1 entry to Item.DeserializeLengthDelimited. Item
 * keeps a Guid and its string form in step through BeforeSerialize and AfterDeserialize.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    public class AppearSetOrder 
    {
        /// <summary>
        /// Encodes the bytes from SerializeToBytes as Base64, so an instance with null or empty
        /// Items yields an empty string.
        /// </summary>
        public string ToBase64String()
        {
            return System.Convert.ToBase64String(AppearSetOrder.SerializeToBytes(this));
        }

        /// <summary>
        /// Returns null for null or empty input, and also when the text is not valid Base64 or the
        /// bytes fail to parse, after logging the exception message. An instance with no items
        /// encodes to an empty string and so comes back as null rather than as an empty instance.
        /// </summary>
        public static AppearSetOrder FromBase64String(string base64String)
        {
            try
            {
                if (string.IsNullOrEmpty(base64String))
                    return null;

                var data = System.Convert.FromBase64String(base64String);
                return AppearSetOrder.Deserialize(data);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Error parsing AppearSetOrder : {0}", ex.Message);
            }

            return null;
        }

	/// <summary>
	/// Every deserialize overload creates this list when it is null, while Serialize writes nothing
	/// for a null list.
	/// </summary>
	public List<Item> Items { get; set; }
    /// <summary>
    /// Deserialize the instance from the stream.
    /// </summary>
    public static AppearSetOrder Deserialize(System.IO.Stream stream)
    {
      AppearSetOrder instance = new AppearSetOrder();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count ahead of the message, the form Serialize writes for nested
    /// entries.
    /// </summary>
    public static AppearSetOrder DeserializeLengthDelimited(System.IO.Stream stream)
    {
      AppearSetOrder instance = new AppearSetOrder();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// For a message whose byte count the caller already knows, so no prefix is read.
    /// </summary>
    public static AppearSetOrder DeserializeLength(System.IO.Stream stream, int length)
    {
      AppearSetOrder instance = new AppearSetOrder();
      DeserializeLength(stream, length, instance);
      return instance;
    }


    public static AppearSetOrder Deserialize(byte[] buffer)
    {
      AppearSetOrder instance = new AppearSetOrder();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    /// <summary>
    /// Fills a caller-supplied instance; entries already in its Items list are kept and parsed
    /// entries are appended after them.
    /// </summary>
    public static AppearSetOrder Deserialize(byte[] buffer, AppearSetOrder instance)
    {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static AppearSetOrder Deserialize(System.IO.Stream stream, AppearSetOrder instance)
    {
      // Items is only created when missing and never cleared, so parsed entries add to whatever
      // the list already holds.
      if(instance.Items == null)
        instance.Items = new List<Item>();
        while (true)
        {
          // The only stop condition is the end of the stream, so this overload suits a stream
          // holding exactly one message.
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
          {
            break;
          }
          switch (keyByte)
          {
            // Key byte 10 is field 1 with wire type 2 (1 << 3 | 2), a length-delimited Item that
            // carries its own length prefix.
            case 10:
              instance.Items.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
              continue;
            default:
              // Any other key is decoded, possibly over several bytes, and its value skipped so
              // unrecognised fields are passed over; field number 0 is not valid in protobuf and
              // marks corrupt input.
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      return instance;
    }
    public static AppearSetOrder DeserializeLengthDelimited(System.IO.Stream stream, AppearSetOrder instance)
    {
      if(instance.Items == null)
        instance.Items = new List<Item>();
      // The varint prefix gives the message length, and adding the position after the prefix gives
      // the absolute end. Example: a prefix of 5 read at position 0 leaves position 1, so the
      // limit is 6. The stream must report Position.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          // Hitting the end of data before the limit means the prefix promised more bytes than
          // exist.
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.Items.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }

        // Parsing must land exactly on the limit; a nested read that overshoots it means the
        // prefix and the contents disagree, and that is reported as an error.
        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      return instance;
    }

    public static AppearSetOrder DeserializeLength(System.IO.Stream stream, int length, AppearSetOrder instance)
    {
      if(instance.Items == null)
        instance.Items = new List<Item>();
      // Same bounded loop as DeserializeLengthDelimited, with the end taken from the given length
      // instead of a prefix.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.Items.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }

        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      return instance;
    }

    /// <summary>
    /// Serialize the instance into the stream.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, AppearSetOrder instance)
    {
	  // A null list and an empty list both produce a zero-length message.
	  if(instance.Items != null)
	  {
		  foreach(var item in instance.Items)
		  {
			  stream.WriteByte(10);
		// The item is written to a scratch stream first because its length prefix must precede its
		// bytes, and the size is unknown until it has been serialized.
		using(var msItem = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
		{
			AppearSetOrder.Item.Serialize(msItem, item);
			uint size = (uint)msItem.Length;
			ProtocolParser.WriteUInt32(stream, size);
			msItem.WriteTo(stream);
		}
		  }
	  }
    }
    /// <summary>
    /// Returns the bytes of Serialize with no outer length prefix, the form Deserialize(byte[])
    /// reads.
    /// </summary>
    public static byte[] SerializeToBytes(AppearSetOrder instance)
    {
      using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        AppearSetOrder.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  public class Item
  {
      /// <summary>
      /// Parsed form of guid. AfterDeserialize sets it from guid, and BeforeSerialize copies it
      /// into guid; the setter is internal.
      /// </summary>
      public System.Guid GUID { get; internal set; }

        public void update_guid()
        {
            // Guid.Empty maps to null, so Serialize leaves field 1 out.
            if (GUID != System.Guid.Empty)
                guid = GUID.ToString();
            else
                guid = null; 
        }

        public void update_GUID()
        {
            // Null, empty and unparseable text all end as Guid.Empty, so no parse failure escapes
            // deserialization.
            if (string.IsNullOrEmpty(guid))
            {
                GUID = System.Guid.Empty;
            }
            else
            {
                try
                {
                    GUID = new System.Guid(guid);
                }
                catch
                {
                    GUID = System.Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Serialize calls this before writing, so GUID overwrites any value assigned directly to
        /// guid; change GUID to change what is written.
        /// </summary>
        public void BeforeSerialize()
        {
            update_guid();
        }

        /// <summary>
        /// Every deserialize overload calls this after reading, so GUID reflects the parsed string.
        /// </summary>
        public void AfterDeserialize()
        {
            update_GUID();
        }


	public string guid { get; set; }
	/// <summary>
	/// Field 2, written on every serialize even when it is 0.
	/// </summary>
	public int Order { get; set; }
    /// <summary>
    /// Deserialize the instance from the stream.
    /// </summary>
    public static Item Deserialize(System.IO.Stream stream)
    {
      Item instance = new Item();
      Deserialize(stream, instance);
      return instance;
    }

    public static Item DeserializeLengthDelimited(System.IO.Stream stream)
    {
      Item instance = new Item();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static Item DeserializeLength(System.IO.Stream stream, int length)
    {
      Item instance = new Item();
      DeserializeLength(stream, length, instance);
      return instance;
    }


    public static Item Deserialize(byte[] buffer)
    {
      Item instance = new Item();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    public static Item Deserialize(byte[] buffer, Item instance)
    {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Stops only at the end of the stream, so it suits a stream holding a single Item;
    /// AppearSetOrder uses the length-delimited overload instead. Fields absent from the input keep
    /// whatever the passed instance already held.
    /// </summary>
    public static Item Deserialize(System.IO.Stream stream, Item instance)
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
            case 10:
              instance.guid = ProtocolParser.ReadString(stream);
              continue;
            // Key byte 16 is field 2 with wire type 0 (2 << 3 | 0), a varint.
            case 16:
              // The value is read as 64 bits and truncated to int, mirroring the ulong cast on
              // write. Example: Order -1 is written as 18446744073709551615 and reads back as -1.
              instance.Order = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      instance.AfterDeserialize();
      return instance;
    }
    public static Item DeserializeLengthDelimited(System.IO.Stream stream, Item instance)
    {
      // Same bounded-read scheme as AppearSetOrder.DeserializeLengthDelimited.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.guid = ProtocolParser.ReadString(stream);
              continue;
            case 16:
              instance.Order = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }

        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      instance.AfterDeserialize();
      return instance;
    }

    public static Item DeserializeLength(System.IO.Stream stream, int length, Item instance)
    {
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.guid = ProtocolParser.ReadString(stream);
              continue;
            case 16:
              instance.Order = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }

        if (stream.Position == limit)
          break;
        throw new System.InvalidOperationException("Read past max limit");
      }
      // GUID is derived only after all fields are read, because field 1 may appear anywhere in the
      // message.
      instance.AfterDeserialize();
      return instance;
    }

    /// <summary>
    /// Serialize the instance into the stream.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, Item instance)
    {
      instance.BeforeSerialize();
      // guid is null here when GUID is Guid.Empty, so the field is omitted.
      if(instance.guid != null)
      {
        stream.WriteByte(10);
        ProtocolParser.WriteString(stream, instance.guid);
      }
      stream.WriteByte(16);
      // A negative Order sign-extends to 64 bits and takes ten varint bytes.
      ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
    }
    /// <summary>
    /// Gives the standalone bytes of one Item without a length prefix, which
    /// Item.Deserialize(byte[]) can read.
    /// </summary>
    public static byte[] SerializeToBytes(Item instance)
    {
      using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Item.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  }
}
