using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace Scheduler.Proto
{
    /// <summary>
    /// Contain frozen definition of the Task and other fields, a part of packaged task run (bundle)
    /// </summary>
    [Comparable("Cloud")]
    public struct TaskRunHeader
    {
        /// <summary>
        /// Task definition that is used to run a task
        /// </summary>
        public TaskDefinition Definition;

        /// <summary>
        /// Email of the task initiator
        /// </summary>
        public string InitiatorEmail { get; set; }

        /// <summary>
        /// How the task run was triggered
        /// </summary>
        public TaskRunTriggerKind TriggerKind { get; set; }

        /// <summary>
        /// Time when the task supposed to run, in default schedule case, estimated by craft,
        /// if triggered manually or by chain it contains default()
        /// </summary>
        public System.DateTime ScheduledTime { get; set; }

        /// <summary>
        /// Time in UTC when the task run was packaged
        /// </summary>
        public System.DateTime CreatedAt { get; set; }


        /// <summary>
        /// Compares this header with a copy from the cloud. Every definition field must match, and
        /// so must the trigger kind and both times.
        /// </summary>
        public bool IsCloudEquals(in TaskRunHeader cloud)
        {
            // A null InitiatorEmail on the cloud side matches any local value, and a cloud null is
            // never written out by Serialize.
            return Definition.IsCloudEquals(in cloud.Definition, TaskDefinitionFields.All) &&
                   (cloud.InitiatorEmail == null || string.Equals(this.InitiatorEmail, cloud.InitiatorEmail)) &&
                   this.TriggerKind == cloud.TriggerKind && this.ScheduledTime == cloud.ScheduledTime &&
                   this.CreatedAt == cloud.CreatedAt;
        }

        /// <summary>
        /// Method to access sync project attribute of the task
        /// </summary>
        public bool SyncProject => Definition.SyncProject.ToBool();

        /// <summary>
        /// Read all message data from the input stream and return a new deserialized ecompasing message
        /// Compared to merge it simple forgets all read data
        /// </summary>
        public static TaskRunHeader Deserialize(Stream stream)
        {
            // This starts from a fresh default instance, so nothing from an earlier message can
            // leak into the result.
            var instance = new TaskRunHeader();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Read data from the input stream until a length delimited object is read
        /// </summary>
        public static TaskRunHeader DeserializeLengthDelimited(Stream stream)
        {
            var instance = new TaskRunHeader();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Read data from the input stream until an object of the set length is read
        /// </summary>
        public static TaskRunHeader DeserializeLength(Stream stream, int length)
        {
            var instance = new TaskRunHeader();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Read all message data from the input buffer and return a new deserialized ecompasing message
        /// Compared to merge it simple forgets all read data
        /// </summary>
        public static TaskRunHeader Deserialize(byte[] buffer)
        {
            var instance = new TaskRunHeader();
            // The whole buffer is read as one message that ends at the end of the array.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merge data from input byte buffer into an existing message instance
        /// </summary>
        public static TaskRunHeader Deserialize(byte[] buffer, ref TaskRunHeader instance)
        {
            // Fields present in the buffer overwrite the given instance. Definition is merged
            // into, not replaced.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }


        /// <summary>
        /// Reads until the end of the stream. Only TriggerKind is reset. Definition, InitiatorEmail
        /// and the times keep their prior values if they are absent.
        /// </summary>
        public static TaskRunHeader Deserialize(Stream stream, ref TaskRunHeader instance)
        {
            // A message with no field 3 reads as a Manual trigger.
            instance.TriggerKind = TaskRunTriggerKind.Manual;

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // 10 is field 1 length-delimited, 18 is field 2 string, and 24, 32 and 40 are
                // fields 3 to 5 varint.
                switch (keyByte)
                {
                    case 10:
                        TaskDefinition.DeserializeLengthDelimited(stream, ref instance.Definition);
                        continue;

                    case 18:
                        // An absent field leaves InitiatorEmail as it was, which is null on a
                        // fresh instance. That matches Serialize skipping a null email.
                        instance.InitiatorEmail = ProtocolParser.ReadString(stream);
                        continue;

                    case 24:
                        instance.TriggerKind = (TaskRunTriggerKind) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        // Both times go through the UTC reader, so a default ScheduledTime written
                        // for manual or chained runs comes back as whatever that encoding yields
                        // for default.
                        instance.ScheduledTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 40:
                        instance.CreatedAt = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                }

                // Any other key is decoded in full and its value skipped, so unknown fields are
                // tolerated.
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                // Field number 0 is never valid, so a 0 usually means the reader has lost its
                // place in the stream.
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }


        /// <summary>
        /// Framed reader: the varint prefix plus the position after it gives the absolute end.
        /// </summary>
        public static TaskRunHeader DeserializeLengthDelimited(Stream stream, ref TaskRunHeader instance)
        {
            instance.TriggerKind = TaskRunTriggerKind.Manual;


            // For example, a prefix of 30 read ending at position 8 gives a limit of 38.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    // Stopping exactly on the limit ends the message. Going past it means a field
                    // ran over the frame.
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        TaskDefinition.DeserializeLengthDelimited(stream, ref instance.Definition);
                        continue;

                    case 18:
                        instance.InitiatorEmail = ProtocolParser.ReadString(stream);
                        continue;

                    case 24:
                        instance.TriggerKind = (TaskRunTriggerKind) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.ScheduledTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 40:
                        instance.CreatedAt = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                }

                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }


        /// <summary>
        /// Same as the framed reader, but the caller gives the length and no prefix is read.
        /// </summary>
        public static TaskRunHeader DeserializeLength(Stream stream, int length, ref TaskRunHeader instance)
        {
            instance.TriggerKind = TaskRunTriggerKind.Manual;


            // A length of 0 returns right away with TriggerKind set to Manual.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        TaskDefinition.DeserializeLengthDelimited(stream, ref instance.Definition);
                        continue;

                    case 18:
                        instance.InitiatorEmail = ProtocolParser.ReadString(stream);
                        continue;

                    case 24:
                        instance.TriggerKind = (TaskRunTriggerKind) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.ScheduledTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 40:
                        instance.CreatedAt = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                }

                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }


        /// <summary>
        /// Definition, TriggerKind and both times are always written. InitiatorEmail is written
        /// only when it is not null.
        /// </summary>
        public static void Serialize(Stream stream, TaskRunHeader instance)
        {
            stream.WriteByte(10);
            // The definition goes to a pooled buffer first, so that its length can be written
            // before its bytes.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                TaskDefinition.Serialize(ms, instance.Definition);
                uint length = (uint) ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                ms.WriteTo(stream);
            }


            // Leaving out a null email keeps it null on read, because no empty string is produced.
            if (instance.InitiatorEmail != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.InitiatorEmail);
            }

            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong) instance.TriggerKind);
            stream.WriteByte(32);
            ProtocolParser.WriteDateTimeUtc(stream, instance.ScheduledTime);
            stream.WriteByte(40);
            ProtocolParser.WriteDateTimeUtc(stream, instance.CreatedAt);
        }


        /// <summary>
        /// The output is unframed, so read it back with Deserialize, not
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(TaskRunHeader instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
