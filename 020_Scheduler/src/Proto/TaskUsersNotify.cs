/*
 * Carries a JSON list of users to notify for a task together with its modification time, and
 * converts the pair to and from a two-field protocol buffer message: field 1 is the JSON string
 * and field 2 the UTC time. Callers pick a Deserialize overload by framing: the whole stream, a
 * varint prefix, or an explicit length. Each one decodes into a struct passed by ref and skips
 * unknown keys. Serialize writes the string when present and the time always, and IsSameAs
 * compares only the JSON.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace Scheduler.Proto
{
	public struct TaskUsersNotify
	{
		public string UsersNotifyListJson { get; set; }
		public DateTime ModifiedAt { get; set; }
		public static TaskUsersNotify Deserialize(Stream stream) { var instance = new TaskUsersNotify(); Deserialize(stream, ref instance); return instance; }
		public static TaskUsersNotify DeserializeLengthDelimited(Stream stream) { var instance = new TaskUsersNotify(); DeserializeLengthDelimited(stream, ref instance); return instance; }
		public static TaskUsersNotify DeserializeLength(Stream stream, int length) { var instance = new TaskUsersNotify(); DeserializeLength(stream, length, ref instance); return instance; }
		public static TaskUsersNotify Deserialize(byte[] buffer) { var instance = new TaskUsersNotify(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskUsersNotify Deserialize(byte[] buffer, ref TaskUsersNotify instance) { using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskUsersNotify Deserialize(Stream stream, ref TaskUsersNotify instance)
		{
	while (true)
	{
			// Ends at the end of the stream, and the byte-array overloads rely on this by wrapping
			// the whole buffer.
			var key = stream.ReadByte();
			if (key == -1)
				break;
			switch (key)
			{
				default:
					{
					// Other keys, including multi-byte ones, are decoded and skipped, and field
					// number 0 signals a broken stream.
					var k = ProtocolParser.ReadKey((byte)key, stream);
						if (k.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, k);
						continue;
					}
				case 10:
					instance.UsersNotifyListJson = ProtocolParser.ReadString(stream);
					continue;
				case 16:
					instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
					continue;
			}
	}

			return instance;
		}
		public static TaskUsersNotify DeserializeLengthDelimited(Stream stream, ref TaskUsersNotify instance)
		{
			// A varint length prefix, which adding Position turns into an absolute stopping
			// offset, so the stream must report Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				var key = stream.ReadByte();
				// Data that ends early inside the declared length throws.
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
						instance.UsersNotifyListJson = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			// A Position beyond the limit means a field ran over the declared length.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static TaskUsersNotify DeserializeLength(Stream stream, int length, ref TaskUsersNotify instance)
		{
			// Explicit-length variant: a length of 20 at position 100 reads fields until position
			// 120.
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
						instance.UsersNotifyListJson = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(Stream stream, TaskUsersNotify instance)
		{
			// Null JSON is omitted and decodes back as null.
			if (instance.UsersNotifyListJson != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.UsersNotifyListJson);
			}
			stream.WriteByte(16);
			ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
		}
		public static byte[] SerializeToBytes(TaskUsersNotify instance)
		{
			// Encodes into a pooled stream and returns its contents as an array.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		/// <summary>
		/// Textual ordinal comparison only, ignoring ModifiedAt, so two JSON texts listing the same
		/// users in a different order count as different.
		/// </summary>
		public bool IsSameAs(TaskUsersNotify second)
		{
			return UsersNotifyListJson == second.UsersNotifyListJson;
		}
	}
}
