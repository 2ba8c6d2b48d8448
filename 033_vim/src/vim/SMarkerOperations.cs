/*
 * Reads and writes a message holding a list of nested operation messages, each stored under field
 * 1 as its own length-prefixed submessage. Each read loop makes sure the list exists, then appends
 * one element per field-1 entry by calling the nested type's length-delimited reader. That nested
 * reader depends on stream Position. The loops end at end of stream, after a varint length prefix,
 * or after a caller-given length. Serialize buffers each element to learn its size before writing
 * it.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

//Created from: SMarkerOperations.proto
namespace vim
{
	public class SMarkerOperations
	{
		/// <summary>
		/// Elements keep their wire order, and a field-1 entry that repeats adds one more element
		/// each time.
		/// </summary>
		public List<vim.SMarkerOperation> operations { get; set; }

		public static SMarkerOperations Deserialize(System.IO.Stream stream)
		{
			SMarkerOperations instance = new SMarkerOperations();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SMarkerOperations instance = new SMarkerOperations();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLength(System.IO.Stream stream, int length)
		{
			SMarkerOperations instance = new SMarkerOperations();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer)
		{
			SMarkerOperations instance = new SMarkerOperations();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer, SMarkerOperations instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(Stream stream, SMarkerOperations instance)
		{
			// A list is created only if it is missing. An existing list is appended to, so
			// deserializing into a reused instance adds to its old elements.
			if(instance.operations == null)
				instance.operations = new List<vim.SMarkerOperation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
				
					case 10:
						// Key byte 10 is field 1 with wire type 2. The nested reader consumes its
						// own length prefix and stops at that element's end.
						instance.operations.Add(vim.SMarkerOperation.DeserializeLengthDelimited(stream));
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								// Field number 0 is invalid in the wire format and signals a
								// misaligned stream.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								// Fields other than 1 are skipped by wire type, and the list is
								// left untouched.
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
			return instance;

		}

		public static SMarkerOperations DeserializeLengthDelimited(Stream stream, SMarkerOperations instance)
		{
			if(instance.operations == null)
				instance.operations = new List<vim.SMarkerOperation>();
			// The prefix plus Position gives the absolute end of this message, which encloses all
			// of its nested elements.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Each nested read must end inside this limit. Finishing exactly on it ends the
				// list, and finishing past it throws.
				if(stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
				
					case 10:
						instance.operations.Add(vim.SMarkerOperation.DeserializeLengthDelimited(stream));
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
			return instance;

		}

		public static SMarkerOperations DeserializeLength(Stream stream, int length, SMarkerOperations instance)
		{
			if(instance.operations == null)
				instance.operations = new List<vim.SMarkerOperation>();
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
				
					case 10:
						instance.operations.Add(vim.SMarkerOperation.DeserializeLengthDelimited(stream));
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
			return instance;

		}
		public static void Serialize(Stream stream, SMarkerOperations instance)
		{
			// A null list and an empty list both write nothing, and either one reads back as an
			// empty list.
			if (instance.operations != null)
			{
				foreach (var item in instance.operations)
				{
					stream.WriteByte((byte)10);
			// Each element is written to a temporary pooled stream first, because its length
			// prefix has to come before its bytes and is unknown until it has been serialized.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				vim.SMarkerOperation.Serialize(ms, item);
				// For example, an element that serializes to 7 bytes is written as key 10, then
				// varint 7, then those 7 bytes.
				ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
				ms.WriteTo(stream);
			}

				}
			}
		}

		public static byte[] SerializeToBytes(SMarkerOperations instance)
		{
			// The pooled stream is returned on dispose, so ToArray copies the result out first.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
