/*
 * Holds a mail request (a numeric code, sender and recipient strings, a raw byte body and two
 * 64-bit ids) and converts it to and from the protocol buffers wire format through the
 * ProtocolParser helpers. There are three readers: one reads until the stream ends, one first
 * reads a varint length prefix, and one is given the length by its caller. The other Deserialize
 * overloads only create an instance or wrap a byte array before calling one of those readers. Each
 * reader overwrites the property whose key it meets, so when a field appears twice the last copy
 * wins.
 */
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System;

namespace Notifier.protocol
{
	public class MailOperation
	{
		public int code { get; set; }
		public string from { get; set; }
		public string to { get; set; }
		public byte[] body { get; set; }
		public long license_id { get; set; }
		public long project_id { get; set; }

		/// <summary>
		/// The code property is a plain int, so numbers not listed here still read and write
		/// unchanged.
		/// </summary>
		public enum Code
		{
			ProjectInvite = 1,
		}

		public static MailOperation Deserialize(Stream stream)
		{
			var instance = new MailOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static MailOperation DeserializeLengthDelimited(Stream stream)
		{
			MailOperation instance = new MailOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MailOperation DeserializeLength(Stream stream, int length)
		{
			MailOperation instance = new MailOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MailOperation Deserialize(byte[] buffer)
		{
			var instance = new MailOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reading into an existing instance keeps every property whose field is absent from the
		/// buffer.
		/// </summary>
		public static MailOperation Deserialize(byte[] buffer, MailOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// The end of the stream marks the end of the message here, so the stream must hold exactly
		/// one message and nothing after it.
		/// </summary>
		public static MailOperation Deserialize(Stream stream, MailOperation instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// A key byte is the field number times 8 plus the wire type: 8 is field 1 as a
				// varint, 18 to 34 are fields 2 to 4 length-delimited, and 40 and 48 are fields 5
				// and 6 as varints.
				switch (keyByte)
				{
					case 8:
						// The varint is read as 64 bits and cut to int, so a negative code written
						// sign-extended comes back as the same value.
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.from = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.to = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.body = ProtocolParser.ReadBytes(stream);
						continue;
					case 40:
						instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.project_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					// Any other key, including one that needs more than a byte, is decoded from
					// this first byte and its value is skipped by wire type. Field 0 is invalid in
					// the wire format, so it means the stream is misaligned.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MailOperation DeserializeLengthDelimited(Stream stream, MailOperation instance)
		{
			// The prefix is read before Position is taken, so the limit counts from just after the
			// prefix: a prefix of 5 read at position 10 leaves Position 11 and a limit of 16.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					// Stopping exactly on the limit ends the message; going past it means the last
					// field ran over the declared length.
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Unlike the unbounded reader, reaching the end of the stream here is an error,
				// because the declared length was not reached.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.from = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.to = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.body = ProtocolParser.ReadBytes(stream);
						continue;
					case 40:
						instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.project_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MailOperation DeserializeLength(Stream stream, int length, MailOperation instance)
		{
			// The caller gives the body length and the stream must already sit on the first key
			// byte; no prefix is read.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.from = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.to = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.body = ProtocolParser.ReadBytes(stream);
						continue;
					case 40:
						instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.project_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// The three varint fields are always written, even when 0, while from, to and body are
		/// left out when null.
		/// </summary>
		public static void Serialize(Stream stream, MailOperation instance)
		{
			stream.WriteByte(8);
			// A negative int widens with sign extension, so a code of -1 becomes 2^64-1 and takes
			// ten varint bytes.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.from != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.from);
			}
			if (instance.to != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, instance.to);
			}
			if (instance.body != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, instance.body);
			}
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.project_id);
		}

		/// <summary>
		/// The array is taken inside the using block, before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(MailOperation instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
#pragma warning disable 1591,1573,0612,3021,8981
