/*
 * Encodes and decodes, in protobuf wire format, a record of an identifier, major and minor
 * version, a repeated list of LinkPreset messages and an optional LinkPresetOrder. The small
 * overloads only create an instance or wrap a byte array in a MemoryStream, then delegate to one
 * of three parse loops: read to end of stream, read a varint length then stop there, or stop after
 * a caller-supplied length. Nested messages are parsed and written by LinkPreset and
 * LinkPresetOrder themselves, each framed by a varint byte count. Serialize and the parsers agree
 * on the same five field numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	public class LinkPresetFile
	{
		
		/// <summary>
		/// version and product identifier
		/// </summary>
		public string Ident { get; set; }
		/// <summary>
		/// Stored as ints but carried as unsigned varints; the (int) casts on both sides let a
		/// negative value round-trip.
		/// </summary>
		public int VersionMajor { get; set; }
		public int VersionMinor { get; set; }
		/// <summary>
		/// Parsing adds to an existing list instead of clearing it.
		/// </summary>
		public List<LinkPreset> Presets { get; set; }
		public LinkPresetOrder Order { get; set; }
		
		public static LinkPresetFile Deserialize(Stream stream)
		{
			var instance = new LinkPresetFile();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static LinkPresetFile DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinkPresetFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static LinkPresetFile DeserializeLength(Stream stream, int length)
		{
			var instance = new LinkPresetFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static LinkPresetFile Deserialize(byte[] buffer)
		{
			var instance = new LinkPresetFile();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static LinkPresetFile Deserialize(byte[] buffer, LinkPresetFile instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Has no length bound and treats end of stream as the end of the message, so it suits a
		/// whole file or buffer; without the -1 check the loop would never end.
		/// </summary>
		public static LinkPresetFile Deserialize(Stream stream, LinkPresetFile instance)
		{
			// The list must exist before case 330 appends to it.
			if(instance.Presets == null)
				instance.Presets = new List<LinkPreset>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// Keys 10, 16, 24, 34 and 42 are the single-byte forms of fields 1 to 5, with
					// wire type 2 for string and message fields and 0 for the two varints.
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
						instance.Presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					// When Order is already set, the new bytes update that object in place, so
					// later fields override earlier ones.
					case 42:
						if(instance.Order == null)
							instance.Order = LinkPresetOrder.DeserializeLengthDelimited(stream);
						else
							LinkPresetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					// Unrecognised fields are read past using the wire type in their key; a field
					// number of 0 can only come from corrupt or misaligned input.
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

		public static LinkPresetFile DeserializeLengthDelimited(Stream stream, LinkPresetFile instance)
		{
			if(instance.Presets == null)
				instance.Presets = new List<LinkPreset>();
			// Limit is the absolute end position: e.g. prefix 12 read so Position is 3 gives limit
			// 15.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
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
						instance.Presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if(instance.Order == null)
							instance.Order = LinkPresetOrder.DeserializeLengthDelimited(stream);
						else
							LinkPresetOrder.DeserializeLengthDelimited(stream, instance.Order);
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
			// Reached when the last field's value ran beyond limit, meaning the length prefix
			// disagrees with the contents.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}

		/// <summary>
		/// Used when the caller already knows the byte count, for example from framing outside this
		/// message.
		/// </summary>
		public static LinkPresetFile DeserializeLength(Stream stream, int length, LinkPresetFile instance)
		{
			if(instance.Presets == null)
				instance.Presets = new List<LinkPreset>();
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
						instance.Presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if(instance.Order == null)
							instance.Order = LinkPresetOrder.DeserializeLengthDelimited(stream);
						else
							LinkPresetOrder.DeserializeLengthDelimited(stream, instance.Order);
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
		/// Fields are written in order 1 to 5; a null Presets list or Order writes nothing for
		/// those fields.
		/// </summary>
		public static void Serialize(Stream stream, LinkPresetFile instance)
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
			
			if(instance.Presets != null)
			{
				foreach(var element in instance.Presets)
				{
					// Buffering each preset fixes its length before any of its bytes reach the
					// output stream.
					stream.WriteByte(34);
					using (var msElement = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkPreset.Serialize(msElement, element);
						uint elementLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, elementLength);
						msElement.WriteTo(stream);
					}
				}
			}
			// Order is written once, with the same length-then-bytes framing as each preset.
			if(instance.Order != null)
			{
				var instanceOrder = instance.Order;
				stream.WriteByte(42);
				using (var msOrder = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					LinkPresetOrder.Serialize(msOrder, instanceOrder);
					uint orderLength = (uint)msOrder.Length;
					ProtocolParser.WriteUInt32(stream, orderLength);
					msOrder.WriteTo(stream);
				}
			}
		}
		
		/// <summary>
		/// The pooled stream is released on dispose only after its contents are copied to the
		/// returned array.
		/// </summary>
		public static byte[] SerializeToBytes(LinkPresetFile instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
