using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace Scheduler.Proto
{
    /// <summary>
    /// Task Definition Event Args, Contains the changes of the task that have been made.
    /// </summary>
    public struct TaskDefinitionEventArgs
    {
        /// <summary>
        /// Task definition the event refers to
        /// </summary>
        public TaskDefinition Task;

        /// <summary>
        /// Clear properties from the message which is not changed.
        /// for Add operation task event contains everything
        /// for Delete (Delete *and* Move) operations contain only UUID and Region
        /// for Modify operation contains only modified fields
        /// </summary>
        public TaskDefinitionEventArgs Cleared()
        {
            // this approach for performance reason, avoid reallocation/copy of large task structure
            TaskDefinitionEventArgs result;
            // Add and unknown operations return the event unchanged, Modify keeps only the flagged
            // fields, and Delete keeps only Uuid and Region.
            switch (this.Operation)
            {
                // An Add event has to carry the whole task, so nothing is dropped.
                case TaskDefinitionOperationType.Add:
                    return this;
                case TaskDefinitionOperationType.Modify:
                    // Copying the struct keeps Operation and ModifiedFields, and only Task is
                    // replaced below.
                    result = this;
                    // Uuid and Region are always kept so the receiver can find the task. Any field
                    // whose flag is not set in ModifiedFields is left at its default.
                    result.Task = new TaskDefinition() {Uuid = this.Task.Uuid, Region = this.Task.Region};
                    // Each flag test copies one part. If ModifiedFields is None, only Uuid and
                    // Region survive.
                    if ((this.ModifiedFields & TaskDefinitionFields.Header) != 0)
                        result.Task.Header = this.Task.Header;
                    if ((this.ModifiedFields & TaskDefinitionFields.Project) != 0)
                        result.Task.Project = this.Task.Project;
                    if ((this.ModifiedFields & TaskDefinitionFields.Name) != 0)
                        result.Task.DisplayName = this.Task.DisplayName;
                    if ((this.ModifiedFields & TaskDefinitionFields.Alias) != 0)
                        result.Task.Alias = this.Task.Alias;
                    if ((this.ModifiedFields & TaskDefinitionFields.Schedule) != 0)
                        result.Task.Schedule = this.Task.Schedule;
                    if ((this.ModifiedFields & TaskDefinitionFields.SkipCondition) != 0)
                        result.Task.SkipCondition = this.Task.SkipCondition;
                    if ((this.ModifiedFields & TaskDefinitionFields.Settings) != 0)
                        result.Task.Settings = this.Task.Settings;
                    // The AdditionalProperties flag carries SyncProject and the
                    // AdditionalProperties dictionary.
                    if ((this.ModifiedFields & TaskDefinitionFields.AdditionalProperties) != 0)
                    {
                        result.Task.SyncProject = this.Task.SyncProject;
                        result.Task.AdditionalProperties = this.Task.AdditionalProperties;
                    }
                    if ((this.ModifiedFields & TaskDefinitionFields.CustomActions) != 0)
                        result.Task.CustomActions = this.Task.CustomActions;
                    if ((this.ModifiedFields & TaskDefinitionFields.UsersNotify) != 0)
                        result.Task.UsersNotify = this.Task.UsersNotify;
                    // statistics are not really modified via client api, but from worker run over task definitions
                    if ((this.ModifiedFields & TaskDefinitionFields.Statistics) != 0)
                        result.Task.Statistics = this.Task.Statistics;
                    // Header, Project and the other parts are carried over as they are, without
                    // being copied.
                    return result;
                // Delete, which also covers Move, builds a new event. ModifiedFields is left at
                // None, and everything but Uuid and Region is dropped.
                case TaskDefinitionOperationType.Delete:
                    return new TaskDefinitionEventArgs()
                    {
                        Task = new TaskDefinition() {Uuid = this.Task.Uuid, Region = this.Task.Region},
                        Operation = this.Operation
                    };
                // Unknown operation values pass through untouched rather than being trimmed.
                default:
                    return this;
            }
        }

        /// <summary>
        /// Clear time stamps properties from the message,
        /// for cases when we do not want to notify for touch operations,
        /// but only modified time stamps changed
        /// </summary>
        public TaskDefinitionEventArgs ClearedTimeStamps()
        {
            // Only Add and Modify events have their timestamps cleared. Delete and unknown
            // operations are returned unchanged.
            switch (this.Operation)
            {
                case TaskDefinitionOperationType.Add:
                case TaskDefinitionOperationType.Modify:
                    // this approach for performance reason, avoid reallocation/copy of large task structure
                    TaskDefinitionEventArgs result = this;
                    // Each part's own change time is reset to default, so two events that differ
                    // only in these times compare equal.
                    result.Task.Header.CreatedAt = default;
                    result.Task.Project.ModifiedAt = default;
                    result.Task.DisplayName.Timestamp = default;
                    result.Task.Alias.Timestamp = default;
                    result.Task.Schedule.ModifiedAt = default;
                    result.Task.SkipCondition.ModifiedAt = default;
                    result.Task.Settings.ModifiedAt = default;
                    // A null AdditionalProperties is left null. Otherwise a new dictionary is
                    // built instead of editing the old one.
                    if (result.Task.AdditionalProperties != null)
                    {
                        // change modified time to zero, just recreate properties collection
                        var properties = result.Task.AdditionalProperties;
                        // The old dictionary is not modified. Each entry is rebuilt holding only
                        // Value, so its timestamp and any other TaskProperty members go back to
                        // defaults.
                        result.Task.AdditionalProperties = new Dictionary<string, TaskProperty>();
                        // Keys are copied one to one. A duplicate key cannot arise because the
                        // source is already a dictionary.
                        foreach (var property in properties)
                            result.Task.AdditionalProperties.Add(
                                property.Key, new TaskProperty() {Value = property.Value.Value});
                    }

                    // The remaining parts after the properties are cleared the same way as the
                    // earlier ones.
                    result.Task.CustomActions.ModifiedAt = default;
                    result.Task.UsersNotify.ModifiedAt = default;
                    result.Task.Statistics.ModifiedAt = default;
                    return result;
                default:
                    return this;
            }
        }


        /// <summary>
        /// Type of operation on the task
        /// </summary>
        public TaskDefinitionOperationType Operation { get; set; }

        /// <summary>
        /// Changed fields in the task definition, only for Modify operations
        /// </summary>
        public TaskDefinitionFields ModifiedFields { get; set; }

        /// <summary>
        /// Read all message data from the input stream and return a new deserialized ecompasing message
        /// Compared to merge it simple forgets all read data
        /// </summary>
        public static TaskDefinitionEventArgs Deserialize(Stream stream)
        {
            // This starts from a fresh default instance, so nothing from an earlier message can
            // leak into the result.
            var instance = new TaskDefinitionEventArgs();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Read data from the input stream until a length delimited object is read
        /// </summary>
        public static TaskDefinitionEventArgs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new TaskDefinitionEventArgs();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Read data from the input stream until an object of the set length is read
        /// </summary>
        public static TaskDefinitionEventArgs DeserializeLength(Stream stream, int length)
        {
            var instance = new TaskDefinitionEventArgs();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Read all message data from the input buffer and return a new deserialized ecompasing message
        /// Compared to merge it simple forgets all read data
        /// </summary>
        public static TaskDefinitionEventArgs Deserialize(byte[] buffer)
        {
            var instance = new TaskDefinitionEventArgs();
            // The whole buffer is read as one message that ends at the end of the array.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merge data from input byte buffer into an existing message instance
        /// </summary>
        public static TaskDefinitionEventArgs Deserialize(byte[] buffer, ref TaskDefinitionEventArgs instance)
        {
            // Fields present in the buffer overwrite the given instance. Task is merged into, not
            // replaced.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }


        /// <summary>
        /// Reads fields until the end of the stream. Operation and ModifiedFields are reset first,
        /// but Task is kept and merged into.
        /// </summary>
        public static TaskDefinitionEventArgs Deserialize(Stream stream, ref TaskDefinitionEventArgs instance)
        {
            // These defaults stand when the field is absent: Add and None.
            instance.Operation = TaskDefinitionOperationType.Add;
            instance.ModifiedFields = TaskDefinitionFields.None;

            while (true)
            {
                int keyByte = stream.ReadByte();
                // End of stream is the normal end of an unframed message.
                if (keyByte == -1)
                    break;

                // Each key byte is the field number shifted left by 3, plus the wire type. 10 is
                // field 1 length-delimited, 16 is field 2 varint, and 24 is field 3 varint.
                switch (keyByte)
                {
                    case 10:
                        // The nested task carries its own length prefix and is merged into the
                        // existing Task.
                        TaskDefinition.DeserializeLengthDelimited(stream, ref instance.Task);
                        continue;

                    case 16:
                        // The varint is cast directly to the enum, so values with no named member
                        // are kept as they are.
                        instance.Operation = (TaskDefinitionOperationType) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.ModifiedFields = (TaskDefinitionFields) ProtocolParser.ReadUInt64(stream);
                        continue;
                }

                // Any other key is decoded in full, which may span several bytes, and then its
                // value is skipped. This lets newer writers add fields.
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
        /// Reads a varint length prefix, then stops exactly at that many bytes past the prefix.
        /// </summary>
        public static TaskDefinitionEventArgs DeserializeLengthDelimited(Stream stream,
            ref TaskDefinitionEventArgs instance)
        {
            instance.Operation = TaskDefinitionOperationType.Add;
            instance.ModifiedFields = TaskDefinitionFields.None;


            // The limit is an absolute position. For example, a prefix of 20 read ending at
            // position 5 gives a limit of 25. The stream must support Position.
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
                // Here the end of the stream before the limit is an error, unlike the unframed
                // reader.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        TaskDefinition.DeserializeLengthDelimited(stream, ref instance.Task);
                        continue;

                    case 16:
                        instance.Operation = (TaskDefinitionOperationType) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.ModifiedFields = (TaskDefinitionFields) ProtocolParser.ReadUInt64(stream);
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
        public static TaskDefinitionEventArgs DeserializeLength(Stream stream, int length,
            ref TaskDefinitionEventArgs instance)
        {
            instance.Operation = TaskDefinitionOperationType.Add;
            instance.ModifiedFields = TaskDefinitionFields.None;


            // For example, length 12 at position 40 stops at 52. A length of 0 reads nothing and
            // keeps the defaults.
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
                        TaskDefinition.DeserializeLengthDelimited(stream, ref instance.Task);
                        continue;

                    case 16:
                        instance.Operation = (TaskDefinitionOperationType) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.ModifiedFields = (TaskDefinitionFields) ProtocolParser.ReadUInt64(stream);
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
        /// Writes all three fields in field order. Operation and ModifiedFields are written even
        /// when they are zero.
        /// </summary>
        public static void Serialize(Stream stream, TaskDefinitionEventArgs instance)
        {
            stream.WriteByte(10);
            // The task is written to a pooled buffer first, because its byte length has to come
            // before its bytes.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                TaskDefinition.Serialize(ms, instance.Task);
                // The length is written as a uint32 varint, so a task longer than uint range
                // cannot be framed.
                uint length = (uint) ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                ms.WriteTo(stream);
            }


            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong) instance.Operation);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong) instance.ModifiedFields);
        }


        /// <summary>
        /// The output is unframed, so read it back with Deserialize, not
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(TaskDefinitionEventArgs instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
