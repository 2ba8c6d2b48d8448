/*
 * Converts a phase string and a list of material ids to and from protocol-buffer wire bytes. Each
 * id is its own field-2 record holding a length-prefixed Guid message, and phase is field 3; no
 * field 1 is read or written. The read entry points feed three loops that stop at end of stream,
 * after a varint length prefix, or after a caller-given length. Each loop first creates the list
 * if it is null. Serialize writes every id in list order and then the phase.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
namespace vimexp
{
	public class MaterialLinker
	{
    public string phase { get; set; }
    /// <summary>
    /// A public field that stays null until a deserializer runs; Serialize treats null the same as
    /// an empty list.
    /// </summary>
    public List<Guid> materials;

    public static MaterialLinker Deserialize(Stream stream)
		{
			var instance = new MaterialLinker();
			Deserialize(stream, instance);
			return instance;
		}

    public static MaterialLinker DeserializeLengthDelimited(Stream stream)
    {
        var instance = new MaterialLinker();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static MaterialLinker DeserializeLength(Stream stream, int length)
    {
        var instance = new MaterialLinker();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static MaterialLinker Deserialize(byte[] buffer)
		{
			var instance = new MaterialLinker();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    /// <summary>
    /// The list is appended to, never cleared. Reusing an instance that holds two ids to decode a
    /// buffer with three ids leaves five.
    /// </summary>
    public static MaterialLinker Deserialize(byte[] buffer, MaterialLinker instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    public static MaterialLinker Deserialize(Stream stream, MaterialLinker instance) {
      // Creates the list before the loop so the repeated field can Add to it. An existing list and
      // its entries are kept.
      if (instance.materials == null) {
        instance.materials = new List<Guid>();
      }
      while (true) {
        var key = stream.ReadByte();
        if (key == -1) {
            break;
        }
        switch (key) {
          // Tag 18 is field 2 with wire type 2. Each occurrence appends one id, so list order
          // follows stream order and duplicates are kept.
          case 18: {
            instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
            continue;
          }
          // Tag 26 is field 3 with wire type 2. If phase appears more than once, the last one
          // wins.
          case 26: {
            instance.phase = ProtocolParser.ReadString(stream);
            continue;
          }
          default: {
            // Unknown fields are skipped by wire type. Field 0 marks corrupt input and throws.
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

    public static MaterialLinker DeserializeLengthDelimited(Stream stream, MaterialLinker instance) {
      if (instance.materials == null) {
        instance.materials = new List<Guid>();
      }
      // The length prefix plus the current Position gives the absolute offset where this message
      // ends.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        // Decoding ends only exactly at the limit. Passing it means a nested id overran the
        // declared size, so it throws.
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          } else {
            throw new System.InvalidOperationException("Read past max limit");
          }
        }
      int key = stream.ReadByte();
      // A truncated stream inside a bounded message throws instead of returning a partial result
      // silently.
      if (key == -1) {
          throw new System.IO.EndOfStreamException();
      }
        switch (key) {
          case 18: {
            instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
            continue;
          }
          case 26: {
            instance.phase = ProtocolParser.ReadString(stream);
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

    public static MaterialLinker DeserializeLength(Stream stream, int length, MaterialLinker instance) {
      if (instance.materials == null) {
        instance.materials = new List<Guid>();
      }
      // The caller's length is measured from the current position; no prefix is read.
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
          case 18: {
            instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
            continue;
          }
          case 26: {
            instance.phase = ProtocolParser.ReadString(stream);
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
    public static void Serialize(Stream stream, MaterialLinker instance) {
      if (instance.materials != null) {
        // Each id gets its own tag and length prefix, not a packed run. The id is first serialized
        // to a scratch stream to learn its size.
        foreach (var instanceItem in instance.materials) {
          stream.WriteByte(18);
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            Guid.Serialize(ms, instanceItem);
            var size = (uint) ms.Length;
            ProtocolParser.WriteUInt32(stream, size);
            ms.WriteTo(stream);
          }
        }
      }
      {
        // phase is omitted when null, so a reader's phase stays as it was.
        var instanceValue = instance.phase;
        if (instanceValue != null) {
          stream.WriteByte(26);
          ProtocolParser.WriteString(stream, instanceValue);
        }
      }
    }

    public static byte[] SerializeToBytes(MaterialLinker instance)
		{
			// Serializes into a pooled stream and returns a copied array.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
    }

}
