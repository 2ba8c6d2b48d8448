/*
 * Reads and writes a list of floats in the protocol buffers wire format, as repeated field 1 with
 * each value stored as a fixed 32-bit item. The static entry points all lead into three readers
 * that differ only in where they stop: at the end of the stream, at a varint length prefix read
 * first, or at a length the caller passes in. Each reader fills the instance it is given, creating
 * the list if it is missing and appending to it otherwise. Serialize writes the values back in
 * list order, one tag per value.
 */
using System.Collections.Generic;
using System.IO;

namespace Notifier.protocol
{
    
    public class ObjFloats
    {
        /// <summary>
        /// Holds the decoded values. A null list is written as nothing, and the readers append to
        /// an existing list rather than replace it.
        /// </summary>
        public List<float> val { get; set; }
        
        /// <summary>
        /// Reads until the stream ends, so the stream must hold only this message; a copy embedded
        /// in a larger message has to go through the length-delimited reader.
        /// </summary>
        public static ObjFloats Deserialize(Stream stream)
        {
            var instance = new ObjFloats();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the message body, which is how a nested message is
        /// laid out.
        /// </summary>
        public static ObjFloats DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjFloats();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// length is the exact byte count of the body, starting at the current stream position.
        /// </summary>
        public static ObjFloats DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjFloats();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Wraps the buffer in a MemoryStream so the whole array is read as one message.
        /// </summary>
        public static ObjFloats Deserialize(byte[] buffer)
        {
            var instance = new ObjFloats();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges into an existing instance, so values already in val stay and the decoded ones
        /// follow them.
        /// </summary>
        public static ObjFloats Deserialize(byte[] buffer, ObjFloats instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Unbounded reader: it loops tag by tag until the stream runs out.
        /// </summary>
        public static ObjFloats Deserialize(Stream stream, ObjFloats instance)
        {
            if(instance.val == null)
                instance.val = new List<float>();
            while(true)
            {
                // ReadByte returns -1 only at end of stream, which is the normal way out of this
                // loop, not an error.
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                // 13 is field 1 with wire type 5, (1 << 3) | 5, so four bytes of float follow. A
                // packed list of field 1 would arrive under tag 10 and go down the skip path below
                // instead.
                if(keyByte == 13)
                {
                    instance.val.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream));
                    continue;
                }
                // Other tags are decoded in full, because a key can span more than one byte, and
                // then their values are skipped so that unknown fields do not stop the read.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field number 0 is never valid in protocol buffers, so seeing it means the reader
                // has lost its place in the bytes.
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }   
        
        public static ObjFloats DeserializeLengthDelimited(Stream stream, ObjFloats instance)
        {
            if(instance.val == null)
                instance.val = new List<float>();
            // The prefix is read before Position is taken, so limit points just past the body. For
            // example, a prefix of 10 that ends at position 3 gives a limit of 13. The stream must
            // report Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // Inside a bounded body, running out of bytes before limit is an error, unlike in
                // the unbounded reader.
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                if(keyByte == 13)
                {
                    instance.val.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream));
                    continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // A value whose bytes run past limit leaves Position beyond it. That case is caught
            // here rather than accepted.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }   
        
        public static ObjFloats DeserializeLength(Stream stream, int length, ObjFloats instance)
        {
            if(instance.val == null)
                instance.val = new List<float>();
            // The caller supplies the length here, so no prefix is read. A length of 0 reads
            // nothing but still creates the list.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                if(keyByte == 13)
                {
                    instance.val.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream));
                    continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }   
        
        /// <summary>
        /// A null list and an empty list both write zero bytes, and both read back as an empty
        /// list.
        /// </summary>
        public static void Serialize(Stream stream, ObjFloats instance)
        {
            if(instance.val != null)
            {
                foreach(var valItem in instance.val)
                {
                    // One tag before every value, the unpacked layout that the readers above match
                    // on.
                    stream.WriteByte(13);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, valItem);
                }
            }
        }
        
        public static byte[] SerializeToBytes(ObjFloats instance)
        {
            // The message is built in a pooled stream, and ToArray returns its bytes before the
            // using block disposes the stream.
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }    
    }
    
}
