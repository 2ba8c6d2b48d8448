/*
 * Holds a settings record for loading closed-issue content and for cache clean-up, and converts it
 * to and from protocol-buffer bytes through SilentOrbit's ProtocolParser. Reading flows from the
 * public Deserialize overloads, through ReadUntil when a length bounds the message, into
 * ReadField. ReadField matches one-byte keys and fills properties, including merging the nested
 * CDE record. Writing goes through Serialize, which emits every scalar field in field-number
 * order. The nested CDE is first written to a pooled buffer so its length can be written before
 * its bytes. A new instance starts with false, zero and null values until SetDefaults or a
 * deserialize call fills it.
 */
namespace vim
{
    /// <summary>
    /// Top-level record. On the wire it has two bool fields, numbered 1 and 2, and one embedded CDE
    /// message, numbered 3.
    /// </summary>
    [SilentOrbit.ProtocolBuffers.ProtoContract()]
    public class LoadFullCahceAndGCSettings
    {
        /// <summary>
        /// Used by SetDefaults as the per-issue file size cap, in MB.
        /// </summary>
        public const int CDE_DEFAULT_IssueMaxFileSizeMB = 20;
        public const bool CdeEnableRemovingDocsDefault = true;
        /// <summary>
        /// SetDefaults uses this one value for all three day-count fields:
        /// RemoveBySyncOpenDateDays, RemoveDocsByLastOpeningDateAfterDays and
        /// RemoveDocsByLastSyncDateAfterDays.
        /// </summary>
        public const int CdeRemovingDocsAfterDaysDefault = 14;

        [SilentOrbit.ProtocolBuffers.ProtoMember(1, IsRequired = false, Name = "LoadClosedIssuesContent", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public bool LoadClosedIssuesContent { get; set; }
        
        [SilentOrbit.ProtocolBuffers.ProtoMember(2, IsRequired = false, Name = "UnloadClosedIssuesContent", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public bool UnloadClosedIssuesContent { get; set; }
        
        /// <summary>
        /// Can be null on a fresh instance or after reading bytes that lack field 3. In that case
        /// Serialize writes no field 3 at all.
        /// </summary>
        [SilentOrbit.ProtocolBuffers.ProtoMember(3, IsRequired = false, Name = "cde", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public CDE cde { get; set; }

#region SetDeafaults BEGIN
        /// <summary>
        /// Nothing calls this automatically, neither the constructor nor any Deserialize overload.
        /// Calling it and then Deserialize(buffer, instance) lays stored values over these
        /// defaults, because fields absent from the bytes are left untouched.
        /// </summary>
        public void SetDefaults()
        {
            LoadClosedIssuesContent = false;
            UnloadClosedIssuesContent = true;
            // Assigns a brand-new CDE, so any earlier CDE values on this instance are dropped
            // rather than merged.
            cde = new CDE()
            {
                IssueFilter = (int)CDE.IssueFilterEnum.CurrentIssues,

                EnableMaxFileSize = true,
                MaxFileSizeMB = 100,

                EnableMaxTempSize = true,
                MaxTempSizeMB = 500,

                EnableRemoveBySyncOpenDate = true,
                RemoveBySyncOpenDate = (int)CDE.RemoveBySyncOpenDateEnum.Synced,
                RemoveBySyncOpenDateDays = CdeRemovingDocsAfterDaysDefault,

                existIssueMaxFileSize = true,
                IssueMaxFileSizeMB = CDE_DEFAULT_IssueMaxFileSizeMB,

                SplittedRemovingDocsSettingsExist = true,
                EnableRemoveDocsByLastOpeningDate  = true,
                RemoveDocsByLastOpeningDateAfterDays = CdeRemovingDocsAfterDaysDefault,
                EnableRemoveDocsByLastSyncDate = true,
                RemoveDocsByLastSyncDateAfterDays = CdeRemovingDocsAfterDaysDefault,
            };
        }
#endregion

        /// <summary>
        /// Reads until the stream reports end of data. The whole remaining stream must therefore
        /// hold exactly one message.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(System.IO.Stream stream)
        {
            var instance = new LoadFullCahceAndGCSettings();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte-length prefix in front of the message. This suits a message stored
        /// among other data.
        /// </summary>
        public static LoadFullCahceAndGCSettings DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new LoadFullCahceAndGCSettings();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte length, and it is measured from the current stream
        /// position.
        /// </summary>
        public static LoadFullCahceAndGCSettings DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new LoadFullCahceAndGCSettings();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream, so the end of the array ends the message.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(byte[] buffer)
        {
            var instance = new LoadFullCahceAndGCSettings();
            using (var memoryStream = new System.IO.MemoryStream(buffer))
                Deserialize(memoryStream, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance rather than a new one. Properties whose fields are missing
        /// from the buffer keep their current values.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(byte[] buffer, LoadFullCahceAndGCSettings instance)
        {
            using (var memoryStream = new System.IO.MemoryStream(buffer))
                Deserialize(memoryStream, instance);
            return instance;
        }

        /// <summary>
        /// Merges into instance: each field found overwrites one property. A repeated field ends
        /// with its last value. No field is ever cleared.
        /// </summary>
        public static LoadFullCahceAndGCSettings Deserialize(System.IO.Stream stream, LoadFullCahceAndGCSettings instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                // ReadByte returns -1 only at end of stream. Here that is the normal stop, not an
                // error, because this overload has no length limit.
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static LoadFullCahceAndGCSettings DeserializeLengthDelimited(System.IO.Stream stream, LoadFullCahceAndGCSettings instance)
        {
            // The prefix is a varint. Adding the position after it gives the absolute end offset.
            // For example, prefix 5 read by position 10 gives a limit of 15.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        public static LoadFullCahceAndGCSettings DeserializeLength(System.IO.Stream stream, int length, LoadFullCahceAndGCSettings instance)
        {
            // Needs a stream that reports Position; ReadUntil compares against Position on every
            // loop.
            long limit = stream.Position + length;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        /// <summary>
        /// Reads fields while the position is short of limit. A stream that ends early raises
        /// EndOfStreamException.
        /// </summary>
        private static void ReadUntil(System.IO.Stream stream, long limit, LoadFullCahceAndGCSettings instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            // A field whose value runs across the limit leaves Position beyond it. For example,
            // limit 15 and a varint ending at 16 raise this exception.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
        }

        private static void ReadField(System.IO.Stream stream, int keyByte, LoadFullCahceAndGCSettings instance)
        {
            // Each key byte is (field number << 3) | wire type. 8 is field 1 varint, 16 is field 2
            // varint, and 26 is field 3 with wire type 2, which is length-delimited.
            switch (keyByte)
            {
                case 8:
                    instance.LoadClosedIssuesContent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    break;
                case 16:
                    instance.UnloadClosedIssuesContent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    break;
                // A second field 3 in the same input merges into the existing CDE instead of
                // replacing it. Fields present in both take the later value.
                case 26:
                    if (instance.cde == null)
                        instance.cde = CDE.DeserializeLengthDelimited(stream);
                    else
                        CDE.DeserializeLengthDelimited(stream, instance.cde);
                    break;
                default:
                    // Any key not matched above goes here, including multi-byte keys for field
                    // numbers above 15. ReadKey finishes decoding the key from its first byte plus
                    // the stream.
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    // A field number of 0 cannot be a valid key, so it is reported as stream
                    // corruption rather than skipped.
                    if (key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    // Skips the value of the unknown field according to its wire type. Bytes
                    // holding fields this class does not know still load.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        /// <summary>
        /// Writes both bools every time, even when false, so the output always contains fields 1
        /// and 2. Field 3 appears only when cde is set.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, LoadFullCahceAndGCSettings instance)
        {
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.LoadClosedIssuesContent);
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.UnloadClosedIssuesContent);
            // Field 3 needs its byte length before its content. CDE is therefore serialized into a
            // pooled temporary stream first. For example, a 30-byte CDE is written as 26, then the
            // one-byte varint 30, then the 30 bytes.
            var cdeValue = instance.cde;
            if (cdeValue != null)
            {
                stream.WriteByte(26);
                using (var nested = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    CDE.Serialize(nested, cdeValue);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)nested.Length);
                    // Copies the buffered CDE bytes after the length prefix. The using block then
                    // returns the pooled stream.
                    nested.WriteTo(stream);
                }
            }
        }

        /// <summary>
        /// Serializes into a pooled stream, then copies its contents into a new array that the
        /// caller owns.
        /// </summary>
        public static byte[] SerializeToBytes(LoadFullCahceAndGCSettings instance)
        {
            using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
        
        /// <summary>
        /// Nested cache settings record. Its 15 scalar fields are numbered 1 to 15, so every key
        /// fits in one byte: 8 through 120 in steps of 8.
        /// </summary>
        [SilentOrbit.ProtocolBuffers.ProtoContract()]
        public class CDE
        {
            /// <summary>
            /// Held as an int rather than as IssueFilterEnum. Values outside the enum still
            /// round-trip unchanged.
            /// </summary>
            [SilentOrbit.ProtocolBuffers.ProtoMember(1, IsRequired = false, Name = "issueFilter", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int IssueFilter { get; set; }
            /// <summary>
            /// The values are 0, 1 and 3; no name is given for 2. SetDefaults picks CurrentIssues.
            /// </summary>
            public enum IssueFilterEnum
            {
                None = 0,
                CurrentIssues = 1,
                All = 3,
            }

            [SilentOrbit.ProtocolBuffers.ProtoMember(2, IsRequired = false, Name = "EnableMaxFileSize", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool EnableMaxFileSize { get; set; }

            [SilentOrbit.ProtocolBuffers.ProtoMember(3, IsRequired = false, Name = "MaxFileSizeMB", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int MaxFileSizeMB { get; set; }

            [SilentOrbit.ProtocolBuffers.ProtoMember(4, IsRequired = false, Name = "EnableMaxTempSize", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool EnableMaxTempSize { get; set; }

            [SilentOrbit.ProtocolBuffers.ProtoMember(5, IsRequired = false, Name = "MaxTempSizeMB", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int MaxTempSizeMB { get; set; }
            
            /// <summary>
            /// The protocol name given in the attribute differs from the property name. The binary
            /// format written here uses only the field number, 6.
            /// </summary>
            [SilentOrbit.ProtocolBuffers.ProtoMember(6, IsRequired = false, Name = "cacheBySyncOpenDate", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool EnableRemoveBySyncOpenDate { get; set; }
            
            /// <summary>
            /// Stores a RemoveBySyncOpenDateEnum value as an int. SetDefaults stores Synced, which
            /// is 0.
            /// </summary>
            [SilentOrbit.ProtocolBuffers.ProtoMember(7, IsRequired = false, Name = "cacheBySyncOpenDateFilter", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int RemoveBySyncOpenDate { get; set; }
            
            public enum RemoveBySyncOpenDateEnum
            {
                Synced = 0,
                Opened = 1,
            }

            /// <summary>
            /// Day count that goes with EnableRemoveBySyncOpenDate. SetDefaults sets it to 14.
            /// </summary>
            [SilentOrbit.ProtocolBuffers.ProtoMember(8, IsRequired = false, Name = "cacheCleanAfterDays", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int RemoveBySyncOpenDateDays { get; set; }
            
            [SilentOrbit.ProtocolBuffers.ProtoMember(9, IsRequired = false, Name = "issueMaxFileSize", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool existIssueMaxFileSize { get; set; }

            [SilentOrbit.ProtocolBuffers.ProtoMember(10, IsRequired = false, Name = "issueMaxFileSizeMB", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int IssueMaxFileSizeMB { get; set; }

            /// <summary>
            /// SetDefaults sets this true together with fields 12 to 15, which hold separate
            /// opening-date and sync-date removal settings.
            /// </summary>
            [SilentOrbit.ProtocolBuffers.ProtoMember(11, IsRequired = false, Name = "RemovingDocsSettingsFromCache", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool SplittedRemovingDocsSettingsExist { get; set; }
            
            [SilentOrbit.ProtocolBuffers.ProtoMember(12, IsRequired = false, Name = "RemoveDocsByLastOpeningDate", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool EnableRemoveDocsByLastOpeningDate { get; set; }
            
            [SilentOrbit.ProtocolBuffers.ProtoMember(13, IsRequired = false, Name = "RemoveDocsByLastOpeningDateAfterDays", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int RemoveDocsByLastOpeningDateAfterDays { get; set; }
            
            [SilentOrbit.ProtocolBuffers.ProtoMember(14, IsRequired = false, Name = "RemoveDocsBySyncOpenDate", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public bool EnableRemoveDocsByLastSyncDate { get; set; }
            
            [SilentOrbit.ProtocolBuffers.ProtoMember(15, IsRequired = false, Name = "RemoveDocsBySyncOpenDateAfterDays", DataFormat = SilentOrbit.ProtocolBuffers.DataFormat.Default)]
            public int RemoveDocsByLastSyncDateAfterDays { get; set; }

            /// <summary>
            /// Same reading paths as the outer class's overloads, applied to CDE. The outer
            /// ReadField reaches this class through DeserializeLengthDelimited.
            /// </summary>
            public static CDE Deserialize(System.IO.Stream stream)
            {
                var instance = new CDE();
                Deserialize(stream, instance);
                return instance;
            }

            public static CDE DeserializeLengthDelimited(System.IO.Stream stream)
            {
                var instance = new CDE();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static CDE DeserializeLength(System.IO.Stream stream, int length)
            {
                var instance = new CDE();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static CDE Deserialize(byte[] buffer)
            {
                var instance = new CDE();
                using (var memoryStream = new System.IO.MemoryStream(buffer))
                    Deserialize(memoryStream, instance);
                return instance;
            }

            public static CDE Deserialize(byte[] buffer, CDE instance)
            {
                using (var memoryStream = new System.IO.MemoryStream(buffer))
                    Deserialize(memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// Reads keys until end of stream and merges them into instance. Fields absent from the
            /// input keep their prior values.
            /// </summary>
            public static CDE Deserialize(System.IO.Stream stream, CDE instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    ReadField(stream, keyByte, instance);
                }
                return instance;
            }

            /// <summary>
            /// The outer ReadField calls this for key 26 after that key byte is consumed, so the
            /// stream is positioned at the varint length.
            /// </summary>
            public static CDE DeserializeLengthDelimited(System.IO.Stream stream, CDE instance)
            {
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadUntil(stream, limit, instance);
                return instance;
            }

            public static CDE DeserializeLength(System.IO.Stream stream, int length, CDE instance)
            {
                long limit = stream.Position + length;
                ReadUntil(stream, limit, instance);
                return instance;
            }

            /// <summary>
            /// Same limit rule as the outer ReadUntil. Ending the stream early raises
            /// EndOfStreamException, and passing the limit raises InvalidOperationException.
            /// </summary>
            private static void ReadUntil(System.IO.Stream stream, long limit, CDE instance)
            {
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    ReadField(stream, keyByte, instance);
                }
                if (stream.Position != limit)
                    throw new System.InvalidOperationException("Read past max limit");
            }

            /// <summary>
            /// Every known key is a varint field: the key byte is the field number times 8, and
            /// wire type 0 adds nothing.
            /// </summary>
            private static void ReadField(System.IO.Stream stream, int keyByte, CDE instance)
            {
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as a ulong and cast to int, which keeps the low 32
                        // bits. A negative int written as a 10-byte varint reads back as the same
                        // value; for example, -1 becomes 0xFFFFFFFFFFFFFFFF and then -1 again.
                        instance.IssueFilter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.EnableMaxFileSize = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 24:
                        instance.MaxFileSizeMB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.EnableMaxTempSize = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 40:
                        instance.MaxTempSizeMB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 48:
                        instance.EnableRemoveBySyncOpenDate = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 56:
                        instance.RemoveBySyncOpenDate = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 64:
                        instance.RemoveBySyncOpenDateDays = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        instance.existIssueMaxFileSize = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 80:
                        instance.IssueMaxFileSizeMB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 88:
                        instance.SplittedRemovingDocsSettingsExist = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 96:
                        instance.EnableRemoveDocsByLastOpeningDate = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 104:
                        instance.RemoveDocsByLastOpeningDateAfterDays = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 112:
                        instance.EnableRemoveDocsByLastSyncDate = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 120:
                        instance.RemoveDocsByLastSyncDateAfterDays = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    // Unknown or multi-byte keys are decoded here and skipped. A field number of 0
                    // aborts with an IOException.
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            /// <summary>
            /// Writes all 15 fields in field-number order every time, zeros and false included. The
            /// minimum output is 30 bytes: 15 one-byte keys and 15 one-byte values.
            /// </summary>
            public static void Serialize(System.IO.Stream stream, CDE instance)
            {
                stream.WriteByte(8);
                // Casting int to ulong sign-extends, so a negative int such as -1 is written as a
                // 10-byte varint rather than a 5-byte one.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueFilter);
                stream.WriteByte(16);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.EnableMaxFileSize);
                stream.WriteByte(24);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.MaxFileSizeMB);
                stream.WriteByte(32);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.EnableMaxTempSize);
                stream.WriteByte(40);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.MaxTempSizeMB);
                stream.WriteByte(48);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.EnableRemoveBySyncOpenDate);
                stream.WriteByte(56);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.RemoveBySyncOpenDate);
                stream.WriteByte(64);
                // Day counts such as the default 14 fit in one varint byte; values of 128 or more
                // take two.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.RemoveBySyncOpenDateDays);
                stream.WriteByte(72);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.existIssueMaxFileSize);
                stream.WriteByte(80);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueMaxFileSizeMB);
                stream.WriteByte(88);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.SplittedRemovingDocsSettingsExist);
                stream.WriteByte(96);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.EnableRemoveDocsByLastOpeningDate);
                stream.WriteByte(104);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.RemoveDocsByLastOpeningDateAfterDays);
                stream.WriteByte(112);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.EnableRemoveDocsByLastSyncDate);
                stream.WriteByte(120);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.RemoveDocsByLastSyncDateAfterDays);
            }

            /// <summary>
            /// Serializes into a pooled stream and returns a copied array. This gives CDE's bytes
            /// without a length prefix, unlike its embedded form in the outer message.
            /// </summary>
            public static byte[] SerializeToBytes(CDE instance)
            {
                using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(stream, instance);
                    return stream.ToArray();
                }
            }
        }
    }
}
