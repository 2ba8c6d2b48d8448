/*
 * Reads and writes a two-field message: a string and a version number stored as a varint-encoded
 * enum. Each Deserialize entry point either creates an instance or fills a given one, then runs
 * one of three read loops. The loops end at end of stream, after a varint length prefix, or after
 * a caller-given length. Before reading, each loop resets the version to its first enum value, so
 * an absent version field reads as that value. Serialize always writes the version and writes the
 * string only when it is non-null.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

//Created from: SMarkerCloudSync.proto
namespace vim
{
	public class SMarkerCloudSync
	{

		/// <summary>
		/// With default C# numbering, Init is 0 and Ver45 is 1, and these are the numbers that go
		/// on the wire.
		/// </summary>
		public enum Version
		{
			Init,
			Ver45
		}

		public string synchronized { get; set; }

		public vim.SMarkerCloudSync.Version version { get; set; }

		public static SMarkerCloudSync Deserialize(System.IO.Stream stream)
		{
			SMarkerCloudSync instance = new SMarkerCloudSync();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerCloudSync DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SMarkerCloudSync instance = new SMarkerCloudSync();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerCloudSync DeserializeLength(System.IO.Stream stream, int length)
		{
			SMarkerCloudSync instance = new SMarkerCloudSync();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerCloudSync Deserialize(byte[] buffer)
		{
			SMarkerCloudSync instance = new SMarkerCloudSync();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCloudSync Deserialize(byte[] buffer, SMarkerCloudSync instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCloudSync Deserialize(Stream stream, SMarkerCloudSync instance)
		{
			// The reset happens before reading, so a missing version field yields Init even on a
			// reused instance. The string field, by contrast, keeps its previous value when it is
			// absent.
			instance.version = vim.SMarkerCloudSync.Version.Init;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
				
					// Key byte 10 is field 1 with wire type 2, a length-prefixed string.
					case 10:
						instance.synchronized = ProtocolParser.ReadString(stream);
						continue;
				
					// Key byte 16 is (2 << 3) | 0: field 2 with wire type 0, a varint.
					case 16:
						// The 64-bit varint is cast straight to the enum, so a number with no
						// named member is stored as that raw value without error.
						instance.version = (vim.SMarkerCloudSync.Version)ProtocolParser.ReadUInt64(stream);
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								// Field number 0 cannot occur in valid data, so reading it means
								// the stream is misaligned or corrupt.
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

		public static SMarkerCloudSync DeserializeLengthDelimited(Stream stream, SMarkerCloudSync instance)
		{
			instance.version = vim.SMarkerCloudSync.Version.Init;
			// The length prefix is turned into an absolute end position. For example, a prefix of
			// 4 read up to position 10 gives a limit of 14.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Reaching the limit exactly ends the message. Overshooting it means a field
				// crossed the boundary.
				if(stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				// Running out of data before the limit is an error, because the prefix promised
				// more bytes.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
				
					case 10:
						instance.synchronized = ProtocolParser.ReadString(stream);
						continue;
				
					case 16:
						instance.version = (vim.SMarkerCloudSync.Version)ProtocolParser.ReadUInt64(stream);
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

		public static SMarkerCloudSync DeserializeLength(Stream stream, int length, SMarkerCloudSync instance)
		{
			instance.version = vim.SMarkerCloudSync.Version.Init;
			// This bounded read takes its length from the caller and relies on stream Position, as
			// the prefixed form does.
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
						instance.synchronized = ProtocolParser.ReadString(stream);
						continue;
				
					case 16:
						instance.version = (vim.SMarkerCloudSync.Version)ProtocolParser.ReadUInt64(stream);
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
		public static void Serialize(Stream stream, SMarkerCloudSync instance)
		{
			// A null string is left out and reads back as null.
			if(instance.synchronized != null)
			{
				stream.WriteByte((byte)10);
				ProtocolParser.WriteString(stream, instance.synchronized);
			}
			// Version is always written, even Init, which goes out as the single varint byte 0.
			stream.WriteByte((byte)16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.version);

		}

		public static byte[] SerializeToBytes(SMarkerCloudSync instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
