/*
 * Reads and writes an error record in the protocol buffers wire format, using the SilentOrbit
 * ProtocolParser helpers. The record holds a kind, optional nested definition and run event
 * arguments, start and end times, a method number, request and response texts, and a result with
 * its text. The three readers differ only in where they stop: at the end of the stream, after a
 * varint length prefix, or after a byte count the caller gives. The convenience overloads create
 * an instance or wrap a byte array, then call one of those readers. Serialize writes the same key
 * bytes the readers switch on, so a field added on one side needs the same key byte on the other.
 */
using System;
using System.IO;

namespace Scheduler.Proto
{
    public class ErrorsHandlerArgs
	{
		/// <summary>
		/// Discussion has the value 0, the same as Definition, so a decoded 0 compares equal to
		/// both names.
		/// </summary>
		public enum TypeEnum
		{
			Definition = 0,
			Run = 1,
			Discussion = Definition, // the service's (019) cloud client: an error about a task definition
		}
		public  ErrorsHandlerArgs.TypeEnum Type { get; set; }

		/// <summary>
		/// These two are fields, not properties, because the readers pass them by ref to the nested
		/// types' DeserializeLengthDelimited, and C# cannot pass a property by ref.
		/// </summary>
		public  TaskDefinitionEventArgs TaskDefinitonArgs;

		public  TaskRunEventArgs TaskRunArgs;

		/// <summary>
		/// Only the raw Ticks go on the wire and DateTimeKind is not kept, so a Utc or Local time
		/// reads back as Unspecified.
		/// </summary>
		public DateTime Started { get; set; }

		public DateTime Ended { get; set; }

		/// <summary>
		/// This is written as a sign-extended 64-bit varint, and the (int) cast on read restores
		/// negatives: -1 goes out as ulong max and comes back as -1.
		/// </summary>
		public Int32 Method { get; set; }

		public string Request { get; set; }

		public string Responses { get; set; }

		public global::amazon.lib.Result Result { get; set; }

		public string ResultString { get; set; }

		/// <summary>
		/// This reader stops only at the end of the stream, so the stream must hold this message
		/// and nothing after it.
		/// </summary>
		public static ErrorsHandlerArgs Deserialize(Stream stream)
		{
			ErrorsHandlerArgs instance = new ErrorsHandlerArgs();
			Deserialize(stream, instance);
			return instance;
		}

		public static ErrorsHandlerArgs DeserializeLengthDelimited(Stream stream)
		{
			ErrorsHandlerArgs instance = new ErrorsHandlerArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ErrorsHandlerArgs DeserializeLength(Stream stream, int length)
		{
			ErrorsHandlerArgs instance = new ErrorsHandlerArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The array is wrapped in a MemoryStream, so the whole buffer is read as one message.
		/// </summary>
		public static ErrorsHandlerArgs Deserialize(byte[] buffer)
		{
			ErrorsHandlerArgs instance = new ErrorsHandlerArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ErrorsHandlerArgs Deserialize(byte[] buffer, ErrorsHandlerArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Before reading, Type and Result are reset to fixed defaults. Every other field keeps
		/// whatever the passed instance already held unless the input carries it. Each key byte is
		/// (field &lt;&lt; 3) | wire type. For example, 58 = 7 &lt;&lt; 3 | 2 is field 7 as a
		/// length-delimited string, and 72 = 9 &lt;&lt; 3 | 0 is field 9 as a varint.
		/// </summary>
		public static ErrorsHandlerArgs Deserialize(Stream stream, ErrorsHandlerArgs instance)
		{
			instance.Type = ErrorsHandlerArgs.TypeEnum.Definition;
			instance.Result = (global::amazon.lib.Result)(-55);
			while (true)
			{
				// Here the end of the stream is the normal stop, so empty input returns the
				// instance with just the two defaults set.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						instance.Type = (ErrorsHandlerArgs.TypeEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						TaskDefinitionEventArgs.DeserializeLengthDelimited(stream, ref instance.TaskDefinitonArgs);
						continue;
					case 26:
						TaskRunEventArgs.DeserializeLengthDelimited(stream, ref instance.TaskRunArgs);
						continue;
					case 32:
						instance.Started = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 40:
						instance.Ended = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 48:
						instance.Method = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						instance.Request = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.Responses = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.Result = (global::amazon.lib.Result)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						instance.ResultString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// Any other byte is treated as a key. ReadKey decodes the full key,
						// starting from the byte already taken, and SkipKey discards its payload,
						// so fields this type does not know are passed over. Field number 0 is
						// never valid in protocol buffers.
						SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ErrorsHandlerArgs DeserializeLengthDelimited(Stream stream, ErrorsHandlerArgs instance)
		{
			instance.Type = ErrorsHandlerArgs.TypeEnum.Definition;
			instance.Result = (global::amazon.lib.Result)(-55);
			// The prefix counts the bytes after itself, so the limit is the position after reading
			// it plus that count. This needs a stream that supports Position.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly on the limit ends the message. Going past it means a field ran
				// across the message boundary.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Unlike the unbounded reader, running out of bytes before reaching the limit is
				// an error here.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Type = (ErrorsHandlerArgs.TypeEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						TaskDefinitionEventArgs.DeserializeLengthDelimited(stream, ref instance.TaskDefinitonArgs);
						continue;
					case 26:
						TaskRunEventArgs.DeserializeLengthDelimited(stream, ref instance.TaskRunArgs);
						continue;
					case 32:
						instance.Started = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 40:
						instance.Ended = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 48:
						instance.Method = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						instance.Request = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.Responses = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.Result = (global::amazon.lib.Result)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						instance.ResultString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ErrorsHandlerArgs DeserializeLength(Stream stream, int length, ErrorsHandlerArgs instance)
		{
			instance.Type = ErrorsHandlerArgs.TypeEnum.Definition;
			instance.Result = (global::amazon.lib.Result)(-55);
			// This is the same bounded loop as the length-delimited reader, but the caller
			// supplies the byte count and no prefix is read.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Type = (ErrorsHandlerArgs.TypeEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						TaskDefinitionEventArgs.DeserializeLengthDelimited(stream, ref instance.TaskDefinitonArgs);
						continue;
					case 26:
						TaskRunEventArgs.DeserializeLengthDelimited(stream, ref instance.TaskRunArgs);
						continue;
					case 32:
						instance.Started = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 40:
						instance.Ended = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 48:
						instance.Method = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						instance.Request = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.Responses = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.Result = (global::amazon.lib.Result)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						instance.ResultString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Type, both nested messages, both times, Method and Result are written every time, even
		/// when zero. The three strings are written only when non-null, so a null string is absent
		/// on the wire and stays null when read into a fresh instance.
		/// </summary>
		public static void Serialize(Stream stream, ErrorsHandlerArgs instance)
		{
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
			stream.WriteByte(18);
			// The nested message is first written to a pooled stream, because its byte length has
			// to be written as a varint before its content.
			using (var msInstanceTaskDefinitonArgs = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				TaskDefinitionEventArgs.Serialize(msInstanceTaskDefinitonArgs, instance.TaskDefinitonArgs);
				uint lengthInstanceTaskDefinitonArgs = (uint)msInstanceTaskDefinitonArgs.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthInstanceTaskDefinitonArgs);
				msInstanceTaskDefinitonArgs.WriteTo(stream);
			}
			stream.WriteByte(26);
			using (var msInstanceTaskRunArgs = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				TaskRunEventArgs.Serialize(msInstanceTaskRunArgs, instance.TaskRunArgs);
				uint lengthInstanceTaskRunArgs = (uint)msInstanceTaskRunArgs.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthInstanceTaskRunArgs);
				msInstanceTaskRunArgs.WriteTo(stream);
			}
			stream.WriteByte(32);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Started.Ticks);
			stream.WriteByte(40);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Ended.Ticks);
			stream.WriteByte(48);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Method);
			if (instance.Request != null)
			{
				stream.WriteByte(58);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Request);
			}
			if (instance.Responses != null)
			{
				stream.WriteByte(66);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Responses);
			}
			stream.WriteByte(72);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Result);
			if (instance.ResultString != null)
			{
				stream.WriteByte(82);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ResultString);
			}
		}

		/// <summary>
		/// This serializes into a pooled memory stream and copies the contents out with ToArray, so
		/// the caller owns the returned array.
		/// </summary>
		public static byte[] SerializeToBytes(ErrorsHandlerArgs instance)
		{
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				ErrorsHandlerArgs.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
}
