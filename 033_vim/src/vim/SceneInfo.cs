/*
 * Stores a centre point and an on-disk size and reads and writes them as a protocol buffer
 * message. The point is length-delimited field 1 encoded by Vector3, and the size is varint field
 * 2. Reading follows the same Deserialize, ReadUntil and ReadField path as the sibling message
 * types, and writing always emits both fields.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim {
	public class SceneInfo {
		/// <summary>
		/// This is a field rather than a property so ReadField can pass it by ref for Vector3 to
		/// fill in place.
		/// </summary>
		public Vector3 centerCadCS;

		public long sizeOnDiskInBytes {
			get;
			set;
		}

		public static SceneInfo Deserialize(Stream stream) {
			var instance = new SceneInfo();
			Deserialize(stream, instance);
			return instance;
		}

		public static SceneInfo DeserializeLengthDelimited(Stream stream) {
			var instance = new SceneInfo();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SceneInfo DeserializeLength(Stream stream, int length) {
			var instance = new SceneInfo();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SceneInfo Deserialize(byte[] buffer) {
			var instance = new SceneInfo();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneInfo Deserialize(byte[] buffer, SceneInfo instance) {
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneInfo Deserialize(Stream stream, SceneInfo instance) {
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, keyByte, instance);
			}

			return instance;
		}

		public static SceneInfo DeserializeLengthDelimited(Stream stream, SceneInfo instance) {
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		public static SceneInfo DeserializeLength(Stream stream, int length, SceneInfo instance) {
			ReadUntil(stream, stream.Position + length, instance);
			return instance;
		}

		/// <summary>
		/// Stops exactly at limit. End of stream before the limit, or a field overrunning it,
		/// throws instead of returning a partial point and size.
		/// </summary>
		private static void ReadUntil(Stream stream, long limit, SceneInfo instance) {
			while (stream.Position < limit) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				ReadField(stream, keyByte, instance);
			}

			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
		}

		private static void ReadField(Stream stream, int keyByte, SceneInfo instance) {
			switch (keyByte) {
				case 10:
					// A second field 1 is deserialized into the same point instead of replacing
					// it.
					Vector3.DeserializeLengthDelimited(stream, ref instance.centerCadCS);
					break;
				case 16:
					// The varint is read as unsigned and cast back, so a negative size written by
					// Serialize returns as the same negative number.
					instance.sizeOnDiskInBytes = (long)ProtocolParser.ReadUInt64(stream);
					break;
				default:
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}

		public static void Serialize(Stream stream, SceneInfo instance) {
			stream.WriteByte(10);
			// The point goes through a scratch stream so its length prefix can be written before
			// its bytes.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Vector3.Serialize(ms, instance.centerCadCS);
				ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
				ms.WriteTo(stream);
			}

			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.sizeOnDiskInBytes);
		}

		public static byte[] SerializeToBytes(SceneInfo instance) {
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
