/*
 * Groups up to five optional location filters (area, space, room, level and zone) into one
 * protocol buffers message, where fields 1 to 5 each hold a nested SLocationFilter. Reading
 * dispatches on the key byte to that filter's length-delimited reader. Writing serializes each
 * present filter into a pooled buffer so its byte length can be written ahead of it. Absent
 * filters are not written and stay null after reading; nothing here allocates them in advance.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public class SLocationFilters
	{
		/// <summary>
		/// Each filter property stays null when its field is missing from the stream; the writer
		/// tests for null, not for an empty filter.
		/// </summary>
		public SLocationFilter AreaFilter { get; set; }

		public SLocationFilter SpaceFilter { get; set; }

		public SLocationFilter RoomFilter { get; set; }

		public SLocationFilter LevelFilter { get; set; }

		public SLocationFilter ZoneFilter { get; set; }

		public static SLocationFilters Deserialize(Stream stream)
		{
			var instance = new SLocationFilters();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Always starts from a fresh instance; to merge into an existing one, use the overload
		/// that takes an instance.
		/// </summary>
		public static SLocationFilters DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SLocationFilters();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SLocationFilters DeserializeLength(Stream stream, int length)
		{
			var instance = new SLocationFilters();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SLocationFilters Deserialize(byte[] buffer)
		{
			var instance = new SLocationFilters();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SLocationFilters Deserialize(byte[] buffer, SLocationFilters instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}
		
		public static SLocationFilters Deserialize(Stream stream, SLocationFilters instance)
		{
			// Consumes the stream to its end, so this overload cannot be used for an instance
			// embedded in a larger message.
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Key bytes 10, 18, 26, 34 and 42 are fields 1 to 5, each with wire type 2, so
					// every case reads a length-prefixed nested filter.
					case 10:
						// When the same field appears twice, the second occurrence is decoded into
						// the existing filter: Operation is overwritten and Values is appended to.
						// This matches protobuf merge rules for embedded messages.
						if(instance.AreaFilter == null)
							instance.AreaFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.AreaFilter);
						continue;
					
					case 18:
						if(instance.SpaceFilter == null)
							instance.SpaceFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.SpaceFilter);
						continue;
					
					case 26:
						if(instance.RoomFilter == null)
							instance.RoomFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.RoomFilter);
						continue;
					
					case 34:
						if(instance.LevelFilter == null)
							instance.LevelFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.LevelFilter);
						continue;
					
					case 42:
						if(instance.ZoneFilter == null)
							instance.ZoneFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.ZoneFilter);
						continue;
					
					default:
						// Unknown fields are skipped and dropped; field 0 is invalid in the format
						// and aborts decoding.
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
		
		public static SLocationFilters DeserializeLengthDelimited(Stream stream, SLocationFilters instance)
		{
			// For example, a one-byte prefix of 12 read at Position 40 leaves Position at 41, so
			// the limit is 53 and the five cases consume exactly bytes 41 to 52.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position; 
			while(stream.Position < limit) 
			{
				int keyByte = stream.ReadByte();
				// Running out of data before the limit means the enclosing message was truncated.
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						if(instance.AreaFilter == null)
							instance.AreaFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.AreaFilter);
						continue;
					
					case 18:
						if(instance.SpaceFilter == null)
							instance.SpaceFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.SpaceFilter);
						continue;
					
					case 26:
						if(instance.RoomFilter == null)
							instance.RoomFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.RoomFilter);
						continue;
					
					case 34:
						if(instance.LevelFilter == null)
							instance.LevelFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.LevelFilter);
						continue;
					
					case 42:
						if(instance.ZoneFilter == null)
							instance.ZoneFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.ZoneFilter);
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
			
			// A nested filter whose own length prefix overran this message's limit is rejected
			// here rather than left to corrupt the outer read.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SLocationFilters DeserializeLength(Stream stream, int length, SLocationFilters instance)
		{
			// The caller supplies the byte count in place of a length prefix; the field handling
			// is the same as in the other readers.
			long limit = stream.Position + length; 
			while(stream.Position < limit) 
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						if(instance.AreaFilter == null)
							instance.AreaFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.AreaFilter);
						continue;
					
					case 18:
						if(instance.SpaceFilter == null)
							instance.SpaceFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.SpaceFilter);
						continue;
					
					case 26:
						if(instance.RoomFilter == null)
							instance.RoomFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.RoomFilter);
						continue;
					
					case 34:
						if(instance.LevelFilter == null)
							instance.LevelFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.LevelFilter);
						continue;
					
					case 42:
						if(instance.ZoneFilter == null)
							instance.ZoneFilter = SLocationFilter.DeserializeLengthDelimited(stream);
						else
							SLocationFilter.DeserializeLengthDelimited(stream, instance.ZoneFilter);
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
		
		
		public static void Serialize(Stream stream, SLocationFilters instance)
		{
			// The nested filter goes to a pooled stream first because its length must precede it.
			// For example, an AreaFilter with Operation 1 and one value "a" serializes to five
			// bytes (8, 1, 18, 1, 'a'), so the output is 10, 5 and then those five bytes.
			if(instance.AreaFilter != null)
			{
				stream.WriteByte(10);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SLocationFilter.Serialize(ms, instance.AreaFilter);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					ms.WriteTo(stream);
				}
			}

			if(instance.SpaceFilter != null)
			{
				stream.WriteByte(18);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SLocationFilter.Serialize(ms, instance.SpaceFilter);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					ms.WriteTo(stream);
				}
			}

			if(instance.RoomFilter != null)
			{
				stream.WriteByte(26);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SLocationFilter.Serialize(ms, instance.RoomFilter);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					ms.WriteTo(stream);
				}
			}

			if(instance.LevelFilter != null)
			{
				stream.WriteByte(34);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SLocationFilter.Serialize(ms, instance.LevelFilter);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					ms.WriteTo(stream);
				}
			}

			// Filters are written in ascending field order, 1 to 5, but the readers accept them in
			// any order and in any repetition.
			if(instance.ZoneFilter != null)
			{
				stream.WriteByte(42);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SLocationFilter.Serialize(ms, instance.ZoneFilter);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					ms.WriteTo(stream);
				}
			}
		}
		
		/// <summary>
		/// ToArray copies the encoded bytes into a new array before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SLocationFilters instance)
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
