/*
 * Holds a named phase with a sequence number and reads and writes it in the protocol buffers wire
 * format through the SilentOrbit ProtocolParser helpers. The convenience overloads either create a
 * fresh instance or wrap a byte array in a MemoryStream, and then forward to one of three readers.
 * One reads to the end of the stream, one reads a varint length prefix and then that many bytes,
 * and one reads a byte count the caller gives. Each reader overwrites the fields it finds and
 * leaves absent fields as they were on the instance passed in. Serialize writes name as field 1
 * and sequence_number as field 2, in that order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{

    public class PhaseDef
    {
        public string name {get;set;}
        public int sequence_number {get;set;}
        
        #region Standard ProtoBuf Implementation
        public static PhaseDef Deserialize(Stream stream)
        {
            var instance = new PhaseDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static PhaseDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new PhaseDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static PhaseDef DeserializeLength(Stream stream, int length)
        {
            var instance = new PhaseDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static PhaseDef Deserialize(byte[] buffer)
        {
            var instance = new PhaseDef();
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Merges into an existing instance: fields present in the buffer replace its values, and
        /// the others stay untouched.
        /// </summary>
        public static PhaseDef Deserialize(byte[] buffer, PhaseDef instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Reads keys until ReadByte reports end of stream, so the stream must hold this message
        /// alone; any bytes after it are parsed as more fields of this same instance.
        /// </summary>
        public static PhaseDef Deserialize(Stream stream, PhaseDef instance)
        {
            while(true)
            {
                int key = stream.ReadByte();
                if(key == -1)
                    break;
                switch(key)
                {
                    // Key byte 10 is field 1 with wire type 2 (1 << 3 | 2 = 10), a length-prefixed
                    // string.
                    case 10:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    // Key byte 16 is field 2 with wire type 0 (2 << 3 | 0 = 16), a varint; casting
                    // to int keeps the low 32 bits, so -1 written as a 64-bit two's complement
                    // value reads back as -1.
                    case 16:
                        instance.sequence_number = (int)ProtocolParser.ReadUInt64(stream);
                        continue;

                    // Any other key, including the multi-byte keys of fields above 15, is decoded
                    // in full and its value skipped, so fields this class does not know are passed
                    // over.
                    default:
                        Key pkey = ProtocolParser.ReadKey((byte)key, stream);
                        // Field number 0 is never valid in the wire format, so it signals corrupt
                        // or misaligned input.
                        if(pkey.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, pkey);
                        break;
                }
            }
            return instance;
        }

        public static PhaseDef DeserializeLengthDelimited(Stream stream, PhaseDef instance)
        {
            // The stream must support Position, because the end is computed from it; for example,
            // a prefix of 5 read when Position is then 100 gives a limit of 105.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Landing beyond the limit means a value crossed the message boundary, and this is
                // reported rather than letting parsing run into the next message.
                if(stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                // Unlike the unbounded reader, end of stream before the limit is an error, because
                // the prefix promised more bytes.
                if(key == -1)
                    throw new EndOfStreamException();
                switch(key)
                {
                    case 10:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.sequence_number = (int)ProtocolParser.ReadUInt64(stream);
                        continue;

                    default:
                        Key pkey = ProtocolParser.ReadKey((byte)key, stream);
                        if(pkey.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, pkey);
                        break;
                }
            }
            return instance;
        }

        public static PhaseDef DeserializeLength(Stream stream, int length, PhaseDef instance)
        {
            // Same bounded loop as the length-delimited reader, but the byte count comes from the
            // caller instead of from a prefix, so Position must already sit on the first field
            // byte.
            long limit = stream.Position + length;
            while(true)
            {
                if(stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if(key == -1)
                    throw new EndOfStreamException();
                switch(key)
                {
                    case 10:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.sequence_number = (int)ProtocolParser.ReadUInt64(stream);
                        continue;

                    default:
                        Key pkey = ProtocolParser.ReadKey((byte)key, stream);
                        if(pkey.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, pkey);
                        break;
                }
            }
            return instance;
        }

        public static void Serialize(Stream stream, PhaseDef instance)
        {
            // A null name is omitted, so reading the output back leaves name as whatever the
            // target instance already held.
            if(instance.name != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.name);
            }
            
            // sequence_number is always written, even when 0; a negative value becomes a ten-byte
            // varint through the ulong cast.
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sequence_number);
            
            
        }

        public static byte[] SerializeToBytes(PhaseDef instance)
        {
            // The pooled stream comes from the shared RecyclableMemoryStreamManager; ToArray
            // copies the bytes out before disposal returns the stream to the pool.
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion

    }

}
