/*
 * Reads and writes protocol-buffer wire data for two task storage records: a struct with six
 * length-delimited sub-message fields, and a class holding a string-keyed map of task properties.
 * Each type has several Deserialize entry points that all lead to a loop that reads one key byte
 * at a time, decodes known tags (field number shifted left three bits, plus wire type 2) and skips
 * unknown fields through ProtocolParser. Whole-stream readers stop at end of stream, while
 * length-bounded readers compute an absolute end position and require the stream to land exactly
 * on it. Serialization writes each sub-message into a pooled memory stream first, so its byte
 * length can be written as a varint prefix before the body is copied out. Map entries travel as
 * nested key/value messages handled by a private helper class, and two attribute classes each
 * carry only a string.
 */
using System.ComponentModel;
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel.DataAnnotations;
using vim;

namespace Scheduler.Proto
{
    /// <summary>
    /// Attribute for comparable
    /// </summary>
    public class ComparableAttribute : Attribute
    {
        public string Type { get; }
        /// <summary>
        /// Stores the given string as-is with no validation, so null or empty values are kept.
        /// </summary>
        public ComparableAttribute(string compareType) => Type = compareType;
    }

    // Attribute for no comparable
    public class NotComparableAttribute : Attribute
    {
        public string Type { get; }
        /// <summary>
        /// Same shape as ComparableAttribute: it only records the given string in Type.
        /// </summary>
        public NotComparableAttribute(string compareType) => Type = compareType;
    }

    /// <summary>
    /// Because this is a struct, the deserializers fill it through ref parameters so nested readers
    /// write straight into the caller's storage; a plain assignment copies the struct's fields.
    /// </summary>
    public struct TaskDefinitionDbBody
    {
        /// <summary>
        /// Fields are numbered 1 to 6 in declaration order, and each tag byte is field &lt;&lt; 3 |
        /// 2: Header 1 gives 10, Alias 4 gives 34, UsersNotify 6 gives 50.
        /// </summary>
        public TaskHeader Header;
        public vim.ProjectReferenceV2 Project;
        public StringWithTimestamp DisplayName;
        public StringWithTimestamp Alias;
        public TaskCustomActions CustomActions;
        public TaskUsersNotify UsersNotify;

        /// <summary>
        /// Creates a default instance and reads the whole stream into it until end of stream.
        /// </summary>
        public static TaskDefinitionDbBody Deserialize(Stream stream)
        {
            TaskDefinitionDbBody instance = new TaskDefinitionDbBody();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint length prefix before the message body, as an enclosing message writes
        /// it.
        /// </summary>
        public static TaskDefinitionDbBody DeserializeLengthDelimited(Stream stream)
        {
            TaskDefinitionDbBody instance = new TaskDefinitionDbBody();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position; the caller has already consumed
        /// any length prefix.
        /// </summary>
        public static TaskDefinitionDbBody DeserializeLength(Stream stream, int length)
        {
            TaskDefinitionDbBody instance = new TaskDefinitionDbBody();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the entire array must hold
        /// one message.
        /// </summary>
        public static TaskDefinitionDbBody Deserialize(byte[] buffer)
        {
            TaskDefinitionDbBody instance = new TaskDefinitionDbBody();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Decodes the buffer into an existing instance. Fields not present in the buffer keep
        /// their prior values, and the returned value is a copy of the struct after decoding.
        /// </summary>
        public static TaskDefinitionDbBody Deserialize(byte[] buffer, ref TaskDefinitionDbBody instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader that loops until ReadByte returns -1, so the message must run to the
        /// end of the stream; any bytes after it would be read as more fields.
        /// </summary>
        public static TaskDefinitionDbBody Deserialize(Stream stream, ref TaskDefinitionDbBody instance)
        {
            while (true)
            {
                // A known key fits in one byte because field numbers 1 to 6 with wire type 2
                // encode below 128.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Each known tag decodes its sub-message into the matching field through ref; a
                // tag that appears twice decodes again into the same field.
                switch (keyByte)
                {
                    case 10:
                        TaskHeader.DeserializeLengthDelimited(stream, ref instance.Header);
                        continue;
                    case 18:
                        vim.ProjectReferenceV2.DeserializeLengthDelimited(stream, ref instance.Project);
                        continue;
                    case 26:
                        StringWithTimestamp.DeserializeLengthDelimited(stream, ref instance.DisplayName);
                        continue;
                    case 34:
                        StringWithTimestamp.DeserializeLengthDelimited(stream, ref instance.Alias);
                        continue;
                    case 42:
                        TaskCustomActions.DeserializeLengthDelimited(stream, ref instance.CustomActions);
                        continue;
                    case 50:
                        TaskUsersNotify.DeserializeLengthDelimited(stream, ref instance.UsersNotify);
                        continue;

                    default:
                        // For an unknown key, ReadKey completes the varint key from this first
                        // byte and the stream, and SkipKey then discards the value by its wire
                        // type, so unrecognised fields are passed over.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is never valid in protobuf, so it signals corrupt or
                        // misaligned data rather than an unknown field.
                        if (key.Field == 0)
                            throw new IOException(
                                "Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static TaskDefinitionDbBody DeserializeLengthDelimited(Stream stream, ref TaskDefinitionDbBody instance)
        {
            // Reads the varint length and hands off to DeserializeLength. For example, a prefix
            // byte 0x05 gives length 5, so the body ends five bytes after the prefix.
            long length = (long)ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, ref instance);
        }

        public static TaskDefinitionDbBody DeserializeLength(Stream stream, int length,
            ref TaskDefinitionDbBody instance)
        {
            // Absolute end position, which needs a stream that reports Position. For example,
            // Position 12 and length 30 give a limit of 42.
            long limit = stream.Position + length;

            while (true)
            {
                // The loop stops only when it lands exactly on the limit. Overshooting means a
                // nested field consumed more bytes than the enclosing length allowed, and that is
                // reported as an error.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Inside a bounded message, running out of data before the limit is an error,
                // unlike in the unbounded reader.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        TaskHeader.DeserializeLengthDelimited(stream, ref instance.Header);
                        continue;
                    case 18:
                        vim.ProjectReferenceV2.DeserializeLengthDelimited(stream, ref instance.Project);
                        continue;
                    case 26:
                        StringWithTimestamp.DeserializeLengthDelimited(stream, ref instance.DisplayName);
                        continue;
                    case 34:
                        StringWithTimestamp.DeserializeLengthDelimited(stream, ref instance.Alias);
                        continue;
                    case 42:
                        TaskCustomActions.DeserializeLengthDelimited(stream, ref instance.CustomActions);
                        continue;
                    case 50:
                        TaskUsersNotify.DeserializeLengthDelimited(stream, ref instance.UsersNotify);
                        continue;

                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException(
                                "Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes all six fields in field order on every call, each as a tag byte, a varint byte
        /// length and then the body. Nothing is skipped for default values, so the output contains
        /// six tags.
        /// </summary>
        public static void Serialize(Stream stream, TaskDefinitionDbBody instance)
        {
            stream.WriteByte((byte)(10));
            // The sub-message is serialized into a pooled buffer first because its length must
            // come before it on the wire and is unknown until it is written; using disposes the
            // buffer after its bytes are copied out.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                TaskHeader.Serialize(ms, instance.Header);
                // For example, a header body of 7 bytes writes tag 10, the varint 0x07, and then
                // the 7 bytes.
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }

            stream.WriteByte((byte)(18));
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                ProjectReferenceV2.Serialize(ms, instance.Project);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }

            stream.WriteByte(26);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                StringWithTimestamp.Serialize(ms, instance.DisplayName);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }

            stream.WriteByte(34);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                StringWithTimestamp.Serialize(ms, instance.Alias);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }

            stream.WriteByte(42);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                TaskCustomActions.Serialize(ms, instance.CustomActions);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }

            stream.WriteByte(50);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                TaskUsersNotify.Serialize(ms, instance.UsersNotify);
                uint num = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, num);
                ms.WriteTo(stream);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and copies the bytes out with ToArray before the stream
        /// is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(TaskDefinitionDbBody instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Additional field in the task. the added keys must still be non-conflicting task property keys. 
    /// </summary>
    public class TaskAdditionalPropertiesDb
    {
        /// <summary>
        /// Starts as null. Each core reader replaces null with an empty dictionary before reading,
        /// and Serialize writes nothing when it is null or empty, so a null map reads back as an
        /// empty one.
        /// </summary>
        public Dictionary<string, TaskProperty> AdditionalProperties { get; set; } = null;

        public static TaskAdditionalPropertiesDb Deserialize(Stream stream)
        {
            TaskAdditionalPropertiesDb instance = new TaskAdditionalPropertiesDb();
            Deserialize(stream, instance);
            return instance;
        }

        public static TaskAdditionalPropertiesDb DeserializeLengthDelimited(Stream stream)
        {
            TaskAdditionalPropertiesDb instance = new TaskAdditionalPropertiesDb();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static TaskAdditionalPropertiesDb DeserializeLength(Stream stream, int length)
        {
            TaskAdditionalPropertiesDb instance = new TaskAdditionalPropertiesDb();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static TaskAdditionalPropertiesDb Deserialize(byte[] buffer)
        {
            TaskAdditionalPropertiesDb instance = new TaskAdditionalPropertiesDb();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static TaskAdditionalPropertiesDb Deserialize(byte[] buffer, TaskAdditionalPropertiesDb instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader in which each tag 10 holds one map entry as a nested length-prefixed
        /// key/value message that is added to the dictionary. Existing entries are kept, so reading
        /// into a populated instance merges the two sets of entries.
        /// </summary>
        public static TaskAdditionalPropertiesDb Deserialize(Stream stream, TaskAdditionalPropertiesDb instance)
        {
            if (instance.AdditionalProperties == null)
            {
                instance.AdditionalProperties = new Dictionary<string, TaskProperty>();
            }
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        {
                            kvp_1_string_TaskProperty p2 = kvp_1_string_TaskProperty.DeserializeLengthDelimited(stream);
                            // Add throws ArgumentException when a key repeats, whether within the
                            // data or against an existing entry. An entry whose key field was
                            // absent leaves Key null, which Add rejects with
                            // ArgumentNullException.
                            instance.AdditionalProperties.Add(p2.Key, p2.Value);
                            continue;
                        }
                    default:
                        {
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            // This break leaves only the switch, so the while loop goes on to the
                            // next key.
                            break;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Reads the prefix and runs its own bounded loop instead of calling DeserializeLength; the
        /// rules are the same as in that method.
        /// </summary>
        public static TaskAdditionalPropertiesDb DeserializeLengthDelimited(Stream stream, TaskAdditionalPropertiesDb instance)
        {
            if (instance.AdditionalProperties == null)
            {
                instance.AdditionalProperties = new Dictionary<string, TaskProperty>();
            }

            long length = (long)ProtocolParser.ReadUInt32(stream);
            // The length becomes an absolute end position. For example, prefix 20 read when
            // Position reaches 8 gives an end of 28.
            length += stream.Position;
            while (true)
            {
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        {
                            kvp_1_string_TaskProperty p2 = kvp_1_string_TaskProperty.DeserializeLengthDelimited(stream);
                            instance.AdditionalProperties.Add(p2.Key, p2.Value);
                            continue;
                        }
                    default:
                        {
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            break;
                        }
                }
            }

            return instance;
        }

        public static TaskAdditionalPropertiesDb DeserializeLength(Stream stream, int length, TaskAdditionalPropertiesDb instance)
        {
            if (instance.AdditionalProperties == null)
            {
                instance.AdditionalProperties = new Dictionary<string, TaskProperty>();
            }

            // Same bounded loop as DeserializeLengthDelimited, but with the length supplied by the
            // caller.
            var limit = stream.Position + length;

            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        {
                            kvp_1_string_TaskProperty p2 = kvp_1_string_TaskProperty.DeserializeLengthDelimited(stream);
                            instance.AdditionalProperties.Add(p2.Key, p2.Value);
                            continue;
                        }
                    default:
                        {
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            break;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Emits one tag-10 entry per dictionary pair, in enumeration order. A null or empty
        /// dictionary produces zero bytes, which read back as an empty dictionary.
        /// </summary>
        public static void Serialize(Stream stream, TaskAdditionalPropertiesDb instance)
        {
            if (instance.AdditionalProperties != null)
            {
                foreach (var kvp in instance.AdditionalProperties)
                {
                    stream.WriteByte((byte)(10));
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        // Each pair is encoded as its own nested message so that its length can
                        // prefix it.
                        kvp_1_string_TaskProperty.Serialize(ms, kvp);
                        uint num = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, num);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(TaskAdditionalPropertiesDb instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Wire form of one map entry: field 1 is the string key and field 2 is the TaskProperty
        /// value. Reading builds an instance of this class, while writing takes a KeyValuePair
        /// directly.
        /// </summary>
        private class kvp_1_string_TaskProperty
        {
            public string Key { get; set; }

            public TaskProperty Value;

            internal static kvp_1_string_TaskProperty Deserialize(Stream stream)
            {
                kvp_1_string_TaskProperty instance = new kvp_1_string_TaskProperty();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Entry point for the outer reader. It calls the private bounded overload, which reads
            /// the varint length first.
            /// </summary>
            internal static kvp_1_string_TaskProperty DeserializeLengthDelimited(Stream stream)
            {
                kvp_1_string_TaskProperty instance = new kvp_1_string_TaskProperty();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            internal static kvp_1_string_TaskProperty DeserializeLength(Stream stream, int length)
            {
                kvp_1_string_TaskProperty instance = new kvp_1_string_TaskProperty();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            internal static kvp_1_string_TaskProperty Deserialize(byte[] buffer)
            {
                kvp_1_string_TaskProperty instance = new kvp_1_string_TaskProperty();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            internal static kvp_1_string_TaskProperty Deserialize(byte[] buffer, kvp_1_string_TaskProperty instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Unbounded reader. A repeated key tag overwrites Key, so the last occurrence wins.
            /// </summary>
            private static kvp_1_string_TaskProperty Deserialize(Stream stream, kvp_1_string_TaskProperty instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        case 10:
                            // The string arrives as a varint byte length followed by its bytes.
                            instance.Key = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            // Value is decoded in place through ref; if field 2 never appears,
                            // Value keeps its default.
                            TaskProperty.DeserializeLengthDelimited(stream, ref instance.Value);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            private static kvp_1_string_TaskProperty DeserializeLengthDelimited(Stream stream,
                kvp_1_string_TaskProperty instance)
            {
                // Converts the length prefix to an absolute end position, as the outer class does.
                long length = (long)ProtocolParser.ReadUInt32(stream);
                length += stream.Position;
                while (true)
                {
                    if (stream.Position >= length)
                    {
                        if (stream.Position == length)
                            break;
                        else
                            throw new InvalidOperationException("Read past max limit");
                    }

                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            instance.Key = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            TaskProperty.DeserializeLengthDelimited(stream, ref instance.Value);
                            continue;

                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            private static kvp_1_string_TaskProperty DeserializeLength(Stream stream, int length,
                kvp_1_string_TaskProperty instance)
            {
                // Bounded by a caller-supplied length; the same exact-landing rule applies as in
                // the other bounded readers.
                var limit = stream.Position + length;

                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new InvalidOperationException("Read past max limit");
                    }

                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            instance.Key = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            TaskProperty.DeserializeLengthDelimited(stream, ref instance.Value);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new IOException(
                                    "Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Takes the dictionary's KeyValuePair rather than this class, so the outer Serialize
            /// can pass each enumerated pair unchanged. A null key throws before anything is
            /// written to the given stream.
            /// </summary>
            internal static void Serialize(Stream stream, KeyValuePair<string, TaskProperty> instance)
            {
                if (instance.Key == null)
                    throw new ArgumentNullException("Key", "Required by proto specification.");
                stream.WriteByte((byte)(10));
                ProtocolParser.WriteString(stream, instance.Key);

                // Value is always written, even when it holds its default, as tag 18 followed by
                // the varint length of its nested bytes.
                stream.WriteByte((byte)(18));
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    TaskProperty.Serialize(ms, instance.Value);
                    uint num = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, num);
                    ms.WriteTo(stream);
                }
            }

            /// <summary>
            /// Copies the encoded pair out of a pooled stream as a byte array. Being private, it
            /// can only be called inside this class.
            /// </summary>
            private static byte[] SerializeToBytes(KeyValuePair<string, TaskProperty> instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
    }
}
