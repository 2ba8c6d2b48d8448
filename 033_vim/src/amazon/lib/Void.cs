/*
 * Gives the fieldless message type Void the same protocol buffers read and write entry points as
 * other messages. Each reader consumes and skips whatever fields it meets and rejects field number
 * 0. The readers stop at end of stream, at a length prefix, or at a length the caller gives, and
 * never change the instance. Serialize writes nothing, so SerializeToBytes returns an empty array.
 */
namespace amazon.lib
{
	public partial struct Void 
	{
		public static Void Deserialize(System.IO.Stream stream)
		{
			var instance = default(Void);
			Deserialize(stream, ref instance);
			return instance;
		}
		public static Void DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = default(Void);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static Void DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = default(Void);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static Void Deserialize(byte[] buffer)
		{
			var instance = default(Void);
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static Void Deserialize(byte[] buffer, ref Void instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		/// <summary>
		/// Each key is decoded in full so that SkipKey can pass over its value according to its
		/// wire type; reading ends when the stream ends.
		/// </summary>
		public static Void Deserialize(System.IO.Stream stream, ref Void instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
				case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		/// <summary>
		/// The prefix gives the body length. A stream ending before that point throws
		/// EndOfStreamException, and overrunning it throws InvalidOperationException.
		/// </summary>
		public static Void DeserializeLengthDelimited(System.IO.Stream stream, ref Void instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		/// <summary>
		/// Works like the length-delimited reader, except that the byte length comes from the
		/// caller instead of the stream.
		/// </summary>
		public static Void DeserializeLength(System.IO.Stream stream, int length, ref Void instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		/// <summary>
		/// Writes no bytes, which is the whole encoding of a message without fields.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Void instance)
		{
		}

		/// <summary>
		/// Uses a pooled stream and copies out its contents, which here are always empty.
		/// </summary>
		public static byte[] SerializeToBytes(Void instance)
		{
			using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}
}
