/*
 * Reads and writes three request messages in the protocol buffer wire format by hand, plus a
 * private key/value entry used for one map field. Each class has three ways to find where a
 * message ends: at the end of the stream, after a varint length prefix, or after a byte count the
 * caller gives. The byte-array overloads and the overloads without an instance create or wrap what
 * they need and then call these. Fields are matched by a one-byte tag, nested messages are passed
 * to the nested type's length-delimited reader, and unknown fields are skipped. On writing, each
 * nested message is first put in a pooled stream so its length can be written before its bytes.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;
namespace vim.ViewerRpc
{
	/// <summary>
	/// Message with a string in field 1 and a nested ProjectDescriptor in field 2. A property stays
	/// null when its field is missing from the input, and a null property is left out on writing.
	/// </summary>
	public class OpenProjectArgs
	{
		public string TaskRunUuid { get; set; }

		public ProjectDescriptor ProjectDescriptor { get; set; }

		public static OpenProjectArgs Deserialize(Stream stream)
		{
			OpenProjectArgs instance = new OpenProjectArgs();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message body, which is the form Serialize uses
		/// for nested fields.
		/// </summary>
		public static OpenProjectArgs DeserializeLengthDelimited(Stream stream)
		{
			OpenProjectArgs instance = new OpenProjectArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads exactly length bytes from the current position, with the size given by the caller
		/// instead of read from a prefix.
		/// </summary>
		public static OpenProjectArgs DeserializeLength(Stream stream, int length)
		{
			OpenProjectArgs instance = new OpenProjectArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream and reads to its end, so the array must hold exactly
		/// one message with no length prefix.
		/// </summary>
		public static OpenProjectArgs Deserialize(byte[] buffer)
		{
			OpenProjectArgs instance = new OpenProjectArgs();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into an instance the caller supplies, so fields missing from the buffer keep their
		/// earlier values.
		/// </summary>
		public static OpenProjectArgs Deserialize(byte[] buffer, OpenProjectArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads tags until ReadByte reports the end of the stream, so everything left in the
		/// stream is treated as this one message and nothing may follow it. If field 1 appears more
		/// than once, the later value overwrites the earlier one.
		/// </summary>
		public static OpenProjectArgs Deserialize(Stream stream, OpenProjectArgs instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Tag byte 10 is field 1 with wire type 2 (1 << 3 | 2), the length-delimited
					// type used for strings.
					case 10:
						instance.TaskRunUuid = ProtocolParser.ReadString(stream);
						continue;
					// Tag 18 is field 2, wire type 2. A descriptor that is already present is
					// passed in, so the nested bytes are read into that object instead of
					// replacing it.
					case 18:
						if (instance.ProjectDescriptor == null)
							instance.ProjectDescriptor = ViewerRpc.ProjectDescriptor.DeserializeLengthDelimited(stream);
						else
							ViewerRpc.ProjectDescriptor.DeserializeLengthDelimited(stream, instance.ProjectDescriptor);
						continue;
					default:
						// Any other tag is decoded in full, including keys longer than one byte
						// for higher field numbers. Its value is then skipped according to its
						// wire type, so unknown fields do not stop the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								// Field number 0 never occurs in validly encoded data, so seeing
								// it means the reader has lost its place.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		public static OpenProjectArgs DeserializeLengthDelimited(Stream stream, OpenProjectArgs instance)
		{
			// The prefix counts only body bytes, so adding the position after the prefix gives the
			// absolute end offset. For example, a prefix of 5 that ends at position 1 gives an end
			// of 6, and the loop stops once the position reaches 6.
			long num = ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (stream.Position < num)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					// Inside a message with a known length, running out of data before its end is
					// an error, unlike in the reader that has no bound.
					throw new EndOfStreamException();
				}
				switch (num2)
				{
				case 10:
					instance.TaskRunUuid = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					if (instance.ProjectDescriptor == null)
					{
						instance.ProjectDescriptor = ProjectDescriptor.DeserializeLengthDelimited(stream);
					}
					else
					{
						ProjectDescriptor.DeserializeLengthDelimited(stream, instance.ProjectDescriptor);
					}
					continue;
				}
				Key key = ProtocolParser.ReadKey((byte)num2, stream);
				switch (key.Field)
				{
				case 0u:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			// A field whose value ran past the end offset leaves the position beyond it, and that
			// is reported here instead of being accepted.
			if (stream.Position != num)
			{
				throw new InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		public static OpenProjectArgs DeserializeLength(Stream stream, int length, OpenProjectArgs instance)
		{
			// A negative length puts the end before the position. With position 10 and length -1
			// the end is 9, the loop never runs and the check below throws. A length of 0 returns
			// the instance unchanged.
			long num = stream.Position + length;
			while (stream.Position < num)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					throw new EndOfStreamException();
				}
				switch (num2)
				{
				case 10:
					instance.TaskRunUuid = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					if (instance.ProjectDescriptor == null)
					{
						instance.ProjectDescriptor = ViewerRpc.ProjectDescriptor.DeserializeLengthDelimited(stream);
					}
					else
					{
						ViewerRpc.ProjectDescriptor.DeserializeLengthDelimited(stream, instance.ProjectDescriptor);
					}
					continue;
				}
				Key key = ProtocolParser.ReadKey((byte)num2, stream);
				switch (key.Field)
				{
				case 0u:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					// This break leaves only the inner switch, so the loop goes on just as it does
					// after continue in the other readers.
					break;
				}
			}
			if (stream.Position != num)
			{
				throw new InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// Fields are written in field order and null properties are left out, so a null
		/// TaskRunUuid and a missing one read back the same way.
		/// </summary>
		public static void Serialize(Stream stream, OpenProjectArgs instance)
		{
			if (instance.TaskRunUuid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.TaskRunUuid);
			}

			if (instance.ProjectDescriptor != null)
			{
				stream.WriteByte(18);
				// The nested message goes to a pooled buffer first because its byte length must
				// come before its bytes. The length is written as a varint, then the buffer is
				// copied to the output.
				using (var msLengthDelimited = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ViewerRpc.ProjectDescriptor.Serialize(msLengthDelimited, instance.ProjectDescriptor);
					uint length = (uint) msLengthDelimited.Length;
					ProtocolParser.WriteUInt32(stream, length);
					msLengthDelimited.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(OpenProjectArgs instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray returns a copy, so the array stays valid after the pooled stream is
				// disposed.
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Message with a repeated string field 1 for paths and a nested SProjectReference in field 2.
	/// </summary>
	public class MultiImportRequest
	{
		public List<string> Paths { get; set; }
		public SProjectReference Project { get; set; }

		public static MultiImportRequest Deserialize(Stream stream)
		{
			MultiImportRequest instance = new MultiImportRequest();
			Deserialize(stream, instance);
			return instance;
		}

		public static MultiImportRequest DeserializeLengthDelimited(Stream stream)
		{
			MultiImportRequest instance = new MultiImportRequest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MultiImportRequest DeserializeLength(Stream stream, int length)
		{
			MultiImportRequest instance = new MultiImportRequest();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MultiImportRequest Deserialize(byte[] buffer)
		{
			MultiImportRequest instance = new MultiImportRequest();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MultiImportRequest Deserialize(byte[] buffer, MultiImportRequest instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MultiImportRequest Deserialize(Stream stream, MultiImportRequest instance)
		{
			// Every reader of this class creates an empty list when Paths is null, so a
			// deserialized instance never has null Paths, even when no path was sent. Reading into
			// an instance that already has paths adds to them.
			if (instance.Paths == null)
				instance.Paths = new List<string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						// Each tag 10 is one element of the repeated field, and elements are added
						// in the order they are read.
						instance.Paths.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						if (instance.Project == null)
							instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
						else
							SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		public static MultiImportRequest DeserializeLengthDelimited(Stream stream, MultiImportRequest instance)
		{
			if (instance.Paths == null) instance.Paths = new List<string>();
			long num = ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (stream.Position < num)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					throw new EndOfStreamException();
				}
				switch (num2)
				{
				case 10:
					instance.Paths.Add(ProtocolParser.ReadString(stream));
					continue;
				case 18:
					if (instance.Project == null)
					{
						instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
					}
					else
					{
						SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
					}
					continue;
				}
				Key key = ProtocolParser.ReadKey((byte)num2, stream);
				switch (key.Field)
				{
				case 0u:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			if (stream.Position != num)
			{
				throw new InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		public static MultiImportRequest DeserializeLength(Stream stream, int length, MultiImportRequest instance)
		{
			if (instance.Paths == null) instance.Paths = new List<string>();
			long num = stream.Position + length;
			while (stream.Position < num)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					throw new EndOfStreamException();
				}
				switch (num2)
				{
				case 10:
					instance.Paths.Add(ProtocolParser.ReadString(stream));
					continue;
				case 18:
					if (instance.Project == null)
					{
						instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
					}
					else
					{
						SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
					}
					continue;
				}
				Key key = ProtocolParser.ReadKey((byte)num2, stream);
				switch (key.Field)
				{
				case 0u:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			if (stream.Position != num)
			{
				throw new InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// A null or empty Paths writes nothing for field 1. Each path gets its own tag 10 and
		/// string, not one packed block. Order is kept: paths "a","b" are written as tag, "a", tag,
		/// "b" and read back as the same list.
		/// </summary>
		public static void Serialize(Stream stream, MultiImportRequest instance)
		{
			if (instance.Paths != null)
			{
				foreach (var path in instance.Paths)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteString(stream, path);
				}
			}

			if (instance.Project != null)
			{
				stream.WriteByte(18);
				using (var msLengthDelimited = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SProjectReference.Serialize(msLengthDelimited, instance.Project);
					uint length = (uint) msLengthDelimited.Length;
					ProtocolParser.WriteUInt32(stream, length);
					msLengthDelimited.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(MultiImportRequest instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Message with a nested SProjectReference in field 1 and a string-to-string map in field 2;
	/// the map is sent as repeated entry messages.
	/// </summary>
	public class MultiSchedulingRequest
	{
		public SProjectReference Project { get; set; }
		public Dictionary<string, string> PathsToExternalUuid { get; set; }

		public static MultiSchedulingRequest Deserialize(Stream stream)
		{
			MultiSchedulingRequest instance = new MultiSchedulingRequest();
			Deserialize(stream, instance);
			return instance;
		}

		public static MultiSchedulingRequest DeserializeLengthDelimited(Stream stream)
		{
			MultiSchedulingRequest instance = new MultiSchedulingRequest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MultiSchedulingRequest DeserializeLength(Stream stream, int length)
		{
			MultiSchedulingRequest instance = new MultiSchedulingRequest();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MultiSchedulingRequest Deserialize(byte[] buffer)
		{
			MultiSchedulingRequest instance = new MultiSchedulingRequest();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MultiSchedulingRequest Deserialize(byte[] buffer, MultiSchedulingRequest instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MultiSchedulingRequest Deserialize(Stream stream, MultiSchedulingRequest instance)
		{
			// The map is created when it is null, so every reader leaves a dictionary that can be
			// used. Entries read into an existing instance are added to the pairs it already
			// holds.
			if (instance.PathsToExternalUuid == null)
				instance.PathsToExternalUuid = new Dictionary<string, string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						if (instance.Project == null)
							instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
						else
							SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
						continue;
					case 18:
						// Each tag 18 carries one length-delimited entry message, which the
						// private entry type below decodes.
						kvp_2_string_string kvp_2_string_string = kvp_2_string_string.DeserializeLengthDelimited(stream);
						// Dictionary.Add throws ArgumentException when the key is already present,
						// so a repeated key in the input stops the read. An entry with no key
						// field leaves Key null, and Add rejects that with ArgumentNullException.
						instance.PathsToExternalUuid.Add(kvp_2_string_string.Key, kvp_2_string_string.Value);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		public static MultiSchedulingRequest DeserializeLengthDelimited(Stream stream, MultiSchedulingRequest instance)
		{
			if (instance.PathsToExternalUuid == null) instance.PathsToExternalUuid = new Dictionary<string, string>();
			long num = ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (stream.Position < num)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					throw new EndOfStreamException();
				}
				switch (num2)
				{
				case 10:
					if (instance.Project == null)
					{
						instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
					}
					else
					{
						SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
					}
					continue;
				case 18:
				{
					kvp_2_string_string kvp_2_string_string = kvp_2_string_string.DeserializeLengthDelimited(stream);
					instance.PathsToExternalUuid.Add(kvp_2_string_string.Key, kvp_2_string_string.Value);
					continue;
				}
				}
				Key key = ProtocolParser.ReadKey((byte)num2, stream);
				switch (key.Field)
				{
				case 0u:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			if (stream.Position != num)
			{
				throw new InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		public static MultiSchedulingRequest DeserializeLength(Stream stream, int length, MultiSchedulingRequest instance)
		{
			if (instance.PathsToExternalUuid == null) instance.PathsToExternalUuid = new Dictionary<string, string>();
			long num = stream.Position + length;
			while (stream.Position < num)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					throw new EndOfStreamException();
				}
				switch (num2)
				{
				case 10:
					if (instance.Project == null)
					{
						instance.Project = SProjectReference.DeserializeLengthDelimited(stream);
					}
					else
					{
						SProjectReference.DeserializeLengthDelimited(stream, instance.Project);
					}
					continue;
				case 18:
				{
					kvp_2_string_string kvp_2_string_string = kvp_2_string_string.DeserializeLengthDelimited(stream);
					instance.PathsToExternalUuid.Add(kvp_2_string_string.Key, kvp_2_string_string.Value);
					continue;
				}
				}
				Key key = ProtocolParser.ReadKey((byte)num2, stream);
				switch (key.Field)
				{
				case 0u:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				default:
					ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			if (stream.Position != num)
			{
				throw new InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// Project is written first as field 1, then one entry message for each map pair as field
		/// 2.
		/// </summary>
		public static void Serialize(Stream stream, MultiSchedulingRequest instance)
		{
			if (instance.Project != null)
			{
				stream.WriteByte(10);
				using (var msLengthDelimited = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SProjectReference.Serialize(msLengthDelimited, instance.Project);
					uint length = (uint) msLengthDelimited.Length;
					ProtocolParser.WriteUInt32(stream, length);
					msLengthDelimited.WriteTo(stream);
				}
			}
			if (instance.PathsToExternalUuid != null)
			{
				// Entries are written in the dictionary's enumeration order, which Dictionary does
				// not guarantee, so the bytes written for equal maps are not fixed.
				foreach (var path in instance.PathsToExternalUuid)
				{
					stream.WriteByte(18);
					using (var msLengthDelimited = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						// Each pair is buffered separately so that its own length can come before
						// it: tag 18, a varint length, then the key field and the value field.
						kvp_2_string_string.Serialize(msLengthDelimited, path);
						uint length = (uint)msLengthDelimited.Length;
						ProtocolParser.WriteUInt32(stream, length);
						msLengthDelimited.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(MultiSchedulingRequest instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Wire form of one map entry, with the key in field 1 and the value in field 2, both
		/// strings. Entries are read into this class, but they are written directly from a
		/// KeyValuePair.
		/// </summary>
		class kvp_2_string_string
		{
			public string Key { get; set; }

			public string Value { get; set; }

			internal static kvp_2_string_string Deserialize(Stream stream)
			{
				kvp_2_string_string instance = new kvp_2_string_string();
				Deserialize(stream, instance);
				return instance;
			}

			internal static kvp_2_string_string DeserializeLengthDelimited(Stream stream)
			{
				kvp_2_string_string instance = new kvp_2_string_string();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			internal static kvp_2_string_string DeserializeLength(Stream stream, int length)
			{
				kvp_2_string_string instance = new kvp_2_string_string();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			internal static kvp_2_string_string Deserialize(byte[] buffer)
			{
				kvp_2_string_string instance = new kvp_2_string_string();
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			internal static kvp_2_string_string Deserialize(byte[] buffer, kvp_2_string_string instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. A later Key or Value field overwrites an earlier
			/// one, and a missing field leaves its property null.
			/// </summary>
			static kvp_2_string_string Deserialize(Stream stream, kvp_2_string_string instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						case 10:
							instance.Key = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.Value = ProtocolParser.ReadString(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Bounded by the entry's own varint length prefix; this is the form the enclosing
			/// request reads for every map entry.
			/// </summary>
			static kvp_2_string_string DeserializeLengthDelimited(Stream stream, kvp_2_string_string instance)
			{
				long num = ProtocolParser.ReadUInt32(stream);
				num += stream.Position;
				while (stream.Position < num)
				{
					int num2 = stream.ReadByte();
					if (num2 == -1)
					{
						throw new EndOfStreamException();
					}
					switch (num2)
					{
					case 10:
						instance.Key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Value = ProtocolParser.ReadString(stream);
						continue;
					}
					Key key = ProtocolParser.ReadKey((byte)num2, stream);
					switch (key.Field)
					{
					case 0u:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					default:
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				if (stream.Position != num)
				{
					throw new InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			/// <summary>
			/// Same steps as the length-delimited reader, but the caller gives the byte count.
			/// </summary>
			static kvp_2_string_string DeserializeLength(Stream stream, int length, kvp_2_string_string instance)
			{
				long num = stream.Position + length;
				while (stream.Position < num)
				{
					int num2 = stream.ReadByte();
					if (num2 == -1)
					{
						throw new EndOfStreamException();
					}
					switch (num2)
					{
					case 10:
						instance.Key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Value = ProtocolParser.ReadString(stream);
						continue;
					}
					Key key = ProtocolParser.ReadKey((byte)num2, stream);
					switch (key.Field)
					{
					case 0u:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
				if (stream.Position != num)
				{
					throw new InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			/// <summary>
			/// Both key and value must be non-null. The key is checked and written before the value
			/// is checked, so a null value throws after the key bytes are already in the stream.
			/// </summary>
			internal static void Serialize(Stream stream, KeyValuePair<string, string> instance)
			{
				if (instance.Key == null)
					throw new ArgumentNullException("Key", "Required by proto specification.");
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Key);
				if (instance.Value == null)
					throw new ArgumentNullException("Value", "Required by proto specification.");
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.Value);
			}

			/// <summary>
			/// Serializes one pair on its own, without the outer tag and length prefix that the
			/// request writes around it.
			/// </summary>
			static byte[] SerializeToBytes(KeyValuePair<string, string> instance)
			{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
