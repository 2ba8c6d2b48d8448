/*
 * Reads and writes a three-field protocol buffer message: a nested export parameter block, a
 * string-to-string map and a repeated list of merge records. The three Deserialize styles differ
 * only in where the message ends: at end of stream, after a varint length prefix, or after a byte
 * count the caller gives. All three run the same field switch. Serialize mirrors that switch and
 * writes fields in the order 1, 2, 3. The nested private class encodes each map pair as its own
 * small message with a key field and a value field, which is how protobuf carries maps on the
 * wire.
 */
namespace Scheduler.Proto.ExportTask
{
	public class ExportTaskPrivateSettings
	{
		/// <summary>
		/// Field 1 is a nested message. It stays null when absent from the input, and Serialize
		/// then omits it.
		/// </summary>
		public vim.ExportParams Params { get; set; }
		/// <summary>
		/// Field 2 is sent as one length-delimited entry message per pair; the deserializers create
		/// the dictionary when it is null.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, string> PathsToDocumentUuids { get; set; }
		/// <summary>
		/// Field 3 is repeated, and each element is its own length-delimited record, appended in
		/// stream order.
		/// </summary>
		public System.Collections.Generic.List<vim.CadModelMergeData> LinksMergeData { get; set; }

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings Deserialize(System.IO.Stream stream)
		{
			var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings();
			// Treats the whole remainder of the stream as one message, so nothing else may follow
			// it in that stream.
			Deserialize(stream, instance);
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings();
			// Expects a varint length before the body, which is how this message is written when
			// it is nested inside another.
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings();
			// The caller supplies the byte count instead of a prefix being read, and the stream
			// must report Position.
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings Deserialize(byte[] buffer)
		{
			var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings();
			// The buffer is wrapped in a MemoryStream and parsed to its end as one message.
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings Deserialize(byte[] buffer, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings instance)
		{
			// Parses into an existing instance, so fields already set are kept, merged or appended
			// to rather than reset.
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings Deserialize(System.IO.Stream stream, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings instance)
		{
			// The collections are created before the loop so the cases below can add to them;
			// existing contents are kept and new entries are appended.
			if (instance.PathsToDocumentUuids == null)
				instance.PathsToDocumentUuids = new System.Collections.Generic.Dictionary<string, string>();

			if (instance.LinksMergeData == null)
				instance.LinksMergeData = new System.Collections.Generic.List<vim.CadModelMergeData>();
			while (true)
			{
				// Keys for low field numbers fit in one byte, so the known tags are matched on the
				// raw byte before any full varint key decoding.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// A key is (field << 3) | wire type, so tag byte 10 is (1 << 3) | 2: field 1,
					// length-delimited. Bytes 18 and 26 are fields 2 and 3 the same way.
					case 10:
					{
						// A second occurrence of field 1 merges into the existing parameters
						// instead of replacing them.
						if (instance.Params == null)
							instance.Params = vim.ExportParams.DeserializeLengthDelimited(stream);
						else
							vim.ExportParams.DeserializeLengthDelimited(stream, instance.Params);
						continue;
					}
					case 18:
					{
						var kvp = Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string.DeserializeLengthDelimited(stream);
						// Dictionary.Add throws ArgumentException when a key repeats in the
						// stream, and ArgumentNullException when an entry carried no key field.
						instance.PathsToDocumentUuids.Add(kvp.Key, kvp.Value);
						continue;
					}
					case 26:
					{
						instance.LinksMergeData.Add(vim.CadModelMergeData.DeserializeLengthDelimited(stream));
						continue;
					}

				}
				// Any other byte is the first byte of a key that may span several bytes. ReadKey
				// finishes decoding it so that SkipKey can skip the unknown field by its wire
				// type.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 is invalid in protobuf, so it signals a misaligned or corrupt
				// stream.
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

			}
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings DeserializeLengthDelimited(System.IO.Stream stream, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings instance)
		{
			if (instance.PathsToDocumentUuids == null)
				instance.PathsToDocumentUuids = new System.Collections.Generic.Dictionary<string, string>();

			if (instance.LinksMergeData == null)
				instance.LinksMergeData = new System.Collections.Generic.List<vim.CadModelMergeData>();
			// The length prefix becomes an absolute end position. For example, a prefix of 5 that
			// leaves Position at 10 gives a limit of 15. This needs a stream that reports
			// Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message. Landing past it means a nested
				// field ran beyond the declared length, which is an error.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Inside a declared length, running out of stream is an error rather than a normal
				// end.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
					{
						if (instance.Params == null)
							instance.Params = vim.ExportParams.DeserializeLengthDelimited(stream);
						else
							vim.ExportParams.DeserializeLengthDelimited(stream, instance.Params);
						continue;
					}
					case 18:
					{
						var kvp = Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string.DeserializeLengthDelimited(stream);
						instance.PathsToDocumentUuids.Add(kvp.Key, kvp.Value);
						continue;
					}
					case 26:
					{
						instance.LinksMergeData.Add(vim.CadModelMergeData.DeserializeLengthDelimited(stream));
						continue;
					}

				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

			}
			return instance;
		}

		public static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings DeserializeLength(System.IO.Stream stream, int length, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings instance)
		{
			if (instance.PathsToDocumentUuids == null)
				instance.PathsToDocumentUuids = new System.Collections.Generic.Dictionary<string, string>();

			if (instance.LinksMergeData == null)
				instance.LinksMergeData = new System.Collections.Generic.List<vim.CadModelMergeData>();
			// Uses the same bound as the length-delimited form, but the length comes from the
			// caller instead of the stream.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
					{
						if (instance.Params == null)
							instance.Params = vim.ExportParams.DeserializeLengthDelimited(stream);
						else
							vim.ExportParams.DeserializeLengthDelimited(stream, instance.Params);
						continue;
					}
					case 18:
					{
						var kvp = Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string.DeserializeLengthDelimited(stream);
						instance.PathsToDocumentUuids.Add(kvp.Key, kvp.Value);
						continue;
					}
					case 26:
					{
						instance.LinksMergeData.Add(vim.CadModelMergeData.DeserializeLengthDelimited(stream));
						continue;
					}

				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings instance)
		{
			// A null Params writes nothing for field 1, and the reader then leaves Params null.
			if (instance.Params != null)
			{
				stream.WriteByte(10);
				// The nested body goes into a pooled buffer first because its length must be
				// written before it. For example, a 300-byte body comes out as tag 10, the varint
				// bytes 0xAC 0x02, then the 300 bytes.
				using (Microsoft.IO.RecyclableMemoryStream msInner = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.ExportParams.Serialize(msInner, instance.Params);
					uint size = (uint)msInner.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					msInner.WriteTo(stream);
				}
			}
			if (instance.PathsToDocumentUuids != null)
			{
				// Entries are written in the dictionary's enumeration order, each as tag 18 plus a
				// length-prefixed entry message. A null or empty dictionary writes nothing.
				foreach (var keyValue in instance.PathsToDocumentUuids)
				{
					stream.WriteByte(18);
					using (Microsoft.IO.RecyclableMemoryStream msInner = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string.Serialize(msInner, keyValue);
						uint size = (uint)msInner.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						msInner.WriteTo(stream);
					}
				}
			}
			if (instance.LinksMergeData != null)
			{
				// Each list element becomes a separate field-3 record, so the element order
				// survives a round trip.
				foreach (var inst in instance.LinksMergeData)
				{
					stream.WriteByte(26);
					using (Microsoft.IO.RecyclableMemoryStream msInner = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.CadModelMergeData.Serialize(msInner, inst);
						uint size = (uint)msInner.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						msInner.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(Scheduler.Proto.ExportTask.ExportTaskPrivateSettings instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray copies the written bytes out before the pooled stream is disposed.
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Map entry message: Key is field 1 and Value is field 2, both strings.
		/// </summary>
		private class kvp_2_string_string
		{
			public string Key { get; set; }
			public string Value { get; set; }

			internal static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string Deserialize(System.IO.Stream stream)
			{
				var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string();
				Deserialize(stream, instance);
				return instance;
			}

			internal static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			internal static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			internal static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string Deserialize(byte[] buffer)
			{
				var instance = new Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			internal static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string Deserialize(byte[] buffer, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads key and value until end of stream; a field that never appears leaves its
			/// property null.
			/// </summary>
			private static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string Deserialize(System.IO.Stream stream, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						case 10:
						{
							// A later occurrence of the same field overwrites the earlier one.
							instance.Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

							continue;
						}
						case 18:
						{
							instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

							continue;
						}

					}
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);


				}
				return instance;
			}

			private static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string DeserializeLengthDelimited(System.IO.Stream stream, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string instance)
			{
				// Runs the same bounded loop as the outer class, using this entry's own length
				// prefix.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}

					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
						{
							instance.Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

							continue;
						}
						case 18:
						{
							instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

							continue;
						}

					}
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);


				}
				return instance;
			}

			private static Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string DeserializeLength(System.IO.Stream stream, int length, Scheduler.Proto.ExportTask.ExportTaskPrivateSettings.kvp_2_string_string instance)
			{
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
						{
							instance.Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

							continue;
						}
						case 18:
						{
							instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

							continue;
						}

					}
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);


				}
				return instance;
			}

			/// <summary>
			/// Takes the dictionary's KeyValuePair directly rather than this class, so the outer
			/// Serialize can pass each pair without converting it.
			/// </summary>
			internal static void Serialize(System.IO.Stream stream, System.Collections.Generic.KeyValuePair<string, string> instance)
			{
				// A null key or value throws here, which aborts the whole outer Serialize call.
				if (instance.Key == null)
					throw new System.ArgumentNullException("Key", "Required by proto specification.");
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Key);
				if (instance.Value == null)
					throw new System.ArgumentNullException("Value", "Required by proto specification.");
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Value);
			}

			private static byte[] SerializeToBytes(System.Collections.Generic.KeyValuePair<string, string> instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

		}

	}
}
