/*
 * Encodes and decodes a five-field sync request in the Protocol Buffers wire format. The overloads
 * that take only a stream or buffer create a new instance and pass it to one of three readers. One
 * reads to end of stream, one to a length prefix taken from the stream, and one to a length the
 * caller gives. Each reader copies matching fields into the instance and skips unknown ones.
 * Serialize writes the fields back out, and SerializeToBytes wraps it in a pooled memory stream.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class SyncArgs
	{


		public string bucket { get; set; }


		public string folder { get; set; }


		public string shared_location_path { get; set; }


		public int revision { get; set; }


		public bool commit { get; set; }


		public static SyncArgs Deserialize(Stream stream)
		{
			var instance = new SyncArgs();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SyncArgs DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SyncArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		
		public static SyncArgs DeserializeLength(Stream stream, int length)
		{
			var instance = new SyncArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SyncArgs Deserialize(byte[] buffer)
		{
			var instance = new SyncArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SyncArgs Deserialize(byte[] buffer, SyncArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1, so the stream must hold only this message; any field
		/// missing from the input keeps whatever value the passed instance already had.
		/// </summary>
		public static SyncArgs Deserialize(Stream stream, SyncArgs instance)
		{
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Each case byte is a whole key, the field number shifted left three bits plus
					// the wire type: 10 is field 1 with type 2 (length-delimited), 32 is field 4
					// with type 0 (varint).
					case 10:
						instance.bucket = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.commit = ProtocolParser.ReadBool(stream);
						continue;
				}

				// Any other byte starts a key that is decoded in full, so multi-byte keys and
				// unknown fields are skipped by their wire type rather than breaking the loop.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		public static SyncArgs DeserializeLengthDelimited(Stream stream, SyncArgs instance)
		{
			// The length prefix is read before Position is sampled, so the limit counts from the
			// first byte after the prefix; a prefix of 12 whose read ends at position 3 gives a
			// limit of 15.
			long limit = ProtocolParser.ReadUInt32(stream) +stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends normally; overshooting means a field ran past
				// the declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.bucket = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.commit = ProtocolParser.ReadBool(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}
		
		public static SyncArgs DeserializeLength(Stream stream, int length, SyncArgs instance)
		{
			// Here the length comes from the caller and no prefix is consumed.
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
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.bucket = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.commit = ProtocolParser.ReadBool(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		public static void Serialize(Stream stream, SyncArgs instance)
		{
			if (instance.bucket != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.bucket);
			}
			if (instance.folder != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.folder);
			}
			if (instance.shared_location_path != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, instance.shared_location_path);
			}
			// Strings are written only when non-null, but revision and commit are written every
			// time, even as 0 and false.
			stream.WriteByte(32);
			// A negative revision becomes a ten-byte varint; the (int) cast in the readers
			// truncates it back, so -1 round-trips as -1.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.revision);
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.commit);
		}
		
		public static byte[] SerializeToBytes(SyncArgs instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray runs inside the using block, before the pooled stream is disposed.
				return ms.ToArray();
			}
		}

	}
	
}
