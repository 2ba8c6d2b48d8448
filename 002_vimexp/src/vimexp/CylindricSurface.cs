/*
 * Reads and writes a cylinder-patch record in the Protocol Buffers wire format, and gives a rough
 * box around it. There are three reader variants, and they differ only in where they stop. Each
 * one reads a one-byte key, uses it to pick the matching field of a new or caller-supplied
 * instance, and skips any field it does not know. The writer emits all thirteen wire fields in
 * ascending field-number order and nests each vector as a length-prefixed sub-message. The factory
 * overloads only create an instance and pass it to the matching reader, so reading into an
 * existing instance overwrites only the fields the input contains.
 */
using System;
using System.IO;
using System.Text.Json;
using SilentOrbit.ProtocolBuffers;
using System.Diagnostics.CodeAnalysis;


namespace vimexp
{
	public class CylindricSurface
	{
		  /// <summary>
		  /// Wire field 3, a fixed 64-bit double; GetApproximateBBox also uses it as the
		  /// half-extent in y and z.
		  /// </summary>
		  public double radius { get; set; }

		  public double min_angle { get; set; }

		  public double max_angle { get; set; }

		  /// <summary>
		  /// Wire fields 6 and 7; GetApproximateBBox uses them as the box's x range.
		  /// </summary>
		  public double min_x { get; set; }

		  public double max_x { get; set; }

		  public bool two_sided { get; set; }

		  /// <summary>
		  /// Wire field 9, sent as a varint through a ulong cast.
		  /// </summary>
		  public int mat_index { get; set; }

		  public int divider { get; set; }

		  public bool orientation_matches_surface_orientation { get; set; }

		  /// <summary>
		  /// Wire field 1, a nested message. It is a field rather than a property because only a
		  /// field can be passed by ref to the nested reader.
		  /// </summary>
		  public vim.Vector3d origin;

		  public vim.Vector3d axis;

		  public vim.Vector3d x_dir;

		  public vim.Vector3d y_dir;

		  public ulong hash;

		/// <summary>
		/// Reads until the stream ends, so the stream must hold exactly this one record and nothing
		/// after it.
		/// </summary>
		public static CylindricSurface Deserialize(Stream stream)
		{
			var instance = new CylindricSurface();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count in front of the record and stops after that many bytes.
		/// </summary>
		public static CylindricSurface DeserializeLengthDelimited(Stream stream)
		{
			var instance = new CylindricSurface();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Here the caller supplies the byte count instead of reading a prefix.
		/// </summary>
		public static CylindricSurface DeserializeLength(Stream stream, int length)
		{
			var instance = new CylindricSurface();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole buffer is read as one record.
		/// </summary>
		public static CylindricSurface Deserialize(byte[] buffer)
		{
			var instance = new CylindricSurface();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CylindricSurface Deserialize(byte[] buffer, CylindricSurface instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// A key byte is (field &lt;&lt; 3) | wire type. So 10 is field 1, length-delimited
		/// (1&lt;&lt;3|2). 25 is field 3 as a fixed 64-bit value (3&lt;&lt;3|1). 64 is field 8 as a
		/// varint (8&lt;&lt;3|0).
		/// </summary>
		public static CylindricSurface Deserialize(Stream stream, CylindricSurface instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				// In this reader, end of stream is the normal way out; the bounded readers treat
				// it as an error.
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.origin);
						continue;
					case 18:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.axis);
						continue;
					case 25:
						instance.radius = ProtocolParser.ReadDouble(stream);
						continue;
					case 33:
						instance.min_angle = ProtocolParser.ReadDouble(stream);
						continue;
					case 41:
						instance.max_angle = ProtocolParser.ReadDouble(stream);
						continue;
					case 49:
						instance.min_x = ProtocolParser.ReadDouble(stream);
						continue;
					case 57:
						instance.max_x = ProtocolParser.ReadDouble(stream);
						continue;
					case 64:
						instance.two_sided = ProtocolParser.ReadBool(stream);
						continue;
					case 72:
						// The varint is read as 64 bits, and the (int) cast keeps the low 32 bits
						// in an unchecked context. For example, -1 written as 0xFFFFFFFFFFFFFFFF
						// reads back as -1.
						instance.mat_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.divider = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.x_dir);
						continue;
					case 98:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.y_dir);
						continue;
					case 104:
						instance.orientation_matches_surface_orientation = ProtocolParser.ReadBool(stream);
						continue;
					// Unknown fields land here, and so do keys for field numbers 16 and up,
					// because those keys span more than one byte. ReadKey finishes decoding the
					// key from this first byte. SkipKey then moves past the value according to its
					// wire type.
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						// Zero is not a legal field number, so this means the bytes are not a
						// valid record.
						if (key.Field == 0u)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static CylindricSurface DeserializeLengthDelimited(Stream stream, CylindricSurface instance)
		{
			// The prefix becomes an absolute end position, which requires a stream whose Position
			// can be read.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			// The loop checks the boundary only between fields. A field whose value runs past the
			// end is caught after the loop.
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.origin);
						continue;
					case 18:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.axis);
						continue;
					case 25:
						instance.radius = ProtocolParser.ReadDouble(stream);
						continue;
					case 33:
						instance.min_angle = ProtocolParser.ReadDouble(stream);
						continue;
					case 41:
						instance.max_angle = ProtocolParser.ReadDouble(stream);
						continue;
					case 49:
						instance.min_x = ProtocolParser.ReadDouble(stream);
						continue;
					case 57:
						instance.max_x = ProtocolParser.ReadDouble(stream);
						continue;
					case 64:
						instance.two_sided = ProtocolParser.ReadBool(stream);
						continue;
					case 72:
						instance.mat_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.divider = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.x_dir);
						continue;
					case 98:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.y_dir);
						continue;
					case 104:
						instance.orientation_matches_surface_orientation = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0u)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			// Stopping beyond the end means the length prefix and the field contents disagree.
			if (stream.Position > length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static CylindricSurface DeserializeLength(Stream stream, int length, CylindricSurface instance)
		{
			// Same bounded loop as the length-prefixed reader, but the caller provides the count.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.origin);
						continue;
					case 18:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.axis);
						continue;
					case 25:
						instance.radius = ProtocolParser.ReadDouble(stream);
						continue;
					case 33:
						instance.min_angle = ProtocolParser.ReadDouble(stream);
						continue;
					case 41:
						instance.max_angle = ProtocolParser.ReadDouble(stream);
						continue;
					case 49:
						instance.min_x = ProtocolParser.ReadDouble(stream);
						continue;
					case 57:
						instance.max_x = ProtocolParser.ReadDouble(stream);
						continue;
					case 64:
						instance.two_sided = ProtocolParser.ReadBool(stream);
						continue;
					case 72:
						instance.mat_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.divider = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.x_dir);
						continue;
					case 98:
					vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.y_dir);
						continue;
					case 104:
						instance.orientation_matches_surface_orientation = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0u)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			if (stream.Position > limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Every field is written, including zero and false values, so a reader always finds all
		/// thirteen.
		/// </summary>
		public static void Serialize(Stream stream, CylindricSurface instance)
		{
			// The vector goes into a pooled scratch stream first, because its byte length has to
			// be written before its bytes.
			stream.WriteByte(0xA);
			using (var msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3d.Serialize(msInner, instance.origin);
				uint length = (uint)msInner.Length;
				ProtocolParser.WriteUInt32(stream, length);
				msInner.WriteTo(stream);
			}
			stream.WriteByte(0x12);
			using (var msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3d.Serialize(msInner, instance.axis);
				uint length = (uint)msInner.Length;
				ProtocolParser.WriteUInt32(stream, length);
				msInner.WriteTo(stream);
			}
			stream.WriteByte(0x19);
			ProtocolParser.WriteDouble(stream, instance.radius);

			stream.WriteByte(0x21);
			ProtocolParser.WriteDouble(stream, instance.min_angle);

			stream.WriteByte(0x29);
			ProtocolParser.WriteDouble(stream, instance.max_angle);

			stream.WriteByte(0x31);
			ProtocolParser.WriteDouble(stream, instance.min_x);

			stream.WriteByte(0x39);
			ProtocolParser.WriteDouble(stream, instance.max_x);

			stream.WriteByte(0x40);
			ProtocolParser.WriteBool(stream, instance.two_sided);

			stream.WriteByte(0x48);
			// A negative int cast to ulong is sign-extended and takes ten varint bytes; the
			// reader's (int) cast restores it.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.mat_index);

			stream.WriteByte(0x50);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.divider);

			stream.WriteByte(0x5A);
			using (var msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3d.Serialize(msInner, instance.x_dir);
				uint length = (uint)msInner.Length;
				ProtocolParser.WriteUInt32(stream, length);
				msInner.WriteTo(stream);
			}
			stream.WriteByte(0x62);
			using (var msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3d.Serialize(msInner, instance.y_dir);
				uint length = (uint)msInner.Length;
				ProtocolParser.WriteUInt32(stream, length);
				msInner.WriteTo(stream);
			}
			stream.WriteByte(0x68);
			ProtocolParser.WriteBool(stream, instance.orientation_matches_surface_orientation);
		}

		/// <summary>
		/// ToArray copies the bytes out before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(CylindricSurface instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Adds the eight corners of a box with x from min_x to max_x and y and z from -radius to
		/// radius. For example, radius 2, min_x 0 and max_x 5 give (0,-2,-2) to (5,2,2). The angle
		/// range is not considered, so the box spans the full circle.
		/// </summary>
		public BoundingBoxXYZ GetApproximateBBox()
		{
			var bbox = new BoundingBoxXYZ();
			bbox.AddPoint(new vim.Vector3d(this.min_x, -this.radius, -this.radius));
			bbox.AddPoint(new vim.Vector3d(this.min_x, -this.radius, this.radius));
			bbox.AddPoint(new vim.Vector3d(this.min_x, this.radius, this.radius));
			bbox.AddPoint(new vim.Vector3d(this.min_x, this.radius, -this.radius));
			bbox.AddPoint(new vim.Vector3d(this.max_x, -this.radius, -this.radius));
			bbox.AddPoint(new vim.Vector3d(this.max_x, -this.radius, this.radius));
			bbox.AddPoint(new vim.Vector3d(this.max_x, this.radius, this.radius));
			bbox.AddPoint(new vim.Vector3d(this.max_x, this.radius, -this.radius));
			return bbox;
		}
	}
}
