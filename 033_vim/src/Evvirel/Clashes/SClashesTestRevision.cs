/*
 * Stores one record of identifiers, GUID links, audit stamps and counters, and converts it to and
 * from the Protocol Buffers wire format with the SilentOrbit ProtocolParser helpers. Serialize
 * writes the fields in field-number order. Fields 1 to 15 get one-byte keys and fields 16 to 24
 * get two-byte varint keys. The three Deserialize loops share one key switch and differ only in
 * where they stop: at end of stream, at a length prefix read from the stream, or at a length the
 * caller passes. Every loop finishes with AfterDeserialize, which marks the four timestamps as
 * UTC. The Fill methods stamp each audit pair with the current user's e-mail.
 */
using System;

namespace Evvirel.Clashes
{
    /// <summary>
    /// This is a struct, so the ref overloads below fill the caller's own variable, while the other
    /// overloads fill a fresh default instance and return a copy of it.
    /// </summary>
    public struct SClashesTestRevision
    {
        /// <summary>
        /// These three ids are never written by Serialize and never read by any Deserialize, so a
        /// round trip through bytes leaves them at 0.
        /// </summary>
        public long db_id;
        public long custom_db_id;
        public long result_db_id;

        /// <summary>
        /// Each Guid is the value behind one of the byte[] properties below; only the byte[] form
        /// reaches the wire, as a length-delimited field.
        /// </summary>
        public System.Guid Test_GUID;
        public System.Guid GUID;
        public System.Guid Customization_GUID;
        public System.Guid CustomizationState_GUID;
        public System.Guid CustomizationSelectionState_GUID;
        public System.Guid CustomizationRuleState_GUID;
        public System.Guid Result_GUID;
        public System.Guid ResultState_GUID;
        public System.Guid Result3dState_GUID;
        public System.Guid ResultSelectionState_GUID;
        public System.Guid ResultRuleState_GUID;

        /// <summary>
        /// Each byte[] property converts through Utils.toBytes or Utils.fromBytes on every access,
        /// so editing a returned array never changes the stored Guid. On the wire, Test_guid is
        /// field 1, guid is field 2, and the remaining nine are fields 7 to 15 in declaration
        /// order.
        /// </summary>
        public byte[] Test_guid { get { return Utils.toBytes(Test_GUID); } set { Test_GUID = Utils.fromBytes(value); } }
        public byte[] guid { get { return Utils.toBytes(GUID); } set { GUID = Utils.fromBytes(value); } }
        public byte[] Customization_guid { get { return Utils.toBytes(Customization_GUID); } set { Customization_GUID = Utils.fromBytes(value); } }
        public byte[] CustomizationState_guid { get { return Utils.toBytes(CustomizationState_GUID); } set { CustomizationState_GUID = Utils.fromBytes(value); } }
        public byte[] CustomizationSelectionState_guid { get { return Utils.toBytes(CustomizationSelectionState_GUID); } set { CustomizationSelectionState_GUID = Utils.fromBytes(value); } }
        public byte[] CustomizationRuleState_guid { get { return Utils.toBytes(CustomizationRuleState_GUID); } set { CustomizationRuleState_GUID = Utils.fromBytes(value); } }
        public byte[] Result_guid { get { return Utils.toBytes(Result_GUID); } set { Result_GUID = Utils.fromBytes(value); } }
        public byte[] ResultState_guid { get { return Utils.toBytes(ResultState_GUID); } set { ResultState_GUID = Utils.fromBytes(value); } }
        public byte[] Result3dState_guid { get { return Utils.toBytes(Result3dState_GUID); } set { Result3dState_GUID = Utils.fromBytes(value); } }
        public byte[] ResultSelectionState_guid { get { return Utils.toBytes(ResultSelectionState_GUID); } set { ResultSelectionState_GUID = Utils.fromBytes(value); } }
        public byte[] ResultRuleState_guid { get { return Utils.toBytes(ResultRuleState_GUID); } set { ResultRuleState_GUID = Utils.fromBytes(value); } }

        /// <summary>
        /// Hides the backing field in the debugger, so only the property shows; the same attribute
        /// recurs on every backing field below.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.Int32 _Number;
        
        /// <summary>
        /// Field 3, varint, always written. Serialize casts to ulong, which sign-extends a negative
        /// value: -1 becomes 0xFFFFFFFFFFFFFFFF, ten bytes on the wire. The read casts the ulong
        /// back to int, keeps the low 32 bits and gives -1 again.
        /// </summary>
        public System.Int32 Number { get { return _Number; } set { _Number = value; } }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _IsRemoved;
        
        /// <summary>
        /// Field 4, varint, always written, so false is sent as an explicit value and is never left
        /// out.
        /// </summary>
        public bool IsRemoved
        {
            get { return _IsRemoved; }
            set { _IsRemoved = value; }
        }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        string _Autor;
        
        /// <summary>
        /// Field 5, length-delimited string; Serialize leaves it out when null, and then a decode
        /// leaves it at whatever the target instance held.
        /// </summary>
        public string Autor
        {
            get { return _Autor; }
            set { _Autor = value; }
        }
        
        /// <summary>
        /// Field 6, stored as raw DateTime ticks in a varint; the default value has 0 ticks and
        /// comes back as DateTime.MinValue. AfterDeserialize then sets its Kind to Utc.
        /// </summary>
        public System.DateTime Created
        {
            get { return _Created; }
            set { _Created = value; }
        }
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.DateTime _Created;
        
        /// <summary>
        /// Field 16, a nested message that Serialize always writes with a length prefix; the
        /// readers decode it in place through ref instance.Stat.
        /// </summary>
        public SClashesTestStat Stat;
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.DateTime _LocalCreatedAt;
        
        /// <summary>
        /// Field 17, ticks as a varint; FillLocalCreated sets it from DateTime.UtcNow.
        /// </summary>
        public System.DateTime LocalCreatedAt
        {
            get { return _LocalCreatedAt; }
            set { _LocalCreatedAt = value; }
        }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        string _LocalCreatedBy;
        
        /// <summary>
        /// Field 18, string, left out by Serialize when null; set together with LocalCreatedAt by
        /// FillLocalCreated.
        /// </summary>
        public string LocalCreatedBy
        {
            get { return _LocalCreatedBy; }
            set { _LocalCreatedBy = value; }
        }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.DateTime _ClashDetectionAt;
        
        /// <summary>
        /// Field 19, ticks as a varint; FillClashDetect sets it from the caller's value, which
        /// keeps its own Kind until a decode marks it Utc.
        /// </summary>
        public System.DateTime ClashDetectionAt
        {
            get { return _ClashDetectionAt; }
            set { _ClashDetectionAt = value; }
        }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        string _ClashDetectionBy;
        
        /// <summary>
        /// Field 20, string, left out by Serialize when null.
        /// </summary>
        public string ClashDetectionBy
        {
            get { return _ClashDetectionBy; }
            set { _ClashDetectionBy = value; }
        }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.DateTime _SyncITAt;
        
        /// <summary>
        /// Field 21, ticks as a varint; FillSyncIT sets it from DateTime.UtcNow.
        /// </summary>
        public System.DateTime SyncITAt
        {
            get { return _SyncITAt; }
            set { _SyncITAt = value; }
        }
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        string _SyncITBy;
        
        /// <summary>
        /// Field 22, string, left out by Serialize when null.
        /// </summary>
        public string SyncITBy
        {
            get { return _SyncITBy; }
            set { _SyncITBy = value; }
        }
        
        /// <summary>
        /// Field 23, varint, always written; the cast to ulong and back keeps negative values the
        /// same way as Number.
        /// </summary>
        public System.Int32 Version
        {
            get { return _Version; }
            set { _Version = value; }
        }
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.Int32 _Version;
        
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        System.Int32 _CacheVersion;
        
        /// <summary>
        /// Field 24, varint, always written, with the same int-to-ulong round trip as Version.
        /// </summary>
        public System.Int32 CacheVersion
        {
            get { return _CacheVersion; }
            set { _CacheVersion = value; }
        }
        
        /// <summary>
        /// Called before serializing/encoding this message instance
        /// </summary>
        public void BeforeSerialize()
        {
        }
        
        /// <summary>
        /// Called after deserializing/decoding this message instance
        /// </summary>
        public void AfterDeserialize()
        {
            // DateTime(long) gives Kind Unspecified, so each read timestamp is rebuilt with the
            // same ticks and Kind Utc. A timestamp absent from the input still gets marked: a
            // default value becomes MinValue in UTC.
            Created = new System.DateTime(Created.Ticks, DateTimeKind.Utc);
            LocalCreatedAt = new System.DateTime(LocalCreatedAt.Ticks, DateTimeKind.Utc);
            ClashDetectionAt = new System.DateTime(ClashDetectionAt.Ticks, DateTimeKind.Utc);
            SyncITAt = new System.DateTime(SyncITAt.Ticks, DateTimeKind.Utc);
        }

        public void FillLocalCreated()
        {
            // Takes the time from UtcNow, matching the UTC Kind that AfterDeserialize gives read
            // values.
            LocalCreatedAt = DateTime.UtcNow;
            // The author pair records vim.UserInfo.CurrentUserEMail at the moment of the call; the
            // other two Fill methods stamp their pairs the same way.
            LocalCreatedBy = vim.UserInfo.CurrentUserEMail;
        }

        public void FillClashDetect(DateTime dateTime)
        {
            // The time comes from the caller rather than the clock, so a detection run can stamp
            // one shared moment.
            ClashDetectionAt = dateTime;
            ClashDetectionBy = vim.UserInfo.CurrentUserEMail;
        }

        public void FillSyncIT()
        {
            // Overwrites any earlier sync stamp; nothing here keeps the old value.
            SyncITAt = DateTime.UtcNow;
            SyncITBy = vim.UserInfo.CurrentUserEMail;
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold exactly one message with no length
        /// prefix.
        /// </summary>
        public static SClashesTestRevision Deserialize(System.IO.Stream stream)
        {
            var instance = new SClashesTestRevision();
            Deserialize(stream, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint length before the message, as written when the message is nested with a
        /// length prefix.
        /// </summary>
        public static SClashesTestRevision DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SClashesTestRevision();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current Position; the stream must support Position.
        /// </summary>
        public static SClashesTestRevision DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SClashesTestRevision();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Read the message from the stream
        /// </summary>
        public static SClashesTestRevision Deserialize(byte[] buffer)
        {
            // Wraps the buffer in a MemoryStream that is disposed after the read; the buffer must
            // be the bare message, as SerializeToBytes returns it.
            var instance = new SClashesTestRevision();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Read the object
        /// </summary>
        public static SClashesTestRevision Deserialize(byte[] buffer, ref SClashesTestRevision instance)
        {
            // Fields absent from the buffer keep the values already in instance, so this overload
            // merges into an existing record; the same result is also returned.
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Read the message from the stream until its end
        /// </summary>
        public static SClashesTestRevision Deserialize(System.IO.Stream stream, ref SClashesTestRevision instance)
        {
            // Loops one field at a time; each case consumes exactly its value, so the next
            // ReadByte lands on the next key.
            while(true)
            {
                // A key is (field << 3) | wire type, read here as its first byte only.
                var key = stream.ReadByte();
                // End of stream (not in field encoding)
                if(key == -1)
                    break;
                // Keys for fields 1 to 15 fit in one byte and match directly here: 10 is (1 << 3)
                // | 2, field 1 length-delimited, and 24 is (3 << 3) | 0, field 3 varint.
                switch(key)
                {
                    // Field 1; a repeated key overwrites the earlier value, so the last one in the
                    // stream wins.
                    case 10:
                    instance.Test_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Test_guid
                    break;
                    case 18:
                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // guid
                    break;
                    // Key 24 is field 3 with varint wire type.
                    case 24:
                    { // Number
                        instance.Number = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    // Key 32 is (4 << 3) | 0, field 4 as a varint bool.
                    case 32:
                    instance.IsRemoved = (bool)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); // IsRemoved
                    break;
                    // Key 42 is (5 << 3) | 2, field 5 as a length-delimited UTF-8 string.
                    case 42:
                    instance.Autor = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // Autor
                    break;
                    // Key 48 is (6 << 3) | 0; the varint is raw ticks with no offset.
                    case 48:
                    { // Created
                        instance.Created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        break;
                    }
                    // Keys 58 to 122 step by 8 because each is field 7 to 15 shifted by 3, plus
                    // wire type 2.
                    case 58:
                    instance.Customization_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Customization_guid
                    break;
                    case 66:
                    instance.CustomizationState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationState_guid
                    break;
                    case 74:
                    instance.CustomizationSelectionState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationSelectionState_guid
                    break;
                    case 82:
                    instance.CustomizationRuleState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationRuleState_guid
                    break;
                    case 90:
                    instance.Result_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Result_guid
                    break;
                    case 98:
                    instance.ResultState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultState_guid
                    break;
                    case 106:
                    instance.Result3dState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Result3dState_guid
                    break;
                    case 114:
                    instance.ResultSelectionState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultSelectionState_guid
                    break;
                    case 122:
                    instance.ResultRuleState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultRuleState_guid
                    break;
                    // Any first byte not matched above is either a multi-byte key or an unknown or
                    // odd field.
                    default:
                        // ReadKey takes the first byte already read and continues the varint when
                        // its top bit is set. For example, bytes 130,1 give 2 + 1*128 = 130, which
                        // is field 16 with wire type 2.
                        var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                        switch(key1.Field)
                        {
                            // Field number 0 is invalid in Protocol Buffers, so a stray zero byte
                            // where a key should be raises IOException rather than being skipped.
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            // Field 16 is decoded only when it arrives with the length-delimited
                            // wire type.
                            case 16:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                SClashesTestStat.DeserializeLengthDelimited(stream, ref instance.Stat); // Stat
                            break;
                            // Fields 17, 19 and 21 are timestamps as raw ticks and need the Varint
                            // wire type; 18, 20 and 22 are strings and need LengthDelimited.
                            case 17:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                            {
                                instance.LocalCreatedAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // LocalCreatedAt
                            }
                            break;
                            case 18:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                instance.LocalCreatedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // LocalCreatedBy
                            break;
                            case 19:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                            {
                                instance.ClashDetectionAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // ClashDetectionAt
                            }
                            break;
                            case 20:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                instance.ClashDetectionBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // ClashDetectionBy
                            break;
                            case 21:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                            {
                                instance.SyncITAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // SyncITAt
                            }
                            break;
                            case 22:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                instance.SyncITBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // SyncITBy
                            break;
                            // Fields 23 and 24 take the same int cast as Number.
                            case 23:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                            {
                                instance.Version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); // Version
                            }
                            break;
                            case 24:
                            if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                            {
                                instance.CacheVersion = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); // CacheVersion
                            }
                            break;
                            // Unknown field numbers are skipped according to their wire type, so
                            // data with newer fields still decodes.
                            default:
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
                            break;
                        }
                        break;
                }
            }
            
            // Runs once after the whole stream is consumed, so the UTC marking applies to the
            // final value of every timestamp.
            instance.AfterDeserialize();
            return instance;
        }
        
        /// <summary>
        /// Needs a stream with a readable Position, because the end is found by comparing Position
        /// with the computed limit.
        /// </summary>
        public static SClashesTestRevision DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestRevision instance)
        {
            // The length prefix counts only the message bytes after it, not the prefix itself.
            long len = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Turns the length into an absolute end offset: a prefix of 5 read at position 0
            // leaves Position at 1, so reading stops at 6.
            len += stream.Position;
            while(true)
            {
                // Exactly reaching the limit ends the message; going past it means a field ran
                // over the declared length and raises InvalidOperationException.
                if(stream.Position == len)
                    break;
                else if(stream.Position > len)
                    throw new System.InvalidOperationException("Read past max limit");
                #pragma warning disable 219
                // Unlike the unbounded Deserialize, end of stream before the limit is an error
                // here, because the prefix promised more bytes.
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                // Safe to narrow to byte because -1 was handled just above.
                var key = (byte)keyByte;
                // Same key table as the unbounded reader; a change to the field layout must be
                // made in all three switches and in Serialize.
                switch(key)
                {
                    case 10:
                    instance.Test_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Test_guid
                    break;
                    case 18:
                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // guid
                    break;
                    case 24:
                    { // Number
                        instance.Number = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 32:
                    instance.IsRemoved = (bool)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); // IsRemoved
                    break;
                    case 42:
                    instance.Autor = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // Autor
                    break;
                    case 48:
                    { // Created
                        instance.Created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        break;
                    }
                    case 58:
                    instance.Customization_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Customization_guid
                    break;
                    case 66:
                    instance.CustomizationState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationState_guid
                    break;
                    case 74:
                    instance.CustomizationSelectionState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationSelectionState_guid
                    break;
                    case 82:
                    instance.CustomizationRuleState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationRuleState_guid
                    break;
                    case 90:
                    instance.Result_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Result_guid
                    break;
                    case 98:
                    instance.ResultState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultState_guid
                    break;
                    case 106:
                    instance.Result3dState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Result3dState_guid
                    break;
                    case 114:
                    instance.ResultSelectionState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultSelectionState_guid
                    break;
                    case 122:
                    instance.ResultRuleState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultRuleState_guid
                    break;
                    default:
                    // Multi-byte keys and unknown fields go through ReadKey and SkipKey exactly as
                    // in the unbounded reader.
                    var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(key, stream);
                    switch(key1.Field)
                    {
                        // A zero field number aborts the bounded read too, even when the limit is
                        // not yet reached.
                        case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // A nested Stat reads its own length prefix and stops at its own limit,
                        // which must fall inside this message's limit.
                        case 16:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            SClashesTestStat.DeserializeLengthDelimited(stream, ref instance.Stat); // Stat
                        break;
                        case 17:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.LocalCreatedAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // LocalCreatedAt
                        }
                        break;
                        case 18:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            instance.LocalCreatedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // LocalCreatedBy
                        break;
                        case 19:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.ClashDetectionAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // ClashDetectionAt
                        }
                        break;
                        case 20:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            instance.ClashDetectionBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // ClashDetectionBy
                        break;
                        case 21:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.SyncITAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // SyncITAt
                        }
                        break;
                        case 22:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            instance.SyncITBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // SyncITBy
                        break;
                        case 23:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.Version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); // Version
                        }
                        break;
                        case 24:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.CacheVersion = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); // CacheVersion
                        }
                        break;
                        default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
                        break;
                    }
                    break;
                }
            }
            
            // The UTC marking runs only when the limit is reached exactly; an exception skips it.
            instance.AfterDeserialize();
            return instance;
        }
        
        /// <summary>
        /// Same as DeserializeLengthDelimited, except the caller supplies the byte count, for
        /// example after reading a prefix itself.
        /// </summary>
        public static SClashesTestRevision DeserializeLength(System.IO.Stream stream, int length, ref SClashesTestRevision instance)
        {
            // The limit is fixed before the first key is read, so a length of 0 returns at once
            // with instance unchanged apart from the UTC marking.
            long limit = stream.Position + length;
            while(true)
            {
                // Overshooting the limit throws InvalidOperationException, as in the
                // length-delimited reader.
                if(stream.Position == limit)
                    break;
                else if(stream.Position > limit)
                    throw new System.InvalidOperationException("Read past max limit");
                #pragma warning disable 219
                // Running out of stream before the limit raises EndOfStreamException.
                var keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                var key = (byte)keyByte;
                // The key table must match the other two readers field for field.
                switch(key)
                {
                    case 10:
                    instance.Test_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Test_guid
                    break;
                    case 18:
                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // guid
                    break;
                    case 24:
                    { // Number
                        instance.Number = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 32:
                    instance.IsRemoved = (bool)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); // IsRemoved
                    break;
                    case 42:
                    instance.Autor = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // Autor
                    break;
                    case 48:
                    { // Created
                        instance.Created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        break;
                    }
                    case 58:
                    instance.Customization_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Customization_guid
                    break;
                    case 66:
                    instance.CustomizationState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationState_guid
                    break;
                    case 74:
                    instance.CustomizationSelectionState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationSelectionState_guid
                    break;
                    case 82:
                    instance.CustomizationRuleState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // CustomizationRuleState_guid
                    break;
                    case 90:
                    instance.Result_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Result_guid
                    break;
                    case 98:
                    instance.ResultState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultState_guid
                    break;
                    case 106:
                    instance.Result3dState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // Result3dState_guid
                    break;
                    case 114:
                    instance.ResultSelectionState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultSelectionState_guid
                    break;
                    case 122:
                    instance.ResultRuleState_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream); // ResultRuleState_guid
                    break;
                    default:
                    // For two-byte keys the first byte was already consumed above, so ReadKey gets
                    // it as an argument rather than re-reading it.
                    var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(key, stream);
                    switch(key1.Field)
                    {
                        // Field 0 throws here as well.
                        case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        case 16:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            SClashesTestStat.DeserializeLengthDelimited(stream, ref instance.Stat); // Stat
                        break;
                        case 17:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.LocalCreatedAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // LocalCreatedAt
                        }
                        break;
                        case 18:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            instance.LocalCreatedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // LocalCreatedBy
                        break;
                        case 19:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.ClashDetectionAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // ClashDetectionAt
                        }
                        break;
                        case 20:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            instance.ClashDetectionBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // ClashDetectionBy
                        break;
                        case 21:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.SyncITAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); // SyncITAt
                        }
                        break;
                        case 22:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            instance.SyncITBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream); // SyncITBy
                        break;
                        case 23:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.Version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); // Version
                        }
                        break;
                        case 24:
                        if(key1.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                        {
                            instance.CacheVersion = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); // CacheVersion
                        }
                        break;
                        default:
                        // Unknown fields are skipped, which keeps the limit check correct because
                        // SkipKey consumes the whole value.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
                        break;
                    }
                    break;
                }
            }
            
            // Marks the timestamps as UTC once the caller's length has been fully consumed.
            instance.AfterDeserialize();
            return instance;
        }
        
        /// <summary>
        /// Writes no length prefix for the record itself; a caller that nests it must add one.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SClashesTestRevision instance)
        {
            // Runs first, so any preparation placed in BeforeSerialize happens before any byte is
            // written; its body is currently empty.
            instance.BeforeSerialize();
            
            // Byte-array and string fields are written only when non-null; an empty array or
            // string is still written, as a key followed by length 0.
            if (instance.Test_guid is not null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Test_guid);
            }
            
            // Key 18 is field 2, length-delimited.
            if (instance.guid is not null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.guid);
            }
            
            //Number
            stream.WriteByte(24);
            // Number, IsRemoved and the timestamps are always written, even at 0, false or
            // default.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Number);
            
            //IsRemoved
            stream.WriteByte(32);
            // A bool is written as a one-byte varint.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, (bool)instance.IsRemoved);
            
            // A null Autor is left out, so the reader keeps its prior value for field 5.
            if (instance.Autor is not null)
            {
                stream.WriteByte(42);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Autor);
            }
            
            //Created
            stream.WriteByte(48);
            // Ticks go out as an unsigned varint; Kind is not stored, which is why readers restore
            // it as Utc.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Created.Ticks);
            
            // Fields 7 to 15 follow in number order; their keys 58 to 122 all fit in one byte.
            if (instance.Customization_guid is not null)
            {
                stream.WriteByte(58);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Customization_guid);
            }
            
            if (instance.CustomizationState_guid is not null)
            {
                stream.WriteByte(66);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.CustomizationState_guid);
            }
            
            if (instance.CustomizationSelectionState_guid is not null)
            {
                stream.WriteByte(74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.CustomizationSelectionState_guid);
            }
            
            if (instance.CustomizationRuleState_guid is not null)
            {
                stream.WriteByte(82);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.CustomizationRuleState_guid);
            }
            
            if (instance.Result_guid is not null)
            {
                stream.WriteByte(90);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Result_guid);
            }
            
            if (instance.ResultState_guid is not null)
            {
                stream.WriteByte(98);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ResultState_guid);
            }
            
            if (instance.Result3dState_guid is not null)
            {
                stream.WriteByte(106);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Result3dState_guid);
            }
            
            if (instance.ResultSelectionState_guid is not null)
            {
                stream.WriteByte(114);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ResultSelectionState_guid);
            }
            
            if (instance.ResultRuleState_guid is not null)
            {
                stream.WriteByte(122);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ResultRuleState_guid);
            }
            
            //Stat
            stream.Write(new byte[]{130,1}, 0, 2);
            // The bytes 130,1 written just before form the two-byte key for field 16,
            // length-delimited. Stat is written to a pooled stream first, because its length must
            // precede its bytes.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestStat.Serialize(ms, instance.Stat);
                // The buffered length becomes the varint prefix that
                // SClashesTestStat.DeserializeLengthDelimited reads back.
                var __Stat_lenght = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __Stat_lenght);
                ms.WriteTo(stream);
            }
            
            //LocalCreatedAt
            stream.Write(new byte[]{136,1}, 0, 2);
            // The bytes 136,1 before this give 8 + 128 = 136, which is field 17 with varint wire
            // type.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.LocalCreatedAt.Ticks);
            
            if (instance.LocalCreatedBy is not null)
            {
                // The bytes 146,1 are 18 + 128 = 146, which is field 18 length-delimited; the key
                // is written only when the string is present.
                stream.Write(new byte[]{146,1}, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.LocalCreatedBy);
            }
            
            //ClashDetectionAt
            stream.Write(new byte[]{152,1}, 0, 2);
            // The bytes 152,1 encode field 19 as a varint: (19 << 3) | 0 = 152.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ClashDetectionAt.Ticks);
            
            if (instance.ClashDetectionBy is not null)
            {
                // The bytes 162,1 encode (20 << 3) | 2 = 162, field 20.
                stream.Write(new byte[]{162,1}, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ClashDetectionBy);
            }
            
            //SyncITAt
            stream.Write(new byte[]{168,1}, 0, 2);
            // The bytes 168,1 encode (21 << 3) | 0 = 168, field 21.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.SyncITAt.Ticks);
            
            if (instance.SyncITBy is not null)
            {
                // The bytes 178,1 encode (22 << 3) | 2 = 178, field 22.
                stream.Write(new byte[]{178,1}, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.SyncITBy);
            }
            
            //Version
            stream.Write(new byte[]{184,1}, 0, 2);
            // The bytes 184,1 encode (23 << 3) | 0 = 184, field 23; the int is sign-extended to
            // ulong, as for Number.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Version);
            
            //CacheVersion
            stream.Write(new byte[]{192,1}, 0, 2);
            // The bytes 192,1 encode (24 << 3) | 0 = 192, field 24, the last field written.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.CacheVersion);
        }
        
        /// <summary>
        /// Helper: Serialize to a byte array
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestRevision instance)
        {
            // Uses a pooled stream that is disposed on return; the output is the bare message that
            // Deserialize(byte[]) expects.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestRevision.Serialize(ms, instance);
                // ToArray copies the written bytes out before the using block releases the stream.
                return ms.ToArray();
            }
        }
    }
}
