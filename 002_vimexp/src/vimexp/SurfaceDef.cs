/*
 * Reads and writes a record holding a face range and a surface kind in the Protocol Buffers wire
 * format, using the same key-dispatch loops as the cylinder record. Only first_face, face_count
 * and type travel on the wire. Each reader sets type to ST_Regular before its loop, so a record
 * without field 3 reads as regular.
 */
using System;
using System.IO;
using System.Text.Json;
using SilentOrbit.ProtocolBuffers;
using System.Diagnostics.CodeAnalysis;

namespace vimexp
{
	public class SurfaceDef
	{
		public MeshDesc.TopologyType topology;

		  /// <summary>
		  /// Wire field 1 (key 8); face_count is field 2 (key 16). Both are varints read through a
		  /// 64-bit value and cast to int.
		  /// </summary>
		  public int first_face { get; set; }

		  public int face_count { get; set; }

		  /// <summary>
		  /// Wire field 3 (key 24), a varint.
		  /// </summary>
		  public SurfaceDef.SurfaceType type { get; set; }

		public int startPointIndex;

		public int numPoints;

		/// <summary>
		/// Reads until the stream ends, so the stream must contain only this record.
		/// </summary>
		public static SurfaceDef Deserialize(Stream stream)
		{
			var instance = new SurfaceDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static SurfaceDef DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SurfaceDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SurfaceDef DeserializeLength(Stream stream, int length)
		{
			var instance = new SurfaceDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SurfaceDef Deserialize(byte[] buffer)
		{
			var instance = new SurfaceDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SurfaceDef Deserialize(byte[] buffer, SurfaceDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// The reset means an instance reused from an earlier record cannot keep its old kind.
		/// first_face and face_count are not reset, so they keep earlier values when absent.
		/// </summary>
		public static SurfaceDef Deserialize(Stream stream, SurfaceDef instance)
		{
			instance.type = SurfaceDef.SurfaceType.ST_Regular;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 8:
						instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						// Any varint is accepted without a range check: 5, for example, becomes a
						// SurfaceType with no named member.
						instance.type = (SurfaceDef.SurfaceType)ProtocolParser.ReadUInt64(stream);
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
			return instance;
		}

		public static SurfaceDef DeserializeLengthDelimited(Stream stream, SurfaceDef instance)
		{
			instance.type = SurfaceDef.SurfaceType.ST_Regular;
			// The prefix becomes an absolute end position, which requires a stream whose Position
			// can be read.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.type = (SurfaceDef.SurfaceType)ProtocolParser.ReadUInt64(stream);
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
			// Stopping beyond the end means the prefix and the field contents disagree.
			if (stream.Position > length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static SurfaceDef DeserializeLength(Stream stream, int length, SurfaceDef instance)
		{
			instance.type = SurfaceDef.SurfaceType.ST_Regular;
			// Same bounded loop as above, with the byte count supplied by the caller.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.type = (SurfaceDef.SurfaceType)ProtocolParser.ReadUInt64(stream);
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
		/// Always writes all three fields: 0x8 is field 1, 0x10 is field 2 and 0x18 is field 3,
		/// each as a varint.
		/// </summary>
		public static void Serialize(Stream stream, SurfaceDef instance)
		{
			stream.WriteByte(0x8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.first_face);

			stream.WriteByte(0x10);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.face_count);

			stream.WriteByte(0x18);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
		}

		/// <summary>
		/// ToArray copies the bytes out before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SurfaceDef instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// The aliases share numeric values, so MESH_TRIANGLES equals ST_Regular and kCylindric
		/// equals ST_Cylindic; comparisons and the wire format cannot tell them apart.
		/// </summary>
		public enum SurfaceType
		{
			ST_Regular = 0,
			ST_Cylindic = 1,
			// vMesh's name for a plain triangle surface.
			MESH_TRIANGLES = ST_Regular,
			kCylindric = ST_Cylindic, // the Revit plug-in's (037) name
		}
	}
}
