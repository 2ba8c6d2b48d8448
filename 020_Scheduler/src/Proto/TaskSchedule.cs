/*
 * Describes a schedule as a value type: a nested Version message, a modification time, a trigger
 * type, an enabled flag and trigger data as a JSON string, all encoded as one protocol-buffer
 * message. Equality is written by hand, and the == and != operators and GetHashCode rely on it.
 * The Stream and byte-array overloads forward to three ref-based loops that differ only in how the
 * end of the message is found. The nested Version is read and written through Version's own
 * length-delimited methods, and Serialize buffers it first to learn its size.
 */
namespace Scheduler.Proto
{
    public struct TaskSchedule
    {
        /// <summary>
        /// Equality covers Version, Type, TriggerDataJson and ModifiedAt but not Enabled, so a
        /// schedule and a copy with Enabled flipped compare equal. The JSON is compared as text, so
        /// equivalent JSON with different formatting is unequal.
        /// </summary>
        public bool Equals(TaskSchedule other)
        {
            return Version.Equals(other.Version) && Type == other.Type && TriggerDataJson == other.TriggerDataJson && ModifiedAt.Equals(other.ModifiedAt);
        }
        public override bool Equals(object obj)
        {
            return obj is TaskSchedule other && Equals(other);
        }
        /// <summary>
        /// Hashes the same four members that Equals compares, with Type cast to int, so equal
        /// schedules get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return System.HashCode.Combine(Version, (int)Type, TriggerDataJson, ModifiedAt);
        }
        public static bool operator ==(TaskSchedule left, TaskSchedule right)
        {
            return left.Equals(right);
        }
        public static bool operator !=(TaskSchedule left, TaskSchedule right)
        {
            return !left.Equals(right);
        }
        /// <summary>
        /// Version is a field rather than a property because the decoders pass it by ref to
        /// Version.DeserializeLengthDelimited, and C# does not allow a property as a ref argument.
        /// </summary>
        public Scheduler.Proto.Version Version;
        public System.DateTime ModifiedAt { get; set; }
        public Scheduler.Proto.TriggerType Type { get; set; }
        /// <summary>
        /// Serialized and read back like the other members, but left out of Equals and GetHashCode.
        /// </summary>
        public bool Enabled { get; set; }
        public string TriggerDataJson { get; set; }
        public static global::Scheduler.Proto.TaskSchedule Deserialize(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.TaskSchedule();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskSchedule DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.TaskSchedule();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskSchedule DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new global::Scheduler.Proto.TaskSchedule();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskSchedule Deserialize(byte[] buffer)
        {
            var instance = new global::Scheduler.Proto.TaskSchedule();
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskSchedule Deserialize(byte[] buffer, ref global::Scheduler.Proto.TaskSchedule instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Only Type is reset before reading. Other members absent from the input keep the values
        /// already in the passed instance, and the loop runs until ReadByte returns -1.
        /// </summary>
        public static global::Scheduler.Proto.TaskSchedule Deserialize(global::System.IO.Stream stream, ref global::Scheduler.Proto.TaskSchedule instance)
        {
            // A message without field 3 decodes with Type Disabled rather than a leftover value.
            instance.Type = global::Scheduler.Proto.TriggerType.Disabled;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                        break;
                switch(keyByte)
                {
                        default:
                        {
                                // Unknown keys, and known field numbers with an unexpected wire
                                // type, are read in full. They are rejected when the field number
                                // is 0 and otherwise skipped by wire type.
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        // 10 is field 1, length-delimited: the Version bytes follow a length
                        // prefix and are decoded into instance.Version in place through ref, so
                        // fields missing there keep the earlier Version values.
                        case 10:
                        {
                                Scheduler.Proto.Version.DeserializeLengthDelimited(stream, ref instance.Version);
                            break;
                        }
                        // 16, 24 and 32 are fields 2, 3 and 4 as varints; 42 is field 5 as a
                        // length-delimited string.
                        case 16:
                        {
                                    instance.ModifiedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                        case 24:
                        {
                                    // The number is cast to TriggerType as is, so a value with no
                                    // named member is kept as that number.
                                    instance.Type = (Scheduler.Proto.TriggerType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        }
                        case 32:
                        {
                                    instance.Enabled = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            break;
                        }
                        case 42:
                        {
                                    instance.TriggerDataJson = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                }
            }
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskSchedule DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::Scheduler.Proto.TaskSchedule instance)
        {
            instance.Type = global::Scheduler.Proto.TriggerType.Disabled;
            // The prefix becomes an absolute end: a prefix of 40 read when Position is 2 stops the
            // loop at 42, and the nested Version read inside must finish within that span.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // End of stream before the declared end means the message was cut short, so this
                // throws.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                        default:
                        {
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        case 10:
                        {
                                Scheduler.Proto.Version.DeserializeLengthDelimited(stream, ref instance.Version);
                            break;
                        }
                        case 16:
                        {
                                    instance.ModifiedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                        case 24:
                        {
                                    instance.Type = (Scheduler.Proto.TriggerType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        }
                        case 32:
                        {
                                    instance.Enabled = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            break;
                        }
                        case 42:
                        {
                                    instance.TriggerDataJson = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                }
            }
            // Position beyond limit means a field, such as the nested Version, ran past the
            // declared length.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskSchedule DeserializeLength(global::System.IO.Stream stream, int length, ref global::Scheduler.Proto.TaskSchedule instance)
        {
            // Same Disabled default. limit is Position plus the caller's length, so a length of 0
            // returns at once, and a negative length fails the final check.
            instance.Type = global::Scheduler.Proto.TriggerType.Disabled;            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                        default:
                        {
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        case 10:
                        {
                                Scheduler.Proto.Version.DeserializeLengthDelimited(stream, ref instance.Version);
                            break;
                        }
                        case 16:
                        {
                                    instance.ModifiedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                        case 24:
                        {
                                    instance.Type = (Scheduler.Proto.TriggerType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        }
                        case 32:
                        {
                                    instance.Enabled = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            break;
                        }
                        case 42:
                        {
                                    instance.TriggerDataJson = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                }
            }
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Every member except TriggerDataJson is always written, even at its default.
        /// TriggerDataJson is left out when null, so null decodes back as null.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, global::Scheduler.Proto.TaskSchedule instance)
        {
            stream.WriteByte(10);
            // Version goes to a scratch stream first because its byte count must be written before
            // its bytes: key 10, the length varint, then the buffered content.
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
            Scheduler.Proto.Version.Serialize(ms, instance.Version);
            uint length = (uint)ms.Length;            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
            ms.WriteTo(stream);
            }
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
            stream.WriteByte(32);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.Enabled);
            if(instance.TriggerDataJson != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.TriggerDataJson);
            }
        }
        
        /// <summary>
        /// Returns an array copied by ToArray, which stays valid after the scratch stream is
        /// disposed.
        /// </summary>
        public static byte[] SerializeToBytes(global::Scheduler.Proto.TaskSchedule instance)
        {
            using var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
            Serialize(ms, instance);
            return ms.ToArray();
        }
        
    }
}
