/*
 * Converts a grid record (two 3D vectors, a float and an optional name) to and from
 * protocol-buffer wire bytes. start and dir are fields 1 and 2, each a nested length-prefixed
 * Vector3 message; length is field 3 as a fixed 32-bit float, and name is field 4. Five read entry
 * points feed three loops that stop at end of stream, after a varint length prefix, or after a
 * given byte count. Serialize writes each vector into a pooled scratch stream first, so that its
 * byte count can be written ahead of it.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vimexp
{
	public class GridDef
	{
    /// <summary>
    /// start and dir are fields rather than properties because the readers pass them by ref to
    /// vim.Vector3.DeserializeLengthDelimited. C# allows ref only on fields and locals.
    /// </summary>
    public vim.Vector3 start;
    public vim.Vector3 dir;
    public float length { get; set; }
    public string name { get; set; }

    public static GridDef Deserialize(Stream stream)
		{
			var instance = new GridDef();
			Deserialize(stream, instance);
			return instance;
		}

    public static GridDef DeserializeLengthDelimited(Stream stream)
    {
        var instance = new GridDef();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static GridDef DeserializeLength(Stream stream, int length)
    {
        var instance = new GridDef();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static GridDef Deserialize(byte[] buffer)
		{
			var instance = new GridDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    /// <summary>
    /// Decodes into an existing instance, so fields missing from the buffer keep their previous
    /// values.
    /// </summary>
    public static GridDef Deserialize(byte[] buffer, GridDef instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Runs until ReadByte returns -1, so the stream must end with this message. An empty stream
    /// leaves the instance untouched.
    /// </summary>
    public static GridDef Deserialize(Stream stream, GridDef instance) {
      while (true) {
        var key = stream.ReadByte();
        if (key == -1) {
            break;
        }
        switch (key) {
          // Tag 10 is field 1 with wire type 2. The nested Vector3 carries its own length prefix
          // and is decoded straight into start through the ref.
          case 10: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.start);
            continue;
          }
          case 18: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
            continue;
          }
          // Tag 29 is field 3 with wire type 5 (3<<3 | 5): a fixed four-byte float, not a varint.
          case 29: {
            instance.length = ProtocolParser.ReadFloat(stream);
            continue;
          }
          // Tag 34 is field 4 with wire type 2, a length-prefixed string. A repeated occurrence
          // overwrites the earlier one.
          case 34: {
            instance.name = ProtocolParser.ReadString(stream);
            continue;
          }
          default: {
            // Unknown tags are skipped by wire type so newer fields do not stop decoding. Field 0
            // is never valid, so it is rejected.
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

    public static GridDef DeserializeLengthDelimited(Stream stream, GridDef instance) {
      // Turns the varint length prefix into an absolute end offset. This needs a stream whose
      // Position can be read.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        // The loop must land exactly on the limit. Going past it means a nested value overran the
        // declared length, so it throws.
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          } else {
            throw new System.InvalidOperationException("Read past max limit");
          }
        }
      int key = stream.ReadByte();
      // End of stream before the limit is reached is an error in the bounded loops.
      if (key == -1) {
          throw new System.IO.EndOfStreamException();
      }
        switch (key) {
          case 10: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.start);
            continue;
          }
          case 18: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
            continue;
          }
          case 29: {
            instance.length = ProtocolParser.ReadFloat(stream);
            continue;
          }
          case 34: {
            instance.name = ProtocolParser.ReadString(stream);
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

    public static GridDef DeserializeLength(Stream stream, int length, GridDef instance) {
      // Counts the caller's length from the current position; no prefix is consumed.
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
          case 10: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.start);
            continue;
          }
          case 18: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
            continue;
          }
          case 29: {
            instance.length = ProtocolParser.ReadFloat(stream);
            continue;
          }
          case 34: {
            instance.name = ProtocolParser.ReadString(stream);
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
    public static void Serialize(Stream stream, GridDef instance) {
      // A nested message needs its length before its body, so start is serialized to a scratch
      // stream, its size is written as a varint, and then the scratch bytes are copied. start and
      // dir are always written.
      stream.WriteByte(10);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        vim.Vector3.Serialize(ms, instance.start);
        var size = (uint) ms.Length;
        ProtocolParser.WriteUInt32(stream, size);
        ms.WriteTo(stream);
      }
      stream.WriteByte(18);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        vim.Vector3.Serialize(ms, instance.dir);
        var size = (uint) ms.Length;
        ProtocolParser.WriteUInt32(stream, size);
        ms.WriteTo(stream);
      }
      // length is always written as four bytes. name is written only when non-null, so a null name
      // stays null after a round trip into a new instance.
      stream.WriteByte(29);
      ProtocolParser.WriteFloat(stream, instance.length);
      {
        var instanceValue = instance.name;
        if (instanceValue != null) {
          stream.WriteByte(34);
          ProtocolParser.WriteString(stream, instanceValue);
        }
      }
    }

    public static byte[] SerializeToBytes(GridDef instance)
		{
			// The returned array is a copy of the pooled buffer and does not depend on it after
			// disposal.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
    }

}
