/*
 * Encodes and decodes a sync reply in the Protocol Buffers wire format: a nested ResultInfo as
 * field 1, then three strings and two integers. Static Deserialize overloads create or fill an
 * instance from a whole stream, a length-prefixed stream or a given length, and all of them share
 * the same field switch. Serialize writes the fields in field order, and SerializeToBytes returns
 * the encoded bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using amazon.lib;

namespace DorviLin
{
	public class SyncResult
	{

		/// <summary>
		/// This is a public field rather than a property so the readers can pass it by ref to
		/// ResultInfo.DeserializeLengthDelimited.
		/// </summary>
		public ResultInfo resInfo;

		public string bucket { get; set; }


		public string folder { get; set; }


		public string shared_location_path { get; set; }


		public int license_id { get; set; }


		public int license_role { get; set; }


		public static SyncResult Deserialize(Stream stream)
		{
			var instance = new SyncResult();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SyncResult DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SyncResult();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		
		public static SyncResult DeserializeLength(Stream stream, int length)
		{
			var instance = new SyncResult();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SyncResult Deserialize(byte[] buffer)
		{
			var instance = new SyncResult();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SyncResult Deserialize(byte[] buffer, SyncResult instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SyncResult Deserialize(Stream stream, SyncResult instance)
		{
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						// Key 10 is field 1 with wire type 2; the nested message carries its own
						// length prefix and is decoded into resInfo through ResultInfo's
						// length-delimited reader.
						ResultInfo.DeserializeLengthDelimited(stream, ref instance.resInfo);
						continue;
					case 18:
						instance.bucket = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					// 34 is field 4 (shared_location_path) as a string; 40 and 48 are fields 5 and
					// 6 as varints.
					case 34:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.license_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.license_role = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				// A decoded field number of 0 is never valid in the format, so the reader stops
				// with an IOException instead of skipping.
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		public static SyncResult DeserializeLengthDelimited(Stream stream, SyncResult instance)
		{
			// Needs a stream that reports Position; reading stops once Position reaches the prefix
			// length, counted from just after the prefix.
			long limit = ProtocolParser.ReadUInt32(stream) +stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}

				var keyByte = stream.ReadByte();
				// Unlike the whole-stream reader, running out of bytes before the limit is an
				// error here.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						ResultInfo.DeserializeLengthDelimited(stream, ref instance.resInfo);
						continue;
					case 18:
						instance.bucket = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.license_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.license_role = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}
		
		public static SyncResult DeserializeLength(Stream stream, int length, SyncResult instance)
		{
			// With a length of 0 the loop ends at once and the instance is returned unchanged.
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

				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						ResultInfo.DeserializeLengthDelimited(stream, ref instance.resInfo);
						continue;
					case 18:
						instance.bucket = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.shared_location_path = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.license_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.license_role = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");

				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		public static void Serialize(Stream stream, SyncResult instance)
		{
			// Field 1 is written on every call, unlike the null-guarded strings below.
			stream.WriteByte(10);
			// The nested message is first encoded into a temporary pooled stream because its byte
			// length must go out as a varint prefix before its bytes; a 20-byte ResultInfo is
			// written as key 10, then length 20, then the 20 bytes.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				ResultInfo.Serialize(ms, instance.resInfo);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
			}
			
			if (instance.bucket != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.bucket);
			}
			if (instance.folder != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, instance.folder);
			}
			if (instance.shared_location_path != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteString(stream, instance.shared_location_path);
			}
			// license_id and license_role are written unconditionally, so a reply encoded here
			// carries both even when they are 0.
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.license_role);
		}
		
		public static byte[] SerializeToBytes(SyncResult instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// The pooled stream is converted before disposal, and the returned array is
				// independent of it.
				return ms.ToArray();
			}
		}

	}
	
}
