/*
 * Carries a JSON text of custom task actions together with its modification time, and reads and
 * writes them as a two-field protocol buffer message: field 1 is the JSON string and field 2 the
 * UTC time. Every Deserialize overload runs one of three loops that take the struct by ref. The
 * first reads to the end of the stream, the second is bounded by a varint prefix, and the third by
 * a length the caller gives. Keys outside the two known ones are skipped. Serialize writes the
 * same two keys, and IsSameAs compares content without the time.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace Scheduler.Proto
{
	public struct TaskCustomActions
	{
		public string ActionsJson { get; set; }
		public DateTime ModifiedAt { get; set; }
		public static TaskCustomActions Deserialize(Stream stream) { var instance = new TaskCustomActions(); Deserialize(stream, ref instance); return instance; }
		public static TaskCustomActions DeserializeLengthDelimited(Stream stream) { var instance = new TaskCustomActions(); DeserializeLengthDelimited(stream, ref instance); return instance; }
		public static TaskCustomActions DeserializeLength(Stream stream, int length) { var instance = new TaskCustomActions(); DeserializeLength(stream, length, ref instance); return instance; }
		public static TaskCustomActions Deserialize(byte[] buffer) { var instance = new TaskCustomActions(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskCustomActions Deserialize(byte[] buffer, ref TaskCustomActions instance) { using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskCustomActions Deserialize(Stream stream, ref TaskCustomActions instance)
		{
	while (true)
	{
			// Returns once the stream is exhausted and checks no length, so any trailing bytes
			// would be read as more fields.
			var key = stream.ReadByte();
			if (key == -1)
				break;
			switch (key)
			{
				default:
					{
					// Unknown fields are decoded as keys and skipped, and a key with field number
					// 0 means the input is corrupt.
					var k = ProtocolParser.ReadKey((byte)key, stream);
						if (k.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, k);
						continue;
					}
				case 10:
					instance.ActionsJson = ProtocolParser.ReadString(stream);
					continue;
				case 16:
					instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
					continue;
			}
	}

			return instance;
		}
		public static TaskCustomActions DeserializeLengthDelimited(Stream stream, ref TaskCustomActions instance)
		{
			// The length prefix plus the current position gives the absolute end offset at which
			// the loop stops.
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
						instance.ActionsJson = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			// Ending beyond the limit means the last field overran the declared length.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static TaskCustomActions DeserializeLength(Stream stream, int length, ref TaskCustomActions instance)
		{
			// The length comes from the caller rather than from the stream, and a length of 0
			// reads nothing and returns the instance unchanged.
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
						instance.ActionsJson = ProtocolParser.ReadString(stream);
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
		public static void Serialize(Stream stream, TaskCustomActions instance)
		{
			// Null JSON is left out, while ModifiedAt is always written, even when it is
			// DateTime.MinValue.
			if (instance.ActionsJson != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.ActionsJson);
			}
			stream.WriteByte(16);
			ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
		}
		public static byte[] SerializeToBytes(TaskCustomActions instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Compares only the JSON text, ordinally, and ignores ModifiedAt. Re-stamping the same
		/// actions still counts as the same, but the same actions with different spacing or key
		/// order do not.
		/// </summary>
		public bool IsSameAs(TaskCustomActions second)
		{
			return ActionsJson == second.ActionsJson;
		}
	}
}
