/*
 * Reads and writes five protocol buffer messages by hand: a positioning request with its transform
 * response, a CAD registration request, a model entry, and an import request that lists models.
 * Every class has the same static API. One of three loops fills an instance: read to the end of
 * the stream, read a length prefix first, or read a length given by the caller. The other
 * Deserialize overloads only create the instance or wrap a byte array in a MemoryStream before
 * calling one of those loops. Nested messages (Transform_d and Model) are written with their own
 * length prefix and read back through their DeserializeLengthDelimited, so an import request
 * passes control to Model and then to Transform_d. Serialize writes key bytes and values straight
 * to the stream, and SerializeToBytes buffers that output in a pooled stream to return an array.
 */
#pragma warning disable CS0649
using System;
namespace vim.Switchback
{
	
	/// <summary>
	/// Message with one varint field, number 1, holding the requested positioning space.
	/// </summary>
	public class GetTransform_Request
	{
		///<summary>
		///an enum for the possible spaces to return the Transform in. To transform between spaces use transform_d class. SharedCoordinates is default
		///</summary>
		public PositioningType Positioning { get; set; } // F1
	
		/// <summary>
		/// Reads the whole remaining stream as one message, so it cannot be used for a message
		/// followed by other data; the length-based overloads handle that case.
		/// </summary>
		public static vim.Switchback.GetTransform_Request Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.Switchback.GetTransform_Request();
			Deserialize(stream, instance);
			return instance;
		}
		

		/// <summary>
		/// Expects a byte count before the message body, the form in which nested fields and list
		/// elements are written.
		/// </summary>
		public static vim.Switchback.GetTransform_Request DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.Switchback.GetTransform_Request instance = new vim.Switchback.GetTransform_Request();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads exactly length bytes from the current position, with no prefix read from the
		/// stream.
		/// </summary>
		public static vim.Switchback.GetTransform_Request DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.Switchback.GetTransform_Request instance = new vim.Switchback.GetTransform_Request();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// For a complete message held in an array: wraps the array in a MemoryStream and reads to
		/// the end of the buffer.
		/// </summary>
		public static vim.Switchback.GetTransform_Request Deserialize(byte[] buffer)
		{
			var instance = new vim.Switchback.GetTransform_Request();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills a caller-supplied instance, so a message can be read into an object that already
		/// exists.
		/// </summary>
		public static vim.Switchback.GetTransform_Request Deserialize(byte[] buffer, vim.Switchback.GetTransform_Request instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Core loop for unframed input: it ends cleanly only when ReadByte returns -1, so an empty
		/// stream yields an instance holding only the default set below.
		/// </summary>
		public static vim.Switchback.GetTransform_Request Deserialize(System.IO.Stream stream, vim.Switchback.GetTransform_Request instance)
		{
			// The field is reset first, so a reused instance or input without field 1 gives
			// SharedCoordinates rather than a left-over value.
			instance.Positioning = vim.PositioningType.SharedCoordinates;
			while (true)
			{
				// The first byte of each key is compared against the precomputed one-byte keys
				// before any full key parse.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 8 is (field 1 << 3) | wire type 0, a varint; for example the bytes 0x08
					// 0x02 set Positioning to the enum value 2.
					case 8:
						// The enum cast does not check the number, so a value with no named member
						// is stored as is; a repeated field 1 overwrites the earlier value.
						instance.Positioning = (vim.PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Any other byte may start a multi-byte key or a field this class does not
					// know, so ReadKey finishes decoding the key from this first byte.
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is not valid in the protocol buffer format, so it is
							// treated as a corrupt stream rather than skipped.
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Unknown fields are skipped according to their wire type, so messages
						// carrying extra fields still read, and the extra content is dropped.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			return instance;
		}

		/// <summary>
		/// Reads a length prefix and then parses up to that many bytes, leaving the stream just
		/// past this message for the caller.
		/// </summary>
		public static vim.Switchback.GetTransform_Request DeserializeLengthDelimited(System.IO.Stream stream, vim.Switchback.GetTransform_Request instance)
		{
			instance.Positioning = vim.PositioningType.SharedCoordinates;
			// limit becomes an absolute stream offset: with a prefix of 5 read at offset 0, the
			// stream is then at 1, so limit is 6. The stream must allow Position to be read.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on limit ends the message. Going past it means the last field's
				// data ran beyond the declared length, which is reported as an error.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				// Unlike the unframed loop, running out of data before limit means truncated input
				// and throws.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Positioning = (vim.PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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

		/// <summary>
		/// Same as the length-delimited loop, except the byte count comes from the caller instead
		/// of a prefix in the stream.
		/// </summary>
		public static vim.Switchback.GetTransform_Request DeserializeLength(System.IO.Stream stream, int length, vim.Switchback.GetTransform_Request instance)
		{
			instance.Positioning = vim.PositioningType.SharedCoordinates;
			// A length of 0 ends at once with only the default set; a negative length puts limit
			// behind Position and throws on the first check.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Positioning = (vim.PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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


		/// <summary>
		/// Field 1 is always written, even when it holds the default, so the output is never empty.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, vim.Switchback.GetTransform_Request instance)
		{
				//Field Positioning             
				stream.WriteByte(8);
				// Written as the enum's number in varint form, which the readers above cast back
				// to PositioningType.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Positioning);
		}

		/// <summary>
		/// Serializes into a pooled stream and copies the bytes out, so the returned array does not
		/// share the pooled buffer that goes back on dispose.
		/// </summary>
		public static byte[] SerializeToBytes(vim.Switchback.GetTransform_Request instance)
		{
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray has to run inside the using block, before the stream is returned to the
				// pool.
				return ms.ToArray();
			}
		}
	}
}
namespace vim.Switchback
{
	
	/// <summary>
	/// Message with one embedded field, number 1, holding a Transform_d.
	/// </summary>
	public class GetTransform_Response
	{
		///<summary>
		///the transform and scale of object in the Shared Coordinates space or Project space depending on the invoked Query
		///</summary>
		public Transform_d Transform { get; set; } // F1
	
		public static vim.Switchback.GetTransform_Response Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.Switchback.GetTransform_Response();
			Deserialize(stream, instance);
			return instance;
		}
		

		public static vim.Switchback.GetTransform_Response DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.Switchback.GetTransform_Response instance = new vim.Switchback.GetTransform_Response();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.Switchback.GetTransform_Response DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.Switchback.GetTransform_Response instance = new vim.Switchback.GetTransform_Response();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.Switchback.GetTransform_Response Deserialize(byte[] buffer)
		{
			var instance = new vim.Switchback.GetTransform_Response();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.Switchback.GetTransform_Response Deserialize(byte[] buffer, vim.Switchback.GetTransform_Response instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// No default is set here, so when the input has no field 1 Transform keeps whatever the
		/// instance held, which is null for a new instance.
		/// </summary>
		public static vim.Switchback.GetTransform_Response Deserialize(System.IO.Stream stream, vim.Switchback.GetTransform_Response instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 10 is (field 1 << 3) | wire type 2, a length-prefixed block that
					// Transform_d reads using its own prefix.
					case 10:
						// An existing Transform is passed to Transform_d to be read into, instead
						// of being replaced by a new object.
						if(instance.Transform == null)
							instance.Transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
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

		/// <summary>
		/// Reads a length-prefixed response; the nested Transform_d then reads its own inner
		/// prefix, so two prefixes are consumed, outer first.
		/// </summary>
		public static vim.Switchback.GetTransform_Response DeserializeLengthDelimited(System.IO.Stream stream, vim.Switchback.GetTransform_Response instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.Transform == null)
							instance.Transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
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

		/// <summary>
		/// Caller-sized variant; inside those bytes the nested Transform_d still needs its own
		/// length prefix.
		/// </summary>
		public static vim.Switchback.GetTransform_Response DeserializeLength(System.IO.Stream stream, int length, vim.Switchback.GetTransform_Response instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.Transform == null)
							instance.Transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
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


		/// <summary>
		/// A null Transform writes nothing at all, which reads back as a response whose Transform
		/// is null.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, vim.Switchback.GetTransform_Response instance)
		{
		if(instance.Transform != null)
		{
			stream.WriteByte(10);
			// The nested message is first written to a scratch stream because its byte count has
			// to come before it and is only known after serialization.
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Transform_d.Serialize(ms, instance.Transform);
				// The cast to uint limits the prefix to 32 bits, matching the ReadUInt32 the
				// readers use to compute the limit.
				uint transformSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, transformSize);
				// Wire order is key 10, then the length, then the body; the readers depend on the
				// length coming before the body.
				ms.WriteTo(stream);
			}
		}
		}

		/// <summary>
		/// Same pooled buffering as the request's SerializeToBytes.
		/// </summary>
		public static byte[] SerializeToBytes(vim.Switchback.GetTransform_Response instance)
		{
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
namespace vim.Switchback
{
	
	/// <summary>
	/// Message with one varint field, number 1, holding the peer id as an int.
	/// </summary>
	public class RegisterCad_Request
	{
		///<summary>
		///process id for the running cad instance the response flows back to
		///</summary>
		public int PeerId { get; set; } // F1
	
		public static vim.Switchback.RegisterCad_Request Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.Switchback.RegisterCad_Request();
			Deserialize(stream, instance);
			return instance;
		}
		

		public static vim.Switchback.RegisterCad_Request DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.Switchback.RegisterCad_Request instance = new vim.Switchback.RegisterCad_Request();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.Switchback.RegisterCad_Request DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.Switchback.RegisterCad_Request instance = new vim.Switchback.RegisterCad_Request();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.Switchback.RegisterCad_Request Deserialize(byte[] buffer)
		{
			var instance = new vim.Switchback.RegisterCad_Request();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.Switchback.RegisterCad_Request Deserialize(byte[] buffer, vim.Switchback.RegisterCad_Request instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Nothing is reset before reading, so a reused instance keeps its old PeerId when field 1
		/// is absent.
		/// </summary>
		public static vim.Switchback.RegisterCad_Request Deserialize(System.IO.Stream stream, vim.Switchback.RegisterCad_Request instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// The varint is read as 64 bits and narrowed without a check, so only the
						// low 32 bits are kept; for example -1 is written as the 64-bit value with
						// all bits set and narrows back to -1.
						instance.PeerId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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

		/// <summary>
		/// Length-prefixed form, for when this request is embedded in or followed by other data.
		/// </summary>
		public static vim.Switchback.RegisterCad_Request DeserializeLengthDelimited(System.IO.Stream stream, vim.Switchback.RegisterCad_Request instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.PeerId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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

		/// <summary>
		/// Caller-sized form, with the same limit checks as the other length-bound loops.
		/// </summary>
		public static vim.Switchback.RegisterCad_Request DeserializeLength(System.IO.Stream stream, int length, vim.Switchback.RegisterCad_Request instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.PeerId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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


		/// <summary>
		/// PeerId is always written, so an id of 0 still takes two bytes: 0x08 0x00.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, vim.Switchback.RegisterCad_Request instance)
		{
				//Field PeerId             
				stream.WriteByte(8);
				// Casting an int to ulong sign-extends it, so a negative id is written in the full
				// ten-byte varint form.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.PeerId);
		}

		public static byte[] SerializeToBytes(vim.Switchback.RegisterCad_Request instance)
		{
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
namespace vim.Rpc
{
	
	/// <summary>
	/// Message with a string path as field 1 and an embedded Transform_d as field 2;
	/// ImportModelsRequest holds a list of these.
	/// </summary>
	public class Model
	{
		///<summary>
		///The absolute path to model file.
		///</summary>
		public string Path { get; set; } // F1
		///<summary>
		///World space transform of parent sub scene node.
		///</summary>
		public vim.Transform_d ParentTransform { get; set; } // F2
	
		public static vim.Rpc.Model Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.Rpc.Model();
			Deserialize(stream, instance);
			return instance;
		}
		

		public static vim.Rpc.Model DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.Rpc.Model instance = new vim.Rpc.Model();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.Rpc.Model DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.Rpc.Model instance = new vim.Rpc.Model();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.Rpc.Model Deserialize(byte[] buffer)
		{
			var instance = new vim.Rpc.Model();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.Rpc.Model Deserialize(byte[] buffer, vim.Rpc.Model instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fields may arrive in any order and each is handled when its key appears; a missing field
		/// leaves its property unchanged.
		/// </summary>
		public static vim.Rpc.Model Deserialize(System.IO.Stream stream, vim.Rpc.Model instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 10 is field 1 with wire type 2; ReadString reads the length prefix and
					// then the string bytes.
					case 10:
						instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Key 18 is (field 2 << 3) | 2, the length-prefixed parent transform.
					case 18:
						if(instance.ParentTransform == null)
							instance.ParentTransform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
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

		/// <summary>
		/// ImportModelsRequest calls this for every list element, so the limit here is what stops
		/// one model from reading into the next.
		/// </summary>
		public static vim.Rpc.Model DeserializeLengthDelimited(System.IO.Stream stream, vim.Rpc.Model instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						if(instance.ParentTransform == null)
							instance.ParentTransform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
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

		/// <summary>
		/// Caller-sized form; both fields are read the same way as in the other loops.
		/// </summary>
		public static vim.Rpc.Model DeserializeLength(System.IO.Stream stream, int length, vim.Rpc.Model instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						if(instance.ParentTransform == null)
							instance.ParentTransform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.ParentTransform);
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


		/// <summary>
		/// Each property is written only when non-null; an empty Path string is still written, as
		/// key 10 followed by a zero length.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, vim.Rpc.Model instance)
		{
		if(instance.Path != null)
		{
			stream.WriteByte(10);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Path);
		}
		if(instance.ParentTransform != null)
		{
			// Written after Path, so fields go out in the order 1 then 2; the readers accept
			// either order.
			stream.WriteByte(18);
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Transform_d.Serialize(ms, instance.ParentTransform);
				uint ParentTransformSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, ParentTransformSize);
				ms.WriteTo(stream);
			}
		}
		}

		public static byte[] SerializeToBytes(vim.Rpc.Model instance)
		{
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
namespace vim.Rpc
{
	
	/// <summary>
	/// Message with one repeated embedded field, number 1, where each occurrence is one Model.
	/// </summary>
	public class ImportModelsRequest
	{
		///<summary>
		///List of every model to load.
		///</summary>
		public System.Collections.Generic.List<vim.Rpc.Model> Models { get; set; } // F1
	
		public static vim.Rpc.ImportModelsRequest Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.Rpc.ImportModelsRequest();
			Deserialize(stream, instance);
			return instance;
		}
		

		public static vim.Rpc.ImportModelsRequest DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.Rpc.ImportModelsRequest instance = new vim.Rpc.ImportModelsRequest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.Rpc.ImportModelsRequest DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.Rpc.ImportModelsRequest instance = new vim.Rpc.ImportModelsRequest();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.Rpc.ImportModelsRequest Deserialize(byte[] buffer)
		{
			var instance = new vim.Rpc.ImportModelsRequest();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.Rpc.ImportModelsRequest Deserialize(byte[] buffer, vim.Rpc.ImportModelsRequest instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.Rpc.ImportModelsRequest Deserialize(System.IO.Stream stream, vim.Rpc.ImportModelsRequest instance)
		{
			// The list is created before reading, so callers get an empty list, not null, from
			// input that has no models.
			if(instance.Models == null)
				instance.Models = new System.Collections.Generic.List<vim.Rpc.Model>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Each key 10 adds one element in arrival order; a list already on a reused
					// instance is not cleared, so new models are appended to it.
					case 10:
						// Each element carries its own length prefix, so Model stops at the end of
						// that element and the loop goes on with the next key.
						instance.Models.Add(vim.Rpc.Model.DeserializeLengthDelimited(stream));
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

		/// <summary>
		/// Length-prefixed form; the list is prepared before the prefix is read, so even a
		/// zero-length message yields an empty list.
		/// </summary>
		public static vim.Rpc.ImportModelsRequest DeserializeLengthDelimited(System.IO.Stream stream, vim.Rpc.ImportModelsRequest instance)
		{
			if(instance.Models == null)
				instance.Models = new System.Collections.Generic.List<vim.Rpc.Model>();
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Models.Add(vim.Rpc.Model.DeserializeLengthDelimited(stream));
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

		/// <summary>
		/// Caller-sized form, with the same list handling as the other two loops.
		/// </summary>
		public static vim.Rpc.ImportModelsRequest DeserializeLength(System.IO.Stream stream, int length, vim.Rpc.ImportModelsRequest instance)
		{
			if(instance.Models == null)
				instance.Models = new System.Collections.Generic.List<vim.Rpc.Model>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Models.Add(vim.Rpc.Model.DeserializeLengthDelimited(stream));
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


		public static void Serialize(System.IO.Stream stream, vim.Rpc.ImportModelsRequest instance)
		{
		// A null list writes nothing, and an empty list also writes nothing; both read back as an
		// empty list.
		if(instance.Models != null)
		{
			foreach(var element in instance.Models)
			{
			
			// Every element gets its own key byte, which is how a repeated embedded field is
			// encoded.
			stream.WriteByte(10);
			// A new pooled scratch stream for each element gives each model its exact length
			// prefix.
			using(var msElement = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Rpc.Model.Serialize(msElement, element);
				uint elementTransformSize = (uint)msElement.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, elementTransformSize);
				// Copies the buffered element after its prefix, so the stream holds key, length
				// and body for each model in list order.
				msElement.WriteTo(stream);
			}
			}
		}
		}

		/// <summary>
		/// Same buffering as the other SerializeToBytes methods; with no models the result is an
		/// empty array.
		/// </summary>
		public static byte[] SerializeToBytes(vim.Rpc.ImportModelsRequest instance)
		{
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
