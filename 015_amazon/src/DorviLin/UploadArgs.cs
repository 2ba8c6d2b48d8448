/*
 * Encodes and decodes an upload request in the Protocol Buffers wire format across thirteen
 * fields: a folder and name, a set of license fields, a cloud flag and a shared location path.
 * Callers either get a fresh instance from the stream or buffer overloads, or pass an existing one
 * to be filled. The three readers differ only in where they stop: at end of stream, at a varint
 * length prefix, or at a given length. Serialize writes the fields in ascending field order and
 * leaves out string fields that are null. SerializeToBytes returns the result as a byte array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class UploadArgs
	{


		/// <summary>
		/// None of these properties has an initializer, so strings start null and are omitted by
		/// Serialize until set, while numbers and flags start at 0 and false.
		/// </summary>
		public string folder { get; set; }


		public string name { get; set; }


		public int lic_id { get; set; }


		public string lic_name { get; set; }


		public int lic_role { get; set; }


		public string lic_region { get; set; }


		public bool lic_frozen { get; set; }


		public bool is_cloud { get; set; }


		public string shared_location_path { get; set; }


		public bool lic_clashAutomation { get; set; }


		public bool lic_allowClashBCFExport { get; set; }


		public bool lic_isWorkflowEnabled { get; set; }


		public bool lic_isSeparatedProcoreStatuses { get; set; }


		public static UploadArgs Deserialize(Stream stream)
		{
			var instance = new UploadArgs();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static UploadArgs DeserializeLengthDelimited(Stream stream)
		{
			var instance = new UploadArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		
		public static UploadArgs DeserializeLength(Stream stream, int length)
		{
			var instance = new UploadArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The buffer overload reads the whole array as one message, with no length prefix.
		/// </summary>
		public static UploadArgs Deserialize(byte[] buffer)
		{
			var instance = new UploadArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance, so values set before the call survive unless the buffer holds
		/// that field.
		/// </summary>
		public static UploadArgs Deserialize(byte[] buffer, UploadArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static UploadArgs Deserialize(Stream stream, UploadArgs instance)
		{
			while (true)
			{
				// Here -1 is a normal end of message, not an error.
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// All thirteen keys fit in one byte because every field number is below 16;
					// for example, 104 = 13 << 3 | 0 for a varint bool, and 74 = 9 << 3 | 2 for a
					// string.
					case 10:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// The varint is read as 64 bits and cast to int, keeping only the low 32
						// bits.
						instance.lic_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.lic_name = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.lic_role = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.lic_region = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.lic_frozen = ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.is_cloud = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.lic_clashAutomation = ProtocolParser.ReadBool(stream);
						continue;
					case 88:
						instance.lic_allowClashBCFExport = ProtocolParser.ReadBool(stream);
						continue;
					case 96:
						instance.lic_isWorkflowEnabled = ProtocolParser.ReadBool(stream);
						continue;
					case 104:
						instance.lic_isSeparatedProcoreStatuses = ProtocolParser.ReadBool(stream);
						continue;
				}

				// A key byte not listed above is decoded here and its value is skipped, leaving
				// the instance untouched for that field.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		public static UploadArgs DeserializeLengthDelimited(Stream stream, UploadArgs instance)
		{
			// C# evaluates left to right, so the prefix is read first and Position is sampled
			// afterwards, putting the limit at the end of this message; a prefix of 40 that leaves
			// Position at 1 gives a limit of 41.
			long limit = ProtocolParser.ReadUInt32(stream) +stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					// A Position past the limit means the last field's value crossed the declared
					// boundary.
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.lic_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.lic_name = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.lic_role = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.lic_region = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.lic_frozen = ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.is_cloud = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.lic_clashAutomation = ProtocolParser.ReadBool(stream);
						continue;
					case 88:
						instance.lic_allowClashBCFExport = ProtocolParser.ReadBool(stream);
						continue;
					case 96:
						instance.lic_isWorkflowEnabled = ProtocolParser.ReadBool(stream);
						continue;
					case 104:
						instance.lic_isSeparatedProcoreStatuses = ProtocolParser.ReadBool(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}
		
		public static UploadArgs DeserializeLength(Stream stream, int length, UploadArgs instance)
		{
			// No prefix is read; the limit is length bytes from the current Position.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// In the bounded readers, a -1 before the limit throws EndOfStreamException,
				// because the declared length promised more bytes.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.lic_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.lic_name = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.lic_role = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.lic_region = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.lic_frozen = ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.is_cloud = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.lic_clashAutomation = ProtocolParser.ReadBool(stream);
						continue;
					case 88:
						instance.lic_allowClashBCFExport = ProtocolParser.ReadBool(stream);
						continue;
					case 96:
						instance.lic_isWorkflowEnabled = ProtocolParser.ReadBool(stream);
						continue;
					case 104:
						instance.lic_isSeparatedProcoreStatuses = ProtocolParser.ReadBool(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		public static void Serialize(Stream stream, UploadArgs instance)
		{
			// An empty string is not null, so it is still written, as key 10 followed by length 0.
			if (instance.folder != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.folder);
			}
			if (instance.name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.name);
			}
			// lic_id is written even when 0; a negative value is sent as its 64-bit
			// two's-complement varint of ten bytes.
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.lic_id);
			if (instance.lic_name != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteString(stream, instance.lic_name);
			}
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.lic_role);
			if (instance.lic_region != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteString(stream, instance.lic_region);
			}
			// Flags are written unconditionally, so each one adds a key byte and its value even
			// when false.
			stream.WriteByte(56);
			ProtocolParser.WriteBool(stream, instance.lic_frozen);
			stream.WriteByte(64);
			ProtocolParser.WriteBool(stream, instance.is_cloud);
			if (instance.shared_location_path != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteString(stream, instance.shared_location_path);
			}
			stream.WriteByte(80);
			ProtocolParser.WriteBool(stream, instance.lic_clashAutomation);
			stream.WriteByte(88);
			ProtocolParser.WriteBool(stream, instance.lic_allowClashBCFExport);
			stream.WriteByte(96);
			ProtocolParser.WriteBool(stream, instance.lic_isWorkflowEnabled);
			stream.WriteByte(104);
			// Field 13 is the last one, and no terminator or length is written after it, so
			// framing is up to the caller.
			ProtocolParser.WriteBool(stream, instance.lic_isSeparatedProcoreStatuses);
		}
		
		public static byte[] SerializeToBytes(UploadArgs instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray must run inside the using block, before the pooled stream is disposed.
				return ms.ToArray();
			}
		}

	}
	
}
