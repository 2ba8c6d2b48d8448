/*
 * Reads and writes a pair of 3D vectors, Abs and Bind, in protocol buffer wire format, as the
 * length-delimited embedded messages of fields 1 and 2. The convenience entry points build a
 * default struct, or wrap a byte array in a MemoryStream, and hand it to one of three by-ref
 * readers. Those readers differ only in where they stop: at end of stream, at a varint length
 * prefix, or at a length the caller gives. Serialize always writes both fields, buffering each
 * vector in a pooled stream so its byte length can be written before its bytes.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using Microsoft.IO;

namespace Evvirel.Clashes
{
	public struct SCenter
	{
		public vim.Vector3d Abs;

		public vim.Vector3d Bind;

		public static SCenter Deserialize(Stream stream)
		{
			SCenter instance = new SCenter();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SCenter DeserializeLengthDelimited(Stream stream)
		{
			SCenter instance = new SCenter();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SCenter DeserializeLength(Stream stream, int length)
		{
			SCenter instance = new SCenter();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SCenter Deserialize(byte[] buffer)
		{
			SCenter instance = new SCenter();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// The ref parameter lets the caller's struct receive the parsed vectors; the return value
		/// is a copy of that struct.
		/// </summary>
		public static SCenter Deserialize(byte[] buffer, ref SCenter instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads fields until ReadByte reports end of stream, so all remaining bytes must belong to
		/// this message. Keys 10 and 18 are fields 1 and 2 with wire type 2; a field seen twice is
		/// read again into the same vector.
		/// </summary>
		public static SCenter Deserialize(Stream stream, ref SCenter instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
						continue;
					case 18:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
						continue;
					default:
					{
						// Any other key, including one longer than a byte, is decoded in full and
						// its value skipped, so unknown fields are tolerated; field 0 cannot occur
						// in valid data and stops parsing.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SCenter DeserializeLengthDelimited(Stream stream, ref SCenter instance)
		{
			// The varint prefix gives the body length, and adding the position after the prefix
			// turns it into an absolute end: a prefix of 6 read ending at position 1 gives a limit
			// of 7. The stream must report Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message; being past it means a nested read
				// ran over the declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
						continue;
					case 18:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SCenter DeserializeLength(Stream stream, int length, ref SCenter instance)
		{
			// Works like the length-delimited reader, except the length comes from the caller
			// instead of a prefix.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
						continue;
					case 18:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SCenter instance)
		{
			stream.WriteByte(10);
			// The vector is serialized into a pooled scratch stream first because its length
			// prefix comes before its bytes and must be known before they are written.
			using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3d.Serialize(memoryStream, instance.Abs);
				uint num = (uint)memoryStream.Length;
				ProtocolParser.WriteUInt32(stream, num);
				memoryStream.WriteTo(stream);
			}
			stream.WriteByte(18);
			using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3d.Serialize(memoryStream, instance.Bind);
				uint num = (uint)memoryStream.Length;
				ProtocolParser.WriteUInt32(stream, num);
				memoryStream.WriteTo(stream);
			}
		}

		/// <summary>
		/// Returns a new array holding the pooled stream's bytes, so the pooled buffer can be
		/// released when the stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SCenter instance)
		{
			using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(memoryStream, instance);
				return memoryStream.ToArray();
			}
		}
	}
}
