/*
 * Carries a camera pose (position, forward and up directions, and an optional target) together
 * with its field of view, type and view-to-world scale, and encodes it in the protocol-buffer wire
 * format. An instance is built either from a Marker.CameraTransform, optionally taking its bind
 * values, or by a Deserialize overload. The Deserialize overloads lead into three reading loops
 * that stop at end of stream, at the end given by a varint length prefix, or at a length given by
 * the caller. Serialize writes the fields in number order and nests each vector as a
 * length-prefixed message. TransformExtensions maps a camera through a Transform_d into a new
 * instance, either forward or inverse.
 */
namespace vim.Switchback
{
	public class CameraSwitchback
	{
		/// <summary>
		/// Position, Forward, Up and Target are fields, not properties, because the readers pass
		/// them by ref to the vector deserializers, which a property would not allow.
		/// </summary>
		public Vector3d Position;
		public Vector3 Forward;
		public Vector3 Up;
		public float FieldOfView { get; set; }
		public CameraTransform5.CameraType Type { get; set; }
		public float ViewToWorldScale { get; set; }

		/// <summary>
		/// Serialize writes Target whatever this flag says; the flag only controls whether
		/// TransformExtensions maps the target.
		/// </summary>
		public bool HasTarget { get; set; }
		public Vector3d Target;

		/// <summary>
		/// Leaves every member at its default; the readers set Type themselves before parsing.
		/// </summary>
		public CameraSwitchback() {}

		/// <summary>
		/// Bind values are used only when binded is true and the camera reports IsExistBind;
		/// otherwise the plain values are taken, with position and target passed through
		/// ToVector3d.
		/// </summary>
		public CameraSwitchback(Marker.CameraTransform camera, bool binded = false)
		{
			var isBindBacked = binded && camera.IsExistBind;
			// The cast maps the camera type by its underlying number, not by name.
			this.Type = (CameraTransform5.CameraType) camera.Type;
			FieldOfView = camera.Fov;
			ViewToWorldScale = camera.ViewToWorldScale;

			HasTarget = camera.IsExistTarget;
			Forward = isBindBacked ? camera.ForwardBind : camera.Forward;
			Up = isBindBacked ? camera.UpBind : camera.Up;
			Position = isBindBacked ? camera.PositionBind : camera.Position.ToVector3d();
			Target = isBindBacked ? camera.TargetBind : camera.Target.ToVector3d();
		}

		public static CameraSwitchback Deserialize(global::System.IO.Stream stream)
		{
			var instance = new CameraSwitchback();
			Deserialize(stream, instance);
			return instance;
		}

		public static CameraSwitchback DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new CameraSwitchback();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static CameraSwitchback DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new CameraSwitchback();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static CameraSwitchback Deserialize(byte[] buffer)
		{
			var instance = new CameraSwitchback();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CameraSwitchback Deserialize(byte[] buffer, CameraSwitchback instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CameraSwitchback Deserialize(global::System.IO.Stream stream, CameraSwitchback instance)
		{
			// Type is set to Perspective before reading, so a message without field 6 leaves it at
			// Perspective, also when the instance is reused.
			instance.Type = CameraTransform5.CameraType.Perspective;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// Key 10 is field 1 with wire type 2; the vector reader handles its own
						// length prefix and writes into the field in place.
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					case 18:
						Vector3.DeserializeLengthDelimited(stream, ref instance.Forward);
						continue;
					case 26:
						Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
						continue;
					case 37:
						// Key 37 is (4 << 3) | 5, wire type 5, a fixed 4-byte float; key 45 below
						// is field 5 of the same kind.
						instance.FieldOfView = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.ViewToWorldScale = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						// Key 48 is (6 << 3) | 0, a varint; any number is cast into the enum
						// without a range check.
						instance.Type = (CameraTransform5.CameraType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						// Key 56 is field 7, a varint boolean; key 66 below is field 8, the
						// length-delimited target vector.
						instance.HasTarget = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 66:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Target);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Any other key is decoded in full; field 0 marks a corrupt stream, and
						// every other field is skipped by wire type.
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static CameraSwitchback DeserializeLengthDelimited(global::System.IO.Stream stream, CameraSwitchback instance)
		{
			instance.Type = CameraTransform5.CameraType.Perspective;
			// The varint length counts only the body bytes; adding the current Position turns it
			// into an absolute end offset.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Reaching end of data before the limit throws, since the prefix promised more
				// bytes.
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					case 18:
						Vector3.DeserializeLengthDelimited(stream, ref instance.Forward);
						continue;
					case 26:
						Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
						continue;
					case 37:
						instance.FieldOfView = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.ViewToWorldScale = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						instance.Type = (CameraTransform5.CameraType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.HasTarget = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 66:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Target);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A Position greater than limit means the last field ran past the declared end.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static CameraSwitchback DeserializeLength(global::System.IO.Stream stream, int length, CameraSwitchback instance)
		{
			instance.Type = CameraTransform5.CameraType.Perspective;
			// Here the length comes from the caller instead of a prefix; for example, length 40 at
			// position 10 gives limit 50.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					case 18:
						Vector3.DeserializeLengthDelimited(stream, ref instance.Forward);
						continue;
					case 26:
						Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
						continue;
					case 37:
						instance.FieldOfView = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 45:
						instance.ViewToWorldScale = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						instance.Type = (CameraTransform5.CameraType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.HasTarget = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 66:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Target);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, CameraSwitchback instance)
		{
			// Each vector goes through a pooled buffer first, because its byte count must be
			// written before its bytes.
			stream.WriteByte(10);
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.Position);
				uint Position_lengthPrefix = (uint)ms.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Position_lengthPrefix);
				ms.WriteTo(stream);
			}
			stream.WriteByte(18);
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3.Serialize(ms, instance.Forward);
				uint Forward_lengthPrefix = (uint)ms.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Forward_lengthPrefix);
				ms.WriteTo(stream);
			}
			stream.WriteByte(26);
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3.Serialize(ms, instance.Up);
				uint Up_lengthPrefix = (uint)ms.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Up_lengthPrefix);
				ms.WriteTo(stream);
			}
			// Both floats are always written, zero included, each as its key followed by 4 bytes.
			stream.WriteByte(37);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.FieldOfView);
			stream.WriteByte(45);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.ViewToWorldScale);
			// Type is written only when its numeric value is non-zero; otherwise field 6 is absent
			// and the readers fall back to Perspective.
			if (instance.Type != 0)
			{
				stream.WriteByte(48);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Type);
			}
			// HasTarget and Target are written even when false or unset, so a decoded camera
			// always carries some Target value.
			stream.WriteByte(56);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.HasTarget);
			stream.WriteByte(66);
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.Target);
				uint Target_lengthPrefix = (uint)ms.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Target_lengthPrefix);
				ms.WriteTo(stream);
			}
		}

		/// <summary>
		/// ToArray copies the bytes out before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(CameraSwitchback instance)
		{
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	public static class TransformExtensions
	{
		/// <summary>
		/// When either argument is null, returns the same camera object untransformed; otherwise
		/// builds a new instance and leaves the input unchanged.
		/// </summary>
		public static CameraSwitchback TransformCamera(this Transform_d transform, CameraSwitchback camera)
		{
			if (camera == null || transform == null) return camera;
			var transformed = new CameraSwitchback()
			{
				Position = transform.TransformPoint(camera.Position),
				Forward = transform.TransformVector(camera.Forward),
				Up = transform.TransformVector(camera.Up),
				FieldOfView = camera.FieldOfView,
				Type = camera.Type,
				ViewToWorldScale = camera.ViewToWorldScale,
				HasTarget = camera.HasTarget,
			};
			// Target is mapped only when HasTarget is set; otherwise the new instance keeps a
			// default Target instead of the source value.
			if (camera.HasTarget) transformed.Target = transform.TransformPoint(camera.Target);
			return transformed;
		}

		/// <summary>
		/// Mirrors TransformCamera but uses the inverse point and vector methods: the point method
		/// for position and target, the vector method for forward and up.
		/// </summary>
		public static CameraSwitchback TransformCameraInv(this Transform_d transform, CameraSwitchback camera)
		{
			if (camera == null || transform == null) return camera;
			var transformed = new CameraSwitchback()
			{
				Position = transform.TransformPointInv(camera.Position),
				Forward = transform.TransformVectorInv(camera.Forward),
				Up = transform.TransformVectorInv(camera.Up),
				FieldOfView = camera.FieldOfView,
				Type = camera.Type,
				ViewToWorldScale = camera.ViewToWorldScale,
				HasTarget = camera.HasTarget,
			};
			// Follows the same HasTarget rule as TransformCamera.
			if (camera.HasTarget) transformed.Target = transform.TransformPointInv(camera.Target);
			return transformed;
		}
	}
}
