/*
 * Carries a JSON string and a modification time as a value type, and converts them to and from a
 * two-field protocol-buffer message. The default-instance and byte-array overloads forward to
 * three ref-based loops. These read until end of stream, until the length given by a varint prefix
 * is used up, or until a length the caller gives is used up. Serialize writes field 1 only for a
 * non-null Json and always writes field 2, the form the loops expect.
 */
namespace Scheduler.Proto
{
    public struct TaskScheduleSkipCondition
    {
        public string Json { get; set; }
        public System.DateTime ModifiedAt { get; set; }
        public static global::Scheduler.Proto.TaskScheduleSkipCondition Deserialize(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.TaskScheduleSkipCondition();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskScheduleSkipCondition DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.TaskScheduleSkipCondition();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskScheduleSkipCondition DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new global::Scheduler.Proto.TaskScheduleSkipCondition();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskScheduleSkipCondition Deserialize(byte[] buffer)
        {
            var instance = new global::Scheduler.Proto.TaskScheduleSkipCondition();
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskScheduleSkipCondition Deserialize(byte[] buffer, ref global::Scheduler.Proto.TaskScheduleSkipCondition instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Nothing is reset before reading, so a member missing from the input keeps the caller's
        /// earlier value; decoding onto a default instance leaves Json null and ModifiedAt at
        /// default when they are absent.
        /// </summary>
        public static global::Scheduler.Proto.TaskScheduleSkipCondition Deserialize(global::System.IO.Stream stream, ref global::Scheduler.Proto.TaskScheduleSkipCondition instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                // Reaching end of stream ends the message normally, so this overload consumes
                // everything left in the stream.
                if(keyByte == -1)
                        break;
                switch(keyByte)
                {
                        default:
                        {
                                // Any other key byte is an unknown field: the whole varint key is
                                // read, field number 0 is rejected, and SkipKey moves past the
                                // value by its wire type.
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        // 10 is field 1, length-delimited, holding the Json string; 16 is field 2
                        // as a varint, read back by ReadDateTimeUtc.
                        case 10:
                        {
                                    instance.Json = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 16:
                        {
                                    instance.ModifiedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                }
            }
            return instance;
        }
        
        public static global::Scheduler.Proto.TaskScheduleSkipCondition DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::Scheduler.Proto.TaskScheduleSkipCondition instance)
        {
            // The prefix is read as unsigned and widened to long before Position is added, so a
            // prefix of 10 read when Position is 1 puts the end at 11.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // A stream that ends before limit is cut-short input, so this throws.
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
                                    instance.Json = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 16:
                        {
                                    instance.ModifiedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                }
            }
            // Position past limit means the last value overran the declared length.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Uses the caller's length instead of a prefix: limit is Position plus length. A length of
        /// 0 returns the instance unchanged, and a negative length leaves limit behind Position,
        /// which the final check rejects.
        /// </summary>
        public static global::Scheduler.Proto.TaskScheduleSkipCondition DeserializeLength(global::System.IO.Stream stream, int length, ref global::Scheduler.Proto.TaskScheduleSkipCondition instance)
        {            long limit = stream.Position + length;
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
                                    instance.Json = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        }
                        case 16:
                        {
                                    instance.ModifiedAt = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDateTimeUtc(stream);
                            break;
                        }
                }
            }
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Json is written only when non-null, so a null Json stays null after a round trip;
        /// ModifiedAt has no null state and is always written.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, global::Scheduler.Proto.TaskScheduleSkipCondition instance)
        {
            if(instance.Json != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Json);
            }
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDateTimeUtc(stream, instance.ModifiedAt);
        }
        
        /// <summary>
        /// Serializes into a stream from the parser's RecyclableMemoryStreamManager and returns a
        /// copy made by ToArray, so the array stays valid after the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(global::Scheduler.Proto.TaskScheduleSkipCondition instance)
        {
            using var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
            Serialize(ms, instance);
            return ms.ToArray();
        }
        
    }
}
