/*
 * Reads and writes a one-field Protocol Buffers message holding a boolean ready flag under key
 * byte 8, which is field 1 with varint wire type. Because the type is a struct, the filling
 * overloads take it by ref so that decoding changes the caller's variable, and they also return a
 * copy. Three reading modes are offered: until end of stream, up to a varint length prefix, or up
 * to an explicit length. Unknown fields are skipped and field number 0 is rejected. Two shared
 * instances hold the true and false answers.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto
{
    public struct ReadyResponse
    {
        public bool IsReady { get; set; }

        public static ReadyResponse Deserialize(Stream stream)
        {
            // A default struct has IsReady false, so an empty message decodes as not ready.
            var result = default(ReadyResponse);
            Deserialize(stream, ref result);
            return result;
        }

        public static ReadyResponse DeserializeLengthDelimited(Stream stream)
        {
            var result = default(ReadyResponse);
            DeserializeLengthDelimited(stream, ref result);
            return result;
        }

        public static ReadyResponse DeserializeLength(Stream stream, int length)
        {
            var result = default(ReadyResponse);
            DeserializeLength(stream, length, ref result);
            return result;
        }

        public static ReadyResponse Deserialize(byte[] buffer)
        {
            var result = default(ReadyResponse);
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref result);
            }

            return result;
        }

        /// <summary>
        /// The ref argument is updated in place, and the returned value is a separate copy of it.
        /// </summary>
        public static ReadyResponse Deserialize(byte[] buffer, ref ReadyResponse instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }

            return instance;
        }

        public static ReadyResponse Deserialize(Stream stream, ref ReadyResponse instance)
        {
            while (true)
            {
                // Reading stops only at end of stream, so this message must be the last thing in
                // the stream.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // The expected key is matched as a single byte, and the flag value follows it
                // directly.
                if (keyByte == 8)
                {
                    instance.IsReady = ProtocolParser.ReadBool(stream);
                    continue;
                }

                // ReadKey decodes the rest of an unexpected key. Field number 0 means the stream
                // is out of step, and other fields are skipped by wire type.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static ReadyResponse DeserializeLengthDelimited(Stream stream, ref ReadyResponse instance)
        {
            // The varint prefix is converted into an absolute end position, so the stream must
            // support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream inside the declared length means the message is truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                if (keyByte == 8)
                {
                    instance.IsReady = ProtocolParser.ReadBool(stream);
                    continue;
                }

                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            // A skipped or read value that crosses the limit leaves the position past it, and that
            // is reported here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        public static ReadyResponse DeserializeLength(Stream stream, int length, ref ReadyResponse instance)
        {
            // The caller gives the length directly instead of a prefix.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                if (keyByte == 8)
                {
                    instance.IsReady = ProtocolParser.ReadBool(stream);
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

        public static void Serialize(Stream stream, ReadyResponse instance)
        {
            // The flag is always written, even when it is false.
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.IsReady);
        }

        public static byte[] SerializeToBytes(ReadyResponse instance)
        {
            // The pooled stream is copied out by ToArray before disposal returns it to the pool.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Readonly static struct fields, so every reader gets its own copy of the value.
        /// </summary>
        public static readonly ReadyResponse True = new() { IsReady = true };
        public static readonly ReadyResponse False = new() { IsReady = false };
    }
}
