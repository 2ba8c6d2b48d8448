using System;
namespace DorviLin
{
    /// <summary>
    /// Wire layout: each key byte is (field number &lt;&lt; 3) | wire type. For example, 8 is field
    /// 1 as a varint and 18 is field 2 as length-delimited. Field numbers here stay at or below 15,
    /// so every key fits in one byte and is matched directly.
    /// </summary>
    public class MsgWebSocket
    {
        public enum Code
        {
            Connect = 0,
            Close = 1,
            Log = 2,
            Open = Connect // the viewer's (044) name: the uploader answers a connect with it once the socket is open
        }
        public MsgWebSocket.Code code { get; set; }
        public string url { get; set; }
        public int log_level { get; set; }
        public ulong wait_time { get; set; }
        public string proxy_url { get; set; }
        public string proxy_login { get; set; }
        public string proxy_pwd { get; set; }
        public string log_msg { get; set; }
        public static MsgWebSocket Deserialize(global::System.IO.Stream stream)
        {
            MsgWebSocket instance = new MsgWebSocket();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgWebSocket DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MsgWebSocket instance = new MsgWebSocket();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgWebSocket DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MsgWebSocket instance = new MsgWebSocket();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgWebSocket Deserialize(byte[] buffer)
        {
            MsgWebSocket instance = new MsgWebSocket();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgWebSocket Deserialize(byte[] buffer, MsgWebSocket instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgWebSocket Deserialize(global::System.IO.Stream stream, MsgWebSocket instance)
        {
            // Code is reset to Connect before reading because Serialize always writes it, but an
            // encoder that omits zero values would leave it out; without the reset a reused
            // instance would keep its previous command. Other fields are not reset, so a reused
            // instance keeps any string the new message leaves out.
            instance.code = MsgWebSocket.Code.Connect;
            while(true)
            {
                // A plain Deserialize reads until the stream ends, so the message must be the last
                // thing in the stream. End of stream here is a normal finish and not an error, and
                // an empty stream yields Connect with all strings null.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 8:
                        // The varint is cast straight to the enum with no range check, so a value
                        // such as 7 gives a Code that is none of Connect, Close or Log; callers
                        // switching on code need a default branch.
                        instance.code = (MsgWebSocket.Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        // The 64-bit varint is truncated to int. Serialize writes a negative
                        // log_level as a ten-byte varint through the ulong cast, and this cast
                        // brings it back to the same negative value.
                        instance.log_level = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.wait_time = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.proxy_url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.proxy_login = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.proxy_pwd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.log_msg = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any key byte that no case matches is read in full as a protobuf key
                        // (field number and wire type), so unknown fields and known fields sent
                        // with an unexpected wire type are skipped instead of failing. Only field
                        // number 0 is rejected, because protobuf never assigns it and seeing it
                        // means the reader has lost its place in the stream.
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgWebSocket DeserializeLengthDelimited(global::System.IO.Stream stream, MsgWebSocket instance)
        {
            instance.code = MsgWebSocket.Code.Connect;
            // The length prefix is a varint that counts bytes after itself, so the limit is that
            // count plus the position once the prefix has been read. For example, a prefix of 20
            // read at offset 0 leaves Position at 1, so the limit is 21. The stream must support
            // Position.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Reaching the limit exactly is the normal end. Going past it means a field
                // straddled the boundary, and this is caught only after the whole field has been
                // read.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Inside a bounded message the stream ending early is an error, unlike the
                // unbounded Deserialize, because the prefix promised more bytes.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (MsgWebSocket.Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.log_level = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.wait_time = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.proxy_url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.proxy_login = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.proxy_pwd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.log_msg = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgWebSocket DeserializeLength(global::System.IO.Stream stream, int length, MsgWebSocket instance)
        {
            // The same Connect reset as in Deserialize, for the same reason.
            instance.code = MsgWebSocket.Code.Connect;
            // The caller supplies the length instead of a prefix; length 0 returns at once with
            // only code reset.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (MsgWebSocket.Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.log_level = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.wait_time = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.proxy_url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.proxy_login = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.proxy_pwd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.log_msg = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, MsgWebSocket instance)
        {
            // Code, log_level and wait_time are written every time, even when zero, so a decoder
            // always sees them. Strings are written only when they are not null, so null and empty
            // stay distinct on the wire: an empty string is sent as a zero-length field and read
            // back as empty.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);

            if (instance.url != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.url);
            }

            stream.WriteByte(24);
            // A negative log_level becomes a large ulong and takes ten bytes on the wire.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.log_level);

            stream.WriteByte(32);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.wait_time);

            if (instance.proxy_url != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.proxy_url);
            }

            if (instance.proxy_login != null)
            {
                stream.WriteByte(50);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.proxy_login);
            }

            if (instance.proxy_pwd != null)
            {
                stream.WriteByte(58);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.proxy_pwd);
            }

            if (instance.log_msg != null)
            {
                stream.WriteByte(66);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.log_msg);
            }
        }

        public static byte[] SerializeToBytes(MsgWebSocket instance)
        {
            // The pooled stream is returned to the manager when the using block ends, so the bytes
            // must be copied out with ToArray before that; returning the stream or its buffer
            // would hand out memory that the pool reuses.
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Carries both a request and its outcome in one message: ResponceData and ExceptionMessage use
    /// fields 7 and 8 alongside the request fields 1 to 6 and 9. Unlike MsgWebSocket, nothing is
    /// reset before reading, so a reused instance keeps values that the incoming data leaves out.
    /// </summary>
    public class MsgWebRequestSimple
    {
        public string Url { get; set; }
        public bool KeepAlive { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public string ContentType { get; set; }
        public byte[] ContentData { get; set; }
        public byte[] ResponceData { get; set; }
        public string ExceptionMessage { get; set; }
        public string CertificateFilePath { get; set; }
        public static MsgWebRequestSimple Deserialize(global::System.IO.Stream stream)
        {
            MsgWebRequestSimple instance = new MsgWebRequestSimple();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgWebRequestSimple DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MsgWebRequestSimple instance = new MsgWebRequestSimple();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgWebRequestSimple DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MsgWebRequestSimple instance = new MsgWebRequestSimple();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgWebRequestSimple Deserialize(byte[] buffer)
        {
            MsgWebRequestSimple instance = new MsgWebRequestSimple();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgWebRequestSimple Deserialize(byte[] buffer, MsgWebRequestSimple instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgWebRequestSimple Deserialize(global::System.IO.Stream stream, MsgWebRequestSimple instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 10:
                        instance.Url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // Field 2 uses wire type 0, so key 16 is (2 << 3) | 0.
                        instance.KeepAlive = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        // Timeout is truncated from 64 bits to int, the same as log_level, so
                        // negative values make the round trip.
                        instance.Timeout = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.UserAgent = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.ContentType = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        // ReadBytes returns a new array for each field; a repeated key replaces
                        // the earlier array and does not append to it.
                        instance.ContentData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 58:
                        instance.ResponceData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 66:
                        instance.ExceptionMessage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.CertificateFilePath = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgWebRequestSimple DeserializeLengthDelimited(global::System.IO.Stream stream, MsgWebRequestSimple instance)
        {
            // The limit arithmetic is the same as in MsgWebSocket: the prefix counts only the
            // bytes that follow it.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.KeepAlive = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.Timeout = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.UserAgent = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.ContentType = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.ContentData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 58:
                        instance.ResponceData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 66:
                        instance.ExceptionMessage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.CertificateFilePath = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgWebRequestSimple DeserializeLength(global::System.IO.Stream stream, int length, MsgWebRequestSimple instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.KeepAlive = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.Timeout = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.UserAgent = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.ContentType = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.ContentData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 58:
                        instance.ResponceData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 66:
                        instance.ExceptionMessage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.CertificateFilePath = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, MsgWebRequestSimple instance)
        {
            if (instance.Url != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Url);
            }

            // KeepAlive and Timeout are always written, so false and 0 are sent explicitly, while
            // null byte arrays are left out and an empty array is sent with length 0.
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.KeepAlive);

            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Timeout);

            if (instance.UserAgent != null)
            {
                stream.WriteByte(34);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.UserAgent);
            }

            if (instance.ContentType != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ContentType);
            }

            if (instance.ContentData != null)
            {
                stream.WriteByte(50);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ContentData);
            }

            if (instance.ResponceData != null)
            {
                stream.WriteByte(58);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ResponceData);
            }

            if (instance.ExceptionMessage != null)
            {
                stream.WriteByte(66);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ExceptionMessage);
            }

            if (instance.CertificateFilePath != null)
            {
                stream.WriteByte(74);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.CertificateFilePath);
            }
        }

        public static byte[] SerializeToBytes(MsgWebRequestSimple instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// One part of a multipart form. content holds the bytes inline and content_file_path names a
    /// file. Both can be set or both left out, since nothing here enforces that only one is used.
    /// Every field is length-delimited (wire type 2), so all keys are (n &lt;&lt; 3) | 2, giving
    /// 10, 18, 26, 34 and 42.
    /// </summary>
    public class MsgMultipartFormDataItem
    {
        public string name { get; set; }
        public string filename { get; set; }
        public string content_type { get; set; }
        public byte[] content { get; set; }
        public string content_file_path { get; set; }
        public static MsgMultipartFormDataItem Deserialize(global::System.IO.Stream stream)
        {
            MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgMultipartFormDataItem DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgMultipartFormDataItem DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgMultipartFormDataItem Deserialize(byte[] buffer)
        {
            MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgMultipartFormDataItem Deserialize(byte[] buffer, MsgMultipartFormDataItem instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Nothing is reset first, so when an existing instance is passed in, fields the data omits
        /// keep their old values.
        /// </summary>
        public static MsgMultipartFormDataItem Deserialize(global::System.IO.Stream stream, MsgMultipartFormDataItem instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 10:
                        instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.content_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.content = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 42:
                        instance.content_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgMultipartFormDataItem DeserializeLengthDelimited(global::System.IO.Stream stream, MsgMultipartFormDataItem instance)
        {
            // The prefix is read as 32 bits and added to Position as a long, so the limit cannot
            // overflow int for large streams.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.content_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.content = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 42:
                        instance.content_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MsgMultipartFormDataItem DeserializeLength(global::System.IO.Stream stream, int length, MsgMultipartFormDataItem instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.content_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.content = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 42:
                        instance.content_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Every field is optional here. An instance with everything null serializes to zero bytes,
        /// and reading that back gives all nulls.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgMultipartFormDataItem instance)
        {
            if (instance.name != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
            }

            if (instance.filename != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.filename);
            }

            if (instance.content_type != null)
            {
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.content_type);
            }

            if (instance.content != null)
            {
                stream.WriteByte(34);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.content);
            }

            if (instance.content_file_path != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.content_file_path);
            }
        }

        public static byte[] SerializeToBytes(MsgMultipartFormDataItem instance)
        {
            // The bytes are copied out before the pooled stream goes back to the manager, for the
            // same reason as in MsgWebSocket.
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
