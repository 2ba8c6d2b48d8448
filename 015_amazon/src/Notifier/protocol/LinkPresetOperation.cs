/*
 * Serializes and parses a link-preset operation as a protocol buffers message with a varint code
 * in field 1 and the strings presets and orders in fields 2 and 3. Each overload that returns a
 * new instance, or that accepts a byte array, calls one of three readers. Those readers are
 * bounded by the end of the stream, by a varint length prefix, or by a caller-given length. A
 * reader fills only the fields it meets, leaving the others at their current values. Serialize
 * writes code first and then each non-null string, which is the order the readers handle fastest
 * through their single-byte cases.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class LinkPresetOperation
	{
		/// <summary>
		/// Here Delete is 3 and Reorder is 4, so the same names carry different numbers from those
		/// in the sibling operation enums; each alias equals its main name, for example order
		/// equals Reorder at 4.
		/// </summary>
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Delete = 3,
			Reorder = 4,

			// the callers' other spellings of the same codes
			ADD = Add, add = Add, EDIT = Edit, edit = Edit, DELETE = Delete, delete = Delete, REORDER = Reorder, order = Reorder, GET_ALL = GetAll,
		}

		/// <summary>
		/// An int rather than Code, so callers convert between the enum and this value themselves.
		/// </summary>
		public int code { get; set; }

		public string presets { get; set; }

		public string orders { get; set; }

		public static LinkPresetOperation Deserialize(Stream stream)
		{
			var instance = new LinkPresetOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static LinkPresetOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinkPresetOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LinkPresetOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new LinkPresetOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the array in a MemoryStream and reads until its end, so the array must hold a
		/// single unprefixed message.
		/// </summary>
		public static LinkPresetOperation Deserialize(byte[] buffer)
		{
			var instance = new LinkPresetOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPresetOperation Deserialize(byte[] buffer, LinkPresetOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Single-byte keys cover the three known fields: 8 for code, 18 for presets and 26 for
		/// orders. A repeated key overwrites the earlier value.
		/// </summary>
		public static LinkPresetOperation Deserialize(Stream stream, LinkPresetOperation instance)
		{
			while (true)
			{
				var b = stream.ReadByte();
				switch (b)
				{
					case -1:
						break;
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.presets = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					default:
						// For any other byte the full key, possibly several bytes long, is decoded
						// and its value skipped by wire type; field 0 is rejected because no valid
						// field uses it.
						var key = ProtocolParser.ReadKey((byte)b, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
				break;
			}
			return instance;
		}

		public static LinkPresetOperation DeserializeLengthDelimited(Stream stream, LinkPresetOperation instance)
		{
			// The length prefix is added to the position after it to get an absolute end offset.
			// For example, a prefix of 10 with Position then at 3 gives a limit of 13.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// The loop ends cleanly only on exactly reaching the limit; going past it means a
				// field did not fit the declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// Because the limit has not been reached, an end of stream here means the data is
				// truncated.
				if (keyByte == -1) { throw new System.IO.EndOfStreamException(); }
				switch (keyByte)
				{
					case -1:
						break;
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.presets = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
				break;
			}
			return instance;
		}

		public static LinkPresetOperation DeserializeLength(Stream stream, int length, LinkPresetOperation instance)
		{
			// The length is measured from the current position; any prefix must have been consumed
			// beforehand.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				if (keyByte == -1) { throw new System.IO.EndOfStreamException(); }
				switch (keyByte)
				{
					case -1:
						break;
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.presets = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
				break;
			}
			return instance;
		}

		public static void Serialize(Stream stream, LinkPresetOperation instance)
		{
			// The code field is always present in the output, so a reader always sees code even
			// when it is 0.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, ((ulong)instance.code));
			// A null presets or orders is skipped; on read it stays null, or keeps a reused
			// instance's old value.
			if (instance.presets != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, (instance.presets));
			}
			if (instance.orders != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, (instance.orders));
			}
		}

		public static byte[] SerializeToBytes(LinkPresetOperation instance)
		{
			// The result is copied from the pooled stream before disposal, which returns the
			// stream to its pool.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
