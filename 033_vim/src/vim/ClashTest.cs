/*
 * Reads and writes a three-field record (two strings and a float) in the protocol buffers wire
 * format using the SilentOrbit ProtocolParser helpers. Every public Deserialize entry point either
 * creates a new instance or fills a given one, then runs one of three read loops. The loops differ
 * only in where the message ends: at end of stream, after a varint length prefix, or after a
 * caller-supplied length. Serialize writes fields in field-number order, and SerializeToBytes
 * wraps it with a pooled memory stream.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

//Created from: ClashTest.proto
namespace vim
{
	public class ClashTest
	{
		public string name { get; set; }

		public float tolerance { get; set; }

		public string guid { get; set; }

		public static ClashTest Deserialize(System.IO.Stream stream)
		{
			ClashTest instance = new ClashTest();
			Deserialize(stream, instance);
			return instance;
		}

		public static ClashTest DeserializeLengthDelimited(System.IO.Stream stream)
		{
			ClashTest instance = new ClashTest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ClashTest DeserializeLength(System.IO.Stream stream, int length)
		{
			ClashTest instance = new ClashTest();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ClashTest Deserialize(byte[] buffer)
		{
			ClashTest instance = new ClashTest();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance, so any field that is missing from the buffer keeps the value
		/// it had before the call.
		/// </summary>
		public static ClashTest Deserialize(byte[] buffer, ClashTest instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ClashTest Deserialize(Stream stream, ClashTest instance)
		{
			// The message carries no length here, so the loop consumes the stream up to its end
			// and stops there without error.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
				
					// Key byte 10 is (1 << 3) | 2: field 1 with wire type 2, a length-prefixed
					// UTF-8 string.
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
				
					// Key byte 21 is (2 << 3) | 5: field 2 with wire type 5, a fixed 4-byte float.
					case 21:
						instance.tolerance = ProtocolParser.ReadFloat(stream);
						continue;
				
					case 26:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
				
					// Any other byte is treated as the first byte of a key that may be a
					// multi-byte varint. ReadKey decodes the full key, and unknown fields are
					// skipped according to their wire type.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is never valid in the wire format, so a zero field
							// means the data is corrupt or misaligned.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
			return instance;

		}

		public static ClashTest DeserializeLengthDelimited(Stream stream, ClashTest instance)
		{
			// The varint prefix becomes an absolute end position. For example, a prefix of 12 that
			// finishes at position 5 gives a limit of 17. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message. Landing past it means a field ran
				// over the declared boundary.
				if(stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				// End of stream before the limit is reached is an error here, unlike in the
				// unbounded loop.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
				
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
				
					case 21:
						instance.tolerance = ProtocolParser.ReadFloat(stream);
						continue;
				
					case 26:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
			return instance;

		}

		public static ClashTest DeserializeLength(Stream stream, int length, ClashTest instance)
		{
			// Same bounded loop as the length-delimited form, but the length comes from the caller
			// instead of a prefix in the stream.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
				
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
				
					case 21:
						instance.tolerance = ProtocolParser.ReadFloat(stream);
						continue;
				
					case 26:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
			return instance;

		}
		public static void Serialize(Stream stream, ClashTest instance)
		{
			// A null string is left out entirely. Tolerance is always written, even when it is 0.
			if(instance.name != null)
			{
				stream.WriteByte((byte)10);
				ProtocolParser.WriteString(stream, instance.name);
			}
			stream.WriteByte((byte)21);
			ProtocolParser.WriteFloat(stream, instance.tolerance);
			if(instance.guid != null)
			{
				stream.WriteByte((byte)26);
				ProtocolParser.WriteString(stream, instance.guid);
			}

		}

		public static byte[] SerializeToBytes(ClashTest instance)
		{
			// The pooled stream is returned when disposed, so ToArray copies the bytes out before
			// that happens.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
