/*
 * Holds a camera view (position, forward and up vectors, field of view, view-to-world scale,
 * camera type, and a second set of bind vectors) and converts it to and from protobuf wire format.
 * Every Deserialize overload funnels into one of three readers that differ only in where they
 * stop: at the end of the stream, after a varint length prefix, or after a caller-given length.
 * Serialize writes fields 1 through 9 in order, buffering each nested vector to learn its length
 * first. SerializeToBytes wraps Serialize to return an array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Camera view record that round-trips through protobuf wire format; vector fields are
	/// vectors and start out zero.
	/// </summary>
	public class CameraTransform
	{
		/// <summary>
		/// Written as a protobuf varint in field 6. Perspective, the zero value, is never written,
		/// and every reader assumes it when the field is absent.
		/// </summary>
		public enum CameraType { 
			Perspective = 0,
			Orthogonal = 1
		}
		/// <summary>
		/// These are public fields rather than properties so the readers can pass them by ref to
		/// the vector decoders; a C# property cannot be passed by ref.
		/// </summary>
		public vim.Vector3 position = default;
		public vim.Vector3 forward = default;
		public vim.Vector3 up = default;
		public float fov  { get; set; }
		public float viewToWorldScale  { get; set; }
		public CameraTransform.CameraType type  { get; set; }
		/// <summary>
		/// positionBind is decoded and encoded as a Vector3d in field 7, unlike the Vector3 values
		/// forwardBind (field 8) and upBind (field 9).
		/// </summary>
		public vim.Vector3d positionBind = default;
		public vim.Vector3 forwardBind = default;
		public vim.Vector3 upBind = default;

		public CameraTransform () {
		}

		/// <summary>
		/// Copies all nine stored values one by one from other, which must not be null.
		/// </summary>
		public CameraTransform(CameraTransform other)
		{
			forward = other.forward;
			up = other.up;
			fov = other.fov;
			viewToWorldScale = other.viewToWorldScale;
			type = other.type;
			position = other.position;
			forwardBind = other.forwardBind;
			upBind = other.upBind;
			positionBind = other.positionBind;
		}

		/// <summary>
		/// Position, Forward and Up read and write the public fields directly, so a property and
		/// its field always agree.
		/// </summary>
		public vim.Vector3 Position
		{
			get { return position; }
			set { position = value; }
		}


		public vim.Vector3 Forward
		{
			get { return forward; }
			set { forward = value; }
		}


		public vim.Vector3 Up
		{
			get { return up; }
			set { up = value; }
		}


		/// <summary>
		/// Each convenience overload creates a fresh instance and hands it to the matching reader.
		/// The byte-array forms wrap the buffer in a MemoryStream and read it to its end.
		/// </summary>
		public static CameraTransform Deserialize(Stream stream)
		{
			CameraTransform instance = new CameraTransform();
			Deserialize(stream, instance);
			return instance;
		}

		public static CameraTransform DeserializeLengthDelimited(Stream stream)
		{
			CameraTransform instance = new CameraTransform();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static CameraTransform DeserializeLength(Stream stream, int length)
		{
			CameraTransform instance = new CameraTransform();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static CameraTransform Deserialize(byte[] buffer)
		{
			CameraTransform instance = new CameraTransform();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into an existing instance. Fields absent from the buffer keep their current
		/// values, except type, which the reader resets to Perspective.
		/// </summary>
		public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads fields until ReadByte returns -1, so the whole rest of the stream is taken as one
		/// message. Single-byte keys are matched directly as (field &lt;&lt; 3) | wire type: for
		/// example 37 is field 4 with wire type 5 (32-bit), and 48 is field 6 as a varint.
		/// </summary>
		public static CameraTransform Deserialize(Stream stream, CameraTransform instance)
		{

			// Reset first because Serialize omits field 6 for Perspective. Without this, a reused
			// instance would keep an older Orthogonal value.
			instance.type = CameraTransform.CameraType.Perspective;
            while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
						continue;
					case 18:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.up);
						continue;
					case 37:
						instance.fov = ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						// The varint is cast with no range check, so a value other than 0 or 1
						// yields an unnamed CameraType value.
						instance.type = (CameraTransform.CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
						continue;
					case 66:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.forwardBind);
						continue;
					case 74:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.upBind);
						continue;
					default:
						// Any other key byte, including the first byte of a multi-byte key, is
						// parsed in full. Field 0 is invalid in protobuf and aborts the read; any
						// other unknown field is skipped according to its wire type, so extra
						// fields do not stop the read.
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
		/// Reads a varint length and stops once the stream position passes that many bytes. For
		/// example, a one-byte prefix 40 read at position 100 leaves Position at 101, so limit =
		/// 141. The stream must report Position.
		/// </summary>
		public static CameraTransform DeserializeLengthDelimited(Stream stream, CameraTransform instance)
		{
			instance.type = CameraTransform.CameraType.Perspective;
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Reaching the end before the limit means the message is truncated, so this throws
				// instead of stopping quietly.
				if (keyByte == -1)
					throw new EndOfStreamException();


				switch (keyByte)
				{
					case 10:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
						continue;
					case 18:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.up);
						continue;
					case 37:
						instance.fov = ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						instance.type = (CameraTransform.CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
						continue;
					case 66:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.forwardBind);
						continue;
					case 74:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.upBind);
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

			// A field whose encoding runs across the limit leaves the position beyond it, and that
			// case is rejected here.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Works like the length-prefixed reader, but the caller supplies the byte count, measured
		/// from the current position.
		/// </summary>
		public static CameraTransform DeserializeLength(Stream stream, int length, CameraTransform instance)
		{
			instance.type = CameraTransform.CameraType.Perspective;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();


				switch (keyByte)
				{
					case 10:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
						continue;
					case 18:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.up);
						continue;
					case 37:
						instance.fov = ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.viewToWorldScale = ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						instance.type = (CameraTransform.CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
						continue;
					case 66:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.forwardBind);
						continue;
					case 74:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.upBind);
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
		/// Writes every field in field order, including zero vectors and zero floats. The one
		/// exception is type, which is written only when it is not Perspective.
		/// </summary>
		public static void Serialize(Stream stream, CameraTransform instance)
        {
			// 0x0A is field 1 with wire type 2. Each nested vector is encoded into a pooled
			// temporary stream first, because its length prefix must come before its bytes and is
			// known only after encoding.
			stream.WriteByte(0x0A);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.position);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			stream.WriteByte(0x12);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.forward);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			stream.WriteByte(0x1A);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.up);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			// 0x25 and 0x2D are fields 4 and 5 with wire type 5, so fov and viewToWorldScale are
			// written as fixed 4-byte floats.
			stream.WriteByte(0x25);
					ProtocolParser.WriteFloat(stream, instance.fov);
			stream.WriteByte(0x2D);
					ProtocolParser.WriteFloat(stream, instance.viewToWorldScale);
			if (instance.type != CameraTransform.CameraType.Perspective)
			{
				stream.WriteByte(0x30);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}

			stream.WriteByte(0x3A);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3d.Serialize(msField, instance.positionBind);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			stream.WriteByte(0x42);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.forwardBind);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

			stream.WriteByte(0x4A);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msField, instance.upBind);
					uint fieldLength = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, fieldLength);
					msField.WriteTo(stream);
				}

		}

		/// <summary>
		/// Encodes through a pooled stream and copies the bytes out with ToArray before the using
		/// block disposes the stream.
		/// </summary>
		public static byte[] SerializeToBytes(CameraTransform instance)
        {
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
