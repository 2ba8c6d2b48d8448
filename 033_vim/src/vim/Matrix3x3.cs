/*
 * Holds a 3x3 float matrix as a plain struct, with a product method and protocol-buffer style
 * encoding of its nine cells. Each cell is a wire field of fixed 32-bit type, numbered 1 to 9 in
 * row-major order from m00 to m22. Serialize always writes every cell in that order. The three
 * stream readers share one key switch. They differ only in where they stop: at end of stream, at a
 * varint length prefix, or at a caller-given byte count. The array and value-returning overloads
 * all funnel into the ref versions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Sequential layout with 4-byte packing keeps the nine floats back to back in declaration
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Matrix3x3
    {
        public float m00 { get; set; }
        public float m01 { get; set; }
        public float m02 { get; set; }
        public float m10 { get; set; }
        public float m11 { get; set; }
        public float m12 { get; set; }
        public float m20 { get; set; }
        public float m21 { get; set; }
        public float m22 { get; set; }

		/// <summary>
		/// Stores the row-by-column product a*b into this struct and returns a copy of it. Because
		/// a and b arrive as copies, calling x.mul(x, y) still reads the old x. Example: with a as
		/// the identity, every cell becomes the matching cell of b.
		/// </summary>
		public Matrix3x3 mul(Matrix3x3 a, Matrix3x3 b) {
			
			// Each cell mij is row i of a dotted with column j of b, filled one column at a time.
			m00 = a.m00*b.m00 + a.m01*b.m10 + a.m02*b.m20;
			m10 = a.m10*b.m00 + a.m11*b.m10 + a.m12*b.m20;
			m20 = a.m20*b.m00 + a.m21*b.m10 + a.m22*b.m20;

			m01 = a.m00*b.m01 + a.m01*b.m11 + a.m02*b.m21;
			m11 = a.m10*b.m01 + a.m11*b.m11 + a.m12*b.m21;
			m21 = a.m20*b.m01 + a.m21*b.m11 + a.m22*b.m21;

			m02 = a.m00*b.m02 + a.m01*b.m12 + a.m02*b.m22;
			m12 = a.m10*b.m02 + a.m11*b.m12 + a.m12*b.m22;
			m22 = a.m20*b.m02 + a.m21*b.m12 + a.m22*b.m22;
			
			return this;
		}

        /// <summary>
        /// Read data from stream into a new instance
        /// </summary>
		public static Matrix3x3 Deserialize(Stream stream)
		{
			var instance = new Matrix3x3();
			Matrix3x3.Deserialize(stream, ref instance);
			return instance;
		}
        
		public static Matrix3x3 DeserializeLengthDelimited(Stream stream)
		{
			Matrix3x3 instance = new Matrix3x3();
			Matrix3x3.DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
        
		public static Matrix3x3 DeserializeLength(Stream stream, int length)
		{
			Matrix3x3 instance = new Matrix3x3();
			Matrix3x3.DeserializeLength(stream, length, ref instance);
			return instance;
		}
        
		/// <summary>
		/// Wraps the buffer in a MemoryStream, so parsing ends at the buffer's end.
		/// </summary>
		public static Matrix3x3 Deserialize(byte[] buffer)
		{
			var instance = new Matrix3x3();
			using (var ms = new MemoryStream(buffer))
				Matrix3x3.Deserialize(ms, ref instance);
			return instance;
		}
        
		/// <summary>
		/// Cells absent from the buffer keep the values the caller's instance already had.
		/// </summary>
		public static Matrix3x3 Deserialize(byte[] buffer, ref Matrix3x3 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Matrix3x3.Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Helper to modify existing loaded instance
		/// </summary>
		public static Matrix3x3 Deserialize(Stream stream, ref Matrix3x3 instance)
		{
			// Parsing stops only when ReadByte reports end of stream, so the whole remaining
			// stream is treated as this one message.
			while (true)
			{
				// A key for fields 1 to 9 fits in one byte as (field << 3) | 5. For example, field
				// 2 gives 16 + 5 = 21.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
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
						// Any other byte starts a longer or unknown key. ReadKey finishes decoding
						// it so that SkipKey can step over that field's payload.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						uint field = key.Field;
						// A field number of zero cannot come from a valid encoder, so it stops the
						// parse rather than being skipped.
						if (field != 0U)
						{
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
						else
						{
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						}
				}
			}
			return instance;
		}

		public static Matrix3x3 DeserializeLengthDelimited(Stream stream, ref Matrix3x3 instance)
		{
			// The varint prefix counts bytes after itself, so it is made absolute by adding the
			// current position. The stream must therefore report Position. Example: prefix 45 read
			// from offset 0 leaves Position at 1, so the limit is 46.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit means the prefix promised more than the
				// stream holds.
				if (keyByte == -1)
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
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						uint field = key.Field;
						if (field != 0U)
						{
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
						else
						{
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						}
				}
			}
			// A skipped field whose payload runs beyond the limit leaves Position past it, which
			// is rejected here.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static Matrix3x3 DeserializeLength(Stream stream, int length, ref Matrix3x3 instance)
		{
			// Works like the length-delimited reader, but the caller supplies the byte count
			// instead of a prefix in the stream.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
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
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						uint field = key.Field;
						if (field != 0U)
						{
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
						else
						{
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						}
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Writes all nine cells unconditionally, zeros included, as a one-byte key followed by
		/// four float bytes each. That makes 45 bytes per matrix.
		/// </summary>
		public static void Serialize(Stream stream, Matrix3x3 instance)
		{
			stream.WriteByte((byte) 13);
			ProtocolParser.WriteFloat(stream, instance.m00);
			stream.WriteByte((byte) 21);
			ProtocolParser.WriteFloat(stream, instance.m01);
			stream.WriteByte((byte) 29);
			ProtocolParser.WriteFloat(stream, instance.m02);
			stream.WriteByte((byte) 37);
			ProtocolParser.WriteFloat(stream, instance.m10);
			stream.WriteByte((byte) 45);
			ProtocolParser.WriteFloat(stream, instance.m11);
			stream.WriteByte((byte) 53);
			ProtocolParser.WriteFloat(stream, instance.m12);
			stream.WriteByte((byte) 61);
			ProtocolParser.WriteFloat(stream, instance.m20);
			stream.WriteByte((byte) 69);
			ProtocolParser.WriteFloat(stream, instance.m21);
			stream.WriteByte((byte) 77);
			ProtocolParser.WriteFloat(stream, instance.m22);
		}

		public static byte[] SerializeToBytes(Matrix3x3 instance)
		{
            // The pooled stream goes back to the manager on dispose, so ToArray takes the copy
            // before the using block ends.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
