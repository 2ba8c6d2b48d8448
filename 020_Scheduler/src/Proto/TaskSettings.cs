/*
 * Holds a task's settings, made of a version, a text body, an opaque byte body and a UTC
 * modification time, and converts them to and from protocol buffer fields 1 to 4 in that order.
 * The version is a nested message. Serialize encodes it into a temporary stream to learn its size
 * and writes that size before the bytes. Every decoding loop reads it back through
 * Version.DeserializeLengthDelimited into the BodyVersion field. The loops fill the struct by ref,
 * so absent fields keep their prior values, and IsSameAs compares the settings content while
 * ignoring the time.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Linq;
namespace Scheduler.Proto
{
	public struct TaskSettings
	{
		public string PublicBody { get; set; }
		public byte[] PrivateBody { get; set; }
		/// <summary>
		/// A field rather than a property, because the decoders pass it by ref to be filled in
		/// place.
		/// </summary>
		public Version BodyVersion;
		public DateTime ModifiedAt { get; set; }
		public static TaskSettings Deserialize(Stream stream) { var instance = new TaskSettings(); Deserialize(stream, ref instance); return instance; }
		public static TaskSettings DeserializeLengthDelimited(Stream stream) { var instance = new TaskSettings(); DeserializeLengthDelimited(stream, ref instance); return instance; }
		public static TaskSettings DeserializeLength(Stream stream, int length) { var instance = new TaskSettings(); DeserializeLength(stream, length, ref instance); return instance; }
		public static TaskSettings Deserialize(byte[] buffer) { var instance = new TaskSettings(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskSettings Deserialize(byte[] buffer, ref TaskSettings instance) { using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskSettings Deserialize(Stream stream, ref TaskSettings instance)
		{
	while (true)
	{
			var key = stream.ReadByte();
			if (key == -1)
				break;
			switch (key)
			{
				default:
					{
					var k = ProtocolParser.ReadKey((byte)key, stream);
						if (k.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, k);
						continue;
					}
				// Key 10 is field 1 length-delimited (the nested version), 18 is field 2 as a
				// string, 26 is field 3 as bytes, and 32 is field 4 as a varint time.
				case 10:
					// Decodes into the existing BodyVersion, which reads its own length prefix
					// from the stream.
					Version.DeserializeLengthDelimited(stream, ref instance.BodyVersion);
					continue;
				case 18:
					instance.PublicBody = ProtocolParser.ReadString(stream);
					continue;
				case 26:
					instance.PrivateBody = ProtocolParser.ReadBytes(stream);
					continue;
				case 32:
					instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
					continue;
			}
	}

			return instance;
		}
		public static TaskSettings DeserializeLengthDelimited(Stream stream, ref TaskSettings instance)
		{
			// The prefix plus Position gives the absolute end of this message.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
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
						Version.DeserializeLengthDelimited(stream, ref instance.BodyVersion);
						break;
					case 18:
						instance.PublicBody = ProtocolParser.ReadString(stream);
						break;
					case 26:
						instance.PrivateBody = ProtocolParser.ReadBytes(stream);
						break;
					case 32:
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			// Any field that overran the declared length is rejected.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static TaskSettings DeserializeLength(Stream stream, int length, ref TaskSettings instance)
		{
			// The caller supplies the length, and a length of zero leaves the instance untouched.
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
						Version.DeserializeLengthDelimited(stream, ref instance.BodyVersion);
						break;
					case 18:
						instance.PublicBody = ProtocolParser.ReadString(stream);
						break;
					case 26:
						instance.PrivateBody = ProtocolParser.ReadBytes(stream);
						break;
					case 32:
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(Stream stream, TaskSettings instance)
		{
			// The version is written every time, even when BodyVersion holds its default.
			stream.WriteByte(10);
			using(var versionStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Version.Serialize(versionStream, instance.BodyVersion);
				// A nested message needs its length before its bytes, hence the temporary stream:
				// its length becomes the varint prefix, and then its contents are copied into the
				// output.
				var versionSize = (uint)versionStream.Length;
				ProtocolParser.WriteUInt32(stream, versionSize);
				versionStream.WriteTo(stream);
			}
			if (instance.PublicBody != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.PublicBody);
			}
			// A null body is omitted and reads back as null, while an empty array is still written
			// as field 3.
			if (instance.PrivateBody != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, instance.PrivateBody);
			}
			// ModifiedAt is always written, and it comes last.
			stream.WriteByte(32);
			ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
		}
		public static byte[] SerializeToBytes(TaskSettings instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		public bool IsSameAs(TaskSettings second)
		{
			// Reference equality of PrivateBody covers both the both-null and the same-array
			// cases. Otherwise both arrays must be non-null with equal bytes, so null and an empty
			// array differ. ModifiedAt takes no part in the comparison.
			return BodyVersion == second.BodyVersion &&
			       PublicBody == second.PublicBody &&
			       (PrivateBody == second.PrivateBody ||
			        PrivateBody != null && second.PrivateBody != null && PrivateBody.SequenceEqual(second.PrivateBody));
		}
	}
}
