/*
 * Tracks an axis-aligned 3D box as two corner points plus an optional transform, and reads and
 * writes it in protocol buffer wire format. A new box starts inverted, so the first AddPoint or
 * Union defines it. AddPoint, Union and the center and extent helpers all work on minPt and maxPt
 * directly. The Deserialize overloads lead into three reading loops that differ only in where they
 * stop. Serialize writes fields 1 to 3 as length-prefixed nested messages, which the
 * length-delimited readers of Vector3d and Transform_d parse back.
 */
using System;
using System.IO;
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using ralveto.scene;

namespace vim
{
	public class BoundingBoxXYZ
	{
		public Vector3d minPt;
		public Vector3d maxPt;

		[Hidden]
		public bool isBig;

		public Transform_d transform { get; set; }

        public override string ToString()
        {
            return IsValid ? $"c = {GetCenter()}, e = {GetExtent()}" : "INVALID";
        }

        /// <summary>
        /// Min starts at a huge positive value and max at its negative, so IsValid is false until a
        /// point is added; the first AddPoint then sets both corners to that point, since every
        /// comparison succeeds.
        /// </summary>
        public BoundingBoxXYZ() {
			minPt = new Vector3d { x = 8.988465674311579e+307, y = 8.988465674311579e+307, z = 8.988465674311579e+307 };
			maxPt = new Vector3d { x = -8.988465674311579e+307, y = -8.988465674311579e+307, z = -8.988465674311579e+307 };
		}

		/// <summary>
		/// A fresh box fails this check; one added point gives a valid box of size zero, because
		/// the tests allow equality.
		/// </summary>
		[Hidden]
		public bool IsValid => maxPt.x >= minPt.x && maxPt.y >= minPt.y && maxPt.z >= minPt.z;

		public void AddPoint(Vector3d v)
		{
			AddPoint(v.x, v.y, v.z);
		}

		public void Scale(double sc)
		{
			minPt.Scale(sc);
			maxPt.Scale(sc);
		}

		/// <summary>
		/// Grows each axis independently; e.g. after points (1,5,0) and (3,2,4) the box is min
		/// (1,2,0), max (3,5,4).
		/// </summary>
		public void AddPoint(double x, double y, double z)
		{
			if (minPt.x > x) minPt.x = x;
			if (minPt.y > y) minPt.y = y;
			if (minPt.z > z) minPt.z = z;
			if (maxPt.x < x) maxPt.x = x;
			if (maxPt.y < y) maxPt.y = y;
			if (maxPt.z < z) maxPt.z = z;
		}

		/// <summary>
		/// Midpoint of the corners; for min (0,0,0) and max (4,2,6) this gives (2,1,3).
		/// </summary>
		public Vector3d GetCenter()
		{
			return new Vector3d
			{
				x = 0.5 * (maxPt.x + minPt.x),
				y = 0.5 * (maxPt.y + minPt.y),
				z = 0.5 * (maxPt.z + minPt.z)
			};
		}

		/// <summary>
		/// Half of GetSize on each axis, so the same box has extent (2,1,3) and size (4,2,6);
		/// SetCenterExtent expects this half-size form.
		/// </summary>
		public Vector3d GetExtent()
		{
			return new Vector3d
			{
				x = 0.5 * (maxPt.x - minPt.x),
				y = 0.5 * (maxPt.y - minPt.y),
				z = 0.5 * (maxPt.z - minPt.z)
			};
		}

        public Vector3d GetSize() {
            return new Vector3d {
				x = (maxPt.x - minPt.x),
				y = (maxPt.y - minPt.y),
				z = (maxPt.z - minPt.z)
			};
		}

		/// <summary>
		/// Subtracts offs from both corners, moving the box by minus offs without changing its
		/// size.
		/// </summary>
		public void OffsetBy(Vector3d offs)
		{
			minPt.x -= offs.x;
			minPt.y -= offs.y;
			minPt.z -= offs.z;
			maxPt.x -= offs.x;
			maxPt.y -= offs.y;
			maxPt.z -= offs.z;
		}

		/// <summary>
		/// Null or inverted boxes are ignored, so merging an empty box leaves this one unchanged;
		/// adding the two corners is enough because both boxes are axis-aligned.
		/// </summary>
		public void Union(BoundingBoxXYZ other)
		{
			if (other == null || !other.IsValid) return;
			AddPoint(other.minPt);
			AddPoint(other.maxPt);
		}

		/// <summary>
		/// Copies coordinates into the existing corners rather than assigning new ones; the
		/// transform is not copied.
		/// </summary>
		public void Set(BoundingBoxXYZ other)
		{
			minPt.Set(other.minPt.x, other.minPt.y, other.minPt.z);
			maxPt.Set(other.maxPt.x, other.maxPt.y, other.maxPt.z);
		}

		/// <summary>
		/// e is a half-size per axis; a negative component yields an inverted box that fails
		/// IsValid.
		/// </summary>
		public void SetCenterExtent(Vector3d c, Vector3d e)
		{
			minPt = c - e;
			maxPt = c + e;
		}

		/// <summary>
		/// Mirrors the center across x = 0 and keeps the extent; e.g. min (1,0,0), max (3,2,2) has
		/// center (2,1,1), which becomes (-2,1,1), so the result is min (-3,0,0), max (-1,2,2). The
		/// transform is not carried over.
		/// </summary>
		public BoundingBoxXYZ MakeInvertX()
		{
			var res = new BoundingBoxXYZ();
			var c = GetCenter();
			c.x = -c.x;
			res.SetCenterExtent(c, GetExtent());
			return res;
		}

		public static BoundingBoxXYZ Deserialize(Stream stream)
		{
			var instance = new BoundingBoxXYZ();
			Deserialize(stream, instance);
			return instance;
		}

		public static BoundingBoxXYZ DeserializeLengthDelimited(Stream stream)
		{
			var instance = new BoundingBoxXYZ();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static BoundingBoxXYZ DeserializeLength(Stream stream, int length)
		{
			var instance = new BoundingBoxXYZ();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static BoundingBoxXYZ Deserialize(byte[] buffer)
		{
			var instance = new BoundingBoxXYZ();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static BoundingBoxXYZ Deserialize(byte[] buffer, BoundingBoxXYZ instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads keys until the stream ends rather than to a length, so the stream must hold
		/// exactly one message. Keys 10, 18 and 26 are fields 1, 2 and 3 with wire type 2
		/// (length-delimited); fields absent from the data keep the instance's prior values.
		/// </summary>
		public static BoundingBoxXYZ Deserialize(Stream stream, BoundingBoxXYZ instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						// Any other key byte is decoded as a full varint key; field 0 cannot occur
						// in valid protocol buffer data, and unknown fields are skipped by wire
						// type.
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
						Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						break;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						break;
					// An existing transform is filled in place, otherwise a new one is created.
					case 26:
						if (instance.transform == null)
							instance.transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						break;
				}
			}
			return instance;
		}

		public static BoundingBoxXYZ DeserializeLengthDelimited(Stream stream, BoundingBoxXYZ instance)
		{
			// A varint length prefix is read first, and reading stops exactly at Position plus
			// that length; going past it means a nested read consumed more than the declared size.
			// The stream must report Position.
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
						Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						break;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						break;
					case 26:
						if (instance.transform == null)
							instance.transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// Same loop as the length-delimited reader, but the caller supplies the length instead of
		/// a prefix being read.
		/// </summary>
		public static BoundingBoxXYZ DeserializeLength(Stream stream, int length, BoundingBoxXYZ instance)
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
						Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						break;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						break;
					case 26:
						if (instance.transform == null)
							instance.transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						break;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, BoundingBoxXYZ instance)
		{
			// Each nested message is written to a pooled temporary stream first, because its byte
			// length must precede its contents; min and max are always written, the transform only
			// when it is non-null.
			stream.WriteByte(10);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.minPt);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
			}
			stream.WriteByte(18);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.maxPt);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
			}
			if (instance.transform != null)
			{
				stream.WriteByte(26);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Transform_d.Serialize(ms, instance.transform);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(BoundingBoxXYZ instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
