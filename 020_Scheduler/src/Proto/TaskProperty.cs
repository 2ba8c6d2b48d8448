/*
 * Holds one task property as a string value with a UTC modification time, and encodes it as a
 * protocol buffer message in which field 1 is the value and field 2 the time. The From factories
 * store bools, numbers, enums or strings in text form, writing booleans as the True and False
 * constants. All of them except FromEnum stamp the current time from
 * ralveto.Utils.NowWithLocalClockOffset. ToBool reads the text back. The Deserialize overloads
 * decode into a struct passed by ref and leave absent fields unchanged, and Serialize always
 * writes the time.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace Scheduler.Proto
{
	public struct TaskProperty
	{
		/// <summary>
		/// Value stays null and ModifiedAt is MinValue, which is also what default(TaskProperty)
		/// holds.
		/// </summary>
		public static readonly TaskProperty Default = new TaskProperty
		{
			ModifiedAt = DateTime.MinValue,
		};
		public static class Keys
		{
			public const string SyncProject = "syncProject";
		}
		/// <summary>
		/// ToBool does not read Disabled or Enabled and recognises only True.
		/// </summary>
		public const string True = "true", False = "false";
		public const string Disabled = "disabled", Enabled = "enabled";
		public string Value { get; set; }
		public DateTime ModifiedAt { get; set; }
		/// <summary>
		/// When modifiedAt is omitted or null the current clock-offset time is used, and passing a
		/// time lets a caller keep an existing stamp.
		/// </summary>
		public static TaskProperty FromBool(bool flagValue, DateTime? modifiedAt = default) => new TaskProperty
		{
			Value = flagValue ? True : False,
			ModifiedAt = modifiedAt ?? ralveto.Utils.NowWithLocalClockOffset
		};
		public static TaskProperty FromLong(long flagValue) => new TaskProperty
		{
			Value = flagValue.ToString(),
			ModifiedAt = ralveto.Utils.NowWithLocalClockOffset
		};
		/// <summary>
		/// Unlike the other factories this one leaves ModifiedAt at DateTime.MinValue, and the
		/// value is the enum's ToString text passed through LowerFirtLetter.
		/// </summary>
		public static TaskProperty FromEnum<T>(T flagValue) where T : Enum => new TaskProperty
		{
			Value = flagValue.ToString().LowerFirtLetter()
		};
		public static TaskProperty FromString(string flagValue) => new TaskProperty
		{
			Value = flagValue,
			ModifiedAt = ralveto.Utils.NowWithLocalClockOffset
		};
		/// <summary>
		/// Only the exact lowercase text "true" yields true, so null, a capitalised "True" or
		/// Enabled all give false.
		/// </summary>
		public bool ToBool() => Value == True;
		public static TaskProperty Deserialize(Stream stream) { var instance = new TaskProperty(); Deserialize(stream, ref instance); return instance; }
		public static TaskProperty DeserializeLengthDelimited(Stream stream) { var instance = new TaskProperty(); DeserializeLengthDelimited(stream, ref instance); return instance; }
		public static TaskProperty DeserializeLength(Stream stream, int length) { var instance = new TaskProperty(); DeserializeLength(stream, length, ref instance); return instance; }
		public static TaskProperty Deserialize(byte[] buffer) { var instance = new TaskProperty(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskProperty Deserialize(byte[] buffer, ref TaskProperty instance) { using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static TaskProperty Deserialize(Stream stream, ref TaskProperty instance)
		{
	// Unbounded loop that stops only at the end of the stream.
	while (true)
	{
			var key = stream.ReadByte();
			if (key == -1)
				break;
			switch (key)
			{
				default:
					{
					// Unknown keys are parsed and skipped, and field 0 is rejected as invalid.
					var k = ProtocolParser.ReadKey((byte)key, stream);
						if (k.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, k);
						continue;
					}
				// 10 is field 1 as a length-delimited string and 16 is field 2 as a varint time.
				case 10:
					instance.Value = ProtocolParser.ReadString(stream);
					continue;
				case 16:
					instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
					continue;
			}
	}

			return instance;
		}
		public static TaskProperty DeserializeLengthDelimited(Stream stream, ref TaskProperty instance)
		{
			// The limit is the varint prefix plus Position, so prefix 12 read ending at position 5
			// stops the loop at 17.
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
						instance.Value = ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			// Overrunning the declared length is an error.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static TaskProperty DeserializeLength(Stream stream, int length, ref TaskProperty instance)
		{
			// Same bounded loop with a length the caller supplies instead of a prefix.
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
						instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
						break;
				}
			}

			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(Stream stream, TaskProperty instance)
		{
			// A null value is skipped on the wire and reads back as null.
			if (instance.Value != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Value);
			}
			stream.WriteByte(16);
			ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
		}
		public static byte[] SerializeToBytes(TaskProperty instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
