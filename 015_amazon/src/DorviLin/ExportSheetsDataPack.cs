/*
 * Wraps a list of ExportSheetData rows and converts it to and from the protocol buffers wire
 * format, storing each row as a length-delimited field 1. The reading overloads lead to three
 * stream readers that differ only in their stop rule: end of stream, a varint length prefix, or a
 * given byte count. Each reader passes every field-1 record to
 * ExportSheetData.DeserializeLengthDelimited, which reads that row's own length prefix and stops
 * at the row's end. Serialize writes each row into a pooled buffer first, so that the row's length
 * can be written before its bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviLin
{
	public class ExportSheetsDataPack
	{
		/// <summary>
		/// Rows are appended as they are read, so reading into an instance that already has rows
		/// adds to them.
		/// </summary>
		public List<ExportSheetData> SheetsData { get; set; }

		/// <summary>
		/// Deserialize the instance from a stream (Binary format).
		/// </summary>
		public static ExportSheetsDataPack Deserialize(Stream stream)
		{
			ExportSheetsDataPack instance = new ExportSheetsDataPack();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportSheetsDataPack DeserializeLengthDelimited(Stream stream)
		{
			ExportSheetsDataPack instance = new ExportSheetsDataPack();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportSheetsDataPack DeserializeLength(Stream stream, int length)
		{
			ExportSheetsDataPack instance = new ExportSheetsDataPack();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportSheetsDataPack Deserialize(byte[] buffer)
		{
			ExportSheetsDataPack instance = new ExportSheetsDataPack();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		///<summary>
		///Deserialize a instance from a stream (Binary format) into a existing instance.
		///</summary>
		public static ExportSheetsDataPack Deserialize(byte[] buffer, ExportSheetsDataPack instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportSheetsDataPack Deserialize(Stream stream, ExportSheetsDataPack instance)
		{
			// Creating the list first means an empty input still gives an empty list rather than
			// null.
			if (instance.SheetsData == null)
				instance.SheetsData = new List<ExportSheetData>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}

				switch (keyByte)
				{
					// This break leaves only the switch, and the while loop still goes on to the
					// next key. Key byte 10 is already consumed, so the nested reader starts at
					// the row's length prefix.
					case 10:
						instance.SheetsData.Add(ExportSheetData.DeserializeLengthDelimited(stream));
						break;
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

		public static ExportSheetsDataPack DeserializeLengthDelimited(Stream stream, ExportSheetsDataPack instance)
		{
			if (instance.SheetsData == null)
				instance.SheetsData = new List<ExportSheetData>();
			// Example: a pack prefix of 100 read at position 0 leaves the position at 1, so the
			// end is 101. Every nested row must finish within that end.
			long num = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (true)
			{
				// Landing past the end means a nested row ran over the pack's boundary, so it
				// throws. The stream must support reading Position.
				if (stream.Position >= num)
				{
					if (stream.Position == num)
						break;
					throw new InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Running out of stream before the declared end means the pack was cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.SheetsData.Add(ExportSheetData.DeserializeLengthDelimited(stream));
						break;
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

		public static ExportSheetsDataPack DeserializeLength(Stream stream, int length, ExportSheetsDataPack instance)
		{
			if (instance.SheetsData == null)
				instance.SheetsData = new List<ExportSheetData>();
			// The caller gives the body size, so no prefix is read here. A length of 0 gives an
			// empty list.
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
					case 10:
						instance.SheetsData.Add(ExportSheetData.DeserializeLengthDelimited(stream));
						break;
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

		public static void Serialize(Stream stream, ExportSheetsDataPack instance)
		{
			if (instance.SheetsData != null)
			{
				foreach (ExportSheetData sheetsDatum in instance.SheetsData)
				{
					// Key 10 (field 1, wire type 2) marks one length-delimited row.
					stream.WriteByte(10);
					// The row goes to a separate buffer because its length prefix has to come
					// before its bytes, and that length is only known after the row is written.
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ExportSheetData.Serialize(ms, sheetsDatum);
						// The length is written as a varint, which is the prefix
						// ExportSheetData.DeserializeLengthDelimited reads back.
						uint len = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len);
						// WriteTo copies the whole buffer after the prefix. The pooled buffer is
						// then disposed.
						ms.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(ExportSheetsDataPack instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
}
