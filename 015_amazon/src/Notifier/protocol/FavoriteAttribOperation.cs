/*
 * Converts a favourite-attribute operation to and from protocol buffers wire format: field 1 is
 * the int code, and fields 2 and 3 are the attribs and orders strings. The public entry points
 * create an instance or a MemoryStream and then call one of three loops. Those loops share the
 * same field switch and differ only in how they find the end of the message. Reading sets a
 * property only when its key appears. Writing emits code every time and each string only when it
 * is not null, so a null string reads back as null.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class FavoriteAttribOperation
	{
		/// <summary>
		/// Aliases take the value of the main name, so EDIT, edit and Edit are all 2 and order
		/// equals Reorder at 5; GET_ALL is 0. Because an enum can hold several names for one
		/// number, converting 2 back to a name may give any of the three.
		/// </summary>
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Visibility = 3,
			Delete = 4,
			Reorder = 5,
			// the callers' other spellings of the same codes
			ADD = Add, add = Add, EDIT = Edit, edit = Edit, VISIBILITY = Visibility, visibility = Visibility, DELETE = Delete, delete = Delete, REORDER = Reorder, order = Reorder, GET_ALL = GetAll,
		}

		/// <summary>
		/// Stored as an int rather than as Code, so both the reader and the writer accept any
		/// number.
		/// </summary>
		public int code { get; set; }

		public string attribs { get; set; }

		public string orders { get; set; }

		public static FavoriteAttribOperation Deserialize(Stream stream)
		{
			var instance = new FavoriteAttribOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static FavoriteAttribOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new FavoriteAttribOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static FavoriteAttribOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new FavoriteAttribOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The buffer must contain exactly one message with no length prefix, since parsing
		/// continues to the end of the buffer.
		/// </summary>
		public static FavoriteAttribOperation Deserialize(byte[] buffer)
		{
			var instance = new FavoriteAttribOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static FavoriteAttribOperation Deserialize(byte[] buffer, FavoriteAttribOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Unlimited reader: it ends only when ReadByte yields -1. A key byte of 26 is (3 &lt;&lt;
		/// 3) | 2, meaning field 3 with a length prefix.
		/// </summary>
		public static FavoriteAttribOperation Deserialize(Stream stream, FavoriteAttribOperation instance)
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
						instance.attribs = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Unknown keys are decoded and their payloads skipped, so extra fields do
						// not stop parsing; a field number of 0 means the bytes are out of step
						// and the read is abandoned.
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

		public static FavoriteAttribOperation DeserializeLengthDelimited(Stream stream, FavoriteAttribOperation instance)
		{
			// The end is the prefix value plus the position after the prefix. A message with only
			// code 1 is prefixed 2, covering the bytes 08 01.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping at the exact limit is the normal exit; a position past it means a field
				// value ran over the declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// A premature end of stream throws EndOfStreamException instead of returning a
				// partly filled instance.
				if (keyByte == -1) { throw new System.IO.EndOfStreamException(); }
				switch (keyByte)
				{
					case -1:
						break;
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.attribs = ProtocolParser.ReadString(stream);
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

		public static FavoriteAttribOperation DeserializeLength(Stream stream, int length, FavoriteAttribOperation instance)
		{
			// Unlike the delimited form, no prefix is read here; the length is counted from where
			// the stream already stands.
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
						instance.attribs = ProtocolParser.ReadString(stream);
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

		public static void Serialize(Stream stream, FavoriteAttribOperation instance)
		{
			// Key 8 and the code are always emitted, so code 0 costs two bytes; a negative code
			// widens to a ten-byte varint and is narrowed back by the int cast on read.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, ((ulong)instance.code));
			// Strings are written as a key followed by a length-prefixed value, so an empty string
			// is kept but a null string vanishes.
			if (instance.attribs != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, (instance.attribs));
			}
			if (instance.orders != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, (instance.orders));
			}
		}

		public static byte[] SerializeToBytes(FavoriteAttribOperation instance)
		{
			// A pooled stream is used for the scratch buffer, and its contents are copied out
			// before it is disposed.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
