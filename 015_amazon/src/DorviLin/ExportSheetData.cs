/*
 * Holds one row of sheet data, made of a line number, a timestamp and ten strings, and converts it
 * to and from the protocol buffers wire format through SilentOrbit's ProtocolParser. The public
 * Deserialize overloads create an instance or take one, then pass it to one of three stream
 * readers. Those readers share the same field switch and differ only in how they stop: at end of
 * stream, after a varint length prefix, or after a byte count the caller gives. Serialize writes
 * fields 1 to 12 in order and always includes the line number and the timestamp.
 * ExportSheetsDataPack embeds each row by pairing Serialize with DeserializeLengthDelimited.
 */
using System;
using System.IO;

namespace DorviLin
{
	public class ExportSheetData
	{
		/// <summary>
		/// Stored on the wire as a varint of the sign-extended value; the cast in Serialize and the
		/// matching cast in the readers make negative numbers round-trip.
		/// </summary>
		public int LineNumber { get; set; }
		public string SheetNumber { get; set; }
		public string SheetName { get; set; }
		public string CDE { get; set; }
		/// <summary>
		/// Only the raw Ticks round-trip, so DateTimeKind is lost: a value read back always has
		/// Kind Unspecified.
		/// </summary>
		public DateTime LastSync { get; set; }
		public string Author { get; set; }
		public string Revision { get; set; }
		public string SourceFileName { get; set; }
		public string InternalId { get; set; }
		public string TotalIssues { get; set; }
		public string Tags { get; set; }
		public string Hierarchy { get; set; }

		/// <summary>
		/// Deserialize the instance from a stream (Binary format).
		/// </summary>
		public static ExportSheetData Deserialize(Stream stream)
		{
			ExportSheetData instance = new ExportSheetData();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportSheetData DeserializeLengthDelimited(Stream stream)
		{
			ExportSheetData instance = new ExportSheetData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportSheetData DeserializeLength(Stream stream, int length)
		{
			ExportSheetData instance = new ExportSheetData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole buffer is read as one unprefixed message, and reading stops at the buffer's
		/// end.
		/// </summary>
		public static ExportSheetData Deserialize(byte[] buffer)
		{
			ExportSheetData instance = new ExportSheetData();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		///<summary>
		///Deserialize a instance from a stream (Binary format) into a existing instance.
		///</summary>
		public static ExportSheetData Deserialize(byte[] buffer, ExportSheetData instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// This reader initialises nothing, so fields missing from the stream keep whatever the
		/// passed instance already held.
		/// </summary>
		public static ExportSheetData Deserialize(Stream stream, ExportSheetData instance)
		{
			while (true)
			{
				// End of stream ends the message normally here.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}

				switch (keyByte)
				{
					// 8 is field 1 with wire type 0 (varint). The int cast keeps the low 32 bits,
					// which undoes the sign extension in Serialize: -1 goes out as
					// 0xFFFFFFFFFFFFFFFF and comes back as -1.
					case 8:
						instance.LineNumber = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Keys 18, 26, 34 and 50 through 98 are fields 2, 3, 4 and 6 to 12, each with
					// wire type 2 and read as a string. A repeated field overwrites, so the last
					// value wins.
					case 18:
						instance.SheetNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.SheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.CDE = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 40:
						// 40 is field 5 as a varint, read as DateTime ticks. A value above
						// DateTime.MaxValue.Ticks makes the DateTime constructor throw
						// ArgumentOutOfRangeException.
						instance.LastSync = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 50:
						instance.Author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.Revision = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.SourceFileName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 74:
						instance.InternalId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 82:
						instance.TotalIssues = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 90:
						instance.Tags = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 98:
						instance.Hierarchy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// Unknown keys, including multi-byte ones, are completed by ReadKey and
						// then skipped. Field number 0 cannot be valid, so it throws.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0u)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ExportSheetData DeserializeLengthDelimited(Stream stream, ExportSheetData instance)
		{
			// The body length comes first. Adding the position after the prefix gives the absolute
			// end. Example: a prefix of 40 read at position 10 leaves the position at 11, so the
			// end is 51.
			long num = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (true)
			{
				// Stopping exactly at the end is required. Overshooting means a string or varint
				// crossed the boundary, so it throws. The stream must support reading Position.
				if (stream.Position >= num)
				{
					if (stream.Position == num)
						break;
					throw new InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// End of stream before the declared end means the message was cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.LineNumber = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.SheetNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.SheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.CDE = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.LastSync = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 50:
						instance.Author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.Revision = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.SourceFileName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 74:
						instance.InternalId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 82:
						instance.TotalIssues = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 90:
						instance.Tags = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 98:
						instance.Hierarchy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0u)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ExportSheetData DeserializeLength(Stream stream, int length, ExportSheetData instance)
		{
			// The caller has already consumed any prefix and gives the body size directly. A
			// length of 0 returns at once.
			long num = stream.Position + (long)length;
			while (true)
			{
				if (stream.Position >= num)
				{
					if (stream.Position == num)
						break;
					throw new InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.LineNumber = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.SheetNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.SheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.CDE = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.LastSync = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 50:
						instance.Author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.Revision = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.SourceFileName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 74:
						instance.InternalId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 82:
						instance.TotalIssues = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 90:
						instance.Tags = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 98:
						instance.Hierarchy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0u)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, ExportSheetData instance)
		{
			// LineNumber has no presence check, so it is always written, even when it is 0.
			stream.WriteByte(8);
			// In an unchecked context a negative int sign-extends to a large ulong, so -1 takes a
			// 10-byte varint.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.LineNumber);
			// A null string writes nothing and reads back as null. An empty string is written and
			// reads back as empty.
			if (instance.SheetNumber != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.SheetNumber);
			}
			if (instance.SheetName != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.SheetName);
			}
			if (instance.CDE != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.CDE);
			}
			// LastSync is also always written. A default DateTime writes 0 ticks.
			stream.WriteByte(40);
			// Ticks are never negative for a valid DateTime, so the cast to ulong loses nothing.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.LastSync.Ticks);
			if (instance.Author != null)
			{
				stream.WriteByte(50);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Author);
			}
			if (instance.Revision != null)
			{
				stream.WriteByte(58);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Revision);
			}
			if (instance.SourceFileName != null)
			{
				stream.WriteByte(66);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.SourceFileName);
			}
			if (instance.InternalId != null)
			{
				stream.WriteByte(74);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.InternalId);
			}
			if (instance.TotalIssues != null)
			{
				stream.WriteByte(82);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.TotalIssues);
			}
			if (instance.Tags != null)
			{
				stream.WriteByte(90);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Tags);
			}
			if (instance.Hierarchy != null)
			{
				stream.WriteByte(98);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Hierarchy);
			}
		}

		public static byte[] SerializeToBytes(ExportSheetData instance)
		{
			// ToArray copies the bytes before the pooled stream is disposed.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
}
