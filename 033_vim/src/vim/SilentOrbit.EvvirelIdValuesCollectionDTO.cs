/*
 * Reads and writes one protocol buffers message with a 64-bit EvvirelId (field 1, varint) and a
 * repeated list of ValueDTO messages (field 2, each length-prefixed). The three deserialize routes
 * share one field switch and differ only in where they stop: at end of stream, at a varint length
 * prefix read first, or at a length the caller passes in. Each nested value is read by
 * ValueDTO.DeserializeLengthDelimited, which consumes its own prefix, so the outer loop resumes at
 * the next key. Serialize writes each ValueDTO to a pooled temporary stream first, so its byte
 * length is known before the prefix is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// One element's attribute values, keyed by EvvirelId, with each value nested as its own
	/// length-prefixed message.
	/// </summary>
	public class EvvirelIdValuesCollectionDTO
	{
		/// <summary>
		/// Written as varint key 8 through a ulong cast and read back through a long cast, so a
		/// negative id round-trips but takes ten bytes on the wire.
		/// </summary>
		public long EvvirelId { get; set; }

		/// <summary>
		/// Every deserialize overload creates this list when it is null and otherwise appends to
		/// it, so reading into a reused instance keeps the earlier items.
		/// </summary>
		public List<ValueDTO> Values { get; set; }

		public static EvvirelIdValuesCollectionDTO Deserialize(Stream stream)
		{
			EvvirelIdValuesCollectionDTO instance = new EvvirelIdValuesCollectionDTO();
			Deserialize(stream, instance);
			return instance;
		}

		public static EvvirelIdValuesCollectionDTO DeserializeLengthDelimited(Stream stream)
		{
			EvvirelIdValuesCollectionDTO instance = new EvvirelIdValuesCollectionDTO();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static EvvirelIdValuesCollectionDTO DeserializeLength(Stream stream, int length)
		{
			EvvirelIdValuesCollectionDTO instance = new EvvirelIdValuesCollectionDTO();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static EvvirelIdValuesCollectionDTO Deserialize(byte[] buffer)
		{
			EvvirelIdValuesCollectionDTO instance = new EvvirelIdValuesCollectionDTO();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static EvvirelIdValuesCollectionDTO Deserialize(byte[] buffer, EvvirelIdValuesCollectionDTO instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// ReadByte returning -1 is the only stop, so the stream must end exactly where this
		/// message ends.
		/// </summary>
		public static EvvirelIdValuesCollectionDTO Deserialize(Stream stream, EvvirelIdValuesCollectionDTO instance)
		{
			if (instance.Values == null)
				instance.Values = new List<ValueDTO>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{

					break;
				}

				switch (keyByte)
				{
					// A key byte is the field number shifted left three bits plus the wire type,
					// so 8 is field 1 as a varint; if the field repeats, the last value wins.
					case 8:
						instance.EvvirelId = (long)ProtocolParser.ReadUInt64(stream);
						break;
					// 18 is field 2 with wire type 2 (length-delimited); each occurrence adds one
					// ValueDTO.
					case 18:
						instance.Values.Add(ValueDTO.DeserializeLengthDelimited(stream));
						break;
					// Any other key, including one whose varint is longer than one byte, is
					// decoded in full and its payload skipped by wire type, so unknown fields are
					// ignored; field number 0 is never valid and ends the read with an exception.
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

		public static EvvirelIdValuesCollectionDTO DeserializeLengthDelimited(Stream stream, EvvirelIdValuesCollectionDTO instance)
		{
			if (instance.Values == null)
				instance.Values = new List<ValueDTO>();
			// The prefix counts the bytes after itself: a one-byte prefix 5 read at position 10
			// leaves Position at 11 and gives limit 16. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit is the normal end; landing past it means a field
				// overran the declared length.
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
				// Within a declared length, running out of bytes is an error, whereas the
				// unbounded overload treats -1 as the normal end.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.EvvirelId = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 18:
						instance.Values.Add(ValueDTO.DeserializeLengthDelimited(stream));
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

		public static EvvirelIdValuesCollectionDTO DeserializeLength(Stream stream, int length, EvvirelIdValuesCollectionDTO instance)
		{
			if (instance.Values == null)
				instance.Values = new List<ValueDTO>();
			// The caller already knows the length, so unlike the length-delimited overload no
			// prefix is consumed.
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
						instance.EvvirelId = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 18:
						instance.Values.Add(ValueDTO.DeserializeLengthDelimited(stream));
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

		public static void Serialize(Stream stream, EvvirelIdValuesCollectionDTO instance)
		{
			// EvvirelId is written even when it is 0, so every serialized message carries field 1.
			stream.WriteByte(8);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.EvvirelId);
			}
			// A null list and an empty list both write no field 2, and both read back as an empty
			// list.
			if (instance.Values != null)
			{
				foreach (var instanceItem in instance.Values)
				{
					stream.WriteByte(18);
					// The value is built in a temporary stream because its length must be written
					// before it; for example, a 7-byte ValueDTO goes out as 18, 7, then those 7
					// bytes.
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ValueDTO.Serialize(ms, instanceItem);
						uint tmpLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						ms.WriteTo(stream);
					}
				}
			}
		}

		/// <summary>
		/// Returns the bare message with no outer length prefix, which matches what
		/// Deserialize(byte[]) expects.
		/// </summary>
		public static byte[] SerializeToBytes(EvvirelIdValuesCollectionDTO instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
