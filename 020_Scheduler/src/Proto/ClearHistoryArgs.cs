/*
 * Reads and writes a one-field Protocol Buffers message that carries a UTC date under key byte 8,
 * which is field 1 with varint wire type. The factory overloads create an instance and pass it to
 * the filling overloads. Those read in one of three modes: until end of stream, up to a varint
 * length prefix, or up to an explicit length. Unknown fields are skipped by wire type, and a field
 * number of 0 is rejected. Serialization writes the key byte followed by the date.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto
{
    /// <summary>
    /// An empty message leaves ClearHistoryDateTime at the default DateTime.
    /// </summary>
    public class ClearHistoryArgs
    {
        public System.DateTime ClearHistoryDateTime { get; set; }

        public static ClearHistoryArgs Deserialize(Stream stream)
        {
            var result = new ClearHistoryArgs();
            Deserialize(stream, result);
            return result;
        }

        public static ClearHistoryArgs DeserializeLengthDelimited(Stream stream)
        {
            var result = new ClearHistoryArgs();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        public static ClearHistoryArgs DeserializeLength(Stream stream, int length)
        {
            var result = new ClearHistoryArgs();
            DeserializeLength(stream, length, result);
            return result;
        }

        public static ClearHistoryArgs Deserialize(byte[] buffer)
        {
            var result = new ClearHistoryArgs();
            // The buffer is wrapped in a MemoryStream so that the end of the array ends the
            // message.
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, result);
            }

            return result;
        }

        /// <summary>
        /// Fields missing from the buffer keep whatever value the supplied instance already had.
        /// </summary>
        public static ClearHistoryArgs Deserialize(byte[] buffer, ClearHistoryArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }

            return instance;
        }

        public static ClearHistoryArgs Deserialize(Stream stream, ClearHistoryArgs instance)
        {
            // There is no length bound here, so the whole rest of the stream is treated as this
            // message.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // The expected key is matched directly as a single byte, which avoids decoding a
                // general key.
                if (keyByte == 8)
                {
                    instance.ClearHistoryDateTime = ProtocolParser.ReadDateTimeUtc(stream);
                    continue;
                }

                // ReadKey finishes decoding a key whose first byte was already read. Field 0 is
                // invalid in protobuf, and any other field's value is skipped according to its
                // wire type.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static ClearHistoryArgs DeserializeLengthDelimited(Stream stream, ClearHistoryArgs instance)
        {
            // The varint prefix gives the body length, and adding the current position turns it
            // into an absolute end offset. The stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Reaching end of stream before the limit means the message was cut short.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                if (keyByte == 8)
                {
                    instance.ClearHistoryDateTime = ProtocolParser.ReadDateTimeUtc(stream);
                    continue;
                }

                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            // A field value that runs over the limit leaves the position beyond it, and that is
            // reported here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static ClearHistoryArgs DeserializeLength(Stream stream, int length, ClearHistoryArgs instance)
        {
            // Same as the length-delimited form, except that the caller supplies the length
            // instead of a prefix.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                if (keyByte == 8)
                {
                    instance.ClearHistoryDateTime = ProtocolParser.ReadDateTimeUtc(stream);
                    continue;
                }

                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static void Serialize(Stream stream, ClearHistoryArgs instance)
        {
            // The field is always written, even when the date is the default value.
            stream.WriteByte(8);
            ProtocolParser.WriteDateTimeUtc(stream, instance.ClearHistoryDateTime);
        }

        public static byte[] SerializeToBytes(ClearHistoryArgs instance)
        {
            // The stream comes from the recyclable pool, and ToArray copies the bytes before
            // disposal returns the stream.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
