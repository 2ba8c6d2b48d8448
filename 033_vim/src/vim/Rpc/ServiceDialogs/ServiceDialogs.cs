/*
 * Converts two dialog messages to and from the protocol buffer wire format. The first is a request
 * carrying a popup's title, message, timeout and confirm text; the second is a response carrying
 * the dialog outcome. Each Deserialize entry point creates or takes an instance and passes it to
 * one of three loops. The loops differ only in where they stop: at end of stream, at a varint
 * length prefix read first, or at a caller-supplied byte count. Each loop dispatches on the key
 * byte, assigns known fields and skips unknown ones. Serialize writes fields in field-number
 * order, and SerializeToBytes wraps it with a pooled memory stream.
 */
using System;
using System.IO;

namespace vim.Rpc.ServiceDialogs
{
    /// <summary>
    /// Request payload with field numbers 1 Title, 2 Message, 3 TimeoutInSeconds and 4
    /// ConfirmMessage, as encoded in the key bytes used below. Fields absent from the input keep
    /// whatever value the instance already held.
    /// </summary>
    public class OpenPopupWithTimeoutArgs
    {
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Carried on the wire as a varint of the value widened to 64 bits; see Serialize for how
        /// negative values are encoded.
        /// </summary>
        public int TimeoutInSeconds { get; set; }
        public string ConfirmMessage { get; set; }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this one message and nothing after
        /// it; use DeserializeLengthDelimited when messages are packed back to back.
        /// </summary>
        public static OpenPopupWithTimeoutArgs Deserialize(Stream stream)
        {
            var instance = new OpenPopupWithTimeoutArgs();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the message body and stops exactly there,
        /// leaving the stream positioned at the next record.
        /// </summary>
        public static OpenPopupWithTimeoutArgs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new OpenPopupWithTimeoutArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// For callers that already know the body size, for example from an outer framing; no
        /// prefix is read.
        /// </summary>
        public static OpenPopupWithTimeoutArgs DeserializeLength(Stream stream, int length)
        {
            var instance = new OpenPopupWithTimeoutArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream, so the whole array is treated as a single message.
        /// </summary>
        public static OpenPopupWithTimeoutArgs Deserialize(byte[] buffer)
        {
            var instance = new OpenPopupWithTimeoutArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the bytes into an existing instance: properties not present in the buffer keep
        /// their current values.
        /// </summary>
        public static OpenPopupWithTimeoutArgs Deserialize(byte[] buffer, OpenPopupWithTimeoutArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core end-of-stream reader. A key byte packs field number and wire type as (field
        /// &lt;&lt; 3) | type. So 10 is field 1 with type 2 (length-prefixed), 18 is field 2, 24 =
        /// 3&lt;&lt;3|0 is field 3 as a varint, and 34 is field 4. Matching the whole byte works
        /// because field numbers below 16 fit in a one-byte key.
        /// </summary>
        public static OpenPopupWithTimeoutArgs Deserialize(Stream stream, OpenPopupWithTimeoutArgs instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                // A -1 here is the normal end of the message; running out of data inside a field
                // value is left to the ProtocolParser read that hits it.
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // If Title appears twice in the stream, the later value overwrites the earlier
                    // one, so the last occurrence wins.
                    case 10:
                        instance.Title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        // The varint is read as 64 bits and cast down; in C#'s default unchecked
                        // context only the low 32 bits survive, so a negative timeout written by
                        // Serialize comes back unchanged.
                        instance.TimeoutInSeconds = (Int32)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.ConfirmMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Any other byte is either a field this class does not know or the first byte
                    // of a multi-byte key; ReadKey finishes decoding it from that first byte.
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field number 0 is never valid in protocol buffers, so reading it
                            // means the stream is misaligned or corrupt.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        // Skipping by wire type lets parsing continue past fields added by a
                        // sender that knows more fields than this class.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Reads the varint length prefix first and tracks the end through Position, so the stream
        /// must be seekable. Example: a prefix of 7 with Position at 3 after the prefix gives limit
        /// 10, and the loop stops when Position reaches 10.
        /// </summary>
        public static OpenPopupWithTimeoutArgs DeserializeLengthDelimited(Stream stream, OpenPopupWithTimeoutArgs instance)
        {
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                // Landing past the limit means a field's value crossed the declared end, so the
                // prefix and body disagree; that is treated as an error rather than a silent stop.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Unlike the unbounded reader, running out of data before the limit is an error,
                // since the prefix promised more bytes.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.Title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.TimeoutInSeconds = (Int32)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.ConfirmMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Same bounded loop as DeserializeLengthDelimited, with the limit taken from length
        /// instead of a prefix; a length of 0 returns the instance untouched.
        /// </summary>
        public static OpenPopupWithTimeoutArgs DeserializeLength(Stream stream, int length, OpenPopupWithTimeoutArgs instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.Title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.TimeoutInSeconds = (Int32)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.ConfirmMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Writes only the body, with no length prefix. Null strings are left out entirely, so they
        /// read back as null, or as the target instance's previous value when merging.
        /// </summary>
        public static void Serialize(Stream stream, OpenPopupWithTimeoutArgs instance)
        {
            if (instance.Title != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Title);
            }

            if (instance.Message != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Message);
            }

            // TimeoutInSeconds is written unconditionally, even when 0, so every encoded request
            // carries field 3.
            stream.WriteByte(24);
            // Casting int to ulong sign-extends, so -1 becomes the maximum 64-bit value and is
            // written as a long varint.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.TimeoutInSeconds);
            if (instance.ConfirmMessage != null)
            {
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ConfirmMessage);
            }

        }

        /// <summary>
        /// Takes a pooled stream from the library's recyclable manager; ToArray copies the bytes
        /// out before the using block returns the stream.
        /// </summary>
        public static byte[] SerializeToBytes(OpenPopupWithTimeoutArgs instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Response payload with a single enum field, number 1, Status.
    /// </summary>
    public class PopupWithTimeoutResponse
    {
        public PopupWithTimeoutStatus Status { get; set; }

        public static PopupWithTimeoutResponse Deserialize(Stream stream)
        {
            var instance = new PopupWithTimeoutResponse();
            Deserialize(stream, instance);
            return instance;
        }

        public static PopupWithTimeoutResponse DeserializeLengthDelimited(Stream stream)
        {
            var instance = new PopupWithTimeoutResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static PopupWithTimeoutResponse DeserializeLength(Stream stream, int length)
        {
            var instance = new PopupWithTimeoutResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static PopupWithTimeoutResponse Deserialize(byte[] buffer)
        {
            var instance = new PopupWithTimeoutResponse();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static PopupWithTimeoutResponse Deserialize(byte[] buffer, PopupWithTimeoutResponse instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static PopupWithTimeoutResponse Deserialize(Stream stream, PopupWithTimeoutResponse instance)
        {
            // Status is reset to Timeout before parsing, so a message without field 1, including
            // an empty one, decodes as Timeout. This also overwrites whatever an instance passed
            // in already held.
            instance.Status = PopupWithTimeoutStatus.Timeout;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key 8 is field 1 with varint type (1<<3|0).
                    case 8:
                        // The number is cast straight to the enum with no range check, so a value
                        // with no named member is kept as an unnamed enum value.
                        instance.Status = (PopupWithTimeoutStatus)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        public static PopupWithTimeoutResponse DeserializeLengthDelimited(Stream stream, PopupWithTimeoutResponse instance)
        {
            // The Timeout default is applied before the length prefix is read, with the same
            // effect on passed-in instances.
            instance.Status = PopupWithTimeoutStatus.Timeout;
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.Status = (PopupWithTimeoutStatus)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Bounded by the caller's length and, like the other readers, starts from Timeout.
        /// </summary>
        public static PopupWithTimeoutResponse DeserializeLength(Stream stream, int length, PopupWithTimeoutResponse instance)
        {
            instance.Status = PopupWithTimeoutStatus.Timeout;
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.Status = (PopupWithTimeoutStatus)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Status is always written, so an encoded response is never empty: at least the key byte
        /// plus one varint byte.
        /// </summary>
        public static void Serialize(Stream stream, PopupWithTimeoutResponse instance)
        {
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
        }

        /// <summary>
        /// Pooled scratch stream as in the request class; ToArray copies the result out before
        /// disposal.
        /// </summary>
        public static byte[] SerializeToBytes(PopupWithTimeoutResponse instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
