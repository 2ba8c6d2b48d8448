/*
 * Two protocol buffer messages for web API responses: one holds a single timestamp and the other a
 * repeated list of event records. Each offers the same three ways of finding the end of the
 * message (end of stream, varint length prefix, or a length the caller supplies) around a single
 * field handler. Serialize and SerializeToBytes write the same wire layout back. Unknown fields
 * are decoded by ReadKey and skipped, so input that carries extra fields still parses.
 */
namespace Scheduler.Proto.Web
{
	public class SyncPayload
	{
		/// <summary>
		/// Field 1 is read and written through the parser's UTC DateTime helpers. As a value type
		/// it is never absent and stays DateTime.MinValue on a fresh instance when the field is
		/// missing from the input.
		/// </summary>
		public System.DateTime SynchonizationTimeStamp { get; set; }

		public static Scheduler.Proto.Web.SyncPayload Deserialize(System.IO.Stream stream)
		{
			var instance = new Scheduler.Proto.Web.SyncPayload();
			// Consumes the stream to its end as a single message.
			Deserialize(stream, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Scheduler.Proto.Web.SyncPayload();
			// Reads a varint length first, which is the form used when this message is nested
			// inside another.
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Scheduler.Proto.Web.SyncPayload();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload Deserialize(byte[] buffer)
		{
			var instance = new Scheduler.Proto.Web.SyncPayload();
			// Parses the whole buffer through a MemoryStream.
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload Deserialize(byte[] buffer, Scheduler.Proto.Web.SyncPayload instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload Deserialize(System.IO.Stream stream, Scheduler.Proto.Web.SyncPayload instance)
		{
			while (true)
			{
				// For a top-level message, end of stream is the normal way the message ends.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key byte 8 is (1 << 3) | 0, meaning field 1 with wire type 0 (varint).
				if (keyByte == 8)
				{
					instance.SynchonizationTimeStamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
					continue;
				}
				// Any other byte starts a key that may span several bytes. ReadKey completes it so
				// SkipKey can skip the value by its wire type.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field 0 is never valid, so it indicates a corrupt or misaligned stream.
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);


			}
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload DeserializeLengthDelimited(System.IO.Stream stream, Scheduler.Proto.Web.SyncPayload instance)
		{
			// The prefix becomes an absolute end offset. For example, a prefix of 7 that leaves
			// Position at 3 gives a limit of 10. This needs a stream that reports Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly at the limit ends the message. Passing it means a field overran
				// the declared length, which is an error.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Running out of data before the limit is an error here, unlike in the top-level
				// form.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				if (keyByte == 8)
				{
					instance.SynchonizationTimeStamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
					continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);


			}
			return instance;
		}

		public static Scheduler.Proto.Web.SyncPayload DeserializeLength(System.IO.Stream stream, int length, Scheduler.Proto.Web.SyncPayload instance)
		{
			// Works like the prefixed form, except that the caller gives the length.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				if (keyByte == 8)
				{
					instance.SynchonizationTimeStamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
					continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);


			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, Scheduler.Proto.Web.SyncPayload instance)
		{
			// Field 1 is always written, even for a default timestamp, because the property cannot
			// be null.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDateTimeUtc(stream, instance.SynchonizationTimeStamp);
		}

		public static byte[] SerializeToBytes(Scheduler.Proto.Web.SyncPayload instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

namespace Scheduler.Proto.Web
{
	public class TaskDefinitionEventsResponse
	{
		/// <summary>
		/// Repeated field 1, declared as a public field rather than a property. The deserializers
		/// create it when null and append to any existing contents.
		/// </summary>
		public System.Collections.Generic.List<Scheduler.Proto.TaskDefinitionEventArgs> Events;

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse Deserialize(System.IO.Stream stream)
		{
			var instance = new Scheduler.Proto.Web.TaskDefinitionEventsResponse();
			Deserialize(stream, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Scheduler.Proto.Web.TaskDefinitionEventsResponse();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Scheduler.Proto.Web.TaskDefinitionEventsResponse();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse Deserialize(byte[] buffer)
		{
			var instance = new Scheduler.Proto.Web.TaskDefinitionEventsResponse();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse Deserialize(byte[] buffer, Scheduler.Proto.Web.TaskDefinitionEventsResponse instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse Deserialize(System.IO.Stream stream, Scheduler.Proto.Web.TaskDefinitionEventsResponse instance)
		{
			// The list is created before the loop so the case below can append to it.
			if (instance.Events == null)
				instance.Events = new System.Collections.Generic.List<Scheduler.Proto.TaskDefinitionEventArgs>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key byte 10 is field 1 with wire type 2 (length-delimited); each occurrence
					// is one event, appended in stream order.
					case 10:
					{
						instance.Events.Add(Scheduler.Proto.TaskDefinitionEventArgs.DeserializeLengthDelimited(stream));
						continue;
					}

				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

			}
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse DeserializeLengthDelimited(System.IO.Stream stream, Scheduler.Proto.Web.TaskDefinitionEventsResponse instance)
		{
			if (instance.Events == null)
				instance.Events = new System.Collections.Generic.List<Scheduler.Proto.TaskDefinitionEventArgs>();
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			// The prefix becomes an absolute end position that the check below compares against.
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
					{
						instance.Events.Add(Scheduler.Proto.TaskDefinitionEventArgs.DeserializeLengthDelimited(stream));
						continue;
					}

				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

			}
			return instance;
		}

		public static Scheduler.Proto.Web.TaskDefinitionEventsResponse DeserializeLength(System.IO.Stream stream, int length, Scheduler.Proto.Web.TaskDefinitionEventsResponse instance)
		{
			if (instance.Events == null)
				instance.Events = new System.Collections.Generic.List<Scheduler.Proto.TaskDefinitionEventArgs>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
					{
						instance.Events.Add(Scheduler.Proto.TaskDefinitionEventArgs.DeserializeLengthDelimited(stream));
						continue;
					}

				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);

			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, Scheduler.Proto.Web.TaskDefinitionEventsResponse instance)
		{
			// A null list and an empty list both write nothing, and both deserialize into a fresh
			// instance as an empty list.
			if (instance.Events != null)
			{
				foreach (var inst in instance.Events)
				{
					stream.WriteByte(10);
					// Each event is serialized into a pooled buffer first so its byte length can
					// be written before it. For example, a 20-byte event becomes tag 10, the
					// length byte 20, then the 20 bytes.
					using (Microsoft.IO.RecyclableMemoryStream msInner = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Scheduler.Proto.TaskDefinitionEventArgs.Serialize(msInner, inst);
						uint size = (uint)msInner.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						msInner.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(Scheduler.Proto.Web.TaskDefinitionEventsResponse instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray copies the bytes out before the pooled stream is disposed.
				return ms.ToArray();
			}
		}
	}
}
