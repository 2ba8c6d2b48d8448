/*
 * Reads and writes a two-field protocol buffers message: field 1 is the Result enum as a varint,
 * and field 2 is the optional ErrorMessage string, both handled through the SilentOrbit
 * ProtocolParser helpers. The three readers differ only in where they stop: at end of stream, at a
 * length read from a prefix, or at a length the caller gives. The value-returning and byte-array
 * overloads start from a default instance and delegate to the ref overloads, which fill the
 * instance in place. Serialize and SerializeToBytes produce the bytes these readers accept.
 */
#pragma warning disable IDE1006 // Стили именования
namespace amazon.lib
{
	public struct SimpleResponse
	{
		public Result Result { get; set; }

		public string ErrorMessage { get; set; }

		/// <summary>
		/// Shared success value with no message, so Serialize writes only field 1 for it.
		/// </summary>
		public static readonly SimpleResponse Ok = new SimpleResponse { Result = Result.Ok };

		public static SimpleResponse Deserialize(System.IO.Stream stream)
		{
			var instance = default(SimpleResponse);
			Deserialize(stream, ref instance);
			return instance;
		}
		public static SimpleResponse DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = default(SimpleResponse);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static SimpleResponse DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = default(SimpleResponse);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SimpleResponse Deserialize(byte[] buffer)
		{
			var instance = default(SimpleResponse);
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SimpleResponse Deserialize(byte[] buffer, ref SimpleResponse instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		/// <summary>
		/// Reads to the end of the stream. Bytes 8 and 18 are the one-byte keys of field 1 as
		/// varint and field 2 as length-delimited. Any other key is decoded in full and its value
		/// skipped, while field number 0 is rejected. ErrorMessage is not reset, so a reused
		/// instance keeps its old message when the stream has none.
		/// </summary>
		public static SimpleResponse Deserialize(System.IO.Stream stream, ref SimpleResponse instance)
		{
			// Result starts as default(Result) because proto3 leaves field 1 out when it
			// holds 0. A missing field therefore decodes to the zero value.
			instance.Result = default(Result);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
				case 8:
					instance.Result = (Result)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// Reads a length prefix and stops at the position it marks. A stream that ends earlier
		/// throws EndOfStreamException, and a field running past the mark throws
		/// InvalidOperationException; the stream must support reading Position.
		/// </summary>
		public static SimpleResponse DeserializeLengthDelimited(System.IO.Stream stream, ref SimpleResponse instance)
		{
			instance.Result = default(Result);
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
					case 8:
						instance.Result = (Result)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		/// <summary>
		/// Works like the length-delimited reader, except that the caller supplies the byte length,
		/// counted from the current position.
		/// </summary>
		public static SimpleResponse DeserializeLength(System.IO.Stream stream, int length, ref SimpleResponse instance)
		{
			instance.Result = default(Result);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
					case 8:
						instance.Result = (Result)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// Field 1 is always written, even when Result is zero; field 2 is written whenever
		/// ErrorMessage is not null, an empty string included.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SimpleResponse instance)
		{
			//Key for field: 1, Varint, Result
			stream.WriteByte((byte)8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Result);
			if (instance.ErrorMessage != null)
			{   
				//Key for field: 2, LengthDelimited, ErrorMessage
				stream.WriteByte((byte)18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ErrorMessage);
			}
		}

		/// <summary>
		/// Serializes into a pooled stream from RecyclableMemoryStreamManager, copies the bytes out
		/// with ToArray, and returns the stream to the pool on dispose.
		/// </summary>
		public static byte[] SerializeToBytes(SimpleResponse instance)
		{
			using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}
}
