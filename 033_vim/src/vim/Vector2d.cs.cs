/*
 * Defines a 2D double vector, a 2D box and a two-point line, each with protocol buffer readers and
 * writers built on the same pattern. Vector2d encodes x and y as fixed 64-bit fields 1 and 2.
 * BoundingBox2 nests two Vector2d messages as length-prefixed fields 1 and 2, and Line2 nests two
 * Vector2 values the same way. Each type has readers that run to end of stream, to a varint length
 * prefix, or to a caller-given length, plus byte-array wrappers around them. Readers merge into a
 * supplied instance, leaving fields missing from the data unchanged.
 */
using System;
using System.IO;
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Holder for two doubles; the property setters let the readers and BoundingBox2.AddPoint
	/// modify an instance in place.
	/// </summary>
	public class Vector2d {
		/// <summary>
		/// 64 bit float
		/// </summary>
		public double x { get; set; }

		/// <summary>
		/// 64 bit float
		/// </summary>
		public double y { get; set; }

		/// <summary>
		/// Creates a zeroed instance and fills it from the rest of the stream.
		/// </summary>
		public static Vector2d Deserialize(Stream stream)

		{
			var instance = new Vector2d();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the fields, as written for nested messages by
		/// BoundingBox2.Serialize.
		/// </summary>
		public static Vector2d DeserializeLengthDelimited(Stream stream)

		{
			var instance = new Vector2d();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Vector2d DeserializeLength(Stream stream, int length)
		{
			var instance = new Vector2d();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream, so the whole array is read as one message.
		/// </summary>
		public static Vector2d Deserialize(byte[] buffer)

		{
			var instance = new Vector2d();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges the buffer contents into the given instance and returns that same object.
		/// </summary>
		public static Vector2d Deserialize(byte[] buffer, Vector2d instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Key 9 is field 1 and key 17 is field 2, both wire type 1 (fixed 64-bit) read as doubles;
		/// the loop ends only at end of stream, so the stream must contain just this message.
		/// </summary>
		public static Vector2d Deserialize(Stream stream, Vector2d instance)

		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						// Keys not matched above are decoded as full varint keys; field 0 cannot
						// occur in valid data, and any other field is skipped by its wire type.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 9:
						instance.x = ProtocolParser.ReadDouble(stream);
						break;
					case 17:
						instance.y = ProtocolParser.ReadDouble(stream);
						break;
				}
			}

			return instance;
		}

		public static Vector2d DeserializeLengthDelimited(Stream stream, Vector2d instance)

		{
			// The limit is an absolute position; e.g. at Position 5 with a prefix of 18, reading
			// stops at 23, which matches one x and one y field of a key byte plus eight data bytes
			// each.
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position == limit)
					break;
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 9:
						instance.x = ProtocolParser.ReadDouble(stream);
						break;
					case 17:
						instance.y = ProtocolParser.ReadDouble(stream);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// Like the length-delimited reader but with the length given by the caller; a length of 0
		/// returns at once and leaves the instance untouched.
		/// </summary>
		public static Vector2d DeserializeLength(Stream stream, int length, Vector2d instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position == limit)
					break;
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 9:
						instance.x = ProtocolParser.ReadDouble(stream);
						break;
					case 17:
						instance.y = ProtocolParser.ReadDouble(stream);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// Writes both fields unconditionally, zeros included, so the encoded form is always 18
		/// bytes.
		/// </summary>
		public static void Serialize(Stream stream, Vector2d instance)

		{
			stream.WriteByte(9);
			ProtocolParser.WriteDouble(stream, instance.x);
			stream.WriteByte(17);
			ProtocolParser.WriteDouble(stream, instance.y);
		}

		/// <summary>
		/// ToArray copies the bytes out before the using block disposes the pooled stream.
		/// </summary>
		public static byte[] SerializeToBytes(Vector2d instance)
		{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
				Serialize(ms, instance);
				return ms.ToArray();
				}
		}

	}

	/// <summary>
	/// Unlike BoundingBoxXYZ, the corners are nullable Vector2d objects; a plain new BoundingBox2
	/// has null corners, so AddPoint and IsPointInside need Create or deserialized corners first.
	/// </summary>
	public class BoundingBox2
	{
		public Vector2d minPt { get; set; }

		public Vector2d maxPt { get; set; }

        /// <summary>
        /// Starts inverted, with min above and max below any ordinary coordinate, so the first
        /// AddPoint sets both corners to that point.
        /// </summary>
        public static BoundingBox2 Create()
        {
            return new BoundingBox2()
            {
                minPt = new Vector2d { x = 8.988465674311579e+307, y = 8.988465674311579e+307 },
                maxPt = new Vector2d { x = -8.988465674311579e+307, y = -8.988465674311579e+307 }
            };
        }

        /// <summary>
        /// Mutates the corner objects in place; e.g. after Create, points (1,4) and (3,2) give min
        /// (1,2) and max (3,4).
        /// </summary>
        public void AddPoint(double x, double y)
        {
            if (minPt.x > x) minPt.x = x;
            if (minPt.y > y) minPt.y = y;
            if (maxPt.x < x) maxPt.x = x;
            if (maxPt.y < y) maxPt.y = y;
        }

        /// <summary>
        /// Bounds are inclusive, so with min (1,2) and max (3,4) the point (3,2) is inside; a box
        /// fresh from Create contains no point because min exceeds max.
        /// </summary>
        public bool IsPointInside(double X, double Y)
        {
            return minPt.x <= X && X <= maxPt.x && minPt.y <= Y && Y <= maxPt.y;
        }

		/// <summary>
		/// The corners stay null unless the data holds field 1 or 2.
		/// </summary>
		public static BoundingBox2 Deserialize(Stream stream)
		{
			var instance = new BoundingBox2();
			Deserialize(stream, instance);
			return instance;
		}

		public static BoundingBox2 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new BoundingBox2();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static BoundingBox2 DeserializeLength(Stream stream, int length)
		{
			var instance = new BoundingBox2();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static BoundingBox2 Deserialize(byte[] buffer)
		{
			var instance = new BoundingBox2();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static BoundingBox2 Deserialize(byte[] buffer, BoundingBox2 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Keys 10 and 18 are fields 1 and 2 with wire type 2, each holding a length-prefixed
		/// Vector2d.
		/// </summary>
		public static BoundingBox2 Deserialize(Stream stream, BoundingBox2 instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 10:
						// An existing corner object is overwritten in place, so every other holder
						// of that Vector2d sees the new values; a missing corner is created.
						if (instance.minPt == null)
							instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.minPt);
						break;
					case 18:
						if (instance.maxPt == null)
							instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.maxPt);
						break;
				}
			}
			return instance;
		}

		public static BoundingBox2 DeserializeLengthDelimited(Stream stream, BoundingBox2 instance)
		{
			// Reads a varint size, then consumes fields until Position is exactly that many bytes
			// further on; passing the limit means a nested read went beyond the declared size.
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position == limit)
					break;
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 10:
						if (instance.minPt == null)
							instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.minPt);
						break;
					case 18:
						if (instance.maxPt == null)
							instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.maxPt);
						break;
				}
			}
			return instance;
		}

		public static BoundingBox2 DeserializeLength(Stream stream, int length, BoundingBox2 instance)
		{
			// The caller supplies the byte count, so no prefix is read here.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position == limit)
					break;
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 10:
						if (instance.minPt == null)
							instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.minPt);
						break;
					case 18:
						if (instance.maxPt == null)
							instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.maxPt);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// Null corners are left out entirely, and a reader sees them as null again; present ones
		/// are buffered in a pooled stream so that their length can be written before them.
		/// </summary>
		public static void Serialize(Stream stream, BoundingBox2 instance)
		{
			if (instance.minPt != null)
			{
				stream.WriteByte(10);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Vector2d.Serialize(ms, instance.minPt);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
			if (instance.maxPt != null)
			{
				stream.WriteByte(18);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Vector2d.Serialize(ms, instance.maxPt);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
		}

		/// <summary>
		/// ToArray copies the bytes before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(BoundingBox2 instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Line with two end points held as Vector2 fields, which the readers fill through ref
	/// arguments.
	/// </summary>
	public class Line2
	{
		public Vector2 end0;
		public Vector2 end1;

		public static Line2 Deserialize(Stream stream)

		{
			var instance = new Line2();
			Deserialize(stream, instance);
			return instance;
		}

		public static Line2 DeserializeLengthDelimited(Stream stream)

		{
			var instance = new Line2();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Line2 DeserializeLength(Stream stream, int length)
		{
			var instance = new Line2();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Line2 Deserialize(byte[] buffer)

		{
			var instance = new Line2();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Line2 Deserialize(byte[] buffer, Line2 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Keys 10 and 18 are fields 1 and 2, each a length-prefixed Vector2; passing end0 or end1
		/// by ref lets the reader assign the field itself.
		/// </summary>
		public static Line2 Deserialize(Stream stream, Line2 instance)

		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 10:
						Vector2.DeserializeLengthDelimited(stream, ref instance.end0);
						break;
					case 18:
						Vector2.DeserializeLengthDelimited(stream, ref instance.end1);
						break;
				}
			}
			return instance;
		}

		public static Line2 DeserializeLengthDelimited(Stream stream, Line2 instance)

		{
			// Stops exactly at the end given by the prefix, leaving any later bytes for the
			// caller.
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position == limit)
					break;
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 10:
						Vector2.DeserializeLengthDelimited(stream, ref instance.end0);
						break;
					case 18:
						Vector2.DeserializeLengthDelimited(stream, ref instance.end1);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// The length comes from the caller; a length of 0 leaves end0 and end1 as they were.
		/// </summary>
		public static Line2 DeserializeLength(Stream stream, int length, Line2 instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position == limit)
					break;
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
					case 10:
						Vector2.DeserializeLengthDelimited(stream, ref instance.end0);
						break;
					case 18:
						Vector2.DeserializeLengthDelimited(stream, ref instance.end1);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// Both ends are always written, each as a key byte, a size, and then the Vector2 bytes
		/// taken from a pooled temporary stream.
		/// </summary>
		public static void Serialize(Stream stream, Line2 instance)

		{
			stream.WriteByte(10);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
				Vector2.Serialize(ms, instance.end0);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
				}
			stream.WriteByte(18);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
				Vector2.Serialize(ms, instance.end1);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
				}
		}

		/// <summary>
		/// Serializes into a pooled stream and returns a copy of its bytes.
		/// </summary>
		public static byte[] SerializeToBytes(Line2 instance)
		{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
				Serialize(ms, instance);
				return ms.ToArray();
				}
		}

	}
}
