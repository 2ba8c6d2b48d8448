/*
 * Encodes a location filter, an operation number plus a list of string values, in the protocol
 * buffers wire format. The Deserialize overloads share one field switch and differ only in how
 * they find the end of the message; SLocationFilters uses the length-delimited form for each
 * nested filter. Serialize writes the same key bytes the readers expect.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public class SLocationFilter
	{
		/// <summary>
		/// Stored as an int but carried on the wire as an unsigned varint. For example, -1 is cast
		/// to ulong 0xFFFFFFFFFFFFFFFF, written as ten bytes, and truncated back to -1 by the int
		/// cast on reading.
		/// </summary>
		public int Operation { get; set; }

		/// <summary>
		/// A repeated field: each string is a separate field-2 entry, and decoding into an existing
		/// instance appends to the list already there.
		/// </summary>
		public List<string> Values { get; set; }

		public static SLocationFilter Deserialize(Stream stream)
		{
			var instance = new SLocationFilter();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SLocationFilter DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SLocationFilter();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SLocationFilter DeserializeLength(Stream stream, int length)
		{
			var instance = new SLocationFilter();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SLocationFilter Deserialize(byte[] buffer)
		{
			var instance = new SLocationFilter();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SLocationFilter Deserialize(byte[] buffer, SLocationFilter instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}
		
		public static SLocationFilter Deserialize(Stream stream, SLocationFilter instance)
		{
			if(instance.Values == null)
				instance.Values = new List<string>();

			// Reads until end of stream, so this overload suits a buffer that holds exactly one
			// filter.
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Key byte 8 is field 1 with wire type 0 (varint); key byte 18 is field 2 with
					// wire type 2 (length-prefixed string).
					case 8:
						instance.Operation = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					
					case 18:
						instance.Values.Add(ProtocolParser.ReadString(stream));
						continue;
					
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			return instance;
		}
		
		public static SLocationFilter DeserializeLengthDelimited(Stream stream, SLocationFilter instance)
		{
			if(instance.Values == null)
				instance.Values = new List<string>();
			// The limit marks the end of this filter's bytes. Stopping there leaves the enclosing
			// message's later fields for the caller to read.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position; 
			while(stream.Position < limit) 
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 8:
						instance.Operation = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					
					case 18:
						instance.Values.Add(ProtocolParser.ReadString(stream));
						continue;
					
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			// Catches a value that ran past the declared end, which would otherwise shift every
			// later read of the outer message.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SLocationFilter DeserializeLength(Stream stream, int length, SLocationFilter instance)
		{
			if(instance.Values == null)
				instance.Values = new List<string>();
			// The caller gives the byte count; everything else matches the length-delimited
			// reader.
			long limit = stream.Position + length; 
			while(stream.Position < limit) 
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 8:
						instance.Operation = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					
					case 18:
						instance.Values.Add(ProtocolParser.ReadString(stream));
						continue;
					
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		
		public static void Serialize(Stream stream, SLocationFilter instance)
		{
			// Operation is always written, so a zero operation still costs two bytes: key 8
			// followed by varint 0.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Operation);

			// A null or empty list writes nothing, and readers create an empty list, so both
			// decode back as an empty list rather than null.
			if(instance.Values != null)
			{
				foreach(var element in instance.Values)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, element);
				}
			}

		}
		
		public static byte[] SerializeToBytes(SLocationFilter instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
#pragma warning restore 1591, 0612, 3021, 8981
