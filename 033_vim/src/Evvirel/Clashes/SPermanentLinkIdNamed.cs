/*
 * Carries a 64-bit id and an optional name as a two-field protobuf-style message. Serialize always
 * writes the id as field 1 (tag 8, varint). It writes the name as field 2 (tag 18,
 * length-delimited) only when the name is not null, so a null name is read back as null. The
 * Deserialize overloads differ only in where they stop: at the end of the stream, at a
 * caller-given length, or at a leading varint length. Each merges into an existing instance and
 * skips unknown fields.
 */
using global::vim;
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using Stream = System.IO.Stream;

namespace Evvirel.Clashes
{
	public struct SPermanentLinkIdNamed
	{
		/// <summary>
		/// The id is cast between long and ulong on the wire. A negative id therefore takes ten
		/// varint bytes and comes back unchanged.
		/// </summary>
		public long sceneBindUniqueId { get; set; }

		public string Name { get; set; }

		#region Serialization
		public static SPermanentLinkIdNamed Deserialize(Stream stream)
		{
			var instance = new SPermanentLinkIdNamed();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SPermanentLinkIdNamed DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SPermanentLinkIdNamed();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SPermanentLinkIdNamed DeserializeLength(Stream stream, int length)
		{
			var instance = new SPermanentLinkIdNamed();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SPermanentLinkIdNamed Deserialize(byte[] buffer)
		{
			var instance = new SPermanentLinkIdNamed();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SPermanentLinkIdNamed Deserialize(byte[] buffer, ref SPermanentLinkIdNamed instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// This reads until ReadByte returns -1, so the stream must hold only this message. Fields
		/// that are absent keep their previous values, and a repeated Name keeps the last one read.
		/// </summary>
		public static SPermanentLinkIdNamed Deserialize(Stream stream, ref SPermanentLinkIdNamed instance)
		{
			int b;
			while (true)
			{
				b = stream.ReadByte();
				if (b == -1)
					break;

				switch (b)
				{
					case 8:
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Keys that span more than one byte are decoded here. Field 0 throws, and
						// any other unknown field is skipped.
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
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

		public static SPermanentLinkIdNamed DeserializeLengthDelimited(Stream stream, ref SPermanentLinkIdNamed instance)
		{

			// The limit is an absolute stream position: the current Position plus the varint
			// length read before it.
			uint length = ProtocolParser.ReadUInt32(stream);
			var limit = length + stream.Position;

			while (true)
			{
				// Stopping exactly at the limit is normal. Passing it means a field read overran
				// the message.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new System.IO.EndOfStreamException();

				switch (b)
				{
					case 8:
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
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

		public static SPermanentLinkIdNamed DeserializeLength(Stream stream, int length, ref SPermanentLinkIdNamed instance)
		{
			// This is the same as the length-delimited read, except that the caller passes the
			// byte count instead of it being read from the stream.
			var limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new System.IO.EndOfStreamException();

				switch (b)
				{
					case 8:
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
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

		/// <summary>
		/// No length prefix is written. A reader that uses DeserializeLengthDelimited needs the
		/// caller to write one first.
		/// </summary>
		public static void Serialize(Stream stream, SPermanentLinkIdNamed instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);

			if(instance.Name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.Name);
			}
		}

		/// <summary>
		/// This renders into a pooled stream and returns its contents, with no prefix.
		/// </summary>
		public static byte[] SerializeToBytes(SPermanentLinkIdNamed instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
