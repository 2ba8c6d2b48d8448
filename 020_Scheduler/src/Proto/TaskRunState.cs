using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace Scheduler.Proto
{
    /// <summary>
    /// Contain execution state of the task. Stored in bundle and initial execution directory
    /// </summary>
    public struct TaskRunState
    {
        /// <summary>
        /// Worker that run the task
        /// </summary>
        public string WorkerEmail { get; set; }

        /// <summary>
        /// Task run state, if equal to Failed, than task run error message should be not empty
        /// </summary>
        public TaskRunStateEnum State { get; set; }

        /// <summary>
        /// Time when the run was started
        /// </summary>
        public System.DateTime StartTime { get; set; }

        /// <summary>
        /// Time when celery worker client saved this message, for successfully finished runs or runs with error.
        /// </summary>
        public System.DateTime EndTime { get; set; }

        /// <summary>
        /// If State is failed, contain message to the error user, cause the run failed
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// time when last update of this state was done
        /// </summary>
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// Read all message data from the input stream and return a new deserialized ecompasing message
        /// Compared to merge it simple forgets all read data
        /// </summary>
        public static TaskRunState Deserialize(Stream stream)
        {
            // This starts from a fresh default instance, so nothing from an earlier message can
            // leak into the result.
            var instance = new TaskRunState();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Read data from the input stream until a length delimited object is read
        /// </summary>
        public static TaskRunState DeserializeLengthDelimited(Stream stream)
        {
            var instance = new TaskRunState();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Read data from the input stream until an object of the set length is read
        /// </summary>
        public static TaskRunState DeserializeLength(Stream stream, int length)
        {
            var instance = new TaskRunState();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Read all message data from the input buffer and return a new deserialized ecompasing message
        /// Compared to merge it simple forgets all read data
        /// </summary>
        public static TaskRunState Deserialize(byte[] buffer)
        {
            var instance = new TaskRunState();
            // The whole buffer is read as one message that ends at the end of the array.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merge data from input byte buffer into an existing message instance
        /// </summary>
        public static TaskRunState Deserialize(byte[] buffer, ref TaskRunState instance)
        {
            // Fields present in the buffer overwrite the given instance. Absent ones keep their
            // values, except State.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }


        /// <summary>
        /// Reads until the end of the stream. Only State is reset, so the strings and times from a
        /// merged-into instance survive if they are absent.
        /// </summary>
        public static TaskRunState Deserialize(Stream stream, ref TaskRunState instance)
        {
            // A message with no field 2 reads as Queued.
            instance.State = TaskRunStateEnum.Queued;

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // 10 and 42 are fields 1 and 5 as strings. 16, 24, 32 and 48 are fields 2, 3, 4
                // and 6 as varints.
                switch (keyByte)
                {
                    case 10:
                        instance.WorkerEmail = ProtocolParser.ReadString(stream);
                        continue;

                    case 16:
                        // The varint is cast directly to the enum, so values with no named member
                        // are kept as they are.
                        instance.State = (TaskRunStateEnum) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.StartTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 32:
                        instance.EndTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 42:
                        // An absent field 5 leaves ErrorMessage null on a fresh instance, matching
                        // Serialize skipping nulls.
                        instance.ErrorMessage = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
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
        public static TaskRunState DeserializeLengthDelimited(Stream stream, ref TaskRunState instance)
        {
            instance.State = TaskRunStateEnum.Queued;


            // For example, a prefix of 16 read ending at position 2 gives a limit of 18.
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
                        instance.WorkerEmail = ProtocolParser.ReadString(stream);
                        continue;

                    case 16:
                        instance.State = (TaskRunStateEnum) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.StartTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 32:
                        instance.EndTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 42:
                        instance.ErrorMessage = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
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
        public static TaskRunState DeserializeLength(Stream stream, int length, ref TaskRunState instance)
        {
            instance.State = TaskRunStateEnum.Queued;


            // A length of 0 returns right away with State set to Queued.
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
                        instance.WorkerEmail = ProtocolParser.ReadString(stream);
                        continue;

                    case 16:
                        instance.State = (TaskRunStateEnum) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.StartTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 32:
                        instance.EndTime = ProtocolParser.ReadDateTimeUtc(stream);
                        continue;
                    case 42:
                        instance.ErrorMessage = ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.ModifiedAt = ProtocolParser.ReadDateTimeUtc(stream);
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
        /// Fields are written in field-number order. The two strings are written only when they are
        /// not null, and State and the three times are always written.
        /// </summary>
        public static void Serialize(Stream stream, TaskRunState instance)
        {
            if (instance.WorkerEmail != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.WorkerEmail);
            }

            // State is always written, even when it is zero, so a reader never has to fall back on
            // the Queued default for a message from this writer.
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong) instance.State);
            stream.WriteByte(24);
            ProtocolParser.WriteDateTimeUtc(stream, instance.StartTime);
            stream.WriteByte(32);
            ProtocolParser.WriteDateTimeUtc(stream, instance.EndTime);
            // A null ErrorMessage is left out and reads back as null, not as an empty string.
            if (instance.ErrorMessage != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteString(stream, instance.ErrorMessage);
            }

            stream.WriteByte(48);
            ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
        }


        /// <summary>
        /// The output is unframed, so read it back with Deserialize, not
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(TaskRunState instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
