/*
 * Counters and timings for sheet export, serialized in the protocol buffers wire format. The
 * Deserialize variants read until end of stream, up to a length prefix, or up to a given length,
 * each filling an instance field by field; Serialize writes every stored field each time. Fields
 * missing from the input keep the instance's current values, and unknown fields are skipped, so
 * data with extra fields still loads.
 */
using System.IO;
using LitJson;
using SilentOrbit.ProtocolBuffers;
using System;

namespace vimexp {
	public class SheetStats
	{
		/// <summary>
		/// Each reload adds one to the count and its time to the running total; AddSheets likewise
		/// adds a batch's count and time.
		/// </summary>
		public void AddDocReload(long tm) {
			numDocsReload++;
			docsReloadTime += tm;
		}


		public void AddSheets(int count, long tm) {
			numSheets += count;
			sheetsTime += tm;
		}

		/// <summary>
		/// Logs the properties as indented JSON; a serialization failure is logged as a warning
		/// rather than thrown.
		/// </summary>
		public void Print() {
			try
			{
				JsonWriter writer = new JsonWriter() {PrettyPrint = true, IndentValue = 2};
				JsonMapper.ToJson(this, writer);
				amazon.lib.Log.Write("SheetStats: " + writer.ToString());
			}
			catch (Exception ex) {
				amazon.lib.Log.Warning("printSheetStats: " + ex.Message);
			}
		}
		public int numSheets { get; set; }
		public int numExistingSheets { get; set; }
		public long sheetsTime { get; set; }
		public int numDocsReload { get; set; }
		public long docsReloadTime { get; set; }
		public int numRevitRestarts { get; set; }
		public float progress { get; set; }
		public float tm_sheets { get; set; }
		public float tm_commit { get; set; }
		// Sheet collection counters the Revit plug-in (037) reports (not written to the stream).
		public int NumDocs { get; set; }
		public int SkippedSameUniqueId { get; set; }
		public int SkippedSameUuidEx { get; set; }
		public int SkippedFiltered { get; set; }

		public static SheetStats Deserialize(Stream stream)
		{
			SheetStats instance = new SheetStats();
			Deserialize(stream, instance);
			return instance;
		}

		public static SheetStats DeserializeLengthDelimited(Stream stream)
		{
			SheetStats instance = new SheetStats();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SheetStats DeserializeLength(Stream stream, int length)
		{
			SheetStats instance = new SheetStats();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SheetStats Deserialize(byte[] buffer)
		{
			SheetStats instance = new SheetStats();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance, so values it already holds stay wherever the buffer lacks that
		/// field.
		/// </summary>
		public static SheetStats Deserialize(byte[] buffer, SheetStats instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SheetStats Deserialize(Stream stream, SheetStats instance)
		{
			while (true)
			{
				// Each key byte packs the field number and wire type as field * 8 + type: 8 is
				// field 1 as a varint and 61 is field 7 as a fixed 32-bit value, which is why the
				// float fields use keys 61, 69 and 77.
				int num = stream.ReadByte();
				if (num == -1)
					break;
				switch (num)
				{
					case 8:
						// Varints are read as 64-bit and narrowed; a negative count written
						// through the ulong cast comes back unchanged, so -1 is stored as all ones
						// and cast back to -1.
						instance.numSheets =
							(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.numExistingSheets =
							(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.sheetsTime =
							(long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.numDocsReload =
							(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.docsReloadTime =
							(long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.numRevitRestarts =
							(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 61:
						instance.progress =
							ProtocolParser.ReadFloat(stream);
						continue;
					case 69:
						instance.tm_sheets =
							ProtocolParser.ReadFloat(stream);
						continue;
					case 77:
						instance.tm_commit =
							ProtocolParser.ReadFloat(stream);
						continue;
				}
				// Any other byte is parsed as a key and its value skipped; field number 0 cannot
				// occur in valid data, so it signals a corrupt stream.
				Key key = ProtocolParser.ReadKey((byte)num, stream);
				if (key.Field == 0U)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SheetStats DeserializeLengthDelimited(Stream stream, SheetStats instance)
		{
			// The length prefix counts the bytes after itself, so the end is the prefix plus the
			// position after reading it: a prefix of 12 read ending at position 3 stops at 15.
			long num = (long)ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (true)
			{
				if (stream.Position < num)
				{
					int num2 = stream.ReadByte();
					// Running out of data before the end is an error here, unlike the plain
					// Deserialize, which treats end of stream as completion.
					if (num2 == -1)
						throw new EndOfStreamException();
					switch (num2)
					{
						case 8:
							instance.numSheets =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.numExistingSheets =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.sheetsTime =
								(long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.numDocsReload =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.docsReloadTime =
								(long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 48:
							instance.numRevitRestarts =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 61:
							instance.progress =
								ProtocolParser.ReadFloat(stream);
							continue;
						case 69:
							instance.tm_sheets =
								ProtocolParser.ReadFloat(stream);
							continue;
						case 77:
							instance.tm_commit =
								ProtocolParser.ReadFloat(stream);
							continue;
					}
					Key key = ProtocolParser.ReadKey((byte)num2, stream);
					if (key.Field == 0U)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
				break;
			}
			// A value that runs over the computed end leaves the position beyond it, and this is
			// reported instead of returning partial data.
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static SheetStats DeserializeLength(Stream stream, int length, SheetStats instance)
		{
			// The caller supplies the byte count, so the end is the current position plus that
			// length; the loop then matches DeserializeLengthDelimited.
			long num = stream.Position + (long)length;
			while (true)
			{
				if (stream.Position < num)
				{
					int num2 = stream.ReadByte();
					if (num2 == -1)
						throw new EndOfStreamException();
					switch (num2)
					{
						case 8:
							instance.numSheets =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.numExistingSheets =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.sheetsTime =
								(long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.numDocsReload =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.docsReloadTime =
								(long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 48:
							instance.numRevitRestarts =
								(int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 61:
							instance.progress =
								ProtocolParser.ReadFloat(stream);
							continue;
						case 69:
							instance.tm_sheets =
								ProtocolParser.ReadFloat(stream);
							continue;
						case 77:
							instance.tm_commit =
								ProtocolParser.ReadFloat(stream);
							continue;
					}
					Key key = ProtocolParser.ReadKey((byte)num2, stream);
					if (key.Field == 0U)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
				break;
			}
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SheetStats instance)
		{
			// Fields are written in key order, with no length prefix and even when zero, so
			// Deserialize on the same bytes restores every stored field; the four collection
			// counters are not written.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.numSheets);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream,
				(ulong)instance.numExistingSheets);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.sheetsTime);
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.numDocsReload);
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream,
				(ulong)instance.docsReloadTime);
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream,
				(ulong)instance.numRevitRestarts);
			stream.WriteByte(61);
			ProtocolParser.WriteFloat(stream, instance.progress);
			stream.WriteByte(69);
			ProtocolParser.WriteFloat(stream, instance.tm_sheets);
			stream.WriteByte(77);
			ProtocolParser.WriteFloat(stream, instance.tm_commit);
		}

		public static byte[] SerializeToBytes(SheetStats instance)
		{
			// The pooled stream is copied out with ToArray before disposal returns it to the pool.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SheetStats.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
