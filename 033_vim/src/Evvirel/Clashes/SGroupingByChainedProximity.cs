/*
 * Holds two float settings, Distance and MaxChainLength, and converts them to and from protocol
 * buffer fields 1 and 2, both as four-byte fixed-width values. A default struct, with both values
 * 0, is the starting point unless the caller passes an instance to fill. The wrapper overloads
 * route to three reading loops that differ only in where a message ends: end of stream, a varint
 * length prefix, or a caller-supplied length. Serialize always writes both fields, including
 * zeros.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SGroupingByChainedProximity
	{
		public float Distance { get; set; }

		public float MaxChainLength { get; set; }

		public static SGroupingByChainedProximity Deserialize(Stream stream)
		{
			SGroupingByChainedProximity instance = default(SGroupingByChainedProximity);
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SGroupingByChainedProximity DeserializeLengthDelimited(Stream stream)
		{
			SGroupingByChainedProximity instance = default(SGroupingByChainedProximity);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SGroupingByChainedProximity DeserializeLength(Stream stream, int length)
		{
			SGroupingByChainedProximity instance = default(SGroupingByChainedProximity);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SGroupingByChainedProximity Deserialize(byte[] buffer)
		{
			SGroupingByChainedProximity instance = default(SGroupingByChainedProximity);
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Merges into the caller's instance: a field absent from the buffer keeps its prior value.
		/// </summary>
		public static SGroupingByChainedProximity Deserialize(byte[] buffer, ref SGroupingByChainedProximity instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Runs until ReadByte returns -1; a repeated field leaves its last value.
		/// </summary>
		public static SGroupingByChainedProximity Deserialize(Stream stream, ref SGroupingByChainedProximity instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 13 is field 1 with wire type 5 (1 << 3 | 5), a four-byte float; 21 is field
					// 2 with the same wire type (2 << 3 | 5).
					case 13:
						instance.Distance = ProtocolParser.ReadFloat(stream);
						continue;
					case 21:
						instance.MaxChainLength = ProtocolParser.ReadFloat(stream);
						continue;
					default:
						// Other keys, including ones spanning more than one byte, are decoded and
						// their data skipped by wire type, so fields this struct does not know do
						// not break reading.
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

		public static SGroupingByChainedProximity DeserializeLengthDelimited(Stream stream, ref SGroupingByChainedProximity instance)
		{
			// limit is the position after the prefix plus the prefix value; a prefix of 10 read
			// ending at position 4 gives limit 14, and both floats with their keys fill exactly
			// those 10 bytes.
			long len = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + len;
			while (true)
			{
				// Stopping exactly at limit is success; overshooting means a field straddled the
				// declared end, and that is reported as an error.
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
					case 21:
						instance.MaxChainLength = ProtocolParser.ReadFloat(stream);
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

		public static SGroupingByChainedProximity DeserializeLength(Stream stream, int length, ref SGroupingByChainedProximity instance)
		{
			// The caller gives the byte count instead of a prefix; the rest matches the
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
					case 21:
						instance.MaxChainLength = ProtocolParser.ReadFloat(stream);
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

		public static void Serialize(Stream stream, SGroupingByChainedProximity instance)
		{
			// Writes key 13 and four float bytes, then key 21 and its four bytes, ten bytes in
			// all.
			stream.WriteByte((byte)13);
			ProtocolParser.WriteFloat(stream, instance.Distance);
			stream.WriteByte((byte)21);
			ProtocolParser.WriteFloat(stream, instance.MaxChainLength);
		}

		public static byte[] SerializeToBytes(SGroupingByChainedProximity instance)
		{
			// Serializes into a pooled stream, takes the bytes with ToArray, and disposes the
			// stream at the end of the using block.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
