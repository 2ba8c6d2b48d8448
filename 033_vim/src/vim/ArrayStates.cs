/*
 * Carries a count, a list of 64-bit values and an integer id, and converts them to and from
 * protocol buffer bytes. All three fields are varints with one-byte keys 8, 16 and 24. Bits is a
 * repeated field written as one key and value per element, not packed. As in ArgsExportIFC, the
 * deserializers differ only in how they find the end of the message, and each creates the Bits
 * list before reading so elements can be appended. ArgsExportIFC reads and writes these objects as
 * length-prefixed entries of its hiddenObjects list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ArrayStates 
	{
		public int Count { get; set; }
		/// <summary>
		/// Each wire occurrence of field 2 appends one element. Negative values are cast to ulong
		/// on write and back to long on read, so they round-trip as ten-byte varints.
		/// </summary>
		public List<long> Bits { get; set; }
			
		public int IdInFactory { get; set; }
		public static ArrayStates Deserialize(Stream stream)
		{
			var instance = new ArrayStates();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static ArrayStates DeserializeLengthDelimited(Stream stream)
		{
			ArrayStates instance = new ArrayStates();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static ArrayStates DeserializeLength(Stream stream, int length)
		{
			ArrayStates instance = new ArrayStates();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		
		public static ArrayStates Deserialize(byte[] buffer)
		{
			var instance = new ArrayStates();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Reading into an existing instance keeps its earlier Bits and appends the new ones after
		/// them.
		/// </summary>
		public static ArrayStates Deserialize(byte[] buffer, ArrayStates instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		
		public static ArrayStates Deserialize(Stream stream, ArrayStates instance)
		{
			// This is needed because case 16 calls Add directly.
			if (instance.Bits == null)
				instance.Bits = new List<long>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					case 8:
						// The cast is unchecked, so a varint above int.MaxValue wraps to a
						// negative Count rather than failing.
						instance.Count = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// Packed encoding, where one length-delimited field 2 holds many values
						// under key 18, is not matched here. It falls to the default branch, which
						// skips it.
						instance.Bits.Add((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 24:
						instance.IdInFactory = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    continue;
				}
			}

			

			return instance;
		}
		/// <summary>
		/// Expects the varint length prefix that ArgsExportIFC.Serialize writes before each
		/// hiddenObjects entry.
		/// </summary>
		public static ArrayStates DeserializeLengthDelimited(Stream stream, ArrayStates instance)
		{
			if (instance.Bits == null)
				instance.Bits = new List<long>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.Count = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.Bits.Add((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 24:
						instance.IdInFactory = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    continue;
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
		
		
		/// <summary>
		/// Example: with Position 20 and length 6, the loop stops at offset 26 and throws if the
		/// last value ended past it.
		/// </summary>
		public static ArrayStates DeserializeLength(Stream stream, int length, ArrayStates instance)
		{
			if (instance.Bits == null)
				instance.Bits = new List<long>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.Count = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.Bits.Add((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 24:
						instance.IdInFactory = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    continue;
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
		
		
		
		/// <summary>
		/// Count and IdInFactory are always written, and Bits only when it is not null. No length
		/// prefix is written here, so a caller nesting this message must supply it.
		/// </summary>
		public static void Serialize(Stream stream, ArrayStates instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Count);
			if (instance.Bits != null)
			{
				// Example: Bits [5, 300] writes 16,5 then 16,172,2, because 300 needs two varint
				// bytes.
				foreach (var integer in instance.Bits)
				{
					stream.WriteByte(16);
					ProtocolParser.WriteUInt64(stream, (ulong)integer);
				}
			}

		    stream.WriteByte(24);
		    ProtocolParser.WriteUInt64(stream, (ulong)instance.IdInFactory);
		}

        public static byte[] SerializeToBytes(ArrayStates instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
	
}
