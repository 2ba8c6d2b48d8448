/*
 * Reads and writes one value as a protocol buffers message holding AttribId, an int Type, a long,
 * a double, a string and a byte blob. Serialize always writes AttribId, Type, Long and Double, and
 * writes String and Blob only when they are non-null. The deserializers set whichever fields
 * appear and leave the rest at their defaults. EvvirelIdValuesCollectionDTO calls the
 * length-delimited reader for each nested value, and that reader must stop exactly at the end of
 * its prefix so the outer loop stays in step.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ValueDTO
	{
		public long AttribId { get; set; }

		public int Type { get; set; }

		/// <summary>
		/// Long is written as a varint through a ulong cast, so a negative value takes ten bytes.
		/// </summary>
		public long Long { get; set; }

		/// <summary>
		/// Double uses wire type 1, a fixed eight-byte field, not a varint.
		/// </summary>
		public double Double { get; set; }

		public string String { get; set; }

		/// <summary>
		/// A null Blob is not written; after deserializing it stays null unless field 6 appears.
		/// </summary>
		public byte[] Blob { get; set; }

		public static ValueDTO Deserialize(Stream stream)
		{
			ValueDTO instance = new ValueDTO();
			Deserialize(stream, instance);
			return instance;
		}

		public static ValueDTO DeserializeLengthDelimited(Stream stream)
		{
			ValueDTO instance = new ValueDTO();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ValueDTO DeserializeLength(Stream stream, int length)
		{
			ValueDTO instance = new ValueDTO();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ValueDTO Deserialize(byte[] buffer)
		{
			ValueDTO instance = new ValueDTO();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ValueDTO Deserialize(byte[] buffer, ValueDTO instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// ReadByte returning -1 is the only stop, so the stream must hold exactly one ValueDTO. A
		/// repeated field keeps its last value.
		/// </summary>
		public static ValueDTO Deserialize(Stream stream, ValueDTO instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{

					break;
				}

				switch (keyByte)
				{
					case 8:
						instance.AttribId = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 16:
						// The cast to int keeps only the low 32 bits of the 64-bit varint.
						instance.Type = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 24:
						instance.Long = (long)ProtocolParser.ReadUInt64(stream);
						break;
					// Key 33 is field 4 with wire type 1: 4 shifted left three bits is 32, plus 1.
					case 33:
						instance.Double = ProtocolParser.ReadDouble(stream);
						break;
					case 42:
						instance.String = ProtocolParser.ReadString(stream);
						break;
					case 50:
						instance.Blob = ProtocolParser.ReadBytes(stream);
						break;
					// Unknown or multi-byte keys are decoded and skipped by wire type; field 0 is
					// rejected as an invalid key.
					default:
						{
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
				}
			}
			return instance;
		}

		public static ValueDTO DeserializeLengthDelimited(Stream stream, ValueDTO instance)
		{
			// For example, a one-byte prefix 12 read at position 40 leaves Position at 41 and sets
			// the limit to 53, and the loop ends when Position reaches 53.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Overshooting the limit means a field's payload ran past the declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
					{
						break;
					}
					else
					{
						throw new System.InvalidOperationException("Read past max limit");
					}
				}

				int keyByte = stream.ReadByte();
				// Reaching end of stream inside a declared length is an error here, not a normal
				// end.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.AttribId = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 16:
						instance.Type = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 24:
						instance.Long = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 33:
						instance.Double = ProtocolParser.ReadDouble(stream);
						break;
					case 42:
						instance.String = ProtocolParser.ReadString(stream);
						break;
					case 50:
						instance.Blob = ProtocolParser.ReadBytes(stream);
						break;
					default:
						{
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
				}
			}
			return instance;
		}

		public static ValueDTO DeserializeLength(Stream stream, int length, ValueDTO instance)
		{
			// The caller supplies the length, so no prefix is consumed; the bounds checks are the
			// same as in the length-delimited overload.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
					{
						break;
					}
					else
					{
						throw new System.InvalidOperationException("Read past max limit");
					}
				}

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.AttribId = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 16:
						instance.Type = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 24:
						instance.Long = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 33:
						instance.Double = ProtocolParser.ReadDouble(stream);
						break;
					case 42:
						instance.String = ProtocolParser.ReadString(stream);
						break;
					case 50:
						instance.Blob = ProtocolParser.ReadBytes(stream);
						break;
					default:
						{
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, ValueDTO instance)
		{
			// Because these four fields are always written, an all-default ValueDTO still
			// serializes to 15 bytes: 2 for each of the three zero varints and 9 for the double.
			stream.WriteByte(8);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.AttribId);
			}
			stream.WriteByte(16);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
			}
			stream.WriteByte(24);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.Long);
			}
			stream.WriteByte(33);
			{
				ProtocolParser.WriteDouble(stream, instance.Double);
			}
			// String and Blob are skipped entirely when null, so they read back as null.
			if (instance.String != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteString(stream, instance.String);
			}
			if (instance.Blob != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteBytes(stream, instance.Blob);
			}
		}

		/// <summary>
		/// Produces the bare message; EvvirelIdValuesCollectionDTO writes the length prefix itself
		/// when it nests a value.
		/// </summary>
		public static byte[] SerializeToBytes(ValueDTO instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
