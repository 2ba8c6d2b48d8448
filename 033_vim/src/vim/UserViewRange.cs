/*
 * Reads and writes a top and a bottom UserRangeData in the protocol buffer wire format, each as a
 * nested message. The read methods share one key loop and stop at the stream's end, at a varint
 * length prefix, or at a length the caller gives. Key 10 fills LevelTop and key 18 fills
 * LevelBottom, merging into an object already present instead of replacing it. Serialize writes
 * each present level as a length-prefixed nested message, and SerializeToBytes returns the result
 * as an array.
 */
namespace vim {
	public class UserViewRange {
		public UserRangeData LevelTop { get; set; }

		public UserRangeData LevelBottom { get; set; }

		/// <summary>
		/// Reads up to the end of the stream, so the stream must hold only this message.
		/// </summary>
		public static UserViewRange Deserialize(System.IO.Stream stream) {
			var instance = new UserViewRange();
			Deserialize(stream, instance);
			return instance;
		}

		public static UserViewRange DeserializeLengthDelimited(System.IO.Stream stream) {
			var instance = new UserViewRange();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static UserViewRange DeserializeLength(System.IO.Stream stream, int length) {
			var instance = new UserViewRange();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream so that the message ends with the buffer.
		/// </summary>
		public static UserViewRange Deserialize(byte[] buffer) {
			var instance = new UserViewRange();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into an existing instance, and levels it already holds are updated in place.
		/// </summary>
		public static UserViewRange Deserialize(byte[] buffer, UserViewRange instance) {
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Nothing is reset first, so a level absent from the stream keeps the value the instance
		/// already had.
		/// </summary>
		public static UserViewRange Deserialize(System.IO.Stream stream, UserViewRange instance) {
			while(true) {
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte) {
					// Key 10 is field 1 with wire type 2, a length-prefixed message, and 18 is
					// field 2 of the same type.
					case 10:
						// An existing level object is filled in place, so fields the stream leaves
						// out keep their earlier values. If the key appears twice, the second read
						// merges over the first.
						if (instance.LevelTop == null)
							instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
						else
							UserRangeData.DeserializeLengthDelimited(stream, instance.LevelTop);
						continue;
					case 18:
						if (instance.LevelBottom == null)
							instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
						else
							UserRangeData.DeserializeLengthDelimited(stream, instance.LevelBottom);
						continue;
					default:
						// Other bytes are read as a full varint key. Field 0 is never valid and
						// throws, and any other unknown field is skipped.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static UserViewRange DeserializeLengthDelimited(System.IO.Stream stream, UserViewRange instance) {
			// The prefix counts the bytes after itself, so a prefix of 8 read at Position 10
			// leaves Position at 11 and sets limit to 19.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			
			while(true) {
				if (stream.Position < limit) {
					var keyByte = stream.ReadByte();
					// End of stream before the limit means truncated data, so this throws instead
					// of stopping.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte) {
						case 10:
							if (instance.LevelTop == null)
								instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
							else
								UserRangeData.DeserializeLengthDelimited(stream, instance.LevelTop);
							continue;
						case 18:
							if (instance.LevelBottom == null)
								instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
							else
								UserRangeData.DeserializeLengthDelimited(stream, instance.LevelBottom);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field) {
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				} else if (stream.Position != limit) {
					// Going past the limit means a nested read overran this message's bytes.
					throw new System.InvalidOperationException("Read past max limit");
				} else {
					break;
				}
			}
			return instance;
		}

		public static UserViewRange DeserializeLength(System.IO.Stream stream, int length, UserViewRange instance) {
			// The caller supplies the length instead of a prefix, so length 20 at Position 4 stops
			// at 24.
			long limit = stream.Position + length;
			
			while(true) {
				if (stream.Position < limit) {
					var keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte) {
						case 10:
							if (instance.LevelTop == null)
								instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
							else
								UserRangeData.DeserializeLengthDelimited(stream, instance.LevelTop);
							continue;
						case 18:
							if (instance.LevelBottom == null)
								instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
							else
								UserRangeData.DeserializeLengthDelimited(stream, instance.LevelBottom);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field) {
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				} else if (stream.Position != limit) {
					throw new System.InvalidOperationException("Read past max limit");
				} else {
					break;
				}
			}
			return instance;
		}

		/// <summary>
		/// A null level is left out entirely, so an instance with both levels null serializes to
		/// zero bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, UserViewRange instance) {
			if (instance.LevelTop != null) {
				stream.WriteByte(10);
				// The nested message is written to a pooled stream first so that its byte count
				// can be written ahead of it.
				using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					UserRangeData.Serialize(ms, instance.LevelTop);
					var size = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
			if (instance.LevelBottom != null) {
				stream.WriteByte(18);
				using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					UserRangeData.Serialize(ms, instance.LevelBottom);
					var size = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(UserViewRange instance) {
			// ToArray copies the bytes out, so the array stays valid once the pooled stream is
			// disposed.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	} //END UserViewRange

} //END namespace vim
