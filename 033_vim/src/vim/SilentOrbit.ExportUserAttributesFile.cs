/*
 * Reads and writes the top-level protocol buffers message of a user attributes export. It holds
 * header fields (Ident, two version numbers, a document id and UUID, project name and path),
 * followed by repeated AttribDTO and EvvirelIdValuesCollectionDTO entries. As in the nested types,
 * three deserialize overloads share one field switch and differ only in how they decide to stop.
 * Nested entries are read through each type's DeserializeLengthDelimited, and they are written
 * through a pooled temporary stream so their length prefix can come first. Serialize emits fields
 * in field-number order: strings only when non-null, numbers always.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ExportUserAttributesFile
	{
		public string Ident { get; set; }

		/// <summary>
		/// VersionMajor and DocumentId are read as 64-bit varints and cast to int, which keeps only
		/// the low 32 bits; on write a negative int is sign-extended to a ten-byte varint.
		/// </summary>
		public int VersionMajor { get; set; }

		public long VersionMinor { get; set; }

		public int DocumentId { get; set; }

		public string DocumentUuid { get; set; }

		public string ProjectName { get; set; }

		public string ProjectPath { get; set; }

		/// <summary>
		/// Each deserialize overload creates Attribs and Values when they are null and appends to
		/// them otherwise, so an input with neither field still yields empty lists rather than
		/// null.
		/// </summary>
		public List<AttribDTO> Attribs { get; set; }

		public List<EvvirelIdValuesCollectionDTO> Values { get; set; }

		public static ExportUserAttributesFile Deserialize(Stream stream)
		{
			ExportUserAttributesFile instance = new ExportUserAttributesFile();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportUserAttributesFile DeserializeLengthDelimited(Stream stream)
		{
			ExportUserAttributesFile instance = new ExportUserAttributesFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportUserAttributesFile DeserializeLength(Stream stream, int length)
		{
			ExportUserAttributesFile instance = new ExportUserAttributesFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportUserAttributesFile Deserialize(byte[] buffer)
		{
			ExportUserAttributesFile instance = new ExportUserAttributesFile();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportUserAttributesFile Deserialize(byte[] buffer, ExportUserAttributesFile instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// ReadByte returning -1 is the only stop, so the stream must end exactly where this
		/// message ends. A scalar field that appears twice keeps its last value.
		/// </summary>
		public static ExportUserAttributesFile Deserialize(Stream stream, ExportUserAttributesFile instance)
		{
			// The lists are created before the loop so that the repeated-field cases can append
			// without null checks.
			if (instance.Attribs == null)
				instance.Attribs = new List<AttribDTO>();
			if (instance.Values == null)
				instance.Values = new List<EvvirelIdValuesCollectionDTO>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{

					break;
				}

				switch (keyByte)
				{
					// Key bytes 10, 42, 50 and 58 are fields 1, 5, 6 and 7 as length-delimited
					// strings; 16, 24 and 32 are fields 2, 3 and 4 as varints; 66 and 74 are
					// fields 8 and 9 as nested messages.
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 24:
						instance.VersionMinor = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 32:
						instance.DocumentId = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 42:
						instance.DocumentUuid = ProtocolParser.ReadString(stream);
						break;
					case 50:
						instance.ProjectName = ProtocolParser.ReadString(stream);
						break;
					case 58:
						instance.ProjectPath = ProtocolParser.ReadString(stream);
						break;
					case 66:
						// Each nested entry reads its own length prefix and stops exactly at its
						// end, so this loop picks up at the next key.
						instance.Attribs.Add(AttribDTO.DeserializeLengthDelimited(stream));
						break;
					case 74:
						instance.Values.Add(EvvirelIdValuesCollectionDTO.DeserializeLengthDelimited(stream));
						break;
					// Unknown keys, or keys longer than one byte, are decoded and skipped by wire
					// type; field 0 cannot be a valid key, so the read ends with an exception.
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

		public static ExportUserAttributesFile DeserializeLengthDelimited(Stream stream, ExportUserAttributesFile instance)
		{
			if (instance.Attribs == null)
				instance.Attribs = new List<AttribDTO>();
			if (instance.Values == null)
				instance.Values = new List<EvvirelIdValuesCollectionDTO>();
			// The limit is the declared length plus the position after the prefix. For example,
			// the two-byte prefix 0xAC 0x02 (300) read from position 0 gives a limit of 302.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Equal to the limit is the normal end; past it means a nested read consumed more
				// bytes than this message declared.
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
				// Reaching end of stream before the limit means the declared length was longer
				// than the data.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 24:
						instance.VersionMinor = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 32:
						instance.DocumentId = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 42:
						instance.DocumentUuid = ProtocolParser.ReadString(stream);
						break;
					case 50:
						instance.ProjectName = ProtocolParser.ReadString(stream);
						break;
					case 58:
						instance.ProjectPath = ProtocolParser.ReadString(stream);
						break;
					case 66:
						instance.Attribs.Add(AttribDTO.DeserializeLengthDelimited(stream));
						break;
					case 74:
						instance.Values.Add(EvvirelIdValuesCollectionDTO.DeserializeLengthDelimited(stream));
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

		public static ExportUserAttributesFile DeserializeLength(Stream stream, int length, ExportUserAttributesFile instance)
		{
			if (instance.Attribs == null)
				instance.Attribs = new List<AttribDTO>();
			if (instance.Values == null)
				instance.Values = new List<EvvirelIdValuesCollectionDTO>();
			// The caller supplies the length, so no prefix is read; the stopping rules are the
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
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 24:
						instance.VersionMinor = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 32:
						instance.DocumentId = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 42:
						instance.DocumentUuid = ProtocolParser.ReadString(stream);
						break;
					case 50:
						instance.ProjectName = ProtocolParser.ReadString(stream);
						break;
					case 58:
						instance.ProjectPath = ProtocolParser.ReadString(stream);
						break;
					case 66:
						instance.Attribs.Add(AttribDTO.DeserializeLengthDelimited(stream));
						break;
					case 74:
						instance.Values.Add(EvvirelIdValuesCollectionDTO.DeserializeLengthDelimited(stream));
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

		public static void Serialize(Stream stream, ExportUserAttributesFile instance)
		{
			// A null string is omitted and therefore reads back as null.
			if (instance.Ident != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Ident);
			}
			// The three numeric header fields are always written, zeros included.
			stream.WriteByte(16);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			}
			stream.WriteByte(24);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			}
			stream.WriteByte(32);
			{
				ProtocolParser.WriteUInt64(stream, (ulong)instance.DocumentId);
			}
			if (instance.DocumentUuid != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteString(stream, instance.DocumentUuid);
			}
			if (instance.ProjectName != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteString(stream, instance.ProjectName);
			}
			if (instance.ProjectPath != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteString(stream, instance.ProjectPath);
			}
			if (instance.Attribs != null)
			{
				foreach (var instanceItem in instance.Attribs)
				{
					stream.WriteByte(66);
					// Each AttribDTO is serialized to a pooled stream first so its length can be
					// written as the varint prefix before its bytes.
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						AttribDTO.Serialize(ms, instanceItem);
						uint tmpLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						ms.WriteTo(stream);
					}
				}
			}
			// All field 8 entries are written before any field 9 entries; the readers accept the
			// fields in any order.
			if (instance.Values != null)
			{
				foreach (var instanceItem in instance.Values)
				{
					stream.WriteByte(74);
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						EvvirelIdValuesCollectionDTO.Serialize(ms, instanceItem);
						uint tmpLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						ms.WriteTo(stream);
					}
				}
			}
		}

		/// <summary>
		/// Returns the whole message with no outer length prefix, which matches what
		/// Deserialize(byte[]) expects.
		/// </summary>
		public static byte[] SerializeToBytes(ExportUserAttributesFile instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
