/*
 * Wraps one unsigned 64-bit number as a protobuf message whose only field, number 1, is a varint.
 * The three decoders share the loop used by the other message classes. They differ only in where
 * they stop: at end of stream, at a length read from a varint prefix, or at a length the caller
 * gives. Serialize always writes the field, and MsgArg embeds this class as its field 5.
 */
namespace DorviLin
{
    using System;
    using System.IO;
    using SilentOrbit.ProtocolBuffers;

    public class MsgArgUInt64
    {
        /// <summary>
        /// Holds 0 both when field 1 was sent as 0 and when it was missing from the input, because
        /// nothing records whether the field was present.
        /// </summary>
        public ulong val { get; set; }
        public MsgArgUInt64() { }
        public MsgArgUInt64(ulong val) { this.val = val; }
        public static MsgArgUInt64 Deserialize(Stream stream) { var instance = new MsgArgUInt64(); Deserialize(stream, instance); return instance; }

        public static MsgArgUInt64 DeserializeLengthDelimited(Stream stream)
        {
            MsgArgUInt64 instance = new MsgArgUInt64();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgArgUInt64 DeserializeLength(Stream stream, int length)
        {
            MsgArgUInt64 instance = new MsgArgUInt64();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgArgUInt64 Deserialize(byte[] buffer)
        {
            MsgArgUInt64 instance = new MsgArgUInt64();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgUInt64 Deserialize(byte[] buffer, MsgArgUInt64 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgArgUInt64 Deserialize(Stream stream, MsgArgUInt64 instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                // Key byte 8 is (1 << 3) | 0, meaning field 1 with the varint wire type. A
                // repeated field overwrites the earlier one, so the last value in the input wins.
                if (keyByte == 8)
                {
                    instance.val = ProtocolParser.ReadUInt64(stream);
                    continue;
                }
                // Any other key, including multi-byte ones, is decoded and skipped so that unknown
                // fields do not stop parsing.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgArgUInt64 DeserializeLengthDelimited(Stream stream, MsgArgUInt64 instance)
        {
            // The limit is absolute: the prefix length plus the Position after the prefix has been
            // read.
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
                    // Reaching end of stream before the limit means the declared length was larger
                    // than the data actually present.
                    throw new System.IO.EndOfStreamException();
                }

                if (keyByte == 8)
                {
                    instance.val = ProtocolParser.ReadUInt64(stream);
                    continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgArgUInt64 DeserializeLength(Stream stream, int length, MsgArgUInt64 instance)
        {
            // The caller's length replaces the varint prefix. The bounds checks below then work
            // the same way as in DeserializeLengthDelimited.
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

                if (keyByte == 8)
                {
                    instance.val = ProtocolParser.ReadUInt64(stream);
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
        /// Writes the key even when val is 0, so the body is never empty. For val 300 the output is
        /// 8, 0xAC, 0x02. The number 300 splits into 7-bit groups 44 and 2, and the low group gets
        /// the continuation bit: 44 + 128 = 172, which is 0xAC.
        /// </summary>
        public static void Serialize(Stream stream, MsgArgUInt64 instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, instance.val);
        }

        /// <summary>
        /// ToArray is called before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArgUInt64 instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
