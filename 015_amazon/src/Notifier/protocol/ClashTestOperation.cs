/*
 * Encodes and decodes a two-field message in protocol buffers wire format: a varint code as field
 * 1 and the clashTest string as field 2. Convenience overloads create an instance or wrap a byte
 * array in a MemoryStream, then hand off to one of three readers. Those readers end at the end of
 * the stream, at a varint length prefix, or at a byte count the caller supplies. Serialize
 * produces the bytes the readers expect, and SerializeToBytes returns them as an array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class ClashTestOperation
	{
		/// <summary>
		/// The class keeps code as an int and never uses this enum itself, so a value outside None
		/// through EditMeta passes through unchanged.
		/// </summary>
		public enum Code
		{
			None = 0,
			Add = 1,
			Edit = 2,
			EditMeta = 3,

		}

		public int code { get; set; }

		/// <summary>
		/// Null means the field was absent on read and causes it to be omitted on write.
		/// </summary>
		public string clashTest { get; set; }

		public static ClashTestOperation Deserialize(Stream stream)
		{
			var instance = new ClashTestOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ClashTestOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ClashTestOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ClashTestOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new ClashTestOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ClashTestOperation Deserialize(byte[] buffer)
		{
			var instance = new ClashTestOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Existing property values survive for any field the buffer lacks, so reusing an instance
		/// can mix data from two messages.
		/// </summary>
		public static ClashTestOperation Deserialize(byte[] buffer, ClashTestOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// The end of the stream ends the message, so trailing bytes from another message would be
		/// parsed as part of this one.
		/// </summary>
		public static ClashTestOperation Deserialize(Stream stream, ClashTestOperation instance)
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
						instance.clashTest = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Keys other than 8 and 18 are decoded in full, since a key can span
						// several bytes, and their values are skipped by wire type; a field number
						// of 0 aborts the read.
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

		public static ClashTestOperation DeserializeLengthDelimited(Stream stream, ClashTestOperation instance)
		{
			// The prefix is relative to the position after it. A prefix of 4 read at offset 0
			// leaves Position at 1, so the limit becomes 5.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// An exact match with the limit ends the message; overshooting means a field
				// extended past its declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// Hitting the end of the stream before the limit throws, because the prefix
				// promised more bytes.
				if (keyByte == -1) { throw new System.IO.EndOfStreamException(); }
				switch (keyByte)
				{
					case -1:
						break;
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.clashTest = ProtocolParser.ReadString(stream);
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

		public static ClashTestOperation DeserializeLength(Stream stream, int length, ClashTestOperation instance)
		{
			// The caller supplies the byte count, and it must start at the current position.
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
						instance.clashTest = ProtocolParser.ReadString(stream);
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

		public static void Serialize(Stream stream, ClashTestOperation instance)
		{
			// Code is written unconditionally as key byte 8 and a varint, so a zero code still
			// takes two bytes.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, ((ulong)instance.code));
			// Leaving clashTest null drops field 2 entirely.
			if (instance.clashTest != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, (instance.clashTest));
			}
		}

		public static byte[] SerializeToBytes(ClashTestOperation instance)
		{
			// ToArray runs before the using block disposes the pooled stream, so the result does
			// not depend on that stream.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
