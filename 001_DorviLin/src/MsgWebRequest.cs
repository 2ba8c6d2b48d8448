/*
 * Carries an outgoing web request and the details of its result in one protocol buffer message.
 * The same object holds the URL, the content and the options on the way out, and the status code,
 * the response body, the response metadata and the error details on the way back. The three
 * deserializing loops share one tag table. Fields 1 to 15 have one-byte tags that are matched
 * directly, while fields 16 to 21 need two-byte tags and are matched after ReadKey decodes the
 * full key. Nested MsgMultipartFormDataItem and MsgNameValue entries are read through their
 * length-delimited deserializers and appended to lists that each loop creates when they are null.
 * Serialize writes each nested entry through a pooled buffer so that its length can go first, and
 * always writes the numeric and boolean fields, even when they are zero.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace DorviLin
{

    public partial class MsgWebRequest
    {
        /// <summary>
        /// Field 1, tag 10, a length-delimited string that Serialize leaves out when it is null.
        /// </summary>
        private string _Url;
        public string Url
        {
            get => _Url;
            set => _Url = value;
        }
        /// <summary>
        /// Field 2, one-byte tag 18. This tag is unrelated to field number 18 in the two-byte
        /// switch, which is Metadata.
        /// </summary>
        private string _ContentString;
        public string ContentString
        {
            get => _ContentString;
            set => _ContentString = value;
        }
        /// <summary>
        /// Field 3, tag 26, repeated: each item is written as its own length-prefixed entry, and
        /// reading appends one item per occurrence.
        /// </summary>
        private System.Collections.Generic.List<MsgMultipartFormDataItem> _ContentData;
        public System.Collections.Generic.List<MsgMultipartFormDataItem> ContentData
        {
            get => _ContentData;
            set => _ContentData = value;
        }
        /// <summary>
        /// Field 4, tag 34, a string that is omitted when null.
        /// </summary>
        private string _ContentFilePath;
        public string ContentFilePath
        {
            get => _ContentFilePath;
            set => _ContentFilePath = value;
        }
        /// <summary>
        /// Field 5, tag 40, a varint that is written even when it is 0 and is read as 64 bits and
        /// cast to int.
        /// </summary>
        private int _Timeout;
        public int Timeout
        {
            get => _Timeout;
            set => _Timeout = value;
        }
        /// <summary>
        /// Field 6, tag 50, a string that is omitted when null.
        /// </summary>
        private string _UserAgent;
        public string UserAgent
        {
            get => _UserAgent;
            set => _UserAgent = value;
        }
        /// <summary>
        /// Field 18, with the two-byte tag 146 1, holds repeated MsgNameValue entries kept apart
        /// from ResponseMetadata at field 13.
        /// </summary>
        private System.Collections.Generic.List<MsgNameValue> _Metadata;
        public System.Collections.Generic.List<MsgNameValue> Metadata
        {
            get => _Metadata;
            set => _Metadata = value;
        }
        /// <summary>
        /// Field 19, with tag bytes 152 1, a varint that is always written; the long passes through
        /// ulong in both directions, so its bits are kept as they are.
        /// </summary>
        private long _Options;
        public long Options
        {
            get => _Options;
            set => _Options = value;
        }
        /// <summary>
        /// Field 7, tag 56, a varint that is always written.
        /// </summary>
        private int _ResponseStatusCode;
        public int ResponseStatusCode
        {
            get => _ResponseStatusCode;
            set => _ResponseStatusCode = value;
        }
        /// <summary>
        /// Field 8, tag 66, a string that is omitted when null.
        /// </summary>
        private string _ResponseType;
        public string ResponseType
        {
            get => _ResponseType;
            set => _ResponseType = value;
        }
        /// <summary>
        /// Field 9, tag 72, written as a varint bool on every serialize, false included.
        /// </summary>
        private bool _asResponseStream;
        public bool asResponseStream
        {
            get => _asResponseStream;
            set => _asResponseStream = value;
        }
        /// <summary>
        /// Field 10, tag 82, raw bytes behind a varint length: null omits the field, and an empty
        /// array writes length 0.
        /// </summary>
        private byte[] _ResponseStream;
        public byte[] ResponseStream
        {
            get => _ResponseStream;
            set => _ResponseStream = value;
        }
        /// <summary>
        /// Field 11, tag 90, a string that is omitted when null.
        /// </summary>
        private string _ResponseFilePath;
        public string ResponseFilePath
        {
            get => _ResponseFilePath;
            set => _ResponseFilePath = value;
        }
        /// <summary>
        /// Field 12, tag 98, a string that is omitted when null.
        /// </summary>
        private string _Response;
        public string Response
        {
            get => _Response;
            set => _Response = value;
        }
        /// <summary>
        /// Field 13, tag 106, repeated MsgNameValue entries, one per occurrence.
        /// </summary>
        private System.Collections.Generic.List<MsgNameValue> _ResponseMetadata;
        public System.Collections.Generic.List<MsgNameValue> ResponseMetadata
        {
            get => _ResponseMetadata;
            set => _ResponseMetadata = value;
        }
        /// <summary>
        /// Field 14, tag 112, a varint that is always written.
        /// </summary>
        private int _Error;
        public int Error
        {
            get => _Error;
            set => _Error = value;
        }
        /// <summary>
        /// Field 15, tag 122, the last field number whose tag still fits in one byte: 15 &lt;&lt; 3
        /// | 2 = 122.
        /// </summary>
        private string _ErrorMessage;
        public string ErrorMessage
        {
            get => _ErrorMessage;
            set => _ErrorMessage = value;
        }
        /// <summary>
        /// Field 16, with tag bytes 130 1. From here on, tags take two varint bytes because 16
        /// &lt;&lt; 3 = 128 no longer fits in seven bits.
        /// </summary>
        private string _ErrorInfo;
        public string ErrorInfo
        {
            get => _ErrorInfo;
            set => _ErrorInfo = value;
        }
        /// <summary>
        /// Field 17, with tag bytes 136 1, a varint that is always written.
        /// </summary>
        private int _webExceptionStatus;
        public int webExceptionStatus
        {
            get => _webExceptionStatus;
            set => _webExceptionStatus = value;
        }
        /// <summary>
        /// Field 20, with tag bytes 162 1, a string that is omitted when null.
        /// </summary>
        private string _ContentType;
        public string ContentType
        {
            get => _ContentType;
            set => _ContentType = value;
        }
        /// <summary>
        /// Field 21, with tag bytes 170 1, the last field that Serialize writes.
        /// </summary>
        private string _CertificateFilePath;
        public string CertificateFilePath
        {
            get => _CertificateFilePath;
            set => _CertificateFilePath = value;
        }

        /// <summary>
        /// Parses until the end of the stream, so the stream must contain this one message and
        /// nothing after it.
        /// </summary>
        public static MsgWebRequest Deserialize(System.IO.Stream stream)
        {
            var instance = new MsgWebRequest();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count and then exactly that many bytes of message body.
        /// </summary>
        public static MsgWebRequest DeserializeLengthDelimited(System.IO.Stream stream)
        {
            MsgWebRequest instance = new MsgWebRequest();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Parses exactly length bytes from the current Position, with no prefix on the stream.
        /// </summary>
        public static MsgWebRequest DeserializeLength(System.IO.Stream stream, int length)
        {
            MsgWebRequest instance = new MsgWebRequest();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole array as one message and disposes the wrapping stream afterwards.
        /// </summary>
        public static MsgWebRequest Deserialize(byte[] buffer)
        {
            var instance = new MsgWebRequest();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance: scalar fields present in the buffer
        /// overwrite, and list fields append to what the instance already holds.
        /// </summary>
        public static MsgWebRequest Deserialize(byte[] buffer, MsgWebRequest instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The three lists are created when null so that repeated entries can be appended, which
        /// means an instance parsed from an empty stream has empty lists, not null ones.
        /// </summary>
        public static MsgWebRequest Deserialize(System.IO.Stream stream, MsgWebRequest instance)
        {
            if (instance.ContentData == null)
                instance.ContentData = new System.Collections.Generic.List<MsgMultipartFormDataItem>();
            if (instance.Metadata == null)
                instance.Metadata = new System.Collections.Generic.List<MsgNameValue>();
            if (instance.ResponseMetadata == null)
                instance.ResponseMetadata = new System.Collections.Generic.List<MsgNameValue>();
            // Each pass reads one byte, which for fields 1 to 15 is the whole tag, (field << 3) |
            // wire type. The loop ends normally only when ReadByte returns -1.
            while (true)
            {
                int num = stream.ReadByte();
                if (num == -1)
                    break;
                switch (num)
                {
                    case 10:
                        instance.Url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ContentString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        // Tag 26 is field 3 with wire type 2. The item reads its own length prefix
                        // and stops at it, leaving the stream at the next tag.
                        instance.ContentData.Add(MsgMultipartFormDataItem.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.ContentFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        // Tag 40 is field 5 with wire type 0, and the varint is read as 64 bits
                        // and then cast to int.
                        instance.Timeout = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 50:
                        instance.UserAgent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 56:
                        instance.ResponseStatusCode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        instance.ResponseType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        // Tag 72 is field 9 with wire type 0, read as a bool.
                        instance.asResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        instance.ResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 90:
                        instance.ResponseFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 98:
                        instance.Response = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        // Tag 106 is field 13, and each occurrence appends one MsgNameValue.
                        instance.ResponseMetadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                        continue;
                    case 112:
                        instance.Error = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 122:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // A byte that matches no one-byte tag starts a longer key, which ReadKey
                        // completes. For example, bytes 130 1 give 2 + (1 << 7) = 130 = 16 << 3 |
                        // 2, which is field 16, length-delimited.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                        // Only the field number picks the property here, and each case also
                        // compares the wire type before reading.
                        switch (key.Field)
                        {
                            case 0:
                                // Field 0 cannot occur in well-formed data, so parsing stops with
                                // an IOException.
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                // Field 16 is the first field whose tag needs two bytes.
                                instance.ErrorInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.webExceptionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                // Field number 18 here is Metadata. It is unrelated to the
                                // one-byte tag 18 above, which is field 2, ContentString.
                                instance.Metadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                                continue;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                // The varint is read as 64 bits and reinterpreted as long,
                                // matching the ulong cast in Serialize.
                                instance.Options = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.ContentType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.CertificateFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                // Any field not handled above is skipped by its wire type. For
                                // example, byte 8 is field 1 with wire type 0, which misses the
                                // one-byte switch and lands here.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Uses the same tag table as the unbounded loop, but the body ends at a length given by a
        /// prefix.
        /// </summary>
        public static MsgWebRequest DeserializeLengthDelimited(System.IO.Stream stream, MsgWebRequest instance)
        {
            if (instance.ContentData == null)
                instance.ContentData = new System.Collections.Generic.List<MsgMultipartFormDataItem>();
            if (instance.Metadata == null)
                instance.Metadata = new System.Collections.Generic.List<MsgNameValue>();
            if (instance.ResponseMetadata == null)
                instance.ResponseMetadata = new System.Collections.Generic.List<MsgNameValue>();
            // For example, if the prefix is 30 and the stream stands at Position 6 after reading
            // it, parsing stops at Position 36.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                // Reaching limit exactly ends the message, while overshooting means the last field
                // ran past the declared body, which throws.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int num = stream.ReadByte();
                // A stream that ends before limit is an error here, whereas the unbounded loop
                // treats end of stream as success.
                if (num == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num)
                {
                    case 10:
                        instance.Url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ContentString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        // Nested items consume their own prefixed bytes, and those bytes count
                        // toward this message's limit.
                        instance.ContentData.Add(MsgMultipartFormDataItem.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.ContentFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.Timeout = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 50:
                        instance.UserAgent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 56:
                        instance.ResponseStatusCode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        instance.ResponseType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        instance.asResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        instance.ResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 90:
                        instance.ResponseFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 98:
                        instance.Response = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.ResponseMetadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                        continue;
                    case 112:
                        instance.Error = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 122:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                        // The two-byte keys are matched by field number just as in the unbounded
                        // loop.
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.ErrorInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.webExceptionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.Metadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                                continue;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.Options = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.ContentType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.CertificateFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded like the length-delimited form, but the caller gives the byte count and the
        /// stream carries no prefix.
        /// </summary>
        public static MsgWebRequest DeserializeLength(System.IO.Stream stream, int length, MsgWebRequest instance)
        {
            if (instance.ContentData == null)
                instance.ContentData = new System.Collections.Generic.List<MsgMultipartFormDataItem>();
            if (instance.Metadata == null)
                instance.Metadata = new System.Collections.Generic.List<MsgNameValue>();
            if (instance.ResponseMetadata == null)
                instance.ResponseMetadata = new System.Collections.Generic.List<MsgNameValue>();
            // The limit is absolute: at Position 100 with length 40, fields are read until
            // Position 140.
            long limit = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int num = stream.ReadByte();
                // Running out of data before limit throws instead of returning a partial message.
                if (num == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num)
                {
                    case 10:
                        instance.Url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ContentString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.ContentData.Add(MsgMultipartFormDataItem.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.ContentFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.Timeout = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 50:
                        instance.UserAgent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 56:
                        instance.ResponseStatusCode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        instance.ResponseType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        instance.asResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        instance.ResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 90:
                        instance.ResponseFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 98:
                        instance.Response = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.ResponseMetadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                        continue;
                    case 112:
                        instance.Error = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 122:
                        instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                        // Fields 16 to 21 are matched here after ReadKey has decoded their
                        // two-byte tags.
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.ErrorInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.webExceptionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.Metadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                                continue;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    continue;
                                instance.Options = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.ContentType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    continue;
                                instance.CertificateFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in a fixed order that is not field-number order, because Metadata and
        /// Options follow UserAgent. The readers above accept any order because they dispatch on
        /// each tag.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, MsgWebRequest instance)
        {
            // Strings are written only when non-null, as a tag byte followed by length-prefixed
            // text.
            if (instance.Url != null)
            {
                stream.WriteByte((byte)10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Url);
            }
            if (instance.ContentString != null)
            {
                stream.WriteByte((byte)18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ContentString);
            }
            // A null list writes nothing, and an empty list writes nothing too, so both read back
            // as an empty list.
            if (instance.ContentData != null)
            {
                foreach (MsgMultipartFormDataItem contentData in instance.ContentData)
                {
                    stream.WriteByte((byte)26);
                    // The item is serialized into a pooled buffer first because its byte length
                    // must come before it; WriteTo then copies the buffer to the output.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MsgMultipartFormDataItem.Serialize(ms, contentData);
                        // The length is written as a uint varint, which is the prefix the nested
                        // DeserializeLengthDelimited reads back.
                        uint num = (uint)((System.IO.Stream)ms).Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        ((System.IO.MemoryStream)ms).WriteTo(stream);
                    }
                }
            }
            if (instance.ContentFilePath != null)
            {
                stream.WriteByte((byte)34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ContentFilePath);
            }
            // Timeout has no absent state, so it is written every time: 0 becomes tag 40 followed
            // by a single 0 byte.
            stream.WriteByte((byte)40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Timeout);
            if (instance.UserAgent != null)
            {
                stream.WriteByte((byte)50);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.UserAgent);
            }
            if (instance.Metadata != null)
            {
                foreach (MsgNameValue metadatum in instance.Metadata)
                {
                    // Bytes 146 1 are the varint for 146 = 18 << 3 | 2, the two-byte tag of
                    // Metadata, field 18.
                    stream.Write(new byte[2]
                    {
            146,
            1
                    }, 0, 2);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MsgNameValue.Serialize(ms, metadatum);
                        uint num = (uint)((System.IO.Stream)ms).Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        ((System.IO.MemoryStream)ms).WriteTo(stream);
                    }
                }
            }
            // Bytes 152 1 encode 152 = 19 << 3 | 0, the tag of Options, which is always written.
            stream.Write(new byte[2]
            {
        152,
        1
            }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Options);
            // ResponseStatusCode is field 7 with tag 56 = 7 << 3 | 0 and is written even when it
            // is 0.
            stream.WriteByte((byte)56);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ResponseStatusCode);
            if (instance.ResponseType != null)
            {
                stream.WriteByte((byte)66);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ResponseType);
            }
            // The bool goes out as a varint after tag 72 = 9 << 3 | 0, on every call.
            stream.WriteByte((byte)72);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.asResponseStream);
            // A null ResponseStream omits field 10 completely.
            if (instance.ResponseStream != null)
            {
                stream.WriteByte((byte)82);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ResponseStream);
            }
            if (instance.ResponseFilePath != null)
            {
                stream.WriteByte((byte)90);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ResponseFilePath);
            }
            if (instance.Response != null)
            {
                stream.WriteByte((byte)98);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Response);
            }
            if (instance.ResponseMetadata != null)
            {
                foreach (MsgNameValue responseMetadatum in instance.ResponseMetadata)
                {
                    // Tag 106 = 13 << 3 | 2 is written once for each ResponseMetadata entry.
                    stream.WriteByte((byte)106);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MsgNameValue.Serialize(ms, responseMetadatum);
                        uint num = (uint)((System.IO.Stream)ms).Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        ((System.IO.MemoryStream)ms).WriteTo(stream);
                    }
                }
            }
            // Error is field 14 and is written even when it is 0.
            stream.WriteByte((byte)112);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Error);
            if (instance.ErrorMessage != null)
            {
                stream.WriteByte((byte)122);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ErrorMessage);
            }
            if (instance.ErrorInfo != null)
            {
                // Bytes 130 1 encode 130 = 16 << 3 | 2, the tag for ErrorInfo.
                stream.Write(new byte[2]
                {
          130,
          1
                }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ErrorInfo);
            }
            // Bytes 136 1 encode 136 = 17 << 3 | 0, and webExceptionStatus is always written.
            stream.Write(new byte[2]
            {
        136,
        1
            }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.webExceptionStatus);
            if (instance.ContentType != null)
            {
                // Bytes 162 1 encode 162 = 20 << 3 | 2, the tag for ContentType.
                stream.Write(new byte[2]
                {
          162,
          1
                }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ContentType);
            }
            // This early return skips only the last field. Any field written after this point
            // would also be skipped whenever CertificateFilePath is null.
            if (instance.CertificateFilePath == null)
                return;
            // Bytes 170 1 encode 170 = 21 << 3 | 2, the tag for CertificateFilePath.
            stream.Write(new byte[2]
            {
        170,
        1
            }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.CertificateFilePath);
        }

        public static byte[] SerializeToBytes(MsgWebRequest instance)
        {
            // Serializes into a pooled stream and copies it out with ToArray before disposal
            // returns the stream to its pool.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ((System.IO.MemoryStream)ms).ToArray();
            }
        }
    }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
