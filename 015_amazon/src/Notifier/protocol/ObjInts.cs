/*
 * Reads and writes a list of 32-bit integers in the protocol buffers wire format, as repeated
 * field 1 with each value encoded as a varint. As with the float list, every public entry point
 * ends in one of three readers: one that runs to the end of the stream, one that first reads a
 * varint byte count, and one bounded by a length the caller passes in. The readers append decoded
 * values to any list already on the instance and create the list only when it is null. Serialize
 * writes one tag and one varint per element, in list order, through the same 64-bit varint path
 * for negative and positive values alike.
 */
using System.Collections.Generic;
using System.IO;

namespace Notifier.protocol
{
    // ReSharper disable once SuggestVarOrType_SimpleTypes
    // ReSharper disable DoNotCallOverridableMethodsInConstructor
    // ReSharper disable RedundantNameQualifier
    // ReSharper disable InconsistentNaming

    public class ObjInts
    {
        /// <summary>
        /// Decoded integers. Readers append rather than clear, and a null list is written as zero
        /// bytes.
        /// </summary>
        public List<int> val { get; set; }
        
        /// <summary>
        /// Consumes the stream to its end, so it fits only a stream that holds this message alone.
        /// </summary>
        public static ObjInts Deserialize(Stream stream)
        {
            var instance = new ObjInts();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint byte count first and then stops exactly at the end of that body.
        /// </summary>
        public static ObjInts DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjInts();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// length counts the body bytes from the current position. No prefix is expected.
        /// </summary>
        public static ObjInts DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjInts();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads the whole array as a single message.
        /// </summary>
        public static ObjInts Deserialize(byte[] buffer)
        {
            var instance = new ObjInts();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Decodes into the given instance, so earlier entries in val are kept ahead of the new
        /// ones.
        /// </summary>
        public static ObjInts Deserialize(byte[] buffer, ObjInts instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Unbounded reader; end of stream is its only normal exit.
        /// </summary>
        public static ObjInts Deserialize(Stream stream, ObjInts instance)
        {
            if(instance.val == null)
                instance.val = new List<int>();
            while(true)
            {
                // -1 from ReadByte marks end of stream and ends the message here.
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                // 8 is field 1 with wire type 0, (1 << 3) | 0, so a varint follows.
                if(keyByte == 8)
                {
                    // The varint is read as 64 bits and cast down to int, keeping the low 32 bits.
                    // For example, ten bytes encoding 0xFFFFFFFFFFFFFFFF come back as -1, matching
                    // how Serialize writes negatives.
                    instance.val.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                }
                // Any other tag may be a multi-byte key, so it is fully decoded before its value
                // is skipped.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field 0 cannot appear in valid protocol buffers data, so the read stops with an
                // error.
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }   
        
        public static ObjInts DeserializeLengthDelimited(Stream stream, ObjInts instance)
        {
            if(instance.val == null)
                instance.val = new List<int>();
            // limit is taken after the prefix has been consumed, so it marks the first byte past
            // this message's body.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // Running out of data before limit means the body was cut short.
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                if(keyByte == 8)
                {
                    instance.val.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Fires when the last varint or skipped value ended beyond limit.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }   
        
        public static ObjInts DeserializeLength(Stream stream, int length, ObjInts instance)
        {
            if(instance.val == null)
                instance.val = new List<int>();
            // The bound is supplied by the caller rather than read from the stream.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                if(keyByte == 8)
                {
                    instance.val.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Ensures the final value ended exactly on the caller's length and did not cross it.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }   
        
        /// <summary>
        /// Writes nothing for a null or empty list.
        /// </summary>
        public static void Serialize(Stream stream, ObjInts instance)
        {
            if(instance.val != null)
            {
                foreach(var valItem in instance.val)
                {
                    stream.WriteByte(8);
                    // Casting through ulong sign-extends negatives, so -1 is written as a ten-byte
                    // varint while 300 takes two bytes, 0xAC 0x02.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)valItem);
                }
            }
        }
        
        public static byte[] SerializeToBytes(ObjInts instance)
        {
            // Serializes into a pooled stream and returns its contents as a new array before the
            // stream is disposed.
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }    
    }
    
}
