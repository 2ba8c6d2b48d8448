/*
 * Pairs an integer key with a nested Obj value and moves it to and from the protocol buffers wire
 * format. The key is field 1, a varint. The value is field 2, an embedded message written with a
 * byte-count prefix, and it is read through Obj's own length-delimited reader, which stops at that
 * prefix. The three readers here differ only in their outer bound: end of stream, a prefix of
 * their own, or a caller-given length. Reading into an existing instance overwrites the key and
 * merges into any Obj already present instead of replacing it.
 */
using System.IO;

namespace Notifier.protocol
{
    // ReSharper disable once SuggestVarOrType_SimpleTypes
    // ReSharper disable DoNotCallOverridableMethodsInConstructor
    // ReSharper disable RedundantNameQualifier
    // ReSharper disable InconsistentNaming

    public class ObjItem
    {
        /// <summary>
        /// Leaves key at 0 and obj null; the readers fill them in.
        /// </summary>
        public ObjItem()
        {
        }

        /// <summary>
        /// Sets both members at once. A null obj is allowed and simply leaves field 2 out when
        /// serializing.
        /// </summary>
        public ObjItem(int key, Obj obj)
        {
            this.key = key;
            this.obj = obj;
        }

        /// <summary>
        /// Written on every Serialize call, even when it is 0.
        /// </summary>
        public int key { get; set; }

        /// <summary>
        /// Optional nested value. When it is null, field 2 is not written and a read leaves it null
        /// unless the data contains field 2.
        /// </summary>
        public Obj obj { get; set; }
        /// <summary>
        /// Treats all remaining bytes in the stream as this item.
        /// </summary>
        public static ObjItem Deserialize(Stream stream)
        {
            var instance = new ObjItem();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads the item's own varint length prefix first, as used when an item is embedded in a
        /// larger message.
        /// </summary>
        public static ObjItem DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjItem();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position.
        /// </summary>
        public static ObjItem DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjItem();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Decodes the entire buffer as one item.
        /// </summary>
        public static ObjItem Deserialize(byte[] buffer)
        {
            var instance = new ObjItem();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reuses the given instance, so an existing obj is merged into rather than replaced.
        /// </summary>
        public static ObjItem Deserialize(byte[] buffer, ObjItem instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Unbounded reader that dispatches on single-byte tags, then falls back to the generic key
        /// path.
        /// </summary>
        public static ObjItem Deserialize(Stream stream, ObjItem instance)
        {
            while(true)
            {
                var keyByte = stream.ReadByte();
                // End of stream is the normal end of the item here.
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Tag 8 is field 1 as a varint. The 64-bit read is cast to int, so only the
                    // low 32 bits are kept; a later occurrence of field 1 overwrites an earlier
                    // one.
                    case 8:
                        instance.key = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        // continue restarts the while loop rather than leaving the switch, so only
                        // unmatched tags reach the generic key handling below.
                        continue;
                    // Tag 18 is field 2 with wire type 2. The nested reader consumes its own
                    // length prefix and stops at the end of the Obj body, so the outer loop
                    // resumes at the next tag.
                    case 18:
                        // A second field 2 in the same data merges into the Obj already decoded
                        // instead of starting over.
                        if(instance.obj == null)
                            instance.obj = Obj.DeserializeLengthDelimited(stream);
                        else
                            Obj.DeserializeLengthDelimited(stream, instance.obj);
                        continue;
                }
                // Unknown tags are decoded as full keys, since they may be longer than one byte,
                // and then skipped.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field 0 is invalid on the wire and signals corrupt or misaligned input.
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }   
        
        public static ObjItem DeserializeLengthDelimited(Stream stream, ObjItem instance)
        {
            // The prefix is consumed before Position is read, so limit lands just past this item's
            // body.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // A stream that ends inside the declared body is an error here.
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                switch (keyByte)
                {
                    case 8:
                        instance.key = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if(instance.obj == null)
                            instance.obj = Obj.DeserializeLengthDelimited(stream);
                        else
                            Obj.DeserializeLengthDelimited(stream, instance.obj);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Catches a nested value whose bytes ran past the item's declared end.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
            
        }   
        
        public static ObjItem DeserializeLength(Stream stream, int length, ObjItem instance)
        {
            // The end position comes from the caller's length; no prefix is read.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                switch (keyByte)
                {
                    case 8:
                        instance.key = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if(instance.obj == null)
                            instance.obj = Obj.DeserializeLengthDelimited(stream);
                        else
                            Obj.DeserializeLengthDelimited(stream, instance.obj);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // The last field must end exactly at the caller's limit.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
            
        }   
        
        /// <summary>
        /// Writes field 1, then field 2 if obj is set. The readers accept the fields in any order.
        /// </summary>
        public static void Serialize(Stream stream, ObjItem instance)
        {
            stream.WriteByte(8);
            // Casting int to ulong sign-extends, so a negative key takes ten varint bytes and
            // reads back correctly through the int cast.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.key);
            var objOrNull = instance.obj;
            if(objOrNull != null)
            {
                stream.WriteByte(18);
                // The Obj is first serialized into a pooled stream so that its byte length is
                // known before the prefix is written. For example, a 5-byte body gives 18, 0x05,
                // and then the five bytes.
                using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Obj.Serialize(ms, objOrNull);
                    // The length prefix is written as a uint varint, before the body is copied
                    // out.
                    uint msLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                    ((MemoryStream)ms).WriteTo(stream);
                }
            }        
        }
        
        /// <summary>
        /// Produces a new array of the item's bytes from a pooled stream that is disposed
        /// afterwards.
        /// </summary>
        public static byte[] SerializeToBytes(ObjItem instance)
        {
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }    
    }
    
}
