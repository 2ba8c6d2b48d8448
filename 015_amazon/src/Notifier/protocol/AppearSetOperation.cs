/*
 * Reads and writes one operation message in protocol buffers wire format: an int code as field 1
 * and the strings sets, orders and home as fields 2, 3 and 4. The overloads that return a new
 * object or take a byte array all pass into one of three readers. Those readers differ only in
 * where the message ends: at the end of the stream, after a varint length prefix, or after a
 * length the caller gives. Each reader sets a property only when its field appears, so a reused
 * instance keeps its old values for any field that is missing. Serialize writes the same layout
 * back, and SerializeToBytes wraps it to return a byte array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class AppearSetOperation
	{
		/// <summary>
		/// Each alias has the same number as its main name, so ADD, add and Add all equal 1, and
		/// GET equals GetAll at 0; the class stores code as a plain int and never checks it against
		/// this enum.
		/// </summary>
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Visibility = 3,
			Delete = 4,
			Reorder = 5,
			Home = 6,

			// the callers' other spellings of the same codes
			ADD = Add, add = Add, EDIT = Edit, edit = Edit, VISIBILITY = Visibility, visibility = Visibility, DELETE = Delete, delete = Delete, REORDER = Reorder, order = Reorder, HOME = Home, home = Home, GET = GetAll,
		}

		public int code { get; set; }

		public string sets { get; set; }

		public string orders { get; set; }

		public string home { get; set; }

		public static AppearSetOperation Deserialize(Stream stream)
		{
			var instance = new AppearSetOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static AppearSetOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new AppearSetOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static AppearSetOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new AppearSetOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static AppearSetOperation Deserialize(byte[] buffer)
		{
			var instance = new AppearSetOperation();
			// The whole buffer is read as one message, because the reader below stops only at the
			// end of the stream.
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an instance the caller already has; a field absent from the buffer keeps its
		/// earlier value, and a field that appears twice keeps the last value read.
		/// </summary>
		public static AppearSetOperation Deserialize(byte[] buffer, AppearSetOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Loops until ReadByte returns -1, so the stream must hold this message and nothing after
		/// it. A single byte selects each known field, for example 8 is field 1 as a varint and 18
		/// is field 2 with a length prefix.
		/// </summary>
		public static AppearSetOperation Deserialize(Stream stream, AppearSetOperation instance)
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
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.home = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Any other byte begins the key of an unknown field or a multi-byte key.
						// It is decoded and its value skipped, so unknown fields are ignored
						// rather than rejected. A field number of 0 is never valid.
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

		public static AppearSetOperation DeserializeLengthDelimited(Stream stream, AppearSetOperation instance)
		{
			// The varint prefix gives the length of the body, and adding the position just after
			// the prefix gives the absolute end; a prefix of 6 that leaves Position at 10 gives a
			// limit of 16.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message; being past it means the last
				// field ran across the boundary, which is treated as an error.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// Here running out of bytes before the limit means the data was cut short, whereas
				// in the open-ended reader -1 is the normal end.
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
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.home = ProtocolParser.ReadString(stream);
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

		public static AppearSetOperation DeserializeLength(Stream stream, int length, AppearSetOperation instance)
		{
			// The length counts from the current position, so any length prefix must already have
			// been read by the caller.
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
					case 26:
						instance.orders = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.home = ProtocolParser.ReadString(stream);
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

		public static void Serialize(Stream stream, AppearSetOperation instance)
		{
			// Field 1 is written every time, even when code is 0, so code 2 begins the output with
			// 08 02. A negative code becomes a ten-byte varint, and the int cast on read gives the
			// same value back.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, ((ulong)instance.code));
			// Null strings are left out and read back as null; an empty string is still written,
			// as its key followed by a zero length.
			if (instance.sets != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, (instance.sets));
			}
			if (instance.orders != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, (instance.orders));
			}
			if (instance.home != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteString(stream, (instance.home));
			}
		}

		public static byte[] SerializeToBytes(AppearSetOperation instance)
		{
			// The pooled stream goes back to its pool on dispose, so the bytes are copied out with
			// ToArray inside the using block.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
