/*
 * Reads and writes a message whose only wire field is a string identifier, and keeps a parsed
 * System.Guid copy of it beside the string. The copy is kept in sync by two hooks. Serialize calls
 * BeforeSerialize first, which copies the Guid into the string. Each Deserialize loop calls
 * AfterDeserialize last, which parses the string back into the Guid. The three read loops end at
 * end of stream, after a varint length prefix, or after a caller-given length.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

//Created from: SMarkerCacheId.proto
namespace vim
{
	public class SMarkerCacheId
	{
		public string guid { get; set; }

		/// <summary>
		/// Copies only a non-empty Guid. If GUID is Empty, the string keeps whatever it held
		/// before, so setting GUID to Empty does not clear guid.
		/// </summary>
		public void update_guid() {
			if(GUID!=System.Guid.Empty)
				guid = GUID.ToString();
		}
		/// <summary>
		/// This field is never written to the wire itself. It only matches guid after update_GUID
		/// has run.
		/// </summary>
		public System.Guid GUID;

		/// <summary>
		/// A null or empty string maps to Guid.Empty.
		/// </summary>
		public void update_GUID() {
			if(string.IsNullOrEmpty(guid)) {
				GUID = System.Guid.Empty;
			}
			else {
				try {
					GUID = new System.Guid(guid);
				}
				catch {
					GUID = System.Guid.Empty;
				}
			}
		}


		public void BeforeSerialize() {
			update_guid();
		}




		public void AfterDeserialize() {
			update_GUID();
		}



		public static SMarkerCacheId Deserialize(System.IO.Stream stream)
		{
			SMarkerCacheId instance = new SMarkerCacheId();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerCacheId DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SMarkerCacheId instance = new SMarkerCacheId();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerCacheId DeserializeLength(System.IO.Stream stream, int length)
		{
			SMarkerCacheId instance = new SMarkerCacheId();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerCacheId Deserialize(byte[] buffer)
		{
			SMarkerCacheId instance = new SMarkerCacheId();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCacheId Deserialize(byte[] buffer, SMarkerCacheId instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCacheId Deserialize(Stream stream, SMarkerCacheId instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
				
					// Key byte 10 is field 1 with wire type 2, a length-prefixed string.
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								// Field number 0 is invalid in the wire format and signals a
								// misaligned or corrupt stream.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
							default:
								// Unknown fields are skipped by wire type, so newer data with
								// extra fields still reads.
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
				
			// This runs after the loop even when no guid field was present. In that case GUID is
			// re-derived from whatever guid the instance already had.
			instance.AfterDeserialize();
			return instance;

		}

		public static SMarkerCacheId DeserializeLengthDelimited(Stream stream, SMarkerCacheId instance)
		{
			// The prefix plus the current Position gives the absolute end, so the stream must
			// support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly at the limit is normal. Going past it means a field overran the
				// declared length.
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
						instance.guid = ProtocolParser.ReadString(stream);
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
				
			instance.AfterDeserialize();
			return instance;

		}

		public static SMarkerCacheId DeserializeLength(Stream stream, int length, SMarkerCacheId instance)
		{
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
						instance.guid = ProtocolParser.ReadString(stream);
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
				
			instance.AfterDeserialize();
			return instance;

		}
		public static void Serialize(Stream stream, SMarkerCacheId instance)
		{
			// Serializing mutates the instance, because its guid string is overwritten from a
			// non-empty GUID before any bytes are written.
			instance.BeforeSerialize();
			
			// A null string writes nothing, and it reads back as a null guid and an Empty GUID.
			if(instance.guid != null)
			{
				stream.WriteByte((byte)10);
				ProtocolParser.WriteString(stream, instance.guid);
			}

		}

		public static byte[] SerializeToBytes(SMarkerCacheId instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
