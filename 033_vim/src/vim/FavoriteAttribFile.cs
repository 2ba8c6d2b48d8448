/*
 * Reads and writes a protobuf-encoded record holding an identifier string, two version numbers, a
 * repeated list of FavoriteAttrib entries and an optional FavoriteAttribOrder. Each public
 * Deserialize overload creates or takes an instance and passes it to one of three loops that
 * differ only in where they stop: at end of stream, at a varint length prefix, or at a length the
 * caller gives. Every loop dispatches on the key byte, hands nested messages to their own
 * DeserializeLengthDelimited, and skips fields it does not know. Serialize writes fields in
 * field-number order and buffers each nested message so its length can be written before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	public class FavoriteAttribFile
	{
		
		/// <summary>
		/// version and product identifier
		/// </summary>
		public string Ident { get; set; }
		/// <summary>
		/// Versions travel as varints; a negative value is written as its 64-bit two's-complement
		/// ulong, and in the default unchecked context the (int) cast on read truncates it back,
		/// e.g. -1 becomes 0xFFFFFFFFFFFFFFFF and then -1 again.
		/// </summary>
		public int VersionMajor { get; set; }
		public int VersionMinor { get; set; }
		/// <summary>
		/// Deserializers append to this list rather than replacing it, so reusing an instance that
		/// already holds entries accumulates them.
		/// </summary>
		public List<FavoriteAttrib> Favorites { get; set; }
		public FavoriteAttribOrder Order { get; set; }
		
		public static FavoriteAttribFile Deserialize(Stream stream)
		{
			var instance = new FavoriteAttribFile();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static FavoriteAttribFile DeserializeLengthDelimited(Stream stream)
		{
			var instance = new FavoriteAttribFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static FavoriteAttribFile DeserializeLength(Stream stream, int length)
		{
			var instance = new FavoriteAttribFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static FavoriteAttribFile Deserialize(byte[] buffer)
		{
			var instance = new FavoriteAttribFile();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static FavoriteAttribFile Deserialize(byte[] buffer, FavoriteAttribFile instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads keys until ReadByte returns -1, so the stream must hold this message and nothing
		/// after it; an empty stream yields an instance with only an empty Favorites list. Fields
		/// may arrive in any order, and a repeated scalar field keeps its last value.
		/// </summary>
		public static FavoriteAttribFile Deserialize(Stream stream, FavoriteAttribFile instance)
		{
			// Created before the loop because case 34 adds to the list directly.
			if(instance.Favorites == null)
				instance.Favorites = new List<FavoriteAttrib>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// A key byte is (field number << 3) | wire type: 10 is field 1
					// length-delimited, 16 and 24 are fields 2 and 3 as varints, and 34 and 42 are
					// fields 4 and 5 length-delimited.
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					// A repeated field 5 merges into the existing Order instead of replacing it,
					// as protobuf merges embedded messages.
					case 42:
						if(instance.Order == null)
							instance.Order = FavoriteAttribOrder.DeserializeLengthDelimited(stream);
						else
							FavoriteAttribOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					// Any other key, including multi-byte keys for fields above 15, is parsed in
					// full and its value skipped, so data with extra fields still reads. Field 0
					// never occurs in valid data and means reading has lost alignment.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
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

		public static FavoriteAttribFile DeserializeLengthDelimited(Stream stream, FavoriteAttribFile instance)
		{
			if(instance.Favorites == null)
				instance.Favorites = new List<FavoriteAttrib>();
			// The prefix counts the bytes after itself, so the end is measured from the position
			// after reading it; this needs a stream that reports Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit means the message was cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if(instance.Order == null)
							instance.Order = FavoriteAttribOrder.DeserializeLengthDelimited(stream);
						else
							FavoriteAttribOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// The loop stops once Position reaches or passes limit; a field straddling the end,
			// e.g. a 5-byte string starting at 18 with limit 20, leaves Position at 23 and is
			// rejected here.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}

		/// <summary>
		/// Same bounded loop as the length-delimited form, but the byte count comes from the caller
		/// and no prefix is read.
		/// </summary>
		public static FavoriteAttribFile DeserializeLength(Stream stream, int length, FavoriteAttribFile instance)
		{
			if(instance.Favorites == null)
				instance.Favorites = new List<FavoriteAttrib>();
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if(instance.Order == null)
							instance.Order = FavoriteAttribOrder.DeserializeLengthDelimited(stream);
						else
							FavoriteAttribOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Ident is left out when null, while both versions are always written, even when zero.
		/// </summary>
		public static void Serialize(Stream stream, FavoriteAttribFile instance)
		{
			if(instance.Ident != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Ident);
			}
			
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			
			if(instance.Favorites != null)
			{
				foreach(var element in instance.Favorites)
				{
					// Each element is first written to a pooled scratch stream because its length
					// prefix must come before its bytes and is unknown until it is serialized.
					stream.WriteByte(34);
					using (var msElement = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						FavoriteAttrib.Serialize(msElement, element);
						uint elementLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, elementLength);
						msElement.WriteTo(stream);
					}
				}
			}
			if(instance.Order != null)
			{
				var instanceOrder = instance.Order;
				stream.WriteByte(42);
				using (var msOrder = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					FavoriteAttribOrder.Serialize(msOrder, instanceOrder);
					uint orderLength = (uint)msOrder.Length;
					ProtocolParser.WriteUInt32(stream, orderLength);
					msOrder.WriteTo(stream);
				}
			}
		}
		
		/// <summary>
		/// ToArray copies the bytes out before disposing the pooled stream.
		/// </summary>
		public static byte[] SerializeToBytes(FavoriteAttribFile instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
