/*
 * Hand-written protocol buffers encoding for three message classes: a key/value pair, a launch
 * request that nests a list of those pairs, and a close request. Every class has the same shape:
 * the `Deserialize` overloads either build a new instance or fill one passed in, and all of them
 * end in one of two read loops. `Deserialize(Stream, instance)` reads until the stream ends.
 * `DeserializeLength` reads exactly a given number of bytes, and `DeserializeLengthDelimited`
 * first reads that count as a varint prefix. `LaunchArgs` writes and reads each `EnvVariablePair`
 * as a length-prefixed submessage, so its methods call into the pair's `Serialize` and
 * `DeserializeLengthDelimited`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	/// <summary>
	/// Field 1 holds the key and field 2 the value; both are length-delimited strings.
	/// </summary>
	public class EnvVariablePair
	{
		public string Key { get; set; }
		
		public string Value { get; set; }
		
		/// <summary>
		/// Reads to the end of the stream, so the stream must hold exactly one message; a message
		/// inside a larger stream needs one of the length-bounded variants.
		/// </summary>
		public static EnvVariablePair Deserialize(Stream stream)
		{
			var instance = new EnvVariablePair();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static EnvVariablePair DeserializeLengthDelimited(Stream stream)
		{
			var instance = new EnvVariablePair();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static EnvVariablePair DeserializeLength(Stream stream, int length)
		{
			var instance = new EnvVariablePair();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static EnvVariablePair Deserialize(byte[] buffer)
		{
			var instance = new EnvVariablePair();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance, so any field missing from the buffer keeps the value it
		/// already had, and the same object is returned.
		/// </summary>
		public static EnvVariablePair Deserialize(byte[] buffer, EnvVariablePair instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static EnvVariablePair Deserialize(Stream stream, EnvVariablePair instance)
		{
			while (true)
			{
				// Each field starts with a key byte; -1 (end of stream) is the only normal exit,
				// so an empty stream yields an instance whose strings stay null.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					
					// A key byte is the field number shifted left by three, ORed with the wire
					// type: 10 is field 1 and 18 is field 2, both wire type 2 (length-delimited).
					// When a key repeats, the later value overwrites the earlier one.
					case 10:
						instance.Key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Value = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Any other key byte is decoded in full (it may continue into more bytes
						// for field numbers above 15) and its value skipped, so unknown fields do
						// not stop the read; field number 0 is never valid in the format.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			
			return instance;
		}
		
		public static EnvVariablePair DeserializeLengthDelimited(Stream stream, EnvVariablePair instance)
		{
			// The prefix is a varint byte count for the message that follows.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}
		
		public static EnvVariablePair DeserializeLength(Stream stream, int length, EnvVariablePair instance)
		{
			// The limit is an absolute stream position, so the stream must support `Position`; for
			// example, Position 5 and length 12 give limit 17.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					// Landing past the limit means the last field's content crossed the message
					// boundary, so reading stops with an error instead of consuming the next
					// message.
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Unlike the unbounded loop, running out of data before the limit is an error
				// here.
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					
					case 10:
						instance.Key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Value = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		
		public static void Serialize(Stream stream, EnvVariablePair instance)
		{
			// A null string is left out of the output and so reads back as null; an empty string
			// is written as its key and a zero length.
			if(instance.Key != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Key);
			}
			if(instance.Value != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.Value);
			}
		}
		
		public static byte[] SerializeToBytes(EnvVariablePair instance)
		{
			// `ToArray` runs inside the `using` block, so the bytes are taken before the pooled
			// stream is disposed.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
	/// <summary>
	/// Describes a process launch: the name, repeated arguments, repeated environment pairs, two
	/// flags and a timeout.
	/// </summary>
	public class LaunchArgs
	{
		public string FullName { get; set; }
		
		public List<string> Args { get; set; }
		
		public List<EnvVariablePair> EnvVariables { get; set; }
		
		public bool UseConsole { get; set; }
		
		public bool KeepProcessPointer { get; set; }
		
		public int TimeoutInMinutes { get; set; }
		
		public static LaunchArgs Deserialize(Stream stream)
		{
			var instance = new LaunchArgs();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static LaunchArgs DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LaunchArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static LaunchArgs DeserializeLength(Stream stream, int length)
		{
			var instance = new LaunchArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static LaunchArgs Deserialize(byte[] buffer)
		{
			var instance = new LaunchArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LaunchArgs Deserialize(byte[] buffer, LaunchArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LaunchArgs Deserialize(Stream stream, LaunchArgs instance)
		{
			// The lists must exist before reading because repeated fields append. If the instance
			// passed in already has entries, the entries from the stream are added after them.
			if(instance.Args == null)
				instance.Args = new List<string>();
			if(instance.EnvVariables == null)
				instance.EnvVariables = new List<EnvVariablePair>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					
					case 10:
						instance.FullName = ProtocolParser.ReadString(stream);
						continue;
					// Field 2 is repeated, and each occurrence appends one argument in stream
					// order.
					case 18:
						instance.Args.Add(ProtocolParser.ReadString(stream));
						continue;
					// Key 26 is field 3, length-delimited. The nested pair is read against its own
					// length limit, so its loop stops at the end of the pair rather than at the
					// end of this message.
					case 26:
						instance.EnvVariables.Add(EnvVariablePair.DeserializeLengthDelimited(stream));
						continue;
					// Keys 32, 40 and 48 are fields 4, 5 and 6 with wire type 0 (varint).
					case 32:
						instance.UseConsole = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.KeepProcessPointer = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						// The value is read as a 64-bit varint and truncated to int, which mirrors
						// the ulong cast in `Serialize`. For example, -1 is written as 2^64−1 (a
						// ten-byte varint) and truncates back to -1.
						instance.TimeoutInMinutes = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			
			return instance;
		}
		
		public static LaunchArgs DeserializeLengthDelimited(Stream stream, LaunchArgs instance)
		{
			if(instance.Args == null)
				instance.Args = new List<string>();
			if(instance.EnvVariables == null)
				instance.EnvVariables = new List<EnvVariablePair>();
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}
		
		public static LaunchArgs DeserializeLength(Stream stream, int length, LaunchArgs instance)
		{
			if(instance.Args == null)
				instance.Args = new List<string>();
			if(instance.EnvVariables == null)
				instance.EnvVariables = new List<EnvVariablePair>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					
					case 10:
						instance.FullName = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Args.Add(ProtocolParser.ReadString(stream));
						continue;
					case 26:
						instance.EnvVariables.Add(EnvVariablePair.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.UseConsole = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.KeepProcessPointer = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.TimeoutInMinutes = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		
		public static void Serialize(Stream stream, LaunchArgs instance)
		{
			if(instance.FullName != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.FullName);
			}
			// Each argument gets its own key and string. A null list and an empty list both write
			// nothing, and both read back as an empty list because the reader creates the lists.
			if (instance.Args != null)
			{
				foreach(var arg in instance.Args)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, arg);
				}
			}
			if (instance.EnvVariables != null)
			{
				foreach(var envVariable in instance.EnvVariables)
				{
					stream.WriteByte(26);
					// The pair is first serialized into a pooled temporary stream because its byte
					// length must be written before its content. For example, Key "A" and Value
					// "B" give 10,1,'A',18,1,'B', which is 6 bytes written as 26, 6 and then those
					// bytes.
					using (var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						EnvVariablePair.Serialize(msField, envVariable);
						uint field_length = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, field_length);
						msField.WriteTo(stream);
					}
				}
			}
			// The scalar fields are written every time, even when false or 0, unlike the strings,
			// which are skipped when null.
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.UseConsole);
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.KeepProcessPointer);
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.TimeoutInMinutes);
		}
		
		public static byte[] SerializeToBytes(LaunchArgs instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
	/// <summary>
	/// Carries two integers, each written as a varint field.
	/// </summary>
	public class CloseAppArgs
	{
		public int PeerId { get; set; }
		
		public int TimeoutInSeconds { get; set; }
		
		public static CloseAppArgs Deserialize(Stream stream)
		{
			var instance = new CloseAppArgs();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static CloseAppArgs DeserializeLengthDelimited(Stream stream)
		{
			var instance = new CloseAppArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static CloseAppArgs DeserializeLength(Stream stream, int length)
		{
			var instance = new CloseAppArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static CloseAppArgs Deserialize(byte[] buffer)
		{
			var instance = new CloseAppArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CloseAppArgs Deserialize(byte[] buffer, CloseAppArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CloseAppArgs Deserialize(Stream stream, CloseAppArgs instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					
					// Key 8 is field 1 and key 16 is field 2, both varint; each is read as 64 bits
					// and truncated to int.
					case 8:
						instance.PeerId = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.TimeoutInSeconds = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			
			return instance;
		}
		
		public static CloseAppArgs DeserializeLengthDelimited(Stream stream, CloseAppArgs instance)
		{
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}
		
		public static CloseAppArgs DeserializeLength(Stream stream, int length, CloseAppArgs instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					
					case 8:
						instance.PeerId = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.TimeoutInSeconds = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		
		public static void Serialize(Stream stream, CloseAppArgs instance)
		{
			// Both fields are always written. The ulong cast turns a negative value into a
			// ten-byte varint, which truncates back to the original value on read.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.PeerId);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.TimeoutInSeconds);
		}
		
		public static byte[] SerializeToBytes(CloseAppArgs instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
