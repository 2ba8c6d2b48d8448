/*
 * Holds one int, Select, and converts it to and from protocol buffer field 1, a varint. The nested
 * SelectionEnum names the values 0 to 3, but Select is stored and encoded as a plain int, so any
 * int round-trips unchanged. The reading overloads end in one of three loops that stop at end of
 * stream, at a varint length prefix, or at a caller-given length. Serialize always writes field 1,
 * even for 0.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SGroupingBySelection
	{

		/// <summary>
		/// Gives names to Select values 0 to 3; nothing here converts between the enum and Select.
		/// </summary>
		public enum SelectionEnum
		{
			ElementA = 0,
			ElementB = 1,
			GeometryA = 2,
			GeometryB = 3
		}

		public int Select { get; set; }

		public static SGroupingBySelection Deserialize(Stream stream)
		{
			// The default leaves Select at 0, the value named ElementA.
			SGroupingBySelection instance = default(SGroupingBySelection);
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SGroupingBySelection DeserializeLengthDelimited(Stream stream)
		{
			SGroupingBySelection instance = default(SGroupingBySelection);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SGroupingBySelection DeserializeLength(Stream stream, int length)
		{
			SGroupingBySelection instance = default(SGroupingBySelection);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SGroupingBySelection Deserialize(byte[] buffer)
		{
			SGroupingBySelection instance = default(SGroupingBySelection);
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Merges into the caller's struct: without field 1 in the buffer, the existing Select is
		/// kept.
		/// </summary>
		public static SGroupingBySelection Deserialize(byte[] buffer, ref SGroupingBySelection instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SGroupingBySelection Deserialize(Stream stream, ref SGroupingBySelection instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key byte 8 is field 1 with wire type 0; the varint is read as 64 bits and
					// cast to int, so 3 reads back as 3, and -1, written as all-ones 64 bits,
					// reads back as -1.
					case 8:
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Any other key is decoded and its data skipped; a key with field number 0
						// throws, because that cannot occur in valid input.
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

		public static SGroupingBySelection DeserializeLengthDelimited(Stream stream, ref SGroupingBySelection instance)
		{
			// limit is the position after the prefix plus the prefix value; a message with Select
			// 3 is two bytes, key 8 and value 3, so the prefix is 2.
			long len = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + len;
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
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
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

		public static SGroupingBySelection DeserializeLength(Stream stream, int length, ref SGroupingBySelection instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				// Exactly at limit is a normal end; past it, a field overran the declared size and
				// the loop throws.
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
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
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

		public static void Serialize(Stream stream, SGroupingBySelection instance)
		{
			stream.WriteByte((byte)8);
			// The int is widened to ulong, so a negative value takes ten varint bytes, while 0 to
			// 127 take one.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Select);
		}

		public static byte[] SerializeToBytes(SGroupingBySelection instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
