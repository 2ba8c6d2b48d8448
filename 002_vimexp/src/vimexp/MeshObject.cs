/*
 * Converts a placed mesh record to and from protocol-buffer wire bytes. The record holds two ids,
 * a rotation matrix, a double-precision position, a scale vector, a list of component ids and a
 * 64-bit number. Fields 1 to 6 are length-prefixed nested messages and field 7 is a varint. The
 * read entry points feed three loops that differ only in where they stop; each loop ensures the
 * components list exists and fills the given instance. Serialize writes fields in number order,
 * building each nested message in a pooled scratch stream so its length can precede it.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
namespace vimexp
{
	public class MeshObject
	{
    /// <summary>
    /// id, desc_id, position and scale are fields, not properties, because the readers pass them by
    /// ref to decode in place.
    /// </summary>
    public Guid id;
    public Guid desc_id;
    /// <summary>
    /// Unlike the by-ref members, rotation is held as a reference that can be null. Readers create
    /// it on first sight and otherwise decode into the existing object.
    /// </summary>
    public Matrix3x3d rotation { get; set; }
    public vim.Vector3d position;
    public vim.Vector3 scale;
    /// <summary>
    /// Stays null until a deserializer runs, which creates it. Decoding appends to it and never
    /// clears it.
    /// </summary>
    public List<Guid> components;
    /// <summary>
    /// Stored through a cast to and from ulong, so negative values survive a round trip as ten-byte
    /// varints.
    /// </summary>
    public long poscomp_id { get; set; }

    public static MeshObject Deserialize(Stream stream)
		{
			var instance = new MeshObject();
			Deserialize(stream, instance);
			return instance;
		}

    public static MeshObject DeserializeLengthDelimited(Stream stream)
    {
        var instance = new MeshObject();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static MeshObject DeserializeLength(Stream stream, int length)
    {
        var instance = new MeshObject();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static MeshObject Deserialize(byte[] buffer)
		{
			var instance = new MeshObject();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    /// <summary>
    /// Reusing an instance keeps fields the buffer lacks and appends to components.
    /// </summary>
    public static MeshObject Deserialize(byte[] buffer, MeshObject instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Reads until end of stream. An empty stream returns the instance with only the components
    /// list created.
    /// </summary>
    public static MeshObject Deserialize(Stream stream, MeshObject instance) {
      if (instance.components == null) {
        instance.components = new List<Guid>();
      }
      while (true) {
        var key = stream.ReadByte();
        if (key == -1) {
            break;
        }
        switch (key) {
          // Tag 10 is field 1 with wire type 2 (1<<3 | 2); the nested Guid message fills id
          // through the ref.
          case 10: {
            Guid.DeserializeLengthDelimited(stream, ref instance.id);
            continue;
          }
          case 18: {
            Guid.DeserializeLengthDelimited(stream, ref instance.desc_id);
            continue;
          }
          // Tag 26 is field 3. When rotation already exists, the same object is updated in place
          // rather than replaced, so a reused instance keeps its matrix reference.
          case 26: {
            if (instance.rotation == null) {
              instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
            } else {
              Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
            }
            continue;
          }
          // Tag 34 is field 4 (position, double-precision); tag 42 below is field 5 (scale).
          case 34: {
            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
            continue;
          }
          case 42: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
            continue;
          }
          // Tag 50 is field 6. Each occurrence appends one id, in stream order and with duplicates
          // kept.
          case 50: {
            instance.components.Add(Guid.DeserializeLengthDelimited(stream));
            continue;
          }
          // Tag 56 is field 7 with wire type 0. The long cast restores negatives: -2 is written as
          // ulong 18446744073709551614 and reads back as -2.
          case 56: {
            instance.poscomp_id = (long) ProtocolParser.ReadUInt64(stream);
            continue;
          }
          default: {
            // Unknown tags are skipped by wire type. Field 0 is never legal, so it throws.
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

    public static MeshObject DeserializeLengthDelimited(Stream stream, MeshObject instance) {
      if (instance.components == null) {
        instance.components = new List<Guid>();
      }
      // The varint prefix plus the current Position gives the absolute end of this message; the
      // stream must report Position.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        // The loop must stop exactly on the limit. Overrunning it means the content disagreed with
        // the prefix, so it throws.
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          } else {
            throw new System.InvalidOperationException("Read past max limit");
          }
        }
      int key = stream.ReadByte();
      // A stream that ends before the limit is an error in the bounded loops.
      if (key == -1) {
          throw new System.IO.EndOfStreamException();
      }
        switch (key) {
          case 10: {
            Guid.DeserializeLengthDelimited(stream, ref instance.id);
            continue;
          }
          case 18: {
            Guid.DeserializeLengthDelimited(stream, ref instance.desc_id);
            continue;
          }
          case 26: {
            if (instance.rotation == null) {
              instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
            } else {
              Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
            }
            continue;
          }
          case 34: {
            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
            continue;
          }
          case 42: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
            continue;
          }
          case 50: {
            instance.components.Add(Guid.DeserializeLengthDelimited(stream));
            continue;
          }
          case 56: {
            instance.poscomp_id = (long) ProtocolParser.ReadUInt64(stream);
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

    public static MeshObject DeserializeLength(Stream stream, int length, MeshObject instance) {
      if (instance.components == null) {
        instance.components = new List<Guid>();
      }
      // The caller's byte count starts at the current position; no prefix is read.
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
            Guid.DeserializeLengthDelimited(stream, ref instance.id);
            continue;
          }
          case 18: {
            Guid.DeserializeLengthDelimited(stream, ref instance.desc_id);
            continue;
          }
          case 26: {
            if (instance.rotation == null) {
              instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
            } else {
              Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
            }
            continue;
          }
          case 34: {
            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
            continue;
          }
          case 42: {
            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
            continue;
          }
          case 50: {
            instance.components.Add(Guid.DeserializeLengthDelimited(stream));
            continue;
          }
          case 56: {
            instance.poscomp_id = (long) ProtocolParser.ReadUInt64(stream);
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
    public static void Serialize(Stream stream, MeshObject instance) {
      // id and desc_id are always written, default or not. Each is serialized to scratch first so
      // its length can be written before its bytes.
      stream.WriteByte(10);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        Guid.Serialize(ms, instance.id);
        var size = (uint) ms.Length;
        ProtocolParser.WriteUInt32(stream, size);
        ms.WriteTo(stream);
      }
      stream.WriteByte(18);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        Guid.Serialize(ms, instance.desc_id);
        var size = (uint) ms.Length;
        ProtocolParser.WriteUInt32(stream, size);
        ms.WriteTo(stream);
      }
      {
        // rotation is the only nested field that is optional. When it is null nothing is written,
        // and a fresh reader leaves its rotation null.
        var instanceValue = instance.rotation;
        if (instanceValue != null) {
          stream.WriteByte(26);
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            Matrix3x3d.Serialize(ms, instanceValue);
            var size = (uint) ms.Length;
            ProtocolParser.WriteUInt32(stream, size);
            ms.WriteTo(stream);
          }
        }
      }
      // position and scale are always written, using the same scratch-then-copy pattern.
      stream.WriteByte(34);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        vim.Vector3d.Serialize(ms, instance.position);
        var size = (uint) ms.Length;
        ProtocolParser.WriteUInt32(stream, size);
        ms.WriteTo(stream);
      }
      stream.WriteByte(42);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        vim.Vector3.Serialize(ms, instance.scale);
        var size = (uint) ms.Length;
        ProtocolParser.WriteUInt32(stream, size);
        ms.WriteTo(stream);
      }
      // A null list writes nothing. Otherwise each id becomes its own field-6 record with its own
      // length prefix.
      if (instance.components != null) {
        foreach (var instanceItem in instance.components) {
          stream.WriteByte(50);
          using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
            Guid.Serialize(ms, instanceItem);
            var size = (uint) ms.Length;
            ProtocolParser.WriteUInt32(stream, size);
            ms.WriteTo(stream);
          }
        }
      }
      // poscomp_id is always written. A negative value sign-extends to a ulong, which takes ten
      // varint bytes.
      stream.WriteByte(56);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.poscomp_id);
    }

    public static byte[] SerializeToBytes(MeshObject instance)
		{
			// ToArray copies the pooled stream's contents, so the result outlives ms.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
    }

}
