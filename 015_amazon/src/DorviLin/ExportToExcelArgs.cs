/*
 * Reads and writes a request record of four optional strings (bucket, folder, path, title) and a
 * repeated list of marker_guids strings, in the protocol buffer wire format. The Deserialize
 * overloads create or reuse an instance, make sure the list exists, and then read keys until the
 * end of the stream, until a limit taken from a varint prefix, or until a caller-given length.
 * Every field is a length-prefixed string, so each read is a ReadString and each write is a key
 * byte followed by WriteString. Unknown fields are skipped, and a field-0 key throws.
 */
namespace DorviLin
{
	public class ExportToExcelArgs
	{
		public string bucket { get; set; }
		public string folder { get; set; }
		public string path { get; set; }
		public string title { get; set; }
		/// <summary>
		/// Each element goes on the wire as its own field-5 entry, so list order is kept and
		/// duplicates are kept as separate entries.
		/// </summary>
		public System.Collections.Generic.List<string> marker_guids { get; set; }

		public static ExportToExcelArgs Deserialize(System.IO.Stream stream)
		{
			var instance = new ExportToExcelArgs();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportToExcelArgs DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ExportToExcelArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportToExcelArgs DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ExportToExcelArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportToExcelArgs Deserialize(byte[] buffer)
		{
			var instance = new ExportToExcelArgs();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reuses the given instance: strings present in the buffer overwrite, and marker_guids
		/// entries are appended to the existing list.
		/// </summary>
		public static ExportToExcelArgs Deserialize(byte[] buffer, ExportToExcelArgs instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportToExcelArgs Deserialize(System.IO.Stream stream, ExportToExcelArgs instance)
		{
			// Created before reading so that key 42 can add to it. Input with no entries gives an
			// empty list, not null.
			if (instance.marker_guids == null)
				instance.marker_guids = new System.Collections.Generic.List<string>();
			while (true)
			{
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						return instance;
					// Keys 10, 18, 26, 34 and 42 are fields 1 to 5, all with wire type 2. For
					// example, 34 = 4 << 3 | 2, which is title. A repeated single field keeps its
					// last value.
					case 10:
						instance.bucket = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.folder = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						// Each key-42 entry adds one string, so three entries give a list of
						// three.
						instance.marker_guids.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				}
				// Any other key is decoded starting from this byte and its value skipped, so extra
				// fields in the input are ignored.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportToExcelArgs DeserializeLengthDelimited(System.IO.Stream stream, ExportToExcelArgs instance)
		{
			if (instance.marker_guids == null)
				instance.marker_guids = new System.Collections.Generic.List<string>();
			// The limit counts from just after the prefix. For example, a prefix of 20 read at
			// position 0 leaves the stream at 1, so the limit is 21. End of stream before the
			// limit throws EndOfStreamException.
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
						instance.bucket = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.folder = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.marker_guids.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportToExcelArgs DeserializeLength(System.IO.Stream stream, int length, ExportToExcelArgs instance)
		{
			if (instance.marker_guids == null)
				instance.marker_guids = new System.Collections.Generic.List<string>();
			// The body length comes from the caller, so no prefix is read; reading ends exactly at
			// Position + length, or throws if that is passed.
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
						instance.bucket = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.folder = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.marker_guids.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}
		/// <summary>
		/// Strings are written in field-number order and only when not null, so a null string reads
		/// back as null while an empty string reads back as empty.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ExportToExcelArgs instance)
		{
			if (instance.bucket != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.bucket);
			}
			if (instance.folder != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.folder);
			}
			if (instance.path != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.path);
			}
			if (instance.title != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.title);
			}
			// A null list writes nothing and reads back as an empty list.
			if (instance.marker_guids != null)
			{
				foreach (string instanceItem in instance.marker_guids)
				{
					// Each string gets its own key byte, so reading adds it as a separate element.
					stream.WriteByte(42);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instanceItem);
				}
			}
		}

		public static byte[] SerializeToBytes(ExportToExcelArgs instance)
		{
			// The bytes are copied out with ToArray before the pooled stream is disposed.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
