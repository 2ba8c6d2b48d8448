/*
 * Carries three scene counts (objects, meshes, faces) and reads and writes them as a protocol
 * buffer message of three varint fields keyed 8, 16 and 24, which are fields 1 to 3. The readers
 * come in the same three forms as the location records in this namespace: to the end of the
 * stream, bounded by a leading varint length, or bounded by a length the caller gives. The writer
 * always emits all three fields.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim
{
	public class SceneStats
	{
		public SceneStats()
		{
		}
		/// <summary>
		/// objects and meshes are read as 32-bit varints, and faces is read and written as a 64-bit
		/// varint.
		/// </summary>
		public uint objects { get; set; }
		public uint meshes { get; set; }
		public System.UInt64 faces { get; set; }

		public static SceneStats Deserialize(Stream stream)
		{
			var instance = new SceneStats();
			Deserialize(stream, instance);
			return instance;
		}

		public static SceneStats DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SceneStats();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SceneStats DeserializeLength(Stream stream, int length)
		{
			var instance = new SceneStats();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SceneStats Deserialize(byte[] buffer)
		{
			var instance = new SceneStats();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneStats Deserialize(byte[] buffer, SceneStats instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// No field is reset before reading, so a reused instance keeps its earlier counts for any
		/// field the stream omits; when a key repeats, the last value wins.
		/// </summary>
		public static SceneStats Deserialize(Stream stream, SceneStats instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// 8 is (1 << 3) | 0, field 1 as a varint; 16 and 24 are fields 2 and 3 built
					// the same way.
					case 8:
						instance.objects = ProtocolParser.ReadUInt32(stream);
						continue;
					case 16:
						instance.meshes = ProtocolParser.ReadUInt32(stream);
						continue;
					case 24:
						instance.faces = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Stops at the offset set by the leading length. Running out of bytes first throws
		/// EndOfStreamException, and reading past the offset throws InvalidOperationException.
		/// </summary>
		public static SceneStats DeserializeLengthDelimited(Stream stream, SceneStats instance)
		{
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte < 0)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 8:
						instance.objects = ProtocolParser.ReadUInt32(stream);
						continue;
					case 16:
						instance.meshes = ProtocolParser.ReadUInt32(stream);
						continue;
					case 24:
						instance.faces = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Same as the length-delimited form, with the caller's length in place of a prefix.
		/// </summary>
		public static SceneStats DeserializeLength(Stream stream, int length, SceneStats instance)
		{
			long end = stream.Position + length;
			while(stream.Position < end)
			{
				int keyByte = stream.ReadByte();
				if (keyByte < 0)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 8:
						instance.objects = ProtocolParser.ReadUInt32(stream);
						continue;
					case 16:
						instance.meshes = ProtocolParser.ReadUInt32(stream);
						continue;
					case 24:
						instance.faces = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != end)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// All three counts are written even when zero, so every message carries three keys; a zero
		/// count costs two bytes, the key plus a one-byte varint.
		/// </summary>
		public static void Serialize(Stream stream, SceneStats instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt32(stream, instance.objects);
			
			stream.WriteByte(16);
			ProtocolParser.WriteUInt32(stream, instance.meshes);
			
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, instance.faces);
		}

		/// <summary>
		/// Returns the message bytes, taken from a pooled stream before that stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SceneStats instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
}
