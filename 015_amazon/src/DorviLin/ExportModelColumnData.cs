/*
 * Reads and writes one column entry, a string plus a timestamp, in the protocol buffer wire format
 * using the SilentOrbit ProtocolParser helpers. Each Deserialize overload either creates an
 * instance or fills the one it is given, then hands off to one of three read loops. One loop reads
 * to the end of the stream, one reads a varint length prefix first, and one takes an explicit
 * length. Serialize writes the fields in field-number order, and SerializeToBytes runs it on a
 * pooled memory stream. ExportModelData calls DeserializeLengthDelimited and Serialize for each
 * nested column.
 */
namespace DorviLin
{
	public class ExportModelColumnData
	{
		public string Value { get; set; }
		/// <summary>
		/// Stored on the wire as its Ticks count, so Kind is lost: a value read back is built from
		/// ticks alone and has unspecified kind.
		/// </summary>
		public System.DateTime DateTime { get; set; }

		public static ExportModelColumnData Deserialize(System.IO.Stream stream)
		{
			var instance = new ExportModelColumnData();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportModelColumnData DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ExportModelColumnData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportModelColumnData DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ExportModelColumnData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportModelColumnData Deserialize(byte[] buffer)
		{
			var instance = new ExportModelColumnData();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's instance, so fields missing from the buffer keep their earlier
		/// values.
		/// </summary>
		public static ExportModelColumnData Deserialize(byte[] buffer, ExportModelColumnData instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Treats everything up to the end of the stream as this message. Key 10 is field 1 with
		/// wire type 2 (a length-prefixed string), and key 16 is field 2 with wire type 0 (a
		/// varint). If a field repeats, the later value wins.
		/// </summary>
		public static ExportModelColumnData Deserialize(System.IO.Stream stream, ExportModelColumnData instance)
		{
			while (true)
			{
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						return instance;
					case 10:
						instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.DateTime = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
				}
				// Any other key, including multi-byte ones, is decoded starting from this byte and
				// its value is skipped, so unknown fields are ignored. Field number 0 never occurs
				// in valid data.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		/// <summary>
		/// The limit is counted from the position just after the prefix. For example, a prefix of 5
		/// read at position 10 leaves the stream at 11, so the limit is 16. End of stream before
		/// the limit throws, and so does a field that runs past the limit.
		/// </summary>
		public static ExportModelColumnData DeserializeLengthDelimited(System.IO.Stream stream, ExportModelColumnData instance)
		{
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
					case 10:
						instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.DateTime = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportModelColumnData DeserializeLength(System.IO.Stream stream, int length, ExportModelColumnData instance)
		{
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
					case 10:
						instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.DateTime = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}
		/// <summary>
		/// A null Value is not written and reads back as null. DateTime is always written, even at
		/// zero ticks.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ExportModelColumnData instance)
		{
			if (instance.Value != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Value);
			}
			stream.WriteByte(16);
			// Ticks is never negative, so casting to ulong and back to long gives the same number.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.DateTime.Ticks);
		}

		public static byte[] SerializeToBytes(ExportModelColumnData instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
