/*
 * Holds a 3×3 double-precision matrix as a reference type and encodes it as a protocol-buffer
 * message with nine double fields. Decoders reset the target to the identity matrix, then
 * overwrite the cells whose tags they read, stopping at end of stream or at a byte limit. The
 * multiply operator treats a null operand as the identity and always returns a new object. Copy
 * and the transpose helper also build new instances rather than changing this one.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Text.Json;

namespace vimexp
{	
		/// <summary>
		/// A class, so new Matrix3x3d() starts with all cells zero, not the identity, and decoders
		/// that take an instance change that object in place.
		/// </summary>
		public class Matrix3x3d
	{
		public double m00 { get; set; } // Field ID: 1
		public double m01 { get; set; } // Field ID: 2
		public double m02 { get; set; } // Field ID: 3
		public double m10 { get; set; } // Field ID: 4
		public double m11 { get; set; } // Field ID: 5
		public double m12 { get; set; } // Field ID: 6
		public double m20 { get; set; } // Field ID: 7
		public double m21 { get; set; } // Field ID: 8
		public double m22 { get; set; } // Field ID: 9
		/// <summary>
		/// Each short overload creates a new instance and hands it to the overload that takes an
		/// instance.
		/// </summary>
		public static vimexp.Matrix3x3d Deserialize(Stream stream)
		{vimexp.Matrix3x3d instance = new vimexp.Matrix3x3d();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static vimexp.Matrix3x3d DeserializeLengthDelimited(Stream stream)
		{vimexp.Matrix3x3d instance = new vimexp.Matrix3x3d();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vimexp.Matrix3x3d DeserializeLength(Stream stream, int length)
		{vimexp.Matrix3x3d instance = new vimexp.Matrix3x3d();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vimexp.Matrix3x3d Deserialize(byte[] buffer)
		{vimexp.Matrix3x3d instance = new vimexp.Matrix3x3d();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// The instance passed in is changed in place and is also returned. Every cell it held
		/// before is overwritten by the reset.
		/// </summary>
		public static vimexp.Matrix3x3d Deserialize(byte[] buffer, Matrix3x3d instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vimexp.Matrix3x3d Deserialize(Stream stream, Matrix3x3d instance)
		{
			// Absent cells become identity entries. For example, an empty input decodes to the
			// identity matrix, not to zeros.
			instance.m00 = 1d;
			instance.m01 = 0d;
			instance.m02 = 0d;
			instance.m10 = 0d;
			instance.m11 = 1d;
			instance.m12 = 0d;
			instance.m20 = 0d;
			instance.m21 = 0d;
			instance.m22 = 1d;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch (keyByte)
				{
					// Each key is (field << 3) | 1, the fixed64 wire type for doubles. 9 is field
					// 1 and 73 is field 9, and each step of 8 moves to the next field.
					case 9:
						instance.m00 = ProtocolParser.ReadDouble(stream);
						continue;
					case 17:
						instance.m01 = ProtocolParser.ReadDouble(stream);
						continue;
					case 25:
						instance.m02 = ProtocolParser.ReadDouble(stream);
						continue;
					case 33:
						instance.m10 = ProtocolParser.ReadDouble(stream);
						continue;
					case 41:
						instance.m11 = ProtocolParser.ReadDouble(stream);
						continue;
					case 49:
						instance.m12 = ProtocolParser.ReadDouble(stream);
						continue;
					case 57:
						instance.m20 = ProtocolParser.ReadDouble(stream);
						continue;
					case 65:
						instance.m21 = ProtocolParser.ReadDouble(stream);
						continue;
					case 73:
						instance.m22 = ProtocolParser.ReadDouble(stream);
						continue;
					default: 
						// Keys not in the switch are decoded in full. Field 0 is rejected, and any
						// other field is skipped.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}
	

	
		public static vimexp.Matrix3x3d DeserializeLengthDelimited(Stream stream, Matrix3x3d instance)
		{
			instance.m00 = 1d;
			instance.m01 = 0d;
			instance.m02 = 0d;
			instance.m10 = 0d;
			instance.m11 = 1d;
			instance.m12 = 0d;
			instance.m20 = 0d;
			instance.m21 = 0d;
			instance.m22 = 1d;
			// The prefix counts the message bytes that follow it. Adding Position makes it an
			// absolute end offset.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Ending exactly at limit is normal. Going past it means a field value overran the
				// declared length.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				// The stream ending early, before limit, is treated as truncation.
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 9:
						instance.m00 = ProtocolParser.ReadDouble(stream);
						continue;
					case 17:
						instance.m01 = ProtocolParser.ReadDouble(stream);
						continue;
					case 25:
						instance.m02 = ProtocolParser.ReadDouble(stream);
						continue;
					case 33:
						instance.m10 = ProtocolParser.ReadDouble(stream);
						continue;
					case 41:
						instance.m11 = ProtocolParser.ReadDouble(stream);
						continue;
					case 49:
						instance.m12 = ProtocolParser.ReadDouble(stream);
						continue;
					case 57:
						instance.m20 = ProtocolParser.ReadDouble(stream);
						continue;
					case 65:
						instance.m21 = ProtocolParser.ReadDouble(stream);
						continue;
					case 73:
						instance.m22 = ProtocolParser.ReadDouble(stream);
						continue;
					default: 
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}


		public static vimexp.Matrix3x3d DeserializeLength(Stream stream, int length, Matrix3x3d instance)
		{
			instance.m00 = 1d;
			instance.m01 = 0d;
			instance.m02 = 0d;
			instance.m10 = 0d;
			instance.m11 = 1d;
			instance.m12 = 0d;
			instance.m20 = 0d;
			instance.m21 = 0d;
			instance.m22 = 1d;
			// The caller gives the length directly, and no prefix is read.
			long limit = stream.Position + length;
			while(true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 9:
						instance.m00 = ProtocolParser.ReadDouble(stream);
						continue;
					case 17:
						instance.m01 = ProtocolParser.ReadDouble(stream);
						continue;
					case 25:
						instance.m02 = ProtocolParser.ReadDouble(stream);
						continue;
					case 33:
						instance.m10 = ProtocolParser.ReadDouble(stream);
						continue;
					case 41:
						instance.m11 = ProtocolParser.ReadDouble(stream);
						continue;
					case 49:
						instance.m12 = ProtocolParser.ReadDouble(stream);
						continue;
					case 57:
						instance.m20 = ProtocolParser.ReadDouble(stream);
						continue;
					case 65:
						instance.m21 = ProtocolParser.ReadDouble(stream);
						continue;
					case 73:
						instance.m22 = ProtocolParser.ReadDouble(stream);
						continue;
					default: 
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}

	
		/// <summary>
		/// All nine cells are always written, so the output is always 81 bytes: nine 1-byte keys
		/// and nine 8-byte doubles.
		/// </summary>
		public static void Serialize(Stream stream, vimexp.Matrix3x3d instance)
		{
			stream.WriteByte(9);
			ProtocolParser.WriteDouble(stream, instance.m00);
			stream.WriteByte(17);
			ProtocolParser.WriteDouble(stream, instance.m01);
			stream.WriteByte(25);
			ProtocolParser.WriteDouble(stream, instance.m02);
			stream.WriteByte(33);
			ProtocolParser.WriteDouble(stream, instance.m10);
			stream.WriteByte(41);
			ProtocolParser.WriteDouble(stream, instance.m11);
			stream.WriteByte(49);
			ProtocolParser.WriteDouble(stream, instance.m12);
			stream.WriteByte(57);
			ProtocolParser.WriteDouble(stream, instance.m20);
			stream.WriteByte(65);
			ProtocolParser.WriteDouble(stream, instance.m21);
			stream.WriteByte(73);
			ProtocolParser.WriteDouble(stream, instance.m22);
		}
		
		public static byte[] SerializeToBytes(vimexp.Matrix3x3d instance)
		{
			// ToArray copies the bytes before disposal, so the returned array outlives the stream.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vimexp.Matrix3x3d.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// A null operand acts as the identity. null × b returns a copy of b, a × null returns a
		/// copy of a, and null × null returns null. The operands themselves are never changed.
		/// </summary>
		public static Matrix3x3d operator *(Matrix3x3d a, Matrix3x3d b) {
			if (a == null)
				return b?.Copy();
			if (b == null)
				return a.Copy();
			// Cell (i, j) is the sum over k of a(i, k) × b(k, j), the same row-by-column product
			// as the float struct.
			return new Matrix3x3d {
			m00 = a.m00*b.m00 + a.m01*b.m10 + a.m02*b.m20, m10 = a.m10*b.m00 + a.m11*b.m10 + a.m12*b.m20, m20 = a.m20*b.m00 + a.m21*b.m10 + a.m22*b.m20,
			m01 = a.m00*b.m01 + a.m01*b.m11 + a.m02*b.m21, m11 = a.m10*b.m01 + a.m11*b.m11 + a.m12*b.m21, m21 = a.m20*b.m01 + a.m21*b.m11 + a.m22*b.m21,
			m02 = a.m00*b.m02 + a.m01*b.m12 + a.m02*b.m22, m12 = a.m10*b.m02 + a.m11*b.m12 + a.m12*b.m22, m22 = a.m20*b.m02 + a.m21*b.m12 + a.m22*b.m22};
		}

		/// <summary>
		/// Copies all nine values into a new object, so later changes to either object do not
		/// affect the other.
		/// </summary>
		public Matrix3x3d Copy() => new Matrix3x3d { m00 = m00, m01 = m01, m02 = m02, m10 = m10, m11 = m11, m12 = m12, m20 = m20, m21 = m21, m22 = m22 };

		/// <summary>
		/// Returns the transpose: each cell (i, j) gets this matrix's (j, i). That equals the
		/// inverse only when the rows are orthonormal, as in a pure rotation; for any other matrix
		/// it is just the transpose.
		/// </summary>
		public Matrix3x3d InverseOrthonormaized() => new Matrix3x3d {
				m00 = m00, m10 = m01, m20 = m02, m01 = m10, m11 = m11, m21 = m12, m02 = m20, m12 = m21, m22 = m22};
	}
}
