/*
 * Serializes a record holding an identifier, a major and minor version and a repeated list of
 * MarkerSearchSet messages, using protobuf wire format with fields 1 to 4. Parsing goes through
 * one of three loops, chosen by whether the message runs to end of stream, carries a varint length
 * prefix, or has a length passed in; the other overloads only create the instance or wrap a byte
 * array. Each list entry is parsed and written by MarkerSearchSet with its own length framing.
 * Keys for any other field, such as a field 5, are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	public class MarkerSearchSetFile
	{
		
		/// <summary>
		/// Version and product identifier
		/// </summary>
		public string Ident { get; set; }
		/// <summary>
		/// Written as unsigned varints and cast back to int on read, so a value wider than 32 bits
		/// keeps only its low 32 bits.
		/// </summary>
		public int VersionMajor { get; set; }
		public int VersionMinor { get; set; }
		
		/// <summary>
		/// Marker search sets
		/// </summary>
		public List<MarkerSearchSet> Sets { get; set; }
		
		public static MarkerSearchSetFile Deserialize(Stream stream)
		{
			var instance = new MarkerSearchSetFile();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MarkerSearchSetFile DeserializeLengthDelimited(Stream stream)
		{
			var instance = new MarkerSearchSetFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MarkerSearchSetFile DeserializeLength(Stream stream, int length)
		{
			var instance = new MarkerSearchSetFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MarkerSearchSetFile Deserialize(byte[] buffer)
		{
			var instance = new MarkerSearchSetFile();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static MarkerSearchSetFile Deserialize(byte[] buffer, MarkerSearchSetFile instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Consumes the whole stream; a second message concatenated after this one would merge into
		/// the same instance.
		/// </summary>
		public static MarkerSearchSetFile Deserialize(Stream stream, MarkerSearchSetFile instance)
		{
			// Kept so case 34 can append even on a fresh instance; existing entries are kept.
			if(instance.Sets == null)
				instance.Sets = new List<MarkerSearchSet>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// 10 marks field 1 as a length-prefixed string, 16 and 24 mark fields 2 and 3
					// as varints, and 34 marks field 4 as an embedded message.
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
						instance.Sets.Add(MarkerSearchSet.DeserializeLengthDelimited(stream));
						continue;
					// Fields not handled above are skipped by wire type; field 0 is rejected
					// because no valid key encodes it.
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

		public static MarkerSearchSetFile DeserializeLengthDelimited(Stream stream, MarkerSearchSetFile instance)
		{
			if(instance.Sets == null)
				instance.Sets = new List<MarkerSearchSet>();
			// The varint prefix gives the byte count after itself, added to the current position
			// to form the absolute limit.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Stream ending before the declared length is a truncation error, unlike the
				// unbounded loop where -1 ends parsing.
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
						instance.Sets.Add(MarkerSearchSet.DeserializeLengthDelimited(stream));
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
			// Catches a field whose value ended past limit, e.g. limit 30 with Position 34 after
			// the last set.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}

		/// <summary>
		/// Length comes from the caller; nothing is read before the first key.
		/// </summary>
		public static MarkerSearchSetFile DeserializeLength(Stream stream, int length, MarkerSearchSetFile instance)
		{
			if(instance.Sets == null)
				instance.Sets = new List<MarkerSearchSet>();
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
						instance.Sets.Add(MarkerSearchSet.DeserializeLengthDelimited(stream));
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
		/// Versions are always emitted, Ident only when non-null, and a null Sets list emits no
		/// field 4 at all.
		/// </summary>
		public static void Serialize(Stream stream, MarkerSearchSetFile instance)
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
			
			if(instance.Sets != null)
			{
				foreach(var element in instance.Sets)
				{
					// Each set goes through a pooled scratch stream so its byte length is known
					// and written as the varint before its content.
					stream.WriteByte(34);
					using (var msElement = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						MarkerSearchSet.Serialize(msElement, element);
						uint elementLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, elementLength);
						msElement.WriteTo(stream);
					}
				}
			}
		}
		
		/// <summary>
		/// Returns a standalone array; the pooled stream is returned when disposed.
		/// </summary>
		public static byte[] SerializeToBytes(MarkerSearchSetFile instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
