/*
 * Converts an int and a string to and from protocol-buffer wire bytes, with key as field 1
 * (varint) and value as field 2 (length-prefixed string). Every stream and byte-array entry point
 * ends in one of three read loops. The loops differ only in where they stop: at end of stream,
 * after a varint length prefix, or after a byte count the caller gives. Serialize writes the same
 * two fields, and SerializeToBytes runs it into a pooled buffer and copies the bytes out.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vimexp
{
	public class EntryIntString
	{
    public int key { get; set; }
    public string value { get; set; }

    public static EntryIntString Deserialize(Stream stream)
		{
			var instance = new EntryIntString();
			Deserialize(stream, instance);
			return instance;
		}

    public static EntryIntString DeserializeLengthDelimited(Stream stream)
    {
        var instance = new EntryIntString();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static EntryIntString DeserializeLength(Stream stream, int length)
    {
        var instance = new EntryIntString();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static EntryIntString Deserialize(byte[] buffer)
		{
			var instance = new EntryIntString();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    /// <summary>
    /// Fills the caller's instance instead of a new one, so any field missing from the buffer keeps
    /// the value it already had.
    /// </summary>
    public static EntryIntString Deserialize(byte[] buffer, EntryIntString instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Reads tags until ReadByte returns -1, so the stream must end where this message ends; any
    /// bytes after it would be parsed as more fields. An empty stream returns the instance
    /// unchanged.
    /// </summary>
    public static EntryIntString Deserialize(Stream stream, EntryIntString instance) {
      while (true) {
        var key = stream.ReadByte();
        if (key == -1) {
            break;
        }
        switch (key) {
          // Tag 8 is field 1 with wire type 0 (1<<3 | 0). The int cast undoes the sign extension
          // done by Serialize: -1 is written as ulong 0xFFFFFFFFFFFFFFFF and reads back as -1.
          case 8: {
            instance.key = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          }
          // Tag 18 is field 2 with wire type 2 (2<<3 | 2). If the field repeats, the last
          // occurrence wins.
          case 18: {
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          }
          default: {
            // The first byte is passed in so ReadKey can finish a multi-byte key, which field
            // numbers above 15 need. Field 0 never occurs in valid input, so it signals a corrupt
            // stream. SkipKey consumes the value by its wire type, so the loop lands on the next
            // tag.
            Key fieldKey = ProtocolParser.ReadKey((byte) key, stream);
            if (fieldKey.Field == 0) {
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, fieldKey);
            continue;
          }
        }
      }
      return instance;
    }

    public static EntryIntString DeserializeLengthDelimited(Stream stream, EntryIntString instance) {
      // The varint prefix becomes an absolute end position, which needs a stream that reports
      // Position. For example, a one-byte prefix of 5 read at position 10 leaves Position at 11,
      // so the limit is 16.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        // Reading must stop exactly on the limit. Overshooting means a field ran past the declared
        // length, and that is treated as an error rather than a normal end.
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          } else {
            throw new System.InvalidOperationException("Read past max limit");
          }
        }
      int key = stream.ReadByte();
      // Inside a bounded message, running out of stream is an error, unlike in the unbounded
      // Deserialize loop.
      if (key == -1) {
          throw new System.IO.EndOfStreamException();
      }
        switch (key) {
          case 8: {
            instance.key = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          }
          case 18: {
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          }
          default: {
            Key fieldKey = ProtocolParser.ReadKey((byte) key, stream);
            if (fieldKey.Field == 0) {
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, fieldKey);
            continue;
          }
        }
      }
      return instance;
    }

    public static EntryIntString DeserializeLength(Stream stream, int length, EntryIntString instance) {
      // No prefix is read here; the caller's length counts from the current position.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          } else {
            throw new System.InvalidOperationException("Read past max limit");
          }
        }
      int key = stream.ReadByte();
      if (key == -1) {
          throw new System.IO.EndOfStreamException();
      }
        switch (key) {
          case 8: {
            instance.key = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          }
          case 18: {
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          }
          default: {
            Key fieldKey = ProtocolParser.ReadKey((byte) key, stream);
            if (fieldKey.Field == 0) {
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, fieldKey);
            continue;
          }
        }
      }
      return instance;
    }
    public static void Serialize(Stream stream, EntryIntString instance) {
      // key is always written, even when it is 0, so a decoded object always gets key set. value
      // is skipped when null, which leaves a reader's value at null.
      stream.WriteByte(8);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.key);
      {
        var instanceValue = instance.value;
        if (instanceValue != null) {
          stream.WriteByte(18);
          ProtocolParser.WriteString(stream, instanceValue);
        }
      }
    }

    public static byte[] SerializeToBytes(EntryIntString instance)
		{
			// ToArray copies the pooled stream's bytes, so the returned array stays valid after ms
			// is disposed.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
    }

}
