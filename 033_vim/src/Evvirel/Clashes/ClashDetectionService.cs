/*
 * Protocol Buffers message classes for starting clash detection and for its replies, each encoding
 * itself with SilentOrbit's ProtocolParser helpers. Each class has the same entry points: the
 * overloads without an instance create one and pass it to the overload that fills a given
 * instance. That overload reads either to the end of the stream or up to a byte limit taken from a
 * length prefix or an explicit length. Both paths decode through ReadField, which switches on the
 * single-byte tag and skips unknown fields. ClashDetectionRunArgs nests ClashDetectionTaskSettings
 * as a length-prefixed submessage, and the settings nest ShortClashTestDescription entries the
 * same way.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvirel.Clashes
{
    /// <summary>
    /// Options for one clash detection run; on the wire, fields 1 to 4 are OperationType,
    /// ReviewedOnly, Labels and Tests, in that order.
    /// </summary>
    public class ClashDetectionTaskSettings
    {
        public ClashDetectionOperation OperationType { get; set; }

        public bool ReviewedOnly { get; set; }

        /// <summary>
        /// Repeated field 3: each label is written as its own tagged string, and decoding appends
        /// to this list rather than replacing it.
        /// </summary>
        public List<string> Labels { get; set; }

        /// <summary>
        /// Repeated field 4 of nested messages, each stored with its own length prefix.
        /// </summary>
        public List<ShortClashTestDescription> Tests { get; set; }

        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold exactly one message and
        /// nothing after it.
        /// </summary>
        public static ClashDetectionTaskSettings Deserialize(Stream stream)
        {
            var instance = new ClashDetectionTaskSettings();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body, as written for a nested field.
        /// </summary>
        public static ClashDetectionTaskSettings DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ClashDetectionTaskSettings();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ClashDetectionTaskSettings DeserializeLength(Stream stream, int length)
        {
            var instance = new ClashDetectionTaskSettings();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ClashDetectionTaskSettings Deserialize(byte[] buffer)
        {
            var instance = new ClashDetectionTaskSettings();
            // The buffer must hold exactly one message, since decoding runs to its end.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance: Labels and Tests keep their items and new ones are appended,
        /// while OperationType is reset before decoding.
        /// </summary>
        public static ClashDetectionTaskSettings Deserialize(byte[] buffer, ClashDetectionTaskSettings instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ClashDetectionTaskSettings Deserialize(Stream stream, ClashDetectionTaskSettings instance)
        {
            // Defaults are set before parsing so that an absent field 1 decodes as ClashDetection.
            InitDefaults(instance);

            while (true)
            {
                // Every tag handled by ReadField fits in one byte, and ReadByte returning -1 at a
                // tag boundary is the normal end of the message.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                ReadField(stream, instance, keyByte);
            }

            return instance;
        }

        public static ClashDetectionTaskSettings DeserializeLengthDelimited(Stream stream, ClashDetectionTaskSettings instance)
        {
            InitDefaults(instance);

            // The prefix counts only the bytes after itself, so adding the position after reading
            // it gives the absolute end offset; e.g. a prefix of 12 that leaves the position at 40
            // gives a limit of 52. The stream must report Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadFields(stream, instance, limit);

            return instance;
        }

        public static ClashDetectionTaskSettings DeserializeLength(Stream stream, int length, ClashDetectionTaskSettings instance)
        {
            InitDefaults(instance);

            // Same limit as the length-delimited path, but the length comes from the caller
            // instead of the stream.
            long limit = stream.Position + length;
            ReadFields(stream, instance, limit);

            return instance;
        }

        /// <summary>
        /// Resets only OperationType; the lists are created when missing and otherwise kept, and
        /// ReviewedOnly keeps its value, so reusing an instance merges new data into it.
        /// </summary>
        private static void InitDefaults(ClashDetectionTaskSettings instance)
        {
            instance.OperationType = ClashDetectionOperation.ClashDetection;
            if (instance.Labels == null)
                instance.Labels = new List<string>();
            if (instance.Tests == null)
                instance.Tests = new List<ShortClashTestDescription>();
        }

        private static void ReadFields(Stream stream, ClashDetectionTaskSettings instance, long limit)
        {
            while (true)
            {
                // Stopping exactly on the limit ends the submessage; landing past it means a
                // field's payload crossed the declared length, and the data is treated as corrupt.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Running out of bytes before the limit means the length prefix promised more than
                // the stream holds.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                ReadField(stream, instance, keyByte);
            }
        }

        private static void ReadField(Stream stream, ClashDetectionTaskSettings instance, int keyByte)
        {
            // Tags are (field number << 3) | wire type: 8 and 16 are fields 1 and 2 as varints,
            // and 26 and 34 are fields 3 and 4 as length-delimited data.
            switch (keyByte)
            {
                case 8:
                    // The 64-bit varint is cut to int before the enum cast, so values written by
                    // Serialize round-trip, including undefined enum values.
                    instance.OperationType = (ClashDetectionOperation)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 16:
                    instance.ReviewedOnly = ProtocolParser.ReadBool(stream);
                    break;
                case 26:
                    // Each tag 26 adds one label, so labels keep their wire order.
                    instance.Labels.Add(ProtocolParser.ReadString(stream));
                    break;
                case 34:
                    // Each test has its own length prefix, which the nested class reads.
                    instance.Tests.Add(ShortClashTestDescription.DeserializeLengthDelimited(stream));
                    break;
                default:
                    // Any other tag, including keys longer than one byte, is decoded in full so
                    // the field can be skipped by its wire type; field number 0 never occurs in
                    // valid protobuf data.
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        /// <summary>
        /// Fields 1 and 2 are written even when they hold default values; a null list writes
        /// nothing.
        /// </summary>
        public static void Serialize(Stream stream, ClashDetectionTaskSettings instance)
        {
            stream.WriteByte(8);
            // Going through int before ulong sign-extends negative values, e.g. -1 becomes
            // 0xFFFFFFFFFFFFFFFF, a ten-byte varint that the (int) cast in ReadField turns back
            // into -1.
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.OperationType);

            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.ReviewedOnly);

            if (instance.Labels != null)
            {
                foreach (var label in instance.Labels)
                {
                    stream.WriteByte(26);
                    ProtocolParser.WriteString(stream, label);
                }
            }

            if (instance.Tests != null)
            {
                foreach (var test in instance.Tests)
                {
                    stream.WriteByte(34);
                    // Each test is first encoded into a pooled temporary stream, because its byte
                    // count must be written before its bytes.
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ShortClashTestDescription.Serialize(ms, test);
                        // The length must come after the tag and before the payload, matching what
                        // DeserializeLengthDelimited reads back.
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Encodes into a pooled stream and copies the result into a byte array that
        /// Deserialize(byte[]) accepts.
        /// </summary>
        public static byte[] SerializeToBytes(ClashDetectionTaskSettings instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Arguments for starting one run: field 1 is the run identifier string and field 2 holds the
    /// nested settings.
    /// </summary>
    public class ClashDetectionRunArgs
    {
        public string TaskRunUuid { get; set; }

        public ClashDetectionTaskSettings Settings { get; set; }

        public static ClashDetectionRunArgs Deserialize(Stream stream)
        {
            var instance = new ClashDetectionRunArgs();
            Deserialize(stream, instance);
            return instance;
        }

        public static ClashDetectionRunArgs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ClashDetectionRunArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ClashDetectionRunArgs DeserializeLength(Stream stream, int length)
        {
            var instance = new ClashDetectionRunArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ClashDetectionRunArgs Deserialize(byte[] buffer)
        {
            var instance = new ClashDetectionRunArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ClashDetectionRunArgs Deserialize(byte[] buffer, ClashDetectionRunArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ClashDetectionRunArgs Deserialize(Stream stream, ClashDetectionRunArgs instance)
        {
            // There are no defaults to set here, so fields absent from the input keep whatever the
            // instance already held.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                ReadField(stream, instance, keyByte);
            }

            return instance;
        }

        public static ClashDetectionRunArgs DeserializeLengthDelimited(Stream stream, ClashDetectionRunArgs instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadFields(stream, instance, limit);

            return instance;
        }

        public static ClashDetectionRunArgs DeserializeLength(Stream stream, int length, ClashDetectionRunArgs instance)
        {
            long limit = stream.Position + length;
            ReadFields(stream, instance, limit);

            return instance;
        }

        private static void ReadFields(Stream stream, ClashDetectionRunArgs instance, long limit)
        {
            while (true)
            {
                // Same limit rules as in ClashDetectionTaskSettings.ReadFields: stop exactly at
                // the limit, fail past it or at the end of the stream.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                ReadField(stream, instance, keyByte);
            }
        }

        private static void ReadField(Stream stream, ClashDetectionRunArgs instance, int keyByte)
        {
            switch (keyByte)
            {
                case 10:
                    instance.TaskRunUuid = ProtocolParser.ReadString(stream);
                    break;
                case 18:
                    // A repeated field 2 is merged into the settings already read instead of
                    // replacing them; on each merge, InitDefaults resets OperationType, while
                    // labels and tests accumulate.
                    if (instance.Settings == null)
                        instance.Settings = ClashDetectionTaskSettings.DeserializeLengthDelimited(stream);
                    else
                        ClashDetectionTaskSettings.DeserializeLengthDelimited(stream, instance.Settings);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, ClashDetectionRunArgs instance)
        {
            // Null members are left out, so on decoding they stay null.
            var taskRunUuid = instance.TaskRunUuid;
            if (taskRunUuid != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, taskRunUuid);
            }

            var settings = instance.Settings;
            if (settings != null)
            {
                // Written as tag 18, then the settings' byte count, then their bytes: the same
                // framing used for each test inside the settings.
                stream.WriteByte(18);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ClashDetectionTaskSettings.Serialize(ms, settings);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    ms.WriteTo(stream);
                }
            }
        }

        public static byte[] SerializeToBytes(ClashDetectionRunArgs instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Reply to a request to approve a silent-mode run: field 1 is the status enum and field 2 an
    /// optional reason string.
    /// </summary>
    public class ApproveRunClashDetectionInSilentModeResponse
    {
        public ApproveRunClashDetectionInSilentMode Status { get; set; }

        public string NotWhiteStateReason { get; set; }

        public static ApproveRunClashDetectionInSilentModeResponse Deserialize(Stream stream)
        {
            var instance = new ApproveRunClashDetectionInSilentModeResponse();
            Deserialize(stream, instance);
            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ApproveRunClashDetectionInSilentModeResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse DeserializeLength(Stream stream, int length)
        {
            var instance = new ApproveRunClashDetectionInSilentModeResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse Deserialize(byte[] buffer)
        {
            var instance = new ApproveRunClashDetectionInSilentModeResponse();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse Deserialize(byte[] buffer, ApproveRunClashDetectionInSilentModeResponse instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse Deserialize(Stream stream, ApproveRunClashDetectionInSilentModeResponse instance)
        {
            // If field 1 is absent from the input, Status stays UserApproved.
            instance.Status = ApproveRunClashDetectionInSilentMode.UserApproved;

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                ReadField(stream, instance, keyByte);
            }

            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse DeserializeLengthDelimited(Stream stream, ApproveRunClashDetectionInSilentModeResponse instance)
        {
            instance.Status = ApproveRunClashDetectionInSilentMode.UserApproved;

            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadFields(stream, instance, limit);

            return instance;
        }

        public static ApproveRunClashDetectionInSilentModeResponse DeserializeLength(Stream stream, int length, ApproveRunClashDetectionInSilentModeResponse instance)
        {
            instance.Status = ApproveRunClashDetectionInSilentMode.UserApproved;

            long limit = stream.Position + length;
            ReadFields(stream, instance, limit);

            return instance;
        }

        private static void ReadFields(Stream stream, ApproveRunClashDetectionInSilentModeResponse instance, long limit)
        {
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

                ReadField(stream, instance, keyByte);
            }
        }

        private static void ReadField(Stream stream, ApproveRunClashDetectionInSilentModeResponse instance, int keyByte)
        {
            switch (keyByte)
            {
                case 8:
                    instance.Status = (ApproveRunClashDetectionInSilentMode)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    instance.NotWhiteStateReason = ProtocolParser.ReadString(stream);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, ApproveRunClashDetectionInSilentModeResponse instance)
        {
            stream.WriteByte(8);
            // Status is always written, so output from this method never depends on the
            // UserApproved default when read back.
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Status);

            var reason = instance.NotWhiteStateReason;
            if (reason != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, reason);
            }
        }

        public static byte[] SerializeToBytes(ApproveRunClashDetectionInSilentModeResponse instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Reply for a scheduled run: field 1 is the run status and field 2 an optional message.
    /// </summary>
    public class ScheduledClashDetectionResponse
    {
        public ClashDetectionRunStatus Status { get; set; }

        public string Message { get; set; }

        public static ScheduledClashDetectionResponse Deserialize(Stream stream)
        {
            var instance = new ScheduledClashDetectionResponse();
            Deserialize(stream, instance);
            return instance;
        }

        public static ScheduledClashDetectionResponse DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ScheduledClashDetectionResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ScheduledClashDetectionResponse DeserializeLength(Stream stream, int length)
        {
            var instance = new ScheduledClashDetectionResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ScheduledClashDetectionResponse Deserialize(byte[] buffer)
        {
            var instance = new ScheduledClashDetectionResponse();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ScheduledClashDetectionResponse Deserialize(byte[] buffer, ScheduledClashDetectionResponse instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ScheduledClashDetectionResponse Deserialize(Stream stream, ScheduledClashDetectionResponse instance)
        {
            // A missing status decodes as Failure.
            instance.Status = ClashDetectionRunStatus.Failure;

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                ReadField(stream, instance, keyByte);
            }

            return instance;
        }

        public static ScheduledClashDetectionResponse DeserializeLengthDelimited(Stream stream, ScheduledClashDetectionResponse instance)
        {
            instance.Status = ClashDetectionRunStatus.Failure;

            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadFields(stream, instance, limit);

            return instance;
        }

        public static ScheduledClashDetectionResponse DeserializeLength(Stream stream, int length, ScheduledClashDetectionResponse instance)
        {
            instance.Status = ClashDetectionRunStatus.Failure;

            long limit = stream.Position + length;
            ReadFields(stream, instance, limit);

            return instance;
        }

        private static void ReadFields(Stream stream, ScheduledClashDetectionResponse instance, long limit)
        {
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

                ReadField(stream, instance, keyByte);
            }
        }

        private static void ReadField(Stream stream, ScheduledClashDetectionResponse instance, int keyByte)
        {
            switch (keyByte)
            {
                case 8:
                    instance.Status = (ClashDetectionRunStatus)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    instance.Message = ProtocolParser.ReadString(stream);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, ScheduledClashDetectionResponse instance)
        {
            stream.WriteByte(8);
            // Status is written even when it equals the Failure default.
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Status);

            var message = instance.Message;
            if (message != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, message);
            }
        }

        public static byte[] SerializeToBytes(ScheduledClashDetectionResponse instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
