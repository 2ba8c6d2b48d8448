/*
 * Holds a 3×3 single-precision matrix and encodes it as a protocol-buffer message with nine float
 * fields. The three decoders fill every cell with the identity matrix first and then overwrite the
 * cells whose tags they read. Decoding stops at end of stream, at a length read from a prefix, or
 * at a length the caller gives. Serialize always writes all nine cells. The multiply operator
 * gives the ordinary matrix product.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Text.Json;

namespace vimexp
{	
		/// <summary>
		/// default(Matrix3x3) is all zeros, not the identity. Only the decoders start from the
		/// identity.
		/// </summary>
		public struct Matrix3x3
	{
		/// <summary>
		/// In each name the first digit is the row and the second the column, which is how operator
		/// * indexes them.
		/// </summary>
		public float m00 { get; set; } // Field ID: 1
		public float m01 { get; set; } // Field ID: 2
		public float m02 { get; set; } // Field ID: 3
		public float m10 { get; set; } // Field ID: 4
		public float m11 { get; set; } // Field ID: 5
		public float m12 { get; set; } // Field ID: 6
		public float m20 { get; set; } // Field ID: 7
		public float m21 { get; set; } // Field ID: 8
		public float m22 { get; set; } // Field ID: 9
		/// <summary>
		/// This starts from default, but the ref overload resets the matrix to the identity anyway,
		/// so the default does not reach the result.
		/// </summary>
		public static vimexp.Matrix3x3 Deserialize(Stream stream)
		{vimexp.Matrix3x3 instance = default(vimexp.Matrix3x3);
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static vimexp.Matrix3x3 DeserializeLengthDelimited(Stream stream)
		{vimexp.Matrix3x3 instance = default(vimexp.Matrix3x3);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static vimexp.Matrix3x3 DeserializeLength(Stream stream, int length)
		{vimexp.Matrix3x3 instance = default(vimexp.Matrix3x3);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static vimexp.Matrix3x3 Deserialize(byte[] buffer)
		{vimexp.Matrix3x3 instance = default(vimexp.Matrix3x3);
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		/// <summary>
		/// Any values instance held before are replaced, because the decoder resets every cell
		/// before reading.
		/// </summary>
		public static vimexp.Matrix3x3 Deserialize(byte[] buffer, ref vimexp.Matrix3x3 instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static vimexp.Matrix3x3 Deserialize(Stream stream, ref vimexp.Matrix3x3 instance)
		{
			// Resetting first means absent cells come out as identity entries. For example, input
			// holding only field 5 with the value 2 decodes to a diagonal of 1, 2, 1.
			instance.m00 = 1f;
			instance.m01 = 0f;
			instance.m02 = 0f;
			instance.m10 = 0f;
			instance.m11 = 1f;
			instance.m12 = 0f;
			instance.m20 = 0f;
			instance.m21 = 0f;
			instance.m22 = 1f;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch (keyByte)
				{
					// Each key is (field << 3) | 5, the fixed32 wire type for floats. 13 is field
					// 1 and 77 is field 9, and each step of 8 moves to the next field.
					case 13:
						instance.m00 = ProtocolParser.ReadFloat(stream);
						continue;
					case 21:
						instance.m01 = ProtocolParser.ReadFloat(stream);
						continue;
					case 29:
						instance.m02 = ProtocolParser.ReadFloat(stream);
						continue;
					case 37:
						instance.m10 = ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.m11 = ProtocolParser.ReadFloat(stream);
						continue;
					case 53:
						instance.m12 = ProtocolParser.ReadFloat(stream);
						continue;
					case 61:
						instance.m20 = ProtocolParser.ReadFloat(stream);
						continue;
					case 69:
						instance.m21 = ProtocolParser.ReadFloat(stream);
						continue;
					case 77:
						instance.m22 = ProtocolParser.ReadFloat(stream);
						continue;
					default: 
						// An unknown or multi-byte key is decoded in full. Field 0 is rejected,
						// and any other unknown field is skipped.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}
	

	
		public static vimexp.Matrix3x3 DeserializeLengthDelimited(Stream stream, ref vimexp.Matrix3x3 instance)
		{
			instance.m00 = 1f;
			instance.m01 = 0f;
			instance.m02 = 0f;
			instance.m10 = 0f;
			instance.m11 = 1f;
			instance.m12 = 0f;
			instance.m20 = 0f;
			instance.m21 = 0f;
			instance.m22 = 1f;
			// The length prefix is a byte count. Adding Position turns it into an absolute end, so
			// the stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Reaching limit exactly ends the message. Passing it means a field ran over the
				// length the prefix declared.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				// The stream ending before limit is reached means the input is truncated.
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.m00 = ProtocolParser.ReadFloat(stream);
						continue;
					case 21:
						instance.m01 = ProtocolParser.ReadFloat(stream);
						continue;
					case 29:
						instance.m02 = ProtocolParser.ReadFloat(stream);
						continue;
					case 37:
						instance.m10 = ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.m11 = ProtocolParser.ReadFloat(stream);
						continue;
					case 53:
						instance.m12 = ProtocolParser.ReadFloat(stream);
						continue;
					case 61:
						instance.m20 = ProtocolParser.ReadFloat(stream);
						continue;
					case 69:
						instance.m21 = ProtocolParser.ReadFloat(stream);
						continue;
					case 77:
						instance.m22 = ProtocolParser.ReadFloat(stream);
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


		public static vimexp.Matrix3x3 DeserializeLength(Stream stream, int length, ref vimexp.Matrix3x3 instance)
		{
			instance.m00 = 1f;
			instance.m01 = 0f;
			instance.m02 = 0f;
			instance.m10 = 0f;
			instance.m11 = 1f;
			instance.m12 = 0f;
			instance.m20 = 0f;
			instance.m21 = 0f;
			instance.m22 = 1f;
			// Here the caller gives the byte count, so no length prefix is read before the fields.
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
					case 13:
						instance.m00 = ProtocolParser.ReadFloat(stream);
						continue;
					case 21:
						instance.m01 = ProtocolParser.ReadFloat(stream);
						continue;
					case 29:
						instance.m02 = ProtocolParser.ReadFloat(stream);
						continue;
					case 37:
						instance.m10 = ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.m11 = ProtocolParser.ReadFloat(stream);
						continue;
					case 53:
						instance.m12 = ProtocolParser.ReadFloat(stream);
						continue;
					case 61:
						instance.m20 = ProtocolParser.ReadFloat(stream);
						continue;
					case 69:
						instance.m21 = ProtocolParser.ReadFloat(stream);
						continue;
					case 77:
						instance.m22 = ProtocolParser.ReadFloat(stream);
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
		/// Always writes all nine cells, identity values included, so the output is always 45
		/// bytes: nine 1-byte keys and nine 4-byte floats.
		/// </summary>
		public static void Serialize(Stream stream, vimexp.Matrix3x3 instance)
		{
			stream.WriteByte(13);
			ProtocolParser.WriteFloat(stream, instance.m00);
			stream.WriteByte(21);
			ProtocolParser.WriteFloat(stream, instance.m01);
			stream.WriteByte(29);
			ProtocolParser.WriteFloat(stream, instance.m02);
			stream.WriteByte(37);
			ProtocolParser.WriteFloat(stream, instance.m10);
			stream.WriteByte(45);
			ProtocolParser.WriteFloat(stream, instance.m11);
			stream.WriteByte(53);
			ProtocolParser.WriteFloat(stream, instance.m12);
			stream.WriteByte(61);
			ProtocolParser.WriteFloat(stream, instance.m20);
			stream.WriteByte(69);
			ProtocolParser.WriteFloat(stream, instance.m21);
			stream.WriteByte(77);
			ProtocolParser.WriteFloat(stream, instance.m22);
		}
		
		public static byte[] SerializeToBytes(vimexp.Matrix3x3 instance)
		{
			// ToArray copies the bytes before the stream is disposed, so the array can be returned
			// safely.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vimexp.Matrix3x3.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Cell (i, j) of the result is the sum over k of a(i, k) × b(k, j). With a as the
		/// identity, each sum keeps only the k = i term, so the result equals b.
		/// </summary>
		public static Matrix3x3 operator *(Matrix3x3 a, Matrix3x3 b) => new Matrix3x3 {
			m00 = a.m00*b.m00 + a.m01*b.m10 + a.m02*b.m20, m10 = a.m10*b.m00 + a.m11*b.m10 + a.m12*b.m20, m20 = a.m20*b.m00 + a.m21*b.m10 + a.m22*b.m20,
			m01 = a.m00*b.m01 + a.m01*b.m11 + a.m02*b.m21, m11 = a.m10*b.m01 + a.m11*b.m11 + a.m12*b.m21, m21 = a.m20*b.m01 + a.m21*b.m11 + a.m22*b.m21,
			m02 = a.m00*b.m02 + a.m01*b.m12 + a.m02*b.m22, m12 = a.m10*b.m02 + a.m11*b.m12 + a.m12*b.m22, m22 = a.m20*b.m02 + a.m21*b.m12 + a.m22*b.m22};

	}
}
