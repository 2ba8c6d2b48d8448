/*
 * Holds a plane as a normal vector and a distance, plus a bind normal and a double-precision bind
 * distance, and converts it to and from protobuf wire format. As in CameraTransform, the
 * convenience Deserialize overloads feed three readers. These stop at the end of the stream, after
 * a varint length prefix, or after a caller-given length. Serialize writes fields 1 to 4 in order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Unlike CameraTransform, no reader here resets any field first, so reading into a reused
	/// instance keeps the old values of fields the input lacks.
	/// </summary>
	public class SPlane
	{
		/// <summary>
		/// normal and normalBind are public fields so the readers can pass them by ref to the
		/// Vector3 decoder.
		/// </summary>
		public vim.Vector3 normal = default;
		public float dist  { get; set; }

		public vim.Vector3 normalBind = default;
		/// <summary>
		/// distBind is a double carried in field 4 with wire type 1 (fixed 8 bytes), while dist is
		/// a float in field 2 with wire type 5 (fixed 4 bytes).
		/// </summary>
		public double distBind  { get; set; }

		/// <summary>
		/// Dist and Normal simply forward to dist and normal.
		/// </summary>
		public float Dist
		{
			get { return dist; }
			set { dist = value; }
		}


		public vim.Vector3 Normal
		{
			get { return normal; }
			set { normal = value; }
		}

		public static SPlane Deserialize(Stream stream)
		{
			SPlane instance = new SPlane();
			Deserialize(stream, instance);
			return instance;
		}

		public static SPlane DeserializeLengthDelimited(Stream stream)
		{
			SPlane instance = new SPlane();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SPlane DeserializeLength(Stream stream, int length)
		{
			SPlane instance = new SPlane();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SPlane Deserialize(byte[] buffer)
		{
			SPlane instance = new SPlane();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SPlane Deserialize(byte[] buffer, SPlane instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Consumes the stream to its end. Key 10 is field 1 length-delimited, 21 is field 2 fixed
		/// 32-bit, 26 is field 3 length-delimited, and 33 is field 4 fixed 64-bit.
		/// </summary>
		public static SPlane Deserialize(Stream stream, SPlane instance)
		{

            while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
						continue;
					case 21:
						instance.dist = ProtocolParser.ReadFloat(stream);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.normalBind);
						continue;
					case 33:
						instance.distBind = ProtocolParser.ReadDouble(stream);
						continue;
					default:
						// Multi-byte or unrecognized keys are parsed in full. Field 0 aborts the
						// read, and other fields are skipped by wire type.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		/// <summary>
		/// Bounded by a varint length read first: the limit is that length added to the position
		/// just after the prefix. If the stream ends early, this throws EndOfStreamException.
		/// </summary>
		public static SPlane DeserializeLengthDelimited(Stream stream, SPlane instance)
		{
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();


				switch (keyByte)
				{
					case 10:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
						continue;
					case 21:
						instance.dist = ProtocolParser.ReadFloat(stream);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.normalBind);
						continue;
					case 33:
						instance.distBind = ProtocolParser.ReadDouble(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			// Overrunning the limit raises InvalidOperationException, for example when a nested
			// vector's own length runs past it.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// The caller supplies the length, counted from the current position; the checks match the
		/// length-prefixed reader.
		/// </summary>
		public static SPlane DeserializeLength(Stream stream, int length, SPlane instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();


				switch (keyByte)
				{
					case 10:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
						continue;
					case 21:
						instance.dist = ProtocolParser.ReadFloat(stream);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.normalBind);
						continue;
					case 33:
						instance.distBind = ProtocolParser.ReadDouble(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Always writes all four fields, even when they are zero. Each nested vector is encoded
		/// into a pooled buffer first so its length can be written before its bytes.
		/// </summary>
		public static void Serialize(Stream stream, SPlane instance)
        {
			stream.WriteByte(0x0A);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.normal);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			stream.WriteByte(0x15);
					ProtocolParser.WriteFloat(stream, instance.dist);
			stream.WriteByte(0x1A);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.normalBind);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			// 0x21 is field 4 with wire type 1, the 8-byte double.
			stream.WriteByte(0x21);
					ProtocolParser.WriteDouble(stream, instance.distBind);
		}

		/// <summary>
		/// Returns a new array copied from the pooled stream before the using block disposes it.
		/// </summary>
		public static byte[] SerializeToBytes(SPlane instance)
        {
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
