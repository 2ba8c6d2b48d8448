/*
 * Carries an operation outcome: a Result code, a developer message (info), a user-facing message
 * (user_info) and an optional exception, with predicates that group codes as ok, cancel, success
 * or error. The constructors fill info from the exception message when none is given and copy it
 * into user_info, while the presets built with object initializers leave both null. The serializer
 * methods read and write the three properties in protobuf wire format (fields 1, 2 and 3) through
 * SilentOrbit's ProtocolParser, and ex is never written or read. Serialize omits res when it is Ok
 * and every deserializer starts from Ok, so an absent field 1 comes back as Ok.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using ralveto.Utility;

namespace amazon.lib
{
    public struct ResultInfo
    {
        /// <summary>
        /// Held in memory only: no serializer writes or reads it, so a value read from a stream has
        /// no exception attached unless the ref instance passed in already had one.
        /// </summary>
        public readonly Exception ex;
        /// <summary>The info is the name of the method that gave the result (callers pass MethodBase.GetCurrentMethod()).</summary>
        public ResultInfo(Result _res, System.Reflection.MethodBase mth) : this(_res, mth?.Name) { }
        /// <summary>
        /// Example: new ResultInfo(Result.RpcFailed, null, ex) with ex.Message "timeout" gives info
        /// and user_info both "timeout"; with neither info nor an exception both become empty
        /// strings, never null.
        /// </summary>
        public ResultInfo(Result _res, string? info = null, Exception? ex = null)
        {
            // Zeroes every backing field first, so the struct is fully assigned before the
            // properties are set.
            this = new ResultInfo();
            this.res = _res;
            this.info = info ?? ex?.Message ?? string.Empty;
            this.user_info = this.info;
            this.ex = ex;
        }
        /// <summary>
        /// Falls back to info when user_info is null or empty; presets such as IosLocalStorage set
        /// only info, so for them this returns that text.
        /// </summary>
        public string UserInfo => string.IsNullOrEmpty(user_info) ? info : user_info!;
        public override string ToString()
        {
            // Example: res UnexpectedError with info and user_info both "x" gives
            // "res=UnexpectedError, msg='x'"; user_info is appended only when it is non-empty and
            // differs from info.
            string ret = string.Format("res={0}", res);
            if (!string.IsNullOrEmpty(info)) ret += ", msg='" + info + "'";
            if (!string.IsNullOrEmpty(user_info) && user_info != info) ret += ", user_info='" + user_info + "'";
            return ret;
        }
        public bool IsOk => res == Result.Ok; // server could return Ok but and none user message (info)
        public bool IsOkOrCancel
        {
            get
            {
                switch (res)
                {
                    // Both cancel codes count here alongside Ok.
                    case Result.Ok: case Result.UserCancel: case Result.Cancelled: return true;
                    default: return false;
                }
            }
        }
        /// <summary>
        /// Any code whose integer value is non-negative counts as success, so which codes besides
        /// Ok pass depends on how Result is numbered.
        /// </summary>
        public bool IsSucceeded => (int)res >= 0;
        public bool IsAnyError => !IsSucceeded; // the viewer's open flow stops on it
        public bool IsOkOrNoChanges
        {
            get
            {
                switch (res)
                {
                    case Result.Ok: case Result.NoChanges: return true;
                    default: return false;
                }
            }
        }
        public bool IsUserCancel => res == Result.UserCancel;
        /// <summary>
        /// Unlike IsUserCancel, this is also true for Cancelled.
        /// </summary>
        public bool IsCancel() => res == Result.UserCancel || res == Result.Cancelled;
        public bool IsNotOk => !IsOk;

        public void ThrowIfResultWrong()
        {
            // Any code other than Ok and NoChanges throws, cancels included, and the message is
            // the ToString() text.
            if (!IsOkOrNoChanges) throw new Exception(ToString());
        }
        public static ResultInfo FromException(Exception e, string? text = null) => ralveto.Utils.parseException(e, text);

        /// <summary>
        /// Presets built with an object initializer skip the constructor, so info and user_info
        /// stay null and Serialize writes no string fields for them. Presets built through the
        /// constructor with null info, such as UnexpectedError, hold empty strings instead, and
        /// those are written.
        /// </summary>
        public static readonly ResultInfo Ok = new ResultInfo { res = Result.Ok, info = null, user_info = null };
        public static readonly ResultInfo NoChanges = new ResultInfo { res = Result.NoChanges };
        public static readonly ResultInfo UserCancel = new ResultInfo { res = Result.UserCancel, info = null, user_info = null };
        public static readonly ResultInfo ServerIsNotInitialized = new ResultInfo(Result.UnexpectedError, "server not inited", null);
        public static readonly ResultInfo AccessDenied = new ResultInfo(Result.AccessDenied, "Access denied", null);
        /// <summary>The caller passed arguments the method cannot work with (e.g. an invalid project reference).</summary>
        public static readonly ResultInfo BadCaller = new ResultInfo(Result.WrongParameters, "bad caller", null);
        public static readonly ResultInfo UnexpectedError = new ResultInfo(Result.UnexpectedError, null, null);
        // the scheduler's (020) cache errors: on this side, on the service's side, the hub call failing
        public static ResultInfo ErrorClientSide(string info) => new ResultInfo(Result.UnexpectedError, info);
        public static ResultInfo ErrorServerSide(string info) => new ResultInfo(Result.ServerDown, info);
        public static ResultInfo ErrorRpc(string info) => new ResultInfo(Result.RpcFailed, info);
        public static readonly ResultInfo IosLocalStorage = new ResultInfo { res = Result.UnexpectedError, info = "Trying to modify project on IOS with shared location" };
        public static readonly ResultInfo MethodIsNotImplemented = new ResultInfo() { res = Result.UnexpectedError, info = "Method is not implemented" };

        // IData.cs	

        public Result res { get; set; }
        public string? info { get; set; }
        public string? user_info { get; set; }

        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold exactly one message; the
        /// length-delimited and length overloads are for streams where more data follows.
        /// </summary>
        public static ResultInfo Deserialize(Stream stream)
        {
            ResultInfo instance = new ResultInfo();
            Deserialize(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// Expects a varint byte count in front of the message, as in protobuf length-delimited
        /// framing.
        /// </summary>
        public static ResultInfo DeserializeLengthDelimited(Stream stream)
        {
            ResultInfo instance = new ResultInfo();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// The caller supplies the byte count instead of a prefix in the stream.
        /// </summary>
        public static ResultInfo DeserializeLength(Stream stream, int length)
        {
            ResultInfo instance = new ResultInfo();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        public static ResultInfo Deserialize(byte[] buffer)
        {
            ResultInfo instance = new ResultInfo();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Fills the caller's instance and also returns a copy of it; properties absent from the
        /// buffer keep their earlier values, because only res is reset.
        /// </summary>
        public static ResultInfo Deserialize(byte[] buffer, ref ResultInfo instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        public static ResultInfo Deserialize(Stream stream, ref ResultInfo instance)
        {
            // Only res is reset: a missing field 1 means Ok, matching Serialize, which leaves Ok
            // out.
            instance.res = Result.Ok; //Set defaults
            while (true)
            {
                int keyByte = stream.ReadByte();
                // Here -1 at a key position is the normal end of the message; the bounded
                // overloads treat it as truncation instead.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // A single-byte key is the protobuf tag (field << 3) | wire type: 8 is field 1
                    // as a varint, 18 is field 2 and 26 is field 3, both length-delimited strings.
                    case 8:
                        // The varint is read as 64 bits and cut to int, so a negative code that
                        // Serialize sign-extended to 0xFFFFFFFFFFFFFFFF comes back as -1.
                        instance.res = (Result)(int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.user_info = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any other key, multi-byte ones included, is decoded in full. Field 0 is
                        // never valid in protobuf and aborts the read; other unknown fields are
                        // skipped, so data carrying extra fields can still be read.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key); continue;
                }
            }
            return instance;
        }

        public static ResultInfo DeserializeLengthDelimited(Stream stream, ref ResultInfo instance)
        {
            instance.res = Result.Ok; //Set defaults
            // The prefix is read before Position is evaluated, so limit falls just past the
            // message body. Example: a prefix of 5 read at position 0 leaves Position at 1, giving
            // a limit of 6.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before limit means the message was cut short.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.res = (Result)(int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.info = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.user_info = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key); continue;
                    }
                }
                else
                {
                    // Stopping exactly on limit ends the message; going past it means a field's
                    // length ran beyond the frame.
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }
        public static ResultInfo DeserializeLength(Stream stream, int length, ref ResultInfo instance)
        {
            instance.res = Result.Ok; //Set defaults
            // The limit counts from the current position plus the given length; otherwise the loop
            // matches the prefixed overload.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.res = (Result)(int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.info = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.user_info = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            ProtocolParser.SkipKey(stream, key); continue;
                    }
                }
                else
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }
        public static void Serialize(Stream stream, ResultInfo instance)
        {
            // Fields are written only when they differ from the protobuf default: Ok and null
            // strings are left out, but empty strings are still written.
            if (instance.res != Result.Ok)
            {
                stream.WriteByte(8);
                // The cast sign-extends negative codes into a ten-byte varint, and the readers cut
                // them back to int.
                ProtocolParser.WriteUInt64(stream, (UInt64)instance.res);
            }
            if (instance.info != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.info);
            }
            if (instance.user_info != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.user_info);
            }
        }

        public static byte[] SerializeToBytes(ResultInfo instance)
        {
            // Uses a pooled stream from ProtocolParser's manager, and ToArray copies the bytes out
            // before the using block hands the stream back. No length prefix is written, so the
            // result suits Deserialize(byte[]) rather than DeserializeLengthDelimited.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
