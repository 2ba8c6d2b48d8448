/*
 * Reads and writes one model record: a line number, two names and a repeated list of
 * ExportModelColumnData entries, all in the protocol buffer wire format. The Deserialize overloads
 * make sure the column list exists and then loop over keys, stopping at end of stream, at a length
 * read from a prefix, or at a given length. Each nested column is a length-prefixed sub-message,
 * which ExportModelColumnData.DeserializeLengthDelimited reads and ExportModelColumnData.Serialize
 * writes. ExportModelsDataPack uses this class the same way for each of its models.
 */
namespace DorviLin
{
	public class ExportModelData
	{
		/// <summary>
		/// Sent as a varint of the value cast to ulong. A negative number such as -1 becomes
		/// 0xFFFFFFFFFFFFFFFF, and the unchecked int cast on reading restores -1.
		/// </summary>
		public int LineNumber { get; set; }
		public string ModelName { get; set; }
		public string ParentName { get; set; }
		public System.Collections.Generic.List<ExportModelColumnData> ColumnsData { get; set; }

		public static ExportModelData Deserialize(System.IO.Stream stream)
		{
			var instance = new ExportModelData();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportModelData DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ExportModelData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportModelData DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ExportModelData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportModelData Deserialize(byte[] buffer)
		{
			var instance = new ExportModelData();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into an existing instance: scalar fields are overwritten when present, and
		/// columns are appended to whatever ColumnsData already holds, not replaced.
		/// </summary>
		public static ExportModelData Deserialize(byte[] buffer, ExportModelData instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportModelData Deserialize(System.IO.Stream stream, ExportModelData instance)
		{
			// The list is created before reading so that case 34 can add to it. A message with no
			// columns therefore yields an empty list, never null.
			if (instance.ColumnsData == null)
				instance.ColumnsData = new System.Collections.Generic.List<ExportModelColumnData>();
			while (true)
			{
				// Key 8 is field 1 as a varint, keys 18 and 26 are fields 2 and 3 as strings, and
				// key 34 is field 4, one embedded column message per occurrence.
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						return instance;
					case 8:
						instance.LineNumber = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ModelName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.ParentName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						// The nested reader consumes the column's own length prefix and stops at
						// its end, then control returns to this loop at the next key.
						instance.ColumnsData.Add(ExportModelColumnData.DeserializeLengthDelimited(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportModelData DeserializeLengthDelimited(System.IO.Stream stream, ExportModelData instance)
		{
			if (instance.ColumnsData == null)
				instance.ColumnsData = new System.Collections.Generic.List<ExportModelColumnData>();
			// Same limit rule as in ExportModelColumnData: prefix value plus the position after
			// the prefix. Nested columns advance the same stream, so their reads count toward this
			// limit.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true) {
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						return instance;
					throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						throw new System.IO.EndOfStreamException();
					case 8:
						instance.LineNumber = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ModelName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.ParentName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.ColumnsData.Add(ExportModelColumnData.DeserializeLengthDelimited(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportModelData DeserializeLength(System.IO.Stream stream, int length, ExportModelData instance)
		{
			if (instance.ColumnsData == null)
				instance.ColumnsData = new System.Collections.Generic.List<ExportModelColumnData>();
			// The caller supplies the body length, so no prefix is read; the limit starts at the
			// current position.
			long limit = stream.Position + length;
			while (true) {
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						return instance;
					throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						throw new System.IO.EndOfStreamException();
					case 8:
						instance.LineNumber = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ModelName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.ParentName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.ColumnsData.Add(ExportModelColumnData.DeserializeLengthDelimited(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}
		/// <summary>
		/// LineNumber is always written, even when zero. Null names are omitted and read back as
		/// null.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ExportModelData instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.LineNumber);
			if (instance.ModelName != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ModelName);
			}
			if (instance.ParentName != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ParentName);
			}
			// A null list and an empty list both write nothing, and both read back as an empty
			// list.
			if (instance.ColumnsData != null)
			{
				foreach (var instanceItem in instance.ColumnsData)
				{
					stream.WriteByte(34);
					// Each column is first serialized into a pooled scratch stream, because its
					// byte length must be written as a varint before the body. The scratch bytes
					// are then copied after the prefix.
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ExportModelColumnData.Serialize(ms, instanceItem);
						uint msLen = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLen);
						ms.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(ExportModelData instance)
		{
			// ToArray copies the bytes out before disposal returns the pooled stream.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
