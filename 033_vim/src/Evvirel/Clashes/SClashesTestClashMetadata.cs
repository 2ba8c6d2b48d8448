/*
 * Holds seven boolean flags and encodes them as protocol buffer fields 1 through 7, each a varint.
 * The overloads that take no instance create a default struct, where every flag is false, and hand
 * it by reference to one of three reading loops: read to end of stream, read a length prefix and
 * then that many bytes, or read a caller-given length. The byte-array overloads wrap the buffer in
 * a MemoryStream and use the read-to-end loop. Serialize writes all seven fields every time, so
 * false values are written rather than left out.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SClashesTestClashMetadata
	{
		public bool IsLevel { get; set; }

		public bool IsRoom { get; set; }

		public bool IsZone { get; set; }

		public bool IsArea { get; set; }

		public bool IsSpace { get; set; }

		public bool IsGrid { get; set; }

		public bool CollectAll { get; set; }

		public static SClashesTestClashMetadata Deserialize(Stream stream)
		{
			// Starting from default means any flag absent from the input stays false.
			SClashesTestClashMetadata instance = default(SClashesTestClashMetadata);
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SClashesTestClashMetadata DeserializeLengthDelimited(Stream stream)
		{
			SClashesTestClashMetadata instance = default(SClashesTestClashMetadata);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SClashesTestClashMetadata DeserializeLength(Stream stream, int length)
		{
			SClashesTestClashMetadata instance = default(SClashesTestClashMetadata);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SClashesTestClashMetadata Deserialize(byte[] buffer)
		{
			SClashesTestClashMetadata instance = default(SClashesTestClashMetadata);
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads into the caller's instance, so flags not present in the buffer keep their earlier
		/// values instead of resetting to false; the same struct is also returned.
		/// </summary>
		public static SClashesTestClashMetadata Deserialize(byte[] buffer, ref SClashesTestClashMetadata instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Stops only when ReadByte reports end of stream, so the whole remaining stream is taken
		/// as one message; if a field repeats, the later value overwrites the earlier one.
		/// </summary>
		public static SClashesTestClashMetadata Deserialize(Stream stream, ref SClashesTestClashMetadata instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Each case byte is a whole one-byte protocol buffer key, the field number
					// shifted left three bits with wire type 0 (varint): 8 is field 1, 16 is field
					// 2, and so on up to 56 for field 7.
					case 8:
						instance.IsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsRoom = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsZone = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.IsArea = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.IsSpace = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsGrid = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.CollectAll = ProtocolParser.ReadBool(stream);
						continue;
					default:
						// Any other byte starts a key that ReadKey decodes, possibly reading more
						// key bytes, so unknown fields and multi-byte keys are skipped over rather
						// than rejected.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								// Field number 0 is not valid in the format, so a zero here means
								// the stream is misaligned or corrupt.
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SClashesTestClashMetadata DeserializeLengthDelimited(Stream stream, ref SClashesTestClashMetadata instance)
		{
			// The length prefix is a varint counting bytes from the position right after it; limit
			// is computed from stream.Position, so the stream must be able to report its position.
			long len = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + len;
			while (true)
			{
				// Landing exactly on limit ends the message; passing it means the last field's
				// data ran beyond the declared length, which is treated as an error rather than a
				// silent stop.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Unlike the read-to-end loop, running out of stream before reaching limit means
				// truncated input and throws.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.IsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsRoom = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsZone = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.IsArea = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.IsSpace = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsGrid = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.CollectAll = ProtocolParser.ReadBool(stream);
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

		/// <summary>
		/// Same bounded loop as the length-delimited form, but the caller supplies the byte count;
		/// for example, position 10 and length 14 give limit 24.
		/// </summary>
		public static SClashesTestClashMetadata DeserializeLength(Stream stream, int length, ref SClashesTestClashMetadata instance)
		{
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
						instance.IsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsRoom = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsZone = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.IsArea = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.IsSpace = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsGrid = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.CollectAll = ProtocolParser.ReadBool(stream);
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

		public static void Serialize(Stream stream, SClashesTestClashMetadata instance)
		{
			// Writes key 8 and then the bool; the pairs follow field order 1 to 7, two bytes per
			// flag, fourteen in all.
			stream.WriteByte(8);
			ProtocolParser.WriteBool(stream, instance.IsLevel);
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.IsRoom);
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.IsZone);
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsArea);
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.IsSpace);
			stream.WriteByte(48);
			ProtocolParser.WriteBool(stream, instance.IsGrid);
			stream.WriteByte(56);
			ProtocolParser.WriteBool(stream, instance.CollectAll);
		}

		public static byte[] SerializeToBytes(SClashesTestClashMetadata instance)
		{
			// The pooled stream from the shared manager is disposed at the end of the using block,
			// after ToArray has produced the returned bytes.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
