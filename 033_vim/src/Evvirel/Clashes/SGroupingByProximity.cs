/*
 * Holds a single float, Distance, and converts it to and from protocol buffer field 1 as a
 * four-byte fixed value. Every reading overload ends in one of three loops that differ in where
 * the message stops: at the end of the stream, at a varint length prefix, or at a caller-given
 * length. Unknown fields are skipped, field number 0 is rejected, and Serialize always writes the
 * distance, including 0.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SGroupingByProximity
	{
		public float Distance { get; set; }

		public static SGroupingByProximity Deserialize(Stream stream)
		{
			// A default struct starts Distance at 0, which stays if the input has no field 1.
			SGroupingByProximity instance = default(SGroupingByProximity);
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SGroupingByProximity DeserializeLengthDelimited(Stream stream)
		{
			SGroupingByProximity instance = default(SGroupingByProximity);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SGroupingByProximity DeserializeLength(Stream stream, int length)
		{
			SGroupingByProximity instance = default(SGroupingByProximity);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SGroupingByProximity Deserialize(byte[] buffer)
		{
			SGroupingByProximity instance = default(SGroupingByProximity);
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads into the caller's struct; if the buffer has no field 1, its Distance is left
		/// unchanged.
		/// </summary>
		public static SGroupingByProximity Deserialize(byte[] buffer, ref SGroupingByProximity instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SGroupingByProximity Deserialize(Stream stream, ref SGroupingByProximity instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 13 is field 1 with wire type 5 (1 << 3 | 5), followed by four float bytes.
					case 13:
						instance.Distance = ProtocolParser.ReadFloat(stream);
						continue;
					default:
						// Keys for other fields are decoded in full and their data skipped, so
						// extra fields in the input do not stop the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SGroupingByProximity DeserializeLengthDelimited(Stream stream, ref SGroupingByProximity instance)
		{
			// For a message holding only Distance the prefix is 5 (one key byte plus four float
			// bytes), so limit sits five bytes past the current position.
			long len = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + len;
			while (true)
			{
				// Reaching exactly limit ends the message; going beyond it means the last field
				// ran past the declared size, and that throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Reaching end of stream before limit signals truncated input.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.Distance = ProtocolParser.ReadFloat(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SGroupingByProximity DeserializeLength(Stream stream, int length, ref SGroupingByProximity instance)
		{
			// The length comes from the caller rather than from the stream; otherwise this is the
			// length-delimited loop.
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
					case 13:
						instance.Distance = ProtocolParser.ReadFloat(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SGroupingByProximity instance)
		{
			// Always five bytes: key 13, then the float.
			stream.WriteByte((byte)13);
			ProtocolParser.WriteFloat(stream, instance.Distance);
		}

		public static byte[] SerializeToBytes(SGroupingByProximity instance)
		{
			// Serializes into a pooled stream, copies the bytes out with ToArray, and disposes the
			// stream when the using block ends.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
