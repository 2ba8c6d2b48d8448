/*
 * Holds a task header as a value type and converts it to and from a five-field protocol-buffer
 * message: type, owner device id, owner email, creation time and a class type name. Decoding works
 * through a ref parameter, so the three stream loops fill the caller's copy in place. The loops
 * read to end of stream, to the end of a varint length prefix, or to the end of a byte count the
 * caller gives. The convenience overloads only create a default value or wrap a byte array before
 * forwarding. Serialize writes the same key bytes the loops switch on.
 */
namespace Scheduler.Proto
{
    public struct TaskHeader
    {
        /// <summary>
        /// Two headers match when creation time, owner device, owner email and type are equal;
        /// TaskClassTypeName is not compared, so headers that differ only in it still match. String
        /// == compares text by value, and DateTime == compares ticks without regard to Kind.
        /// </summary>
        public bool IsSameAs(TaskHeader second)
        {
            return CreatedAt == second.CreatedAt && OwnerDeviceUuid == second.OwnerDeviceUuid && OwnerEmail == second.OwnerEmail && Type == second.Type;
        }
        public Scheduler.Proto.TaskType Type { get; set; }
        public string OwnerDeviceUuid { get; set; }
        public string OwnerEmail { get; set; }
        public System.DateTime CreatedAt { get; set; }
        public string TaskClassTypeName { get; set; }
        /// <summary>
        /// Because TaskHeader is a struct, the caller receives a copy of the value the ref overload
        /// filled.
        /// </summary>
        public static global::Scheduler.Proto.TaskHeader Deserialize(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.TaskHeader();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskHeader DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.TaskHeader();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskHeader DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new global::Scheduler.Proto.TaskHeader();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskHeader Deserialize(byte[] buffer)
        {
            var instance = new global::Scheduler.Proto.TaskHeader();
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// The caller's variable is filled through ref, and a copy of the same value is also
        /// returned.
        /// </summary>
        public static global::Scheduler.Proto.TaskHeader Deserialize(byte[] buffer, ref global::Scheduler.Proto.TaskHeader instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Fields absent from the input keep what the passed instance already held, except Type,
        /// which is reset first. The loop runs to end of stream, so trailing bytes are read as more
        /// header fields.
        /// </summary>
        public static global::Scheduler.Proto.TaskHeader Deserialize(global::System.IO.Stream stream, ref global::Scheduler.Proto.TaskHeader instance)
        {
            // Type is set to Export before reading, so a message without field 1 decodes with Type
            // Export rather than a leftover value.
            instance.Type = global::Scheduler.Proto.TaskType.Export;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                        break;
                switch(keyByte)
                {
                        default:
                        {
                                // Key bytes outside the five known ones fall here, including known
                                // field numbers sent with another wire type. The whole key is
                                // read, field 0 is rejected, and the value is skipped by its wire
                                // type.
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        // Key bytes are (field << 3) | wire type. 8 is field 1 as a varint; 18, 26
                        // and 42 are fields 2, 3 and 5 as length-delimited strings; 32 is field 4
                        // as a varint.
                        case 8:
                        {
                                    // The number is cast to TaskType as is, so a value with no
                                    // named member is kept as that number.
                                    instance.Type = (Scheduler.Proto.TaskType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        }
                        case 18:
                        {
                                    instance.OwnerDeviceUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 26:
                        {
                                    instance.OwnerEmail = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 32:
                        {
                                    // Read with ReadDateTimeUtc, the counterpart of the
                                    // WriteDateTimeUtc call in Serialize.
                                    instance.CreatedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                        case 42:
                        {
                                    instance.TaskClassTypeName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                }
            }
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskHeader DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::Scheduler.Proto.TaskHeader instance)
        {
            instance.Type = global::Scheduler.Proto.TaskType.Export;
            // Turns the length prefix into an absolute end position; with a prefix of 30 and
            // Position 4 after the prefix, reading stops at 34.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // Inside a declared length, end of stream means the data was cut short, so this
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
                        case 8:
                        {
                                    instance.Type = (Scheduler.Proto.TaskType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        }
                        case 18:
                        {
                                    instance.OwnerDeviceUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 26:
                        {
                                    instance.OwnerEmail = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 32:
                        {
                                    instance.CreatedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                        case 42:
                        {
                                    instance.TaskClassTypeName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                }
            }
            // Position past limit means the last field overran the declared length, so the read is
            // rejected.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskHeader DeserializeLength(global::System.IO.Stream stream, int length, ref global::Scheduler.Proto.TaskHeader instance)
        {
            // Type gets the same Export default. limit is Position plus the caller's length, so a
            // length of 0 returns the default-filled header, and a negative length makes the final
            // check throw.
            instance.Type = global::Scheduler.Proto.TaskType.Export;            long limit = stream.Position + length;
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
                        case 8:
                        {
                                    instance.Type = (Scheduler.Proto.TaskType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        }
                        case 18:
                        {
                                    instance.OwnerDeviceUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 26:
                        {
                                    instance.OwnerEmail = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 32:
                        {
                                    instance.CreatedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                        case 42:
                        {
                                    instance.TaskClassTypeName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                }
            }
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Type and CreatedAt have no null state and are always written, even at their defaults.
        /// Each string is written only when non-null, so a null string decodes back as null.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, global::Scheduler.Proto.TaskHeader instance)
        {
            stream.WriteByte(8);
            // The enum is widened to ulong for the varint writer and cast back when key 8 is read.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
            if(instance.OwnerDeviceUuid != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.OwnerDeviceUuid);
            }
            if(instance.OwnerEmail != null)
            {
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.OwnerEmail);
            }
            stream.WriteByte(32);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDateTimeUtc(stream, instance.CreatedAt);
            if(instance.TaskClassTypeName != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.TaskClassTypeName);
            }
        }
        
        /// <summary>
        /// Copies the serialized bytes out of the scratch stream before the using declaration
        /// disposes it.
        /// </summary>
        public static byte[] SerializeToBytes(global::Scheduler.Proto.TaskHeader instance)
        {
            using var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
            Serialize(ms, instance);
            return ms.ToArray();
        }
        
    }
}
