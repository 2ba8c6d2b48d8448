/*
 * Holds one scheduler operation (a numeric code plus device, project, task definition, task run
 * and JSON body strings) and converts it to and from the protocol buffers wire format through
 * SilentOrbit's ProtocolParser. Serialize writes field 1 as a varint and fields 2 to 6 as
 * length-prefixed strings. The three Deserialize families read those same keys back into a new or
 * caller-supplied instance. They differ only in where reading stops: at end of stream, at a varint
 * length prefix, or at a length the caller gives. Unrecognised fields are skipped rather than
 * rejected.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
    public class SchedulerOperation
    {

        /// <summary>
        /// Names for the values carried in code; the code property is a plain int, so a number
        /// outside these names still round-trips unchanged.
        /// </summary>
        public enum Code
        {

            None = 0,

            TaskDefinitionAdd = 1,

            TaskDefinitionModify = 2,

            TaskDefinitionDelete = 3,

            TaskRunAdd = 4,

            TaskRunModify = 5,

            MessageAdd = 6,

            // the scheduler service's (019) cloud observer: a modified definition, and run deletes and cancels (codes of their own)
            TaskDefinitionUpdate = TaskDefinitionModify, TaskRunDelete = 7, TaskRunCancel = 8
        }


        /// <summary>
        /// Written by every Serialize call, even when zero; a negative value cast to ulong takes
        /// the full ten-byte varint, and the (int) cast on read truncates it back to the same
        /// number.
        /// </summary>
        public int code { get; set; }


        /// <summary>
        /// Null strings here and in the fields below are left out of Serialize output, so a field
        /// that was null stays null after a round trip.
        /// </summary>
        public string deviceId { get; set; }

        public string projectUuid { get; set; }

        public string taskDefinitionUuid { get; set; }

        public string taskRunUuid { get; set; }

        public string bodyJson { get; set; }

        /// <summary>
        /// Reads until the stream reports end of data, so the stream must hold exactly one
        /// unprefixed message; any bytes after it would be read as further fields.
        /// </summary>
        public static SchedulerOperation Deserialize(Stream stream)
        {
            var instance = new SchedulerOperation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte-length prefix in front of the message body.
        /// </summary>
        public static SchedulerOperation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SchedulerOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// No prefix is read; length counts body bytes from the stream's current Position.
        /// </summary>
        public static SchedulerOperation DeserializeLength(Stream stream, int length)
        {
            var instance = new SchedulerOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static SchedulerOperation Deserialize(byte[] buffer)
        {
            var instance = new SchedulerOperation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance in place: fields present in the buffer overwrite it and absent
        /// ones keep their earlier values.
        /// </summary>
        public static SchedulerOperation Deserialize(byte[] buffer, SchedulerOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static SchedulerOperation Deserialize(Stream stream, SchedulerOperation instance)
        {
            while (true)
            {
                // Each key byte is the field number shifted left three bits plus the wire type, so
                // 8 is field 1 as a varint and 18, 26, 34, 42, 50 are fields 2 to 6 as
                // length-delimited strings; a field seen twice keeps the later value.
                int keyByte = stream.ReadByte();
                // Here -1 at a key boundary is the normal end of the message.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.deviceId = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.projectUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.taskDefinitionUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.taskRunUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.bodyJson = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Bytes not matched above are other fields or multi-byte keys; ReadKey
                        // decodes the whole key so SkipKey can step over its value by wire type,
                        // while field number 0 is never valid in the format.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fk = key.Field;
                        if (fk == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SchedulerOperation DeserializeLengthDelimited(Stream stream, SchedulerOperation instance)
        {
            // The prefix is the body length; adding Position turns it into an absolute end offset,
            // so the stream must support Position. Example: prefix 6 with Position then at 10
            // gives limit 16.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on limit ends the message; going past it means a field value ran
                // over the declared length.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Within the limit, end of stream means the data was cut short, unlike the
                // unbounded Deserialize where it ends the message.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.deviceId = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.projectUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.taskDefinitionUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.taskRunUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.bodyJson = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fk = key.Field;
                        if (fk == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SchedulerOperation DeserializeLength(Stream stream, int length, SchedulerOperation instance)
        {
            // Same bounded loop as DeserializeLengthDelimited, but the end offset is Position plus
            // the caller's length instead of a prefix read from the stream.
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
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.deviceId = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.projectUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.taskDefinitionUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.taskRunUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.bodyJson = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fk = key.Field;
                        if (fk == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static void Serialize(Stream stream, SchedulerOperation instance)
        {
            // Example: code 4 with only deviceId "ab" set writes 08 04 12 02 61 62, that is key,
            // varint, key, byte length, string bytes. No overall length prefix is written, so this
            // output matches Deserialize, not DeserializeLengthDelimited.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.deviceId != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.deviceId);
            }
            if (instance.projectUuid != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.projectUuid);
            }
            if (instance.taskDefinitionUuid != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteString(stream, instance.taskDefinitionUuid);
            }
            if (instance.taskRunUuid != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteString(stream, instance.taskRunUuid);
            }
            if (instance.bodyJson != null)
            {
                stream.WriteByte(50);
                ProtocolParser.WriteString(stream, instance.bodyJson);
            }
        }

        public static byte[] SerializeToBytes(SchedulerOperation instance)
        {
            // Serializes into a pooled stream and copies its contents into a new array before the
            // stream is disposed.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
