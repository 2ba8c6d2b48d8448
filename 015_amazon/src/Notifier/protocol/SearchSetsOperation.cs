/*
 * Writes and reads a search-sets operation in protocol buffers wire format, made up of an int code
 * in field 1 and the sets string in field 2. The overloads that return a new instance or take a
 * byte array feed one of three parsers. Those parsers end at the end of the stream, at a varint
 * length prefix, or at a given byte count. A parser only assigns the fields it finds. Serialize
 * emits code every time and sets only when it is not null.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class SearchSetsOperation
	{
		/// <summary>
		/// Numbering starts with Add at 0, so an instance whose code was never set or was absent
		/// from the input reads as Add; the class itself does not use this enum.
		/// </summary>
		public enum Code
		{
			Add = 0,
			Edit = 1,
			Remove = 2,


		}

		public int code { get; set; }

		/// <summary>
		/// Null on a fresh instance; it stays null after a read that lacks field 2.
		/// </summary>
		public string sets { get; set; }

		public static SearchSetsOperation Deserialize(Stream stream)
		{
			var instance = new SearchSetsOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static SearchSetsOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SearchSetsOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SearchSetsOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new SearchSetsOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SearchSetsOperation Deserialize(byte[] buffer)
		{
			var instance = new SearchSetsOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Populates the given instance from the buffer; properties the buffer does not mention
		/// keep their prior values.
		/// </summary>
		public static SearchSetsOperation Deserialize(byte[] buffer, SearchSetsOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parsing runs to the end of the stream, with 8 selecting code and 18 selecting sets; a
		/// repeated key replaces the earlier value.
		/// </summary>
		public static SearchSetsOperation Deserialize(Stream stream, SearchSetsOperation instance)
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
						instance.sets = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Unrecognised keys are decoded, possibly spanning several bytes, and
						// their data is skipped; field number 0 signals corrupt input and throws
						// IOException.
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

		public static SearchSetsOperation DeserializeLengthDelimited(Stream stream, SearchSetsOperation instance)
		{
			// The varint prefix plus the position after reading it gives the end offset. For
			// example, code 2 alone is prefixed 2 for the bytes 08 02.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Exactly reaching the limit finishes the message; a position beyond it means a
				// field crossed the boundary, which throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// A stream that ends before the limit is treated as truncated and throws rather
				// than returning partial data.
				if (keyByte == -1) { throw new System.IO.EndOfStreamException(); }
				switch (keyByte)
				{
					case -1:
						break;
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.sets = ProtocolParser.ReadString(stream);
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

		public static SearchSetsOperation DeserializeLength(Stream stream, int length, SearchSetsOperation instance)
		{
			// The caller's length starts at the current position and does not include any prefix.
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
						instance.sets = ProtocolParser.ReadString(stream);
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

		public static void Serialize(Stream stream, SearchSetsOperation instance)
		{
			// The code is always written, so even Add, which is 0, appears as the two bytes 08 00.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, ((ulong)instance.code));
			// Omitting a null sets means a round trip keeps it null, while an empty string
			// round-trips as empty.
			if (instance.sets != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, (instance.sets));
			}
		}

		public static byte[] SerializeToBytes(SearchSetsOperation instance)
		{
			// The bytes are copied out with ToArray while the pooled stream is still open, and it
			// is released when the using block ends.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
