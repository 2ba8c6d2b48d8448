/*
 * Reads and writes an AppearSetFile record in the protocol buffers wire format. The record holds a
 * string identifier, two version numbers, a repeated list of AppearSet messages and an optional
 * AppearSetOrder message. The three Deserialize families differ only in where parsing stops: at
 * the end of the stream, at a varint length prefix read first, or at a length the caller passes
 * in. Nested messages are handed to their own DeserializeLengthDelimited and Serialize methods.
 * Serialize writes each nested message into a pooled temporary stream so its byte length can be
 * written before its body.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using vim;
namespace vim{
	/// <summary>
	/// Plain data holder; the static methods below do all encoding and decoding.
	/// </summary>
	public class AppearSetFile
	{
		
		public string Ident { get; set; }
		public int VersionMajor { get; set; }
		public int VersionMinor { get; set; }
		public List<AppearSet> Sets { get; set; }
		public AppearSetOrder Order { get; set; }

		/// <summary>
		/// Parses until the stream ends, so the stream must hold exactly one record and nothing
		/// after it.
		/// </summary>
		public static AppearSetFile Deserialize(Stream stream)
		{
			var instance = new AppearSetFile();
			AppearSetFile.Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the record and stops at that boundary, which allows
		/// several records to share one stream.
		/// </summary>
		public static AppearSetFile DeserializeLengthDelimited(Stream stream)
		{
			AppearSetFile instance = new AppearSetFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static AppearSetFile DeserializeLength(Stream stream, int length)
		{
			AppearSetFile instance = new AppearSetFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream and parses all of it as one record.
		/// </summary>
		public static AppearSetFile Deserialize(byte[] buffer)
		{
			var instance = new AppearSetFile();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses into the caller's instance, so lists already on it are appended to rather than
		/// replaced.
		/// </summary>
		public static AppearSetFile Deserialize(byte[] buffer, AppearSetFile instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Each pass reads one key byte and dispatches on it. A key byte is (field number &lt;&lt;
		/// 3) | wire type, so the cases below only match single-byte keys.
		/// </summary>
		public static AppearSetFile Deserialize(Stream stream, AppearSetFile instance)
		{
			// The list is created only when missing; an instance that is reused keeps its earlier
			// sets and gets new ones appended.
			if(instance.Sets == null)
				instance.Sets = new List<AppearSet>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				// A clean end of stream between fields ends the record; it is not an error here.
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 10 = 1 << 3 | 2: field 1 with a length-delimited wire type, read as a
					// string.
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					// 16 = 2 << 3 | 0: field 2 as a varint. It is read as 64 bits and cast down to
					// int.
					case 16:
						instance.VersionMajor = ((int) ProtocolParser.ReadUInt64(stream));
						continue;
					case 24:
						instance.VersionMinor = ((int) ProtocolParser.ReadUInt64(stream));
						continue;
					// 34 = 4 << 3 | 2: field 4. Each occurrence adds one AppearSet, so repeated
					// keys build up the list in stream order.
					case 34:
						instance.Sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					// 42 = 5 << 3 | 2: field 5. A second occurrence is merged into the existing
					// Order instead of replacing it.
					case 42:
						if (instance.Order == null)
							instance.Order = AppearSetOrder.DeserializeLengthDelimited(stream);
						else
							AppearSetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						// Any other byte is treated as the start of a key, which may be
						// multi-byte, and is decoded in full.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								// Field number 0 is never valid in the wire format, so the stream
								// is taken as corrupt.
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								// Unknown fields are skipped according to their wire type, so
								// fields added by a newer writer do not break this reader.
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static AppearSetFile DeserializeLengthDelimited(Stream stream, AppearSetFile instance)
		{
			if(instance.Sets == null)
				instance.Sets = new List<AppearSet>();
			// Reads the varint length and turns it into an absolute end position. For example, a
			// prefix of 5 read at position 10 leaves Position at 11, so the end is 16. This
			// requires a stream that reports Position.
			long num = (long) ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (stream.Position < num)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the declared end means the data was cut short, so
				// this throws instead of stopping.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = ((int) ProtocolParser.ReadUInt64(stream));
						continue;
					case 24:
						instance.VersionMinor = ((int) ProtocolParser.ReadUInt64(stream));
						continue;
					case 34:
						instance.Sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if (instance.Order == null)
							instance.Order = AppearSetOrder.DeserializeLengthDelimited(stream);
						else
							AppearSetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			// A nested read that runs past the declared end leaves Position beyond num, and this
			// is reported instead of being ignored.
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static AppearSetFile DeserializeLength(Stream stream, int length, AppearSetFile instance)
		{
			if(instance.Sets == null)
				instance.Sets = new List<AppearSet>();
			// Same loop as the length-delimited form, except the byte count comes from the caller
			// and no prefix is read.
			long num = stream.Position + (long) length;
			while (stream.Position < num)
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
						instance.VersionMajor = ((int) ProtocolParser.ReadUInt64(stream));
						continue;
					case 24:
						instance.VersionMinor = ((int) ProtocolParser.ReadUInt64(stream));
						continue;
					case 34:
						instance.Sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if (instance.Order == null)
							instance.Order = AppearSetOrder.DeserializeLengthDelimited(stream);
						else
							AppearSetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, AppearSetFile instance)
		{
			// Ident is left out when null, so reading it back gives null again.
			var Ident = instance.Ident; 
			if (Ident != null)
			{
				stream.WriteByte((byte) 10);
				ProtocolParser.WriteString(stream, Ident);
			}
			// Both version fields are always written, even when they are zero.
			stream.WriteByte((byte) 16);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.VersionMajor);
			stream.WriteByte((byte) 24);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.VersionMinor);
			if (instance.Sets != null)
			{
				foreach (var Sets in instance.Sets)
				{
					stream.WriteByte((byte) 34);
					// The nested message is serialized into a pooled stream first, because its
					// length prefix has to be written before its bytes.
					using (var instanceMemoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						AppearSet.Serialize(instanceMemoryStream, Sets);
						uint instanceLength = (uint) instanceMemoryStream.Length;
						ProtocolParser.WriteUInt32(stream, instanceLength);
						instanceMemoryStream.WriteTo(stream);
					}
				}
			}

			// Order is written last, and only when it is set.
			var Order = instance.Order; 
			if (Order != null)
			{
				stream.WriteByte((byte) 42);
				using (var instanceMemoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					AppearSetOrder.Serialize(instanceMemoryStream, Order);
					uint instanceLength = (uint) instanceMemoryStream.Length;
					ProtocolParser.WriteUInt32(stream, instanceLength);
					instanceMemoryStream.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(AppearSetFile instance)
		{
			// Serializes into a pooled stream and copies the bytes out with ToArray before the
			// using block releases the stream.
			using (var stream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(stream, instance);
				return stream.ToArray();
			}
		}
	}
}
