/*
 * Converts five RPC message types to and from the protocol buffers wire format, using the
 * SilentOrbit ProtocolParser helpers for varints, strings, keys and pooled memory streams. Every
 * class has the same shape. Convenience overloads create a new instance, or wrap a byte array in a
 * MemoryStream, and pass it to one of three readers. The readers differ only in where a message
 * ends: at end of stream, after a varint length prefix, or after a byte count the caller gives.
 * Each reader loops over key bytes, handles known fields by their whole first key byte and skips
 * unknown ones. Serialize writes fields with no outer length prefix, and embedded Transform_d and
 * LinkState values are written to a pooled stream first so their byte length can come before them.
 */
namespace vim.Rpc
{
	/// <summary>
	/// Message with one embedded field, number 1, holding a Transform_d; key byte 10 is (1 &lt;&lt;
	/// 3) | 2, that is field 1 with the length-delimited wire type.
	/// </summary>
	public class SetParentTransformRequest
	{
		/// <summary>
		/// Null means the field is absent; Serialize then writes nothing for it, so an instance
		/// with no transform serializes to zero bytes.
		/// </summary>
		public Transform_d ParentTransform { get; set; }
		/// <summary>
		/// Reads until the stream reports its end, so the stream must hold this message and nothing
		/// after it.
		/// </summary>
		public static SetParentTransformRequest Deserialize(System.IO.Stream stream)
		{
			SetParentTransformRequest instance = new SetParentTransformRequest();
			Deserialize(stream, instance);
			return instance;
		}
		/// <summary>
		/// Expects a varint byte count before the message body, as written for embedded messages;
		/// the Serialize method of this class does not write such a prefix itself.
		/// </summary>
		public static SetParentTransformRequest DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SetParentTransformRequest instance = new SetParentTransformRequest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		/// <summary>
		/// For callers that already know the body size, for example from a framing header; reading
		/// stops after exactly length bytes.
		/// </summary>
		public static SetParentTransformRequest DeserializeLength(System.IO.Stream stream, int length)
		{
			SetParentTransformRequest instance = new SetParentTransformRequest();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// The whole buffer is treated as one message, and the wrapping MemoryStream is disposed
		/// once parsing finishes.
		/// </summary>
		public static SetParentTransformRequest Deserialize(byte[] buffer)
		{
			SetParentTransformRequest instance = new SetParentTransformRequest();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Merges into an existing instance: fields absent from the buffer keep their current
		/// values, and a transform that is present is merged into the existing Transform_d rather
		/// than replacing it.
		/// </summary>
		public static SetParentTransformRequest Deserialize(byte[] buffer, SetParentTransformRequest instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Core unbounded reader. ReadByte returning -1 between fields is the normal end of the
		/// message; running out of data inside a field is left to the helper that reads that field.
		/// </summary>
		public static SetParentTransformRequest Deserialize(System.IO.Stream stream, SetParentTransformRequest instance)
		{
			while (true)
			{
				// Single-byte keys cover field numbers 1 to 15. A larger field number needs a
				// multi-byte key, whose first byte has its high bit set, so it never matches the
				// cases below and is completed by ReadKey in the default branch.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						// ReadKey builds the full key from the byte already consumed, giving the
						// field number and wire type that SkipKey needs to step over the value.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is not valid in protocol buffers, so a zero here
							// signals corrupt or misaligned input rather than an unknown field.
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Unknown fields are skipped, not stored, so serializing the instance
						// again drops them.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						// break leaves only the switch; the while loop then goes on to the next
						// key, just as continue does in the other case.
						break;
					case 10:
						// A repeated occurrence of field 1 merges into the object created by the
						// first one, following the protocol buffers rule for embedded messages.
						if(instance.ParentTransform == null)
							instance.ParentTransform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
						continue;
				}
			}
			return instance;
		}
		public static SetParentTransformRequest DeserializeLengthDelimited(System.IO.Stream stream, SetParentTransformRequest instance)
		{
			// The prefix is a varint; for example, a 300-byte body is prefixed by the two bytes AC
			// 02. Adding Position turns the count into an absolute end position, so this stream's
			// Position must be readable.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 10:
						if(instance.ParentTransform == null)
							instance.ParentTransform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
						continue;
				}
			}
			// A field whose value crosses the end position leaves Position beyond limit; the loop
			// then exits and this check rejects the message. Example: prefix 5 read at position 0
			// gives limit 6, and a last field ending at 8 causes the throw.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static SetParentTransformRequest DeserializeLength(System.IO.Stream stream, int length, SetParentTransformRequest instance)
		{
			// length is added to the current position, so the count starts after any bytes already
			// consumed; a length of zero reads nothing and returns the instance unchanged.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 10:
						if(instance.ParentTransform == null)
							instance.ParentTransform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Writes the body only, with no outer length prefix; instance must not be null, since its
		/// property is read directly.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SetParentTransformRequest instance)
		{
			if(instance.ParentTransform != null)
			{
				stream.WriteByte(10);
				// The nested message goes to a pooled temporary stream first, because its byte
				// length must be written before its contents.
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Transform_d.Serialize(ms, instance.ParentTransform);
					// The length is written as a varint and the buffered bytes are copied after
					// it, which is the layout Transform_d.DeserializeLengthDelimited reads back.
					uint size = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
		}
		/// <summary>
		/// ToArray returns a new array, so the result stays valid after the pooled stream is
		/// disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SetParentTransformRequest instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Reply with a status enum in field 1 as a varint (key byte 8 is (1 &lt;&lt; 3) | 0) and an
	/// optional text message in field 2 (key byte 18 is (2 &lt;&lt; 3) | 2).
	/// </summary>
	public class SetParentTransformResponse
	{
		/// <summary>
		/// Can hold any number read from the stream, because the cast from the decoded ulong does
		/// no check against the named enum members.
		/// </summary>
		public SetParentTransformStatus Status { get; set; }
		public string Message { get; set; }
		public static SetParentTransformResponse Deserialize(System.IO.Stream stream)
		{
			SetParentTransformResponse instance = new SetParentTransformResponse();
			Deserialize(stream, instance);
			return instance;
		}
		/// <summary>
		/// Reads the varint length prefix first; it pairs with a writer that puts the body's byte
		/// count before it.
		/// </summary>
		public static SetParentTransformResponse DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SetParentTransformResponse instance = new SetParentTransformResponse();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static SetParentTransformResponse DeserializeLength(System.IO.Stream stream, int length)
		{
			SetParentTransformResponse instance = new SetParentTransformResponse();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static SetParentTransformResponse Deserialize(byte[] buffer)
		{
			SetParentTransformResponse instance = new SetParentTransformResponse();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static SetParentTransformResponse Deserialize(byte[] buffer, SetParentTransformResponse instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Status is reset to NotSupported before reading, so a message without field 1 reports
		/// NotSupported, and merging into an existing instance loses its earlier status.
		/// </summary>
		public static SetParentTransformResponse Deserialize(System.IO.Stream stream, SetParentTransformResponse instance)
		{
			instance.Status = SetParentTransformStatus.NotSupported;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// ReadUInt64 decodes a varint; for example, the bytes 08 02 set Status to
						// the enum value whose number is 2.
						instance.Status = (SetParentTransformStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// ReadString reads a varint byte count followed by that many UTF-8 bytes;
						// a later occurrence of field 2 replaces an earlier one.
						instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			return instance;
		}
		public static SetParentTransformResponse DeserializeLengthDelimited(System.IO.Stream stream, SetParentTransformResponse instance)
		{
			// Same default as in the unbounded reader, applied before the length prefix is read.
			instance.Status = SetParentTransformStatus.NotSupported;
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			// The loop stops once Position reaches the end computed from the prefix; a prefix of 0
			// leaves Status at NotSupported and Message as it was.
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Status = (SetParentTransformStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static SetParentTransformResponse DeserializeLength(System.IO.Stream stream, int length, SetParentTransformResponse instance)
		{
			instance.Status = SetParentTransformStatus.NotSupported;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Status = (SetParentTransformStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Status is written on every call, even when it equals the reader's default, so it
		/// round-trips exactly. Message is left out only when null; an empty string is still
		/// written as key 18 and a zero length. Example: status number 2 with Message "ok" gives 08
		/// 02 12 02 6F 6B.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SetParentTransformResponse instance)
		{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
			if(instance.Message != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Message);
			}
		}
		public static byte[] SerializeToBytes(SetParentTransformResponse instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Request with two optional strings, field 1 (key byte 10) and field 2 (key byte 18), both
	/// length-delimited.
	/// </summary>
	public class LinksUpdateRequest
	{
		public string ViewUuid { get; set; }
		public string ViewName { get; set; }
		public static LinksUpdateRequest Deserialize(System.IO.Stream stream)
		{
			LinksUpdateRequest instance = new LinksUpdateRequest();
			Deserialize(stream, instance);
			return instance;
		}
		public static LinksUpdateRequest DeserializeLengthDelimited(System.IO.Stream stream)
		{
			LinksUpdateRequest instance = new LinksUpdateRequest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static LinksUpdateRequest DeserializeLength(System.IO.Stream stream, int length)
		{
			LinksUpdateRequest instance = new LinksUpdateRequest();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static LinksUpdateRequest Deserialize(byte[] buffer)
		{
			LinksUpdateRequest instance = new LinksUpdateRequest();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static LinksUpdateRequest Deserialize(byte[] buffer, LinksUpdateRequest instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Neither property is reset first, so when merging into an existing instance, a field
		/// missing from the input keeps its old value.
		/// </summary>
		public static LinksUpdateRequest Deserialize(System.IO.Stream stream, LinksUpdateRequest instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// Each string case consumes the whole value, leaving the stream at the
						// next key.
						instance.ViewUuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.ViewName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			return instance;
		}
		public static LinksUpdateRequest DeserializeLengthDelimited(System.IO.Stream stream, LinksUpdateRequest instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.ViewUuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.ViewName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static LinksUpdateRequest DeserializeLength(System.IO.Stream stream, int length, LinksUpdateRequest instance)
		{
			// Same field handling as the unbounded reader, bounded by the caller's length instead
			// of end of stream.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.ViewUuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.ViewName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Each string is written only when non-null, so null and absent look the same on the wire,
		/// while empty strings are still written. Fields go out in field-number order.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, LinksUpdateRequest instance)
		{
			if(instance.ViewUuid != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ViewUuid);
			}
			if(instance.ViewName != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ViewName);
			}
		}
		public static byte[] SerializeToBytes(LinksUpdateRequest instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Reply with a repeated embedded field 1, where each occurrence is one LinkState.
	/// </summary>
	public class LinksUpdateResponse
	{
		/// <summary>
		/// After any Deserialize call this list is non-null, possibly empty; Serialize treats a
		/// null list the same as an empty one.
		/// </summary>
		public System.Collections.Generic.List<LinkState> LinkStates { get; set; }
		public static LinksUpdateResponse Deserialize(System.IO.Stream stream)
		{
			LinksUpdateResponse instance = new LinksUpdateResponse();
			Deserialize(stream, instance);
			return instance;
		}
		public static LinksUpdateResponse DeserializeLengthDelimited(System.IO.Stream stream)
		{
			LinksUpdateResponse instance = new LinksUpdateResponse();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static LinksUpdateResponse DeserializeLength(System.IO.Stream stream, int length)
		{
			LinksUpdateResponse instance = new LinksUpdateResponse();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static LinksUpdateResponse Deserialize(byte[] buffer)
		{
			LinksUpdateResponse instance = new LinksUpdateResponse();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static LinksUpdateResponse Deserialize(byte[] buffer, LinksUpdateResponse instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static LinksUpdateResponse Deserialize(System.IO.Stream stream, LinksUpdateResponse instance)
		{
			// The list is created only when missing, so deserializing into an instance that
			// already holds states appends to them rather than replacing them.
			if(instance.LinkStates == null)
				instance.LinkStates = new System.Collections.Generic.List<LinkState>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 10:
						// Each occurrence of key 10 adds a separate element in stream order;
						// unlike the single embedded field of SetParentTransformRequest, nothing
						// is merged.
						instance.LinkStates.Add(LinkState.DeserializeLengthDelimited(stream));
						continue;
				}
			}
			return instance;
		}
		public static LinksUpdateResponse DeserializeLengthDelimited(System.IO.Stream stream, LinksUpdateResponse instance)
		{
			if(instance.LinkStates == null)
				instance.LinkStates = new System.Collections.Generic.List<LinkState>();
			// The prefix bounds the whole list, so every LinkState entry of this response must lie
			// within those bytes.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 10:
						instance.LinkStates.Add(LinkState.DeserializeLengthDelimited(stream));
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static LinksUpdateResponse DeserializeLength(System.IO.Stream stream, int length, LinksUpdateResponse instance)
		{
			if(instance.LinkStates == null)
				instance.LinkStates = new System.Collections.Generic.List<LinkState>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 10:
						instance.LinkStates.Add(LinkState.DeserializeLengthDelimited(stream));
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, LinksUpdateResponse instance)
		{
			if(instance.LinkStates != null)
			{
				// Each element is written as its own key 10, length prefix and body, keeping list
				// order, so reading back gives the same count and order.
				foreach(var elem in instance.LinkStates)
				{
					stream.WriteByte(10);
					// A fresh pooled stream for each element keeps each length measurement
					// separate from the one before.
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkState.Serialize(ms, elem);
						uint size = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						ms.WriteTo(stream);
					}
				}
			}
		}
		/// <summary>
		/// An empty or null list serializes to zero bytes, which reads back as an empty list.
		/// </summary>
		public static byte[] SerializeToBytes(LinksUpdateResponse instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// General result message with the same wire layout as SetParentTransformResponse: a
	/// ResultStatus varint in field 1 and an optional message string in field 2.
	/// </summary>
	public class Response
	{
		public ResultStatus Status { get; set; }
		public string Message { get; set; }
		public static Response Deserialize(System.IO.Stream stream)
		{
			Response instance = new Response();
			Deserialize(stream, instance);
			return instance;
		}
		public static Response DeserializeLengthDelimited(System.IO.Stream stream)
		{
			Response instance = new Response();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static Response DeserializeLength(System.IO.Stream stream, int length)
		{
			Response instance = new Response();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static Response Deserialize(byte[] buffer)
		{
			Response instance = new Response();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static Response Deserialize(byte[] buffer, Response instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static Response Deserialize(System.IO.Stream stream, Response instance)
		{
			// A missing field 1 yields Failed, so zero bytes of input decode as a failed result
			// with a null Message.
			instance.Status = ResultStatus.Failed;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						instance.Status = (ResultStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			return instance;
		}
		public static Response DeserializeLengthDelimited(System.IO.Stream stream, Response instance)
		{
			// Same Failed default, set before the prefix is read, so an empty bounded body also
			// reports Failed.
			instance.Status = ResultStatus.Failed;
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Status = (ResultStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static Response DeserializeLength(System.IO.Stream stream, int length, Response instance)
		{
			instance.Status = ResultStatus.Failed;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Status = (ResultStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// As in SetParentTransformResponse, Status is always written and Message only when
		/// non-null; the cast to ulong writes the enum's number as a varint.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Response instance)
		{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
			if(instance.Message != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Message);
			}
		}
		/// <summary>
		/// Even a Response with the default Status and a null Message produces at least two bytes:
		/// key 08 followed by the status varint.
		/// </summary>
		public static byte[] SerializeToBytes(Response instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
