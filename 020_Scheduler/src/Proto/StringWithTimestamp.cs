/*
 * Pairs a string with a UTC timestamp and converts the pair to and from protocol buffer bytes,
 * with field 1 holding the string and field 2 the timestamp. Every Deserialize overload fills a
 * struct passed by ref. Fields missing from the input keep whatever the instance already held. The
 * overloads differ only in how the message is framed: a whole stream, a varint length prefix, or a
 * length the caller gives. Serialize writes the same two keys back. IsSameAsCloud compares a local
 * value against one whose timestamp may be unset.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text.Json.Serialization;
namespace Scheduler.Proto
{
	public struct StringWithTimestamp
	{
		[JsonPropertyName("value")]
		public string Value { get; set; }
		/// <summary>
		/// When writing JSON the timestamp is left out if it equals DateTime.MinValue, the default,
		/// and JSON without it reads back as MinValue.
		/// </summary>
		[JsonPropertyName("timestamp"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
		public DateTime Timestamp { get; set; }
		/// <summary>
		/// Ordinal comparison of the text only, so two nulls count as equal and timestamps play no
		/// part.
		/// </summary>
		public bool IsSameAs(StringWithTimestamp other) => System.String.Equals(Value, other.Value);
		/// <summary>
		/// Reads as unset-cloud OR (same timestamp AND same text), since &amp;&amp; binds tighter
		/// than ||. A cloud value stamped MinValue matches anything. Otherwise a local value
		/// stamped one second later than the cloud value fails even when the text is equal.
		/// </summary>
		public bool IsSameAsCloud(in StringWithTimestamp cloud) =>
			cloud.Timestamp == DateTime.MinValue || Timestamp == cloud.Timestamp && IsSameAs(cloud);
		public override string ToString() => Value;
		public static StringWithTimestamp Deserialize(Stream stream) { var instance = new StringWithTimestamp(); Deserialize(stream, ref instance); return instance; }
		public static StringWithTimestamp DeserializeLengthDelimited(Stream stream) { var instance = new StringWithTimestamp(); DeserializeLengthDelimited(stream, ref instance); return instance; }
		public static StringWithTimestamp DeserializeLength(Stream stream, int length) { var instance = new StringWithTimestamp(); DeserializeLength(stream, length, ref instance); return instance; }
		public static StringWithTimestamp Deserialize(byte[] buffer) { var instance = new StringWithTimestamp(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static StringWithTimestamp Deserialize(byte[] buffer, ref StringWithTimestamp instance) { using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static StringWithTimestamp Deserialize(Stream stream, ref StringWithTimestamp instance)
		{
	while (true)
	{
			// Reads until the stream ends and checks no length, so it suits a buffer that holds
			// exactly one message.
			var key = stream.ReadByte();
			if (key == -1)
				break;
			switch (key)
			{
				default:
					{
					// Any other first byte is parsed as a full, possibly multi-byte key and its
					// payload is skipped, so unknown fields are tolerated. Field number 0 cannot
					// occur in valid input.
					var k = ProtocolParser.ReadKey((byte)key, stream);
						if (k.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, k);
						continue;
					}
				// Key byte 10 is field 1 with the length-delimited wire type (1<<3|2), and 16 is
				// field 2 as a varint (2<<3|0).
				case 10:
					instance.Value = ProtocolParser.ReadString(stream);
					continue;
				case 16:
					instance.Timestamp = ProtocolParser.ReadDateTimeUtc(stream);
					continue;
			}
	}

			return instance;
		}
		public static StringWithTimestamp DeserializeLengthDelimited(Stream stream, ref StringWithTimestamp instance)
		{
			// The varint length prefix comes first, and adding the current position gives an
			// absolute end, which needs a stream that reports Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				var key = stream.ReadByte();
				// Running out of data before the declared end is an error here, unlike in the
				// unbounded overload.
				if (key == -1)
					throw new EndOfStreamException();
				switch (key)
				{
					default:
						{
						var k = ProtocolParser.ReadKey((byte)key, stream);
							if (k.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, k);
							break;
						}
					case 10:
						instance.Value = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.Timestamp = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			// A field that runs over the end leaves Position beyond limit and is rejected.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static StringWithTimestamp DeserializeLength(Stream stream, int length, ref StringWithTimestamp instance)
		{
			// Same bounded loop as the length-delimited form, but the caller supplies the byte
			// count instead of a prefix.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				var key = stream.ReadByte();
				if (key == -1)
					throw new EndOfStreamException();
				switch (key)
				{
					default:
						{
						var k = ProtocolParser.ReadKey((byte)key, stream);
							if (k.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, k);
							break;
						}
					case 10:
						instance.Value = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.Timestamp = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(Stream stream, StringWithTimestamp instance)
		{
			// A null string is omitted entirely and reads back as null, while the timestamp is
			// written every time.
			if (instance.Value != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Value);
			}
			stream.WriteByte(16);
			ProtocolParser.WriteDateTimeUtc(stream, instance.Timestamp);
		}
		public static byte[] SerializeToBytes(StringWithTimestamp instance)
		{
			// Encodes into a pooled stream and returns its contents as an array.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
