/*
 * Holds a list of MsgArg values as protobuf repeated field 1, with each element encoded as a
 * length-delimited MsgArg. Decoding appends to the list, creating it first when it is null, and
 * hands each element to MsgArg.DeserializeLengthDelimited, which reads that element's own length
 * prefix. Serialize does the reverse, writing key 10, a varint length and the element bytes for
 * each item. Unknown fields are skipped and field 0 stops decoding, as in the other message
 * classes.
 */
namespace DorviLin
{
    using System;
    using System.IO;
    using SilentOrbit.ProtocolBuffers;
    using System.Collections.Generic;

    public class MsgArgs
    {
        /// <summary>
        /// A null list and an empty list both serialize to zero bytes. Decoding always leaves a
        /// non-null list, so a null list comes back as an empty one after a round trip.
        /// </summary>
        public List<MsgArg> arg { get; set; }

        public static MsgArgs Deserialize(Stream stream) { var instance = new MsgArgs(); Deserialize(stream, instance); return instance; }

        public static MsgArgs DeserializeLengthDelimited(Stream stream)
        {
            MsgArgs instance = new MsgArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArgs DeserializeLength(Stream stream, int length)
        {
            MsgArgs instance = new MsgArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgArgs Deserialize(byte[] buffer)
        {
            MsgArgs instance = new MsgArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgs Deserialize(byte[] buffer, MsgArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgs Deserialize(Stream stream, MsgArgs instance)
        {
            // Decoding into an existing instance appends to its list and does not clear it, so
            // reusing an instance collects elements from each call.
            if(instance.arg == null)
                instance.arg = new List<MsgArg>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                // Key 10 is field 1 with wire type 2. Each occurrence is one element, so three
                // such entries in the input give a list of three, in input order.
                if (keyByte == 10)
                {
                    // MsgArg.DeserializeLengthDelimited reads the element's varint length and its
                    // body, leaving the stream at the next key.
                    instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
                    continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgArgs DeserializeLengthDelimited(Stream stream, MsgArgs instance)
        {
            if(instance.arg == null)
                instance.arg = new List<MsgArg>();
            // This limit covers the whole list, while each element's own prefix is checked inside
            // MsgArg. If an element runs past this outer limit, the Position check below catches
            // it.
            long limit = (long) ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break; // exactly at limit, return.
                    // read too far
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new System.IO.EndOfStreamException();
                }

                if (keyByte == 10)
                {
                    instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
                    continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgArgs DeserializeLength(Stream stream, int length, MsgArgs instance)
        {
            if(instance.arg == null)
                instance.arg = new List<MsgArg>();
            // Same bounded loop, with the end offset taken from the caller's length instead of a
            // prefix.
            long limit = (long) (stream.Position + length);
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break; // exactly at limit, return.
                    // read too far
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new System.IO.EndOfStreamException();
                }

                if (keyByte == 10)
                {
                    instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
                    continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Writes elements in list order, so decoding rebuilds the list in the same order.
        /// </summary>
        public static void Serialize(Stream stream, MsgArgs instance)
        {
            if(instance.arg != null)
            {
                foreach(var item in instance.arg)
                {
                    stream.WriteByte(10);
                    // A separate pooled stream for each element gives its exact length for the
                    // prefix. For example, an element built with FromSingleString("hi") serializes
                    // to 18, 2, 'h', 'i', so the item is written as 10, 4 and then those four
                    // bytes.
                    using (var msItem = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MsgArg.Serialize(msItem, item);
                        uint lengthItem = (uint) msItem.Length;
                        ProtocolParser.WriteUInt32(stream, lengthItem);
                        msItem.WriteTo(stream);
                    }
                }
            }

        }

        /// <summary>
        /// ToArray runs before disposal returns the pooled stream to the manager.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArgs instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
