/*
 * Holds one value of several possible kinds (a 64-bit integer wrapper, a string, an item list, a
 * bool wrapper, raw bytes or a float wrapper) and moves it to and from the protocol buffers wire
 * format as fields 1 to 6. Each typed constructor sets exactly one of these members. Serialize
 * writes every member that is not null, in field order, and embeds the wrapper types with a varint
 * byte-count prefix. It computes each prefix by first serializing the member into a pooled stream.
 * The three readers share a single tag switch and differ only in their outer bound. They overwrite
 * the string and bytes members when a tag repeats and merge repeated nested messages into the
 * object already held. Nothing here prevents more than one member from being set, and all of them
 * are written in that case.
 */
using System.IO;

namespace Notifier.protocol
{
    // ReSharper disable once SuggestVarOrType_SimpleTypes
    // ReSharper disable DoNotCallOverridableMethodsInConstructor
    // ReSharper disable RedundantNameQualifier
    // ReSharper disable InconsistentNaming

    public class Obj
    {
        /// <summary>
        /// Field 1, an embedded message read and written through ObjInt64's own methods.
        /// </summary>
        public ObjInt64 asInt64 { get; set; }

        /// <summary>
        /// Field 2, written as a length-prefixed string. A repeated field 2 on input keeps only the
        /// last value.
        /// </summary>
        public string asString { get; set; }

        /// <summary>
        /// Field 3, an embedded ObjItemList. Together with ObjItem, this lets an Obj contain
        /// further Obj values, so reading and writing recurse through that nesting.
        /// </summary>
        public ObjItemList asItemList { get; set; }

        /// <summary>
        /// Field 4, an embedded ObjBool message rather than a bare varint.
        /// </summary>
        public ObjBool asBool { get; set; }
        
        /// <summary>
        /// Field 5, raw bytes with a length prefix. An empty array is still written, as a
        /// zero-length field, while null writes nothing.
        /// </summary>
        public byte[] asBytes { get; set; }
        
        /// <summary>
        /// Field 6, an embedded ObjFloat message.
        /// </summary>
        public ObjFloat asFloat { get; set; }

        /// <summary>
        /// All members start null, so serializing an unfilled instance produces zero bytes.
        /// </summary>
        public Obj()
        {
        }

        /// <summary>
        /// Sets only asInt64, so Serialize emits field 1 alone.
        /// </summary>
        public Obj(long val)
        {
            asInt64 = new ObjInt64(val);
        }

        /// <summary>
        /// Sets only asString. Passing null leaves every member null, and the object then
        /// serializes to zero bytes.
        /// </summary>
        public Obj(string val)
        {
            asString = val;
        }

        /// <summary>
        /// Wraps the bool in an ObjBool so it travels as the embedded field 4.
        /// </summary>
        public Obj(bool val)
        {
            asBool = new ObjBool { val = val };
        }
        
        /// <summary>
        /// Keeps the given array itself rather than a copy, so later changes to the array show up
        /// when it is serialized.
        /// </summary>
        public Obj(byte[] val)
        {
            asBytes = val;
        }

        /// <summary>
        /// Wraps the float in an ObjFloat, sent as the embedded field 6.
        /// </summary>
        public Obj(float val)
        {
            asFloat = new ObjFloat { val = val };
        }

        /// <summary>
        /// Reads until end of stream, so it suits only a stream holding this Obj alone; embedded
        /// Obj values use the length-delimited reader.
        /// </summary>
        public static Obj Deserialize(Stream stream)
        {
            var instance = new Obj();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint byte count and then the body it covers. This is the entry point that
        /// ObjItem uses for its field 2.
        /// </summary>
        public static Obj DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Obj();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Decodes exactly length bytes starting at the current position.
        /// </summary>
        public static Obj DeserializeLength(Stream stream, int length)
        {
            var instance = new Obj();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Treats the whole buffer as a single Obj.
        /// </summary>
        public static Obj Deserialize(byte[] buffer)
        {
            var instance = new Obj();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Decodes into the given instance, overwriting the string and bytes members and merging
        /// into nested members that are already set.
        /// </summary>
        public static Obj Deserialize(byte[] buffer, Obj instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Unbounded reader. Each case matches a one-byte tag of the form (field &lt;&lt; 3) | 2,
        /// since all six fields are length-delimited.
        /// </summary>
        public static Obj Deserialize(Stream stream, Obj instance)
        {
            while(true)
            {
                var keyByte = stream.ReadByte();
                // Reaching the end of the stream is the normal way this message ends.
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Tag 10 is field 1. The nested reader consumes its own length prefix, which
                    // keeps this loop aligned on the next tag.
                    case 10:
                        // When asInt64 already exists, a repeated field 1 is merged into it rather
                        // than replacing it.
                        if(instance.asInt64 == null)
                            instance.asInt64 = ObjInt64.DeserializeLengthDelimited(stream);
                        else
                            ObjInt64.DeserializeLengthDelimited(stream, instance.asInt64);
                        continue;
                    // Tag 18 is field 2. ReadString consumes the length prefix and the string
                    // bytes, and the last occurrence wins.
                    case 18:
                        instance.asString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Tag 26 is field 3, the nested item list, merged into an existing list object
                    // when there is one.
                    case 26:
                        if(instance.asItemList == null)
                            instance.asItemList = ObjItemList.DeserializeLengthDelimited(stream);
                        else
                            ObjItemList.DeserializeLengthDelimited(stream, instance.asItemList);
                        continue;
                    // Tag 34 is field 4, the bool wrapper, which is also merged when already
                    // present.
                    case 34:
                        if(instance.asBool == null)
                            instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
                        else
                            ObjBool.DeserializeLengthDelimited(stream, instance.asBool);
                        continue;
                    // Tag 42 is field 5. The bytes replace any earlier asBytes outright.
                    case 42:
                        instance.asBytes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    // Tag 50 is field 6, the float wrapper, decoded with the same merge rule as
                    // the other wrappers.
                    case 50:
                        if (instance.asFloat == null)
                            instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
                        else
                            ObjFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        continue;
                }
                // Unmatched tags are decoded as full keys, since a key can span several bytes, and
                // then skipped, so fields this class does not know are passed over.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field 0 never occurs in valid data, so the read stops with an error.
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }   
        
        public static Obj DeserializeLengthDelimited(Stream stream, Obj instance)
        {
            // limit is computed after the prefix has been consumed, so it is the first position
            // past this Obj's body.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // A stream that ends before limit means the embedded body was truncated.
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                switch (keyByte)
                {
                    case 10:
                        if(instance.asInt64 == null)
                            instance.asInt64 = ObjInt64.DeserializeLengthDelimited(stream);
                        else
                            ObjInt64.DeserializeLengthDelimited(stream, instance.asInt64);
                        continue;
                    case 18:
                        instance.asString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        if(instance.asItemList == null)
                            instance.asItemList = ObjItemList.DeserializeLengthDelimited(stream);
                        else
                            ObjItemList.DeserializeLengthDelimited(stream, instance.asItemList);
                        continue;
                    case 34:
                        if(instance.asBool == null)
                            instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
                        else
                            ObjBool.DeserializeLengthDelimited(stream, instance.asBool);
                        continue;
                    case 42:
                        instance.asBytes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 50:
                        if (instance.asFloat == null)
                            instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
                        else
                            ObjFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Catches a nested value or skipped field that ran beyond the declared body.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
            
        }   
        
        public static Obj DeserializeLength(Stream stream, int length, Obj instance)
        {
            // The bound comes from the caller's length instead of a prefix.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();                
                switch (keyByte)
                {
                    case 10:
                        if(instance.asInt64 == null)
                            instance.asInt64 = ObjInt64.DeserializeLengthDelimited(stream);
                        else
                            ObjInt64.DeserializeLengthDelimited(stream, instance.asInt64);
                        continue;
                    case 18:
                        instance.asString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        if(instance.asItemList == null)
                            instance.asItemList = ObjItemList.DeserializeLengthDelimited(stream);
                        else
                            ObjItemList.DeserializeLengthDelimited(stream, instance.asItemList);
                        continue;
                    case 34:
                        if(instance.asBool == null)
                            instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
                        else
                            ObjBool.DeserializeLengthDelimited(stream, instance.asBool);
                        continue;
                    case 42:
                        instance.asBytes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 50:
                        if (instance.asFloat == null)
                            instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
                        else
                            ObjFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // The last field must finish exactly at the caller's limit.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
            
        }   
        
        /// <summary>
        /// Writes the members in field order 1 through 6, skipping the null ones. Each member is
        /// read into a local once before it is checked and written.
        /// </summary>
        public static void Serialize(Stream stream, Obj instance)
        {
            var asInt64 = instance.asInt64;
            if(asInt64 != null)
            {
                stream.WriteByte(10);
                // Buffering into a pooled stream gives the body's length before the prefix is
                // written. For example, a 3-byte ObjInt64 body is written as 10, 0x03, and then
                // the three bytes.
                using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ObjInt64.Serialize(ms, asInt64);
                    // The length is cast to uint for the varint prefix, and then the buffered body
                    // is copied to the output after it.
                    uint msLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                    ((MemoryStream)ms).WriteTo(stream);
                }
            }

            var asString = instance.asString;
            if(asString != null)
            {
                stream.WriteByte(18);
                // WriteString writes the length and then the string bytes, the layout that
                // ReadString expects.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, asString);
            }

            var asItemList = instance.asItemList;
            if(asItemList != null)
            {
                stream.WriteByte(26);
                // The item list is buffered the same way. Because it can contain further Obj
                // values, this step recurses through Serialize for every nested level.
                using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ObjItemList.Serialize(ms, asItemList);
                    uint msLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                    ((MemoryStream)ms).WriteTo(stream);
                }
            }

            var asBool = instance.asBool;
            if(asBool != null)
            {
                stream.WriteByte(34);
                // The bool wrapper is buffered first so that its length can precede it.
                using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ObjBool.Serialize(ms, asBool);
                    uint msLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                    ((MemoryStream)ms).WriteTo(stream);
                }
            }

            var asBytes = instance.asBytes;
            if(asBytes != null)
            {
                stream.WriteByte(42);
                // WriteBytes writes the length prefix and then the array as it is. A zero-length
                // array becomes tag 42 followed by a 0 length.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, asBytes);
            }
            
            var asFloat = instance.asFloat;
            if (asFloat != null)
            {
                stream.WriteByte(50);
                // Field 6 follows the same buffer, prefix and copy order as the other embedded
                // members.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ObjFloat.Serialize(ms, asFloat);
                    uint msLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                    ((MemoryStream)ms).WriteTo(stream);
                }
            }
        }
        
        public static byte[] SerializeToBytes(Obj instance)
        {
            // Serializes into a pooled stream and returns its contents as an array before the
            // stream is disposed.
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }    
    }    
}
