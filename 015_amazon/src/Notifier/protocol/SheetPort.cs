/*
 * Pairs a sheet id string with a port id string and converts them to and from the protocol buffers
 * wire format. Three readers do the decoding: one reads to the end of the stream, one reads after
 * a varint length prefix, and one reads over a length the caller gives. The other Deserialize
 * overloads only create an instance or wrap a byte array before calling those readers. Both fields
 * are optional: Serialize skips a null one, and a reader leaves a field missing from its input at
 * its earlier value.
 */
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System;

namespace Notifier.protocol
{
	/// <summary>
	/// A fresh instance has both ids null, and so does the result of reading an empty buffer,
	/// because the first ReadByte already returns -1.
	/// </summary>
	public class SheetPort
	{
		public string SheetId { get; set; }
		public string PortId { get; set; }
		public static SheetPort Deserialize(Stream stream)
		{
			var instance = new SheetPort();
			Deserialize(stream, instance);
			return instance;
		}

		public static SheetPort DeserializeLengthDelimited(Stream stream)
		{
			SheetPort instance = new SheetPort();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SheetPort DeserializeLength(Stream stream, int length)
		{
			SheetPort instance = new SheetPort();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SheetPort Deserialize(byte[] buffer)
		{
			var instance = new SheetPort();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SheetPort Deserialize(byte[] buffer, SheetPort instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// The end of the stream ends the record, so the stream must hold this record alone.
		/// </summary>
		public static SheetPort Deserialize(Stream stream, SheetPort instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key 10 is field 1 and key 18 is field 2, each a field number times 8 plus wire
				// type 2 (length-delimited string); this message has no varint fields.
				switch (keyByte)
				{
					case 10:
						instance.SheetId = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.PortId = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Other keys are decoded from this first byte, rejected when they name
						// field 0, and otherwise skipped by wire type.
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

		public static SheetPort DeserializeLengthDelimited(Stream stream, SheetPort instance)
		{
			// The limit is taken after the prefix is consumed: a prefix of 20 read at position 0
			// leaves Position 1 and a limit of 21.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					// Stopping exactly on the limit ends the record; going past it means a string
					// ran over the declared length.
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Reaching the end of the stream before the limit means the record is truncated.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.SheetId = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.PortId = ProtocolParser.ReadString(stream);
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

		public static SheetPort DeserializeLength(Stream stream, int length, SheetPort instance)
		{
			// The caller gives the body length; no prefix is read, and the stream must support
			// Position.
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
					case 10:
						instance.SheetId = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.PortId = ProtocolParser.ReadString(stream);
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
		/// When both ids are null nothing is written, and those zero bytes read back as an instance
		/// with two nulls.
		/// </summary>
		public static void Serialize(Stream stream, SheetPort instance)
		{
			if (instance.SheetId != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.SheetId);
			}
			if (instance.PortId != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.PortId);
			}
		}

		public static byte[] SerializeToBytes(SheetPort instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// The array is taken before the pooled stream is disposed.
				return ms.ToArray();
			}
		}
	}

}
#pragma warning disable 1591,1573,0612,3021,8981
