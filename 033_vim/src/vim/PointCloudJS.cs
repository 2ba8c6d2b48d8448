/*
 * Reads and writes a point cloud description as a protocol buffer message, with one key byte per
 * field (field number shifted left three bits, OR'd with the wire type). Three core readers differ
 * only in how they find the end of the message: end of stream, a varint length prefix, or a length
 * the caller passes in. The other Deserialize overloads create or wrap an instance and hand off to
 * those readers. Repeated fields append to lists and scalar fields overwrite. Serialize writes the
 * same keys in field-number order, so its output reads back through any of the readers.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace vim
{
	public class PointCloudJS
	{
		/// <summary>
		/// The numeric values are what goes on the wire under key 40; readers cast the varint
		/// straight to this enum, so a value such as 7 is kept as (OutputFormat)7 without any
		/// check.
		/// </summary>
		public enum OutputFormat
		{
			BINARY = 0,
			LAS = 1,
			LAZ = 2,
		}
		/// <summary>
		/// Each list entry is written under key 48 as a varint of this numeric value; unknown
		/// numbers pass through the cast unchanged, as with OutputFormat.
		/// </summary>
		public enum PointAttribute
		{
			POSITION_CARTESIAN = 0,
			COLOR_PACKED = 1,
			INTENSITY = 2,
			CLASSIFICATION = 3,
			RETURN_NUMBER = 4,
			NUMBER_OF_RETURNS = 5,
			SOURCE_ID = 6,
			GPS_TIME = 7,
			NORMAL_SPHEREMAPPED = 8,
			NORMAL_OCT16 = 9,
			NORMAL = 10,
		}

		public string version { get; set; }
		public string octreeDir { get; set; }
		/// <summary>
		/// Repeated field 3: each double has its own key byte 25, so N values take N times 9 bytes
		/// (1 key byte plus 8 data bytes) and come back in the same order.
		/// </summary>
		public List<double> boundingBox { get; set; }
		public OutputFormat outputFormat { get; set; }
		public List<PointAttribute> pointAttributes { get; set; }
		public double spacing { get; set; }
		public double minSpacing { get; set; }
		/// <summary>
		/// Written and read as a raw 8-byte fixed64 (key 73), not as a varint.
		/// </summary>
		public ulong content_hash { get; set; }
		public double scale { get; set; }
		/// <summary>
		/// The varint holds the int widened to ulong, so -1 goes out as 0xFFFFFFFFFFFFFFFF in ten
		/// bytes, and the unchecked (int) cast on read gives -1 again.
		/// </summary>
		public int hierarchyStepSize { get; set; }
		public long numAccepted { get; set; }
		public string projection { get; set; }

		/// <summary>
		/// Reads until the stream reports end of data, so the stream must hold exactly one message
		/// and nothing after it.
		/// </summary>
		public static PointCloudJS Deserialize(Stream stream)
		{
			PointCloudJS instance = new PointCloudJS();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// For messages preceded by a varint byte count, such as several messages written back to
		/// back.
		/// </summary>
		public static PointCloudJS DeserializeLengthDelimited(Stream stream)
		{
			PointCloudJS instance = new PointCloudJS();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Use this when the caller has already read the byte count, so the stream is at the first
		/// field key.
		/// </summary>
		public static PointCloudJS DeserializeLength(Stream stream, int length)
		{
			PointCloudJS instance = new PointCloudJS();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static PointCloudJS Deserialize(byte[] buffer)
		{
			PointCloudJS instance = new PointCloudJS();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance instead of a new one; its existing list entries are kept and
		/// new values are appended to them.
		/// </summary>
		public static PointCloudJS Deserialize(byte[] buffer, PointCloudJS instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static PointCloudJS Deserialize(Stream stream, PointCloudJS instance)
		{
			// Lists already present on a reused instance are not cleared, so repeated fields
			// append after their old contents.
			if(instance.boundingBox == null)
				instance.boundingBox = new List<double>();
			// Field 5 may be missing from the input, so the default is set first; a missing field
			// then reads back as BINARY and not as a stale value.
			instance.outputFormat = OutputFormat.BINARY;
			if(instance.pointAttributes == null)
				instance.pointAttributes = new List<PointAttribute>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				// In this reader, end of stream is the normal way out and not an error.
				if (keyByte == -1)
				{
					break;
				}
				switch (keyByte)
				{
					case 10: //10 = 1<<3 | 0b010=  LengthDelimited
					{
						instance.version = ProtocolParser.ReadString(stream);
						continue;
					}
					case 18: //18 = 2<<3 | 0b010=  LengthDelimited
					{
						instance.octreeDir = ProtocolParser.ReadString(stream);
						continue;
					}
					// No case exists for field 4; a key such as 32 (4<<3 | 0) falls to default and
					// is skipped.
					case 25: //25 = 3<<3 | 0b001=  Fixed size 64 bit
					{
						instance.boundingBox.Add(ProtocolParser.ReadDouble(stream));
						continue;
					}
					case 40: //40 = 5<<3 | 0b000=  Variable length int
					{
						instance.outputFormat = (OutputFormat)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 48: //48 = 6<<3 | 0b000=  Variable length int
					{
						instance.pointAttributes.Add((PointAttribute)ProtocolParser.ReadUInt64(stream));
						continue;
					}
					case 57: //57 = 7<<3 | 0b001=  Fixed size 64 bit
					{
						instance.spacing = ProtocolParser.ReadDouble(stream);
						continue;
					}
					case 65: //65 = 8<<3 | 0b001=  Fixed size 64 bit
					{
						instance.minSpacing = ProtocolParser.ReadDouble(stream);
						continue;
					}
					case 73: //73 = 9<<3 | 0b001=  Fixed size 64 bit
					{
						instance.content_hash = ProtocolParser.ReadFixed64(stream);
						continue;
					}
					case 81: //81 = 10<<3 | 0b001=  Fixed size 64 bit
					{
						instance.scale = ProtocolParser.ReadDouble(stream);
						continue;
					}
					case 88: //88 = 11<<3 | 0b000=  Variable length int
					{
						// ReadUInt64 gives a ulong, and the unchecked cast keeps its low 32 bits;
						// this undoes the sign extension done by Serialize.
						instance.hierarchyStepSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 96: //96 = 12<<3 | 0b000=  Variable length int
					{
						instance.numAccepted = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 106: //106 = 13<<3 | 0b010=  LengthDelimited
					{
						instance.projection = ProtocolParser.ReadString(stream);
						continue;
					}
					default:
						// Key bytes for fields above 15, or for fields that have no case, end up
						// here; ReadKey gets the byte already taken from the stream and decodes
						// the rest of the key from there.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						// A key with field number 0 cannot be valid, so reading stops with an
						// exception instead of skipping bytes that were misread.
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						// The wire type in the key tells SkipKey how many bytes to pass over, so
						// unknown fields are stepped over without being stored.
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}


			return instance;
		}

		public static PointCloudJS DeserializeLengthDelimited(Stream stream, PointCloudJS instance)
		{
			if (instance.boundingBox == null)
				instance.boundingBox = new List<double>();
			instance.outputFormat = OutputFormat.BINARY;
			if (instance.pointAttributes == null)
				instance.pointAttributes = new List<PointAttribute>();
			// The prefix is relative to the position just after it. For example, a prefix byte 32
			// at position 0 leaves Position at 1, so limit becomes 33. Reading Position requires a
			// stream that can report it.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// The prefix promised more bytes than the stream holds, so running out here means
				// the input was cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10: //10 = 1<<3 | 0b010=  LengthDelimited
						{
							instance.version = ProtocolParser.ReadString(stream);
							continue;
						}
					case 18: //18 = 2<<3 | 0b010=  LengthDelimited
						{
							instance.octreeDir = ProtocolParser.ReadString(stream);
							continue;
						}
					case 25: //25 = 3<<3 | 0b001=  Fixed size 64 bit
						{
							instance.boundingBox.Add(ProtocolParser.ReadDouble(stream));
							continue;
						}
					case 40: //40 = 5<<3 | 0b000=  Variable length int
						{
							instance.outputFormat = (OutputFormat)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 48: //48 = 6<<3 | 0b000=  Variable length int
						{
							instance.pointAttributes.Add((PointAttribute)ProtocolParser.ReadUInt64(stream));
							continue;
						}
					case 57: //57 = 7<<3 | 0b001=  Fixed size 64 bit
						{
							instance.spacing = ProtocolParser.ReadDouble(stream);
							continue;
						}
					case 65: //65 = 8<<3 | 0b001=  Fixed size 64 bit
						{
							instance.minSpacing = ProtocolParser.ReadDouble(stream);
							continue;
						}
					case 73: //73 = 9<<3 | 0b001=  Fixed size 64 bit
						{
							instance.content_hash = ProtocolParser.ReadFixed64(stream);
							continue;
						}
					case 81: //81 = 10<<3 | 0b001=  Fixed size 64 bit
						{
							instance.scale = ProtocolParser.ReadDouble(stream);
							continue;
						}
					case 88: //88 = 11<<3 | 0b000=  Variable length int
						{
							instance.hierarchyStepSize = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 96: //96 = 12<<3 | 0b000=  Variable length int
						{
							instance.numAccepted = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 106: //106 = 13<<3 | 0b010=  LengthDelimited
						{
							instance.projection = ProtocolParser.ReadString(stream);
							continue;
						}
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A field whose data runs past the limit leaves Position beyond it; the loop then
			// stops, and this check turns that overrun into an exception.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");



			return instance;
		}

		public static PointCloudJS DeserializeLength(Stream stream, int length, PointCloudJS instance)
		{
			if (instance.boundingBox == null)
				instance.boundingBox = new List<double>();
			instance.outputFormat = OutputFormat.BINARY;
			if (instance.pointAttributes == null)
				instance.pointAttributes = new List<PointAttribute>();
			// Same bounded loop as the length-prefixed reader, but no prefix is read, because the
			// caller supplied the length.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10: //10 = 1<<3 | 0b010=  LengthDelimited
						{
							instance.version = ProtocolParser.ReadString(stream);
							continue;
						}
					case 18: //18 = 2<<3 | 0b010=  LengthDelimited
						{
							instance.octreeDir = ProtocolParser.ReadString(stream);
							continue;
						}
					case 25: //25 = 3<<3 | 0b001=  Fixed size 64 bit
						{
							instance.boundingBox.Add(ProtocolParser.ReadDouble(stream));
							continue;
						}
					case 40: //40 = 5<<3 | 0b000=  Variable length int
						{
							instance.outputFormat = (OutputFormat)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 48: //48 = 6<<3 | 0b000=  Variable length int
						{
							instance.pointAttributes.Add((PointAttribute)ProtocolParser.ReadUInt64(stream));
							continue;
						}
					case 57: //57 = 7<<3 | 0b001=  Fixed size 64 bit
						{
							instance.spacing = ProtocolParser.ReadDouble(stream);
							continue;
						}
					case 65: //65 = 8<<3 | 0b001=  Fixed size 64 bit
						{
							instance.minSpacing = ProtocolParser.ReadDouble(stream);
							continue;
						}
					case 73: //73 = 9<<3 | 0b001=  Fixed size 64 bit
						{
							instance.content_hash = ProtocolParser.ReadFixed64(stream);
							continue;
						}
					case 81: //81 = 10<<3 | 0b001=  Fixed size 64 bit
						{
							instance.scale = ProtocolParser.ReadDouble(stream);
							continue;
						}
					case 88: //88 = 11<<3 | 0b000=  Variable length int
						{
							instance.hierarchyStepSize = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 96: //96 = 12<<3 | 0b000=  Variable length int
						{
							instance.numAccepted = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 106: //106 = 13<<3 | 0b010=  LengthDelimited
						{
							instance.projection = ProtocolParser.ReadString(stream);
							continue;
						}
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");



			return instance;
		}

		/// <summary>
		/// Strings and lists are written only when non-null, while each numeric field is always
		/// written, even when zero, so the output is never empty. A null or empty list writes
		/// nothing and reads back as an empty list.
		/// </summary>
		public static void Serialize(Stream stream, PointCloudJS instance)
		{
            var variableStr11 = instance.version;
            if (variableStr11 != null)
            {
                // Both key and value go out together, so a null string is left out entirely and
                // reads back as null.
                stream.WriteByte((byte)10);
                ProtocolParser.WriteString(stream, variableStr11);
            }
            var variableStr12 = instance.octreeDir;
            if (variableStr12 != null)
            {
                stream.WriteByte((byte)18);
                ProtocolParser.WriteString(stream, variableStr12);
            }
            // One key per element rather than a packed block, which matches the per-key Add in the
            // readers.
            if (instance.boundingBox != null)
            {
                foreach (var element in instance.boundingBox)
                {
                    stream.WriteByte((byte)25);
                    ProtocolParser.WriteDouble(stream, element);
                }
            }
            // Always written, even for BINARY; the readers set BINARY as the default anyway, so
            // leaving the field out would read back the same.
            stream.WriteByte((byte)40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.outputFormat);
            if (instance.pointAttributes != null)
            {
                foreach (var element in instance.pointAttributes)
                {
                    stream.WriteByte((byte)48);
                    ProtocolParser.WriteUInt64(stream, (ulong)element);
                }
            }
            stream.WriteByte((byte)57);
            ProtocolParser.WriteDouble(stream, instance.spacing);
            stream.WriteByte((byte)65);
            ProtocolParser.WriteDouble(stream, instance.minSpacing);
            stream.WriteByte((byte)73);
            ProtocolParser.WriteFixed64(stream, instance.content_hash);
            stream.WriteByte((byte)81);
            ProtocolParser.WriteDouble(stream, instance.scale);
            stream.WriteByte((byte)88);
            // Casting a negative int to ulong sign-extends, so negative values take the full ten
            // varint bytes.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.hierarchyStepSize);
            stream.WriteByte((byte)96);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.numAccepted);
            var variableStr13 = instance.projection;
            if (variableStr13 != null)
            {
                stream.WriteByte((byte)106);
                ProtocolParser.WriteString(stream, variableStr13);
            }
		}

		/// <summary>
		/// Writes into a pooled stream from the parser's RecyclableMemoryStreamManager instead of a
		/// fresh MemoryStream.
		/// </summary>
		public static byte[] SerializeToBytes(PointCloudJS instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray copies the bytes into a new array before the using block disposes the
				// pooled stream, so the returned array does not share its buffer.
				return ms.ToArray();
			}
		}
	}

}
