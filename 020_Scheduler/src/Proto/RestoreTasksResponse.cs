/*
 * Reads and writes a protocol-buffer message with one repeated field: a list of RestoreResult
 * entries under field 1. Three decoding loops differ only in where the message ends: at end of
 * stream, after a varint length prefix read from the stream, or after a byte count the caller
 * gives. The other Deserialize overloads create an instance, or wrap a byte array in a
 * MemoryStream, and forward to those loops. Each entry is decoded by
 * RestoreResult.DeserializeLengthDelimited, and Serialize writes each entry with key byte 10 and a
 * length prefix, so reading and writing match field for field.
 */
namespace Scheduler.Proto
{
    /// <summary>
    /// Decoding into an existing instance appends to its Result list rather than replacing it, so
    /// reusing an instance collects the entries of every message read into it.
    /// </summary>
    public class RestoreTasksResponse
    {
        public System.Collections.Generic.List<Scheduler.Proto.RestoreResult> Result { get; set; }
        public static global::Scheduler.Proto.RestoreTasksResponse Deserialize(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.RestoreTasksResponse();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.RestoreTasksResponse DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new global::Scheduler.Proto.RestoreTasksResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.RestoreTasksResponse DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new global::Scheduler.Proto.RestoreTasksResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.RestoreTasksResponse Deserialize(byte[] buffer)
        {
            var instance = new global::Scheduler.Proto.RestoreTasksResponse();
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        public static global::Scheduler.Proto.RestoreTasksResponse Deserialize(byte[] buffer, global::Scheduler.Proto.RestoreTasksResponse instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads key bytes until ReadByte returns -1, so it consumes the rest of the stream; an
        /// empty stream yields an instance whose Result is an empty list.
        /// </summary>
        public static global::Scheduler.Proto.RestoreTasksResponse Deserialize(global::System.IO.Stream stream, global::Scheduler.Proto.RestoreTasksResponse instance)
        {
            // A null list becomes empty here, so Result is non-null after any decode, and a null
            // list that was serialized comes back as an empty one.
            if(instance.Result == null)
                instance.Result = new System.Collections.Generic.List<Scheduler.Proto.RestoreResult>();
            while (true)
            {
                var key = stream.ReadByte();
                if(key == -1)
                        break;
                switch(key)
                {
                        default:
                        {
                                // Any key byte other than 10 is an unknown field: ReadKey finishes
                                // the varint key, since field numbers above 15 need more than one
                                // byte. Field number 0 is rejected, and SkipKey jumps over the
                                // value by its wire type.
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        // 10 is (1 << 3) | 2, field 1 with the length-delimited wire type; each
                        // occurrence adds one entry, in stream order.
                        case 10: {
                            var value = Scheduler.Proto.RestoreResult.DeserializeLengthDelimited(stream);
                            instance.Result.Add(value);
                            break;
                        }
                }
            }
            return instance;
        }
        
        public static global::Scheduler.Proto.RestoreTasksResponse DeserializeLengthDelimited(global::System.IO.Stream stream, global::Scheduler.Proto.RestoreTasksResponse instance)
        {
            if(instance.Result == null)
                instance.Result = new System.Collections.Generic.List<Scheduler.Proto.RestoreResult>();
            // The prefix is read as an unsigned varint into a long, so adding Position cannot
            // overflow; a prefix of 20 read when Position has reached 5 gives a limit of 25.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                // Running out of bytes before limit means truncated input and throws, unlike the
                // unbounded overload, where -1 simply ends the message.
                var key = stream.ReadByte();
                if (key == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(key)
                {
                        default:
                        {
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        case 10:
                        {
                            var value = Scheduler.Proto.RestoreResult.DeserializeLengthDelimited(stream);
                            instance.Result.Add(value);
                            break;
                        }
                }
            }
            // A value that runs across the limit leaves Position past it, and that is reported
            // instead of accepting bytes that belong to whatever follows.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static global::Scheduler.Proto.RestoreTasksResponse DeserializeLength(global::System.IO.Stream stream, int length, global::Scheduler.Proto.RestoreTasksResponse instance)
        {
            // limit is Position plus the caller's length. A length of 0 returns at once with an
            // empty list. A negative length puts limit behind Position, so the loop is skipped and
            // the final check throws.
            if(instance.Result == null)
                instance.Result = new System.Collections.Generic.List<Scheduler.Proto.RestoreResult>();            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                var key = stream.ReadByte();
                if (key == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(key)
                {
                        default:
                        {
                                var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                                if(keyStruct.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                                break;
                        }
                        case 10:
                        {
                            var value = Scheduler.Proto.RestoreResult.DeserializeLengthDelimited(stream);
                            instance.Result.Add(value);
                            break;
                        }
                }
            }
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// A null or empty list writes nothing, so the output can be zero bytes long.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, global::Scheduler.Proto.RestoreTasksResponse instance)
        {
            if(instance.Result != null)
            {
                foreach(var element in instance.Result)
                {
                    stream.WriteByte(10);
                    // Each element goes to a scratch stream first because its byte length must
                    // come before its bytes; an element that serializes to 7 bytes comes out as
                    // 10, 7, then those 7 bytes.
                    using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                    Scheduler.Proto.RestoreResult.Serialize(ms, element);
                    uint length = (uint)ms.Length;                    
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                    }
                }
            }
        }
        
        /// <summary>
        /// Serializes into a stream from the parser's RecyclableMemoryStreamManager and copies the
        /// bytes out with ToArray, so the array stays valid after the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(global::Scheduler.Proto.RestoreTasksResponse instance)
        {
            using var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
            Serialize(ms, instance);
            return ms.ToArray();
        }
        
    }
}
