/*
 * Reads and writes clash test result records in the protocol-buffers wire format: where a result's
 * cache file lives locally and in the cloud, plus oriented box geometry. SClashesTestResult nests
 * an SFileLocation, and SBox nests two SBoxD values, which in turn nest vector messages. On write,
 * each nested value goes into a pooled temporary stream first so that its byte length can be
 * written before it; on read, the matching DeserializeLengthDelimited fills the nested field in
 * place through ref. Each type has three read modes that differ only in where the message ends: at
 * the end of the stream, at a varint length prefix, or at a length the caller gives. Reading
 * merges into an existing instance, so fields missing from the input keep their earlier values.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Data.Common;

namespace Evvirel.Clashes
{
    /// <summary>
    /// Value type, so a copy taken from a property or a collection indexer is a separate value;
    /// MakeNew and the ref deserializers change only the variable they are given.
    /// </summary>
    public struct SFileLocation 
    {
        /// <summary>
        /// Relative folder prefix that MakeNew joins to the generated name with '/', so file_name
        /// is a path relative to the project folder rather than a bare name.
        /// </summary>
        public const string SUB_FOLDER = ".clashes";

        /// <summary>
        /// local file name inside SUB_FOLDER
        /// </summary>
        public string file_name { get; set; }
        
        /// <summary> hash of the unpacked cache </summary>
        public ulong hash { get; set; }

        /// <summary>
        /// Written as a varint after a cast to ulong and read back through a (long) cast, so a
        /// negative value survives the round trip but takes ten bytes on the wire.
        /// </summary>
        public  long size { get; set; }

        /// <summary>
        /// Holds SFileLocation.Flags bits as an int; read the compression kind by masking with
        /// COMPRESS_MASK and comparing the result, as described at Flags.
        /// </summary>
        public int cloud_flags  { get; set; }
        /// <summary>
        /// cloud_hash and cloud_size are serialized even when CLOUD_EXIST is clear, so the wire
        /// cannot show whether they are present; a reader must check CLOUD_EXIST in cloud_flags
        /// before trusting them.
        /// </summary>
        public  ulong cloud_hash { get; set; }
        public  long cloud_size { get; set; }

        /// <summary>
        /// Bit 0 is CLOUD_EXIST and bits 1–2 encode compression. LZMA2 (6) includes the DEFLATE bit
        /// (2), so a test like (flags &amp; DEFLATE) != 0 is true for both; compare (flags &amp;
        /// COMPRESS_MASK) instead, which gives 0 for none, 2 for DEFLATE and 6 for LZMA2. Example:
        /// cloud_flags 7 masks to 6, which means LZMA2 with CLOUD_EXIST set.
        /// </summary>
        [Flags]
        public enum Flags
        {
            NONE = 0,
            CLOUD_EXIST = 1, // cloud_hash, cloud_size exist. For validation
            DEFLATE = 1 << 1,
            LZMA2 = (1 << 1) | (1 << 2),
            COMPRESS_MASK = (1 << 1) | (1 << 2)
        }

        /// <summary>
        /// Prepares the location for a new result. It replaces cloud_flags with LZMA2 alone, which
        /// also clears CLOUD_EXIST, and builds file_name from vim.Hash.Long of the GUID's default
        /// string form. hash, size, cloud_hash and cloud_size keep whatever they held before, so on
        /// a reused value they must be reset separately.
        /// </summary>
        public void MakeNew(Guid GUID)
        {
            cloud_flags = (int)Flags.LZMA2; 
            
            // file_name has no leading separator, so Path.Combine in FullLocalPath appends it to
            // the project folder instead of treating it as a rooted path that replaces that
            // folder.
            file_name = SUB_FOLDER + "/" + vim.Hash.Long(GUID.ToString()).ToString() + ".db";
        }

        /// <summary>
        /// Resolves file_name against the project folder. file_name must be set first, by MakeNew
        /// or by deserialization; a default struct has a null file_name, which Path.Combine rejects
        /// with ArgumentNullException.
        /// </summary>
        public string FullLocalPath(ralveto.Project prj)
        {
            return Path.Combine(prj.Prj4_FolderPath(), file_name);
        }

        #region Serialize with External Dependencies

        /// <summary>
        /// These convenience readers create a default instance and delegate to the ref overloads
        /// below; they differ only in how the end of the message is found.
        /// </summary>
        public static SFileLocation Deserialize(Stream stream)
        {
            SFileLocation instance = new SFileLocation();
            Deserialize(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// Expects a varint byte-count prefix before the fields, which is the form an outer
        /// Serialize writes for a nested message.
        /// </summary>
        public static SFileLocation DeserializeLengthDelimited(Stream stream)
        {
            SFileLocation instance = new SFileLocation();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        /// <summary>
        /// For a message whose length the caller already knows from an enclosing frame; no prefix
        /// is read.
        /// </summary>
        public static SFileLocation DeserializeLength(Stream stream, int length)
        {
            SFileLocation instance = new SFileLocation();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the buffer must hold exactly
        /// one message with no length prefix.
        /// </summary>
        public static SFileLocation Deserialize(byte[] buffer)
        {
            SFileLocation instance = new SFileLocation();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Merges the buffer into the caller's variable; because of the ref, that variable and the
        /// returned copy both hold the result.
        /// </summary>
        public static SFileLocation Deserialize(byte[] buffer, ref SFileLocation instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Reads keys until ReadByte reports end of stream, so the message must run to the end of
        /// the stream; use the length-based readers when other data follows. Each key byte is
        /// (field &lt;&lt; 3) | wire type: 10 is field 1 length-delimited, 17 is field 2 fixed64,
        /// 24 and 32 are fields 3 and 4 varint, 41 is field 5 fixed64, and 48 is field 6 varint. A
        /// field that appears twice overwrites the earlier value.
        /// </summary>
        public static SFileLocation Deserialize(Stream stream, ref SFileLocation instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                // Here, end of stream between fields is the normal way to stop; in the
                // length-bounded readers it throws instead.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        // Fixed64 reads exactly eight bytes, so hash keeps its full 64-bit width
                        // without varint growth.
                        instance.hash = ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 24:
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        // The (int) cast keeps the low 32 bits, which undoes the sign-extending
                        // (ulong) cast in Serialize, so a negative flags value round-trips.
                        instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.cloud_hash = ProtocolParser.ReadFixed64(stream);
                        continue;
                    case 48:
                        instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Any other key byte is decoded as a full, possibly multi-byte key and
                    // skipped. That includes a known field number arriving with a different wire
                    // type, such as 8 (field 1 as a varint). Field 0 is never valid in protobuf,
                    // so it signals that reading has lost alignment with the stream.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }
        /// <summary>
        /// Reads a varint length prefix, then reads fields until the stream Position reaches the
        /// end it marks, so the stream must support Position. Example: a prefix of 20 that leaves
        /// Position at 11 gives a limit of 31.
        /// </summary>
        public static SFileLocation DeserializeLengthDelimited(Stream stream, ref SFileLocation instance)
        {
            long limit = (long)ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Reaching end of stream before the limit means the prefix promised more bytes
                    // than the stream holds.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.file_name = ProtocolParser.ReadString(stream);
                            continue;
                        case 17:
                            instance.hash = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 24:
                            instance.size = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 41:
                            instance.cloud_hash = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 48:
                            instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            // A field that straddles the limit leaves Position beyond it; that case throws rather
            // than returning a partly framed message. Example: limit 31 and a string that ends at
            // 33.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        /// <summary>
        /// Same bounded read as DeserializeLengthDelimited, except that the caller supplies the
        /// length, so no prefix is consumed; the limit is measured from the current Position.
        /// </summary>
        public static SFileLocation DeserializeLength(Stream stream, int length, ref SFileLocation instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.file_name = ProtocolParser.ReadString(stream);
                            continue;
                        case 17:
                            instance.hash = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 24:
                            instance.size = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 32:
                            instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 41:
                            instance.cloud_hash = ProtocolParser.ReadFixed64(stream);
                            continue;
                        case 48:
                            instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Writes fields in field-number order with no length prefix; a caller nesting this message
        /// must add one, as SClashesTestResult.Serialize does. file_name is skipped when null, so a
        /// merging reader keeps its previous name. Every other field is written even when zero, so
        /// zeros overwrite on merge.
        /// </summary>
        public static void Serialize(Stream stream, SFileLocation instance)
        {
            string valueFileName = instance.file_name;
            if (valueFileName!=null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, valueFileName);
            }
            stream.WriteByte(17);
            ProtocolParser.WriteFixed64(stream, instance.hash);
            stream.WriteByte(24);
            // A negative size becomes a large ulong and is written as a ten-byte varint.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_flags);
            stream.WriteByte(41);
            ProtocolParser.WriteFixed64(stream, instance.cloud_hash);
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_size);
        }
        /// <summary>
        /// Serializes into a pooled stream and copies the bytes out with ToArray before the using
        /// block releases the stream, so the returned array does not depend on the pooled buffer.
        /// </summary>
        public static byte[] SerializeToBytes(SFileLocation instance)
        {
            using (MemoryStream ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }

    /// <summary>
    /// Only guid (field 1) and FileLocation (field 2) go on the wire. db_id and IsRO are neither
    /// written nor read, so they are default after the plain Deserialize overloads and unchanged
    /// after the ref overloads.
    /// </summary>
    public struct SClashesTestResult
    {
        /// <summary>
        /// A field rather than a property so that the deserializers can pass it by ref and fill it
        /// in place.
        /// </summary>
        public SFileLocation FileLocation;

        public long db_id;

        public bool IsRO;

        /// <summary>
        /// Wire-facing view of GUID: the getter converts GUID through Utils.toBytes and the setter
        /// converts back through Utils.fromBytes, so GUID is the value actually stored.
        /// </summary>
        public byte[] guid { get => Utils.toBytes(GUID); set => GUID = Utils.fromBytes(value); }

        public  Guid GUID;

        #region Serialize with External Dependencies

        public static SClashesTestResult Deserialize(Stream stream)
        {
            SClashesTestResult instance = new SClashesTestResult();
            Deserialize(stream, ref instance);
            return instance;
        }
        public static SClashesTestResult DeserializeLengthDelimited(Stream stream)
        {
            SClashesTestResult instance = new SClashesTestResult();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        public static SClashesTestResult DeserializeLength(Stream stream, int length)
        {
            SClashesTestResult instance = new SClashesTestResult();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        public static SClashesTestResult Deserialize(byte[] buffer)
        {
            SClashesTestResult instance = new SClashesTestResult();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        public static SClashesTestResult Deserialize(byte[] buffer, ref SClashesTestResult instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Key 10 sets GUID through the guid property. Key 18 is a length-prefixed SFileLocation
        /// read into instance.FileLocation in place, so if field 2 appears twice the second
        /// occurrence merges into the location already read instead of replacing it.
        /// </summary>
        public static SClashesTestResult Deserialize(Stream stream, ref SClashesTestResult instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        instance.guid = ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        // The nested call reads its own length prefix and stops at its own limit,
                        // which leaves the stream at the next outer key.
                        SFileLocation.DeserializeLengthDelimited(stream, ref instance.FileLocation);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }
        /// <summary>
        /// The outer limit bounds the whole record, and the nested FileLocation read has its own
        /// inner limit. If the inner limit runs past the outer one, Position ends beyond the outer
        /// limit and the check after the loop throws.
        /// </summary>
        public static SClashesTestResult DeserializeLengthDelimited(Stream stream, ref SClashesTestResult instance)
        {
            long limit = (long)ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 18:
                            SFileLocation.DeserializeLengthDelimited(stream, ref instance.FileLocation);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        /// <summary>
        /// Bounded by a caller-given length instead of a prefix; otherwise it matches
        /// DeserializeLengthDelimited, including the in-place nested read.
        /// </summary>
        public static SClashesTestResult DeserializeLength(Stream stream, int length, ref SClashesTestResult instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 18:
                            SFileLocation.DeserializeLengthDelimited(stream, ref instance.FileLocation);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// guid is written only when the property returns a non-null array. FileLocation is always
        /// written, even when default. It is serialized into a pooled temporary stream first
        /// because its byte count is needed as the varint prefix that
        /// SFileLocation.DeserializeLengthDelimited reads back. Example: a 30-byte inner message is
        /// written as key 18, a one-byte length 30, then the 30 bytes.
        /// </summary>
        public static void Serialize(Stream stream, SClashesTestResult instance)
        {
            byte[] valueGuid = instance.guid;
            if (valueGuid!=null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, valueGuid);
            }
            stream.WriteByte(18);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SFileLocation.Serialize(msInner, instance.FileLocation);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                // WriteTo copies the stream's whole contents regardless of msInner's Position, so
                // no rewind is needed after Serialize.
                msInner.WriteTo(stream);
            }
        }
        /// <summary>
        /// The output has no outer prefix; read it back with Deserialize(byte[]), not
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestResult instance)
        {
            using (MemoryStream ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }

    /// <summary>
    /// Box made of Center and Ext as double-precision Vector3d values and Up and Right as
    /// single-precision Vector3 values. All four are nested messages, fields 1 to 4 with keys 10,
    /// 18, 26 and 34, and each is always written with a length prefix.
    /// </summary>
    public struct SBoxD
    {
        public vim.Vector3d Center;

        public vim.Vector3d Ext;

        public vim.Vector3 Up;
        public vim.Vector3 Right;

        #region Serialize with External Dependencies

        public static SBoxD Deserialize(Stream stream)
        {
            SBoxD instance = new SBoxD();
            Deserialize(stream, ref instance);
            return instance;
        }
        public static SBoxD DeserializeLengthDelimited(Stream stream)
        {
            SBoxD instance = new SBoxD();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        public static SBoxD DeserializeLength(Stream stream, int length)
        {
            SBoxD instance = new SBoxD();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        public static SBoxD Deserialize(byte[] buffer)
        {
            SBoxD instance = new SBoxD();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        public static SBoxD Deserialize(byte[] buffer, ref SBoxD instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Each case passes the stream to the vector type's length-delimited reader with a ref to
        /// the field, so vectors are filled in place and a vector missing from the input keeps its
        /// earlier value.
        /// </summary>
        public static SBoxD Deserialize(Stream stream, ref SBoxD instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Center);
                        continue;
                    case 18:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Ext);
                        continue;
                    case 26:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
                        continue;
                    case 34:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Right);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }
        /// <summary>
        /// The outer limit check also catches a vector whose own length prefix runs past this box's
        /// boundary, because Position then ends beyond the limit.
        /// </summary>
        public static SBoxD DeserializeLengthDelimited(Stream stream, ref SBoxD instance)
        {
            long limit = (long)ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Center);
                            continue;
                        case 18:
                            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Ext);
                            continue;
                        case 26:
                            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
                            continue;
                        case 34:
                            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Right);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        /// <summary>
        /// Same field handling as the other readers, bounded by a length the caller gives; used
        /// when the enclosing frame has already consumed the prefix.
        /// </summary>
        public static SBoxD DeserializeLength(Stream stream, int length, ref SBoxD instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Center);
                            continue;
                        case 18:
                            vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Ext);
                            continue;
                        case 26:
                            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
                            continue;
                        case 34:
                            vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Right);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Writes the four vectors in field order, each through its own pooled temporary stream so
        /// that the length prefix is known before the body. No field is optional, so the output
        /// always contains four keys.
        /// </summary>
        public static void Serialize(Stream stream, SBoxD instance)
        {
            stream.WriteByte(10);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3d.Serialize(msInner, instance.Center);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                msInner.WriteTo(stream);
            }
            stream.WriteByte(18);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3d.Serialize(msInner, instance.Ext);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                msInner.WriteTo(stream);
            }
            stream.WriteByte(26);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3.Serialize(msInner, instance.Up);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                msInner.WriteTo(stream);
            }
            stream.WriteByte(34);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3.Serialize(msInner, instance.Right);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                msInner.WriteTo(stream);
            }
        }
        /// <summary>
        /// Produces an unprefixed box encoding; pair it with Deserialize(byte[]) when reading.
        /// </summary>
        public static byte[] SerializeToBytes(SBoxD instance)
        {
            using (MemoryStream ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }

    /// <summary>
    /// A class, unlike the structs it contains: the deserializers take instance without ref and
    /// fill its Abs and Bind fields directly, so the caller's object is changed and that same
    /// object is returned. Abs and Bind are fields so they can be passed by ref into the SBoxD
    /// readers.
    /// </summary>
    public class SBox 
    {
        public SBoxD Abs;

        public SBoxD Bind;

        #region Serialize with External Dependencies

        public static SBox Deserialize(Stream stream)
        {
            SBox instance = new SBox();
            Deserialize(stream, instance);
            return instance;
        }
        public static SBox DeserializeLengthDelimited(Stream stream)
        {
            SBox instance = new SBox();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static SBox DeserializeLength(Stream stream, int length)
        {
            SBox instance = new SBox();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static SBox Deserialize(byte[] buffer)
        {
            SBox instance = new SBox();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static SBox Deserialize(byte[] buffer, SBox instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Same key layout as SClashesTestResult: keys 10 and 18 are two length-delimited SBoxD
        /// messages, Abs and Bind. instance must not be null, because its fields are taken by ref.
        /// </summary>
        public static SBox Deserialize(Stream stream, SBox instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Abs);
                        continue;
                    case 18:
                        SBoxD.DeserializeLengthDelimited(stream, ref instance.Bind);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }
        /// <summary>
        /// The outer limit covers both boxes, and each SBoxD read checks its own inner limit as
        /// well.
        /// </summary>
        public static SBox DeserializeLengthDelimited(Stream stream, SBox instance)
        {
            long limit = (long)ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            SBoxD.DeserializeLengthDelimited(stream, ref instance.Abs);
                            continue;
                        case 18:
                            SBoxD.DeserializeLengthDelimited(stream, ref instance.Bind);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        /// <summary>
        /// Caller-given length instead of a prefix; otherwise identical to
        /// DeserializeLengthDelimited.
        /// </summary>
        public static SBox DeserializeLength(Stream stream, int length, SBox instance)
        {
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            SBoxD.DeserializeLengthDelimited(stream, ref instance.Abs);
                            continue;
                        case 18:
                            SBoxD.DeserializeLengthDelimited(stream, ref instance.Bind);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else
                    break;
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Abs and Bind are always written, each prefixed with the length of its buffered encoding.
        /// Each SBoxD buffers four vectors of its own, so one SBox write uses pooled streams nested
        /// two levels deep, in sequence.
        /// </summary>
        public static void Serialize(Stream stream, SBox instance)
        {
            stream.WriteByte(10);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SBoxD.Serialize(msInner, instance.Abs);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                msInner.WriteTo(stream);
            }
            stream.WriteByte(18);
            using (MemoryStream msInner = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SBoxD.Serialize(msInner, instance.Bind);
                uint length = (uint)msInner.Length;
                ProtocolParser.WriteUInt32(stream, length);
                msInner.WriteTo(stream);
            }
        }
        /// <summary>
        /// Produces a whole box with no outer prefix; read it back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SBox instance)
        {
            using (MemoryStream ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }
}
