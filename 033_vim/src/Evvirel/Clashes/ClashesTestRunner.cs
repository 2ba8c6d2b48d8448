/*
 * Reads and writes two clash-test settings structs in the Protocol Buffers wire format, using the
 * SilentOrbit ProtocolParser helpers for varints, keys and byte blocks. SClashesTestCustomization
 * is the outer message, and its field 12 holds a repeated list of SClashTestIgnoreRule messages.
 * Each ignore rule carries two search-set lists and a property condition stored as a nested
 * serialized blob. Each struct has three readers that differ only in where the message ends: at
 * end of stream, after a varint length prefix, or after a byte count the caller gives. Writers
 * emit fields in ascending field-number order and put a length before each nested message, which
 * is what the length-delimited readers expect. Readers append to lists and overwrite scalars, so
 * reusing an instance merges data rather than replacing it.
 */
using System.Diagnostics;

namespace Evvirel.Clashes
{
    /// <summary>
    /// One ignore rule for a clash test: an integer rule kind (field 1), two lists of search-set
    /// references (fields 2 and 3) and an optional property condition (field 4). Because this is a
    /// struct, copies share the same List instances and Condition object, so adding to SearchSets
    /// on a copy also changes the original's list.
    /// </summary>
    public struct SClashTestIgnoreRule
    {
        /// <summary>
        /// Hidden from debugger variable windows so that only the RuleType property shows; this is
        /// that property's backing store.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int ruleType;
        /// <summary>
        /// Written under tag 18 (field 2, length-delimited). It may be null on a hand-built
        /// instance, and then Serialize writes nothing for it; every deserializer creates an empty
        /// list first.
        /// </summary>
        public System.Collections.Generic.List<SSearchSetRef> SearchSets;
        /// <summary>
        /// Handled the same way as SearchSets, but under tag 26 (field 3).
        /// </summary>
        public System.Collections.Generic.List<SSearchSetRef> SearchSetsB;
        /// <summary>
        /// Backing store for Condition, hidden from the debugger. It holds the object form, and
        /// condition_storage gives its byte form on the wire.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ralveto.Project.Props5.Search.PropertyCondition condition;

        /// <summary>
        /// Serialized as a varint under tag 8, even when zero. A negative value round-trips: -1 is
        /// written as (ulong)-1, a ten-byte varint of all ones, and the reader's (int) cast of that
        /// UInt64 gives back -1.
        /// </summary>
        public int RuleType
        {
            get
            {
                return this.ruleType;
            }
            set
            {
                this.ruleType = value;
            }
        }
        public ralveto.Project.Props5.Search.PropertyCondition Condition
        {
            get
            {
                return this.condition;
            }
            set
            {
                this.condition = value;
            }
        }

        #region " Custom "
        /// <summary>
        /// Bridges the Condition object and the bytes stored in field 4. The getter builds a fresh
        /// message with Condition.create() and serializes it on every read; a null Condition gives
        /// null bytes, and the field is then omitted. The setter parses the bytes into a new
        /// Condition and replaces any earlier one, so if field 4 appears twice the last occurrence
        /// wins. Assigning null clears Condition.
        /// </summary>
        public byte[] condition_storage
        {
            get { return (Condition == null) ? null : vim.SearchProto.PropertyCondition.SerializeToBytes(Condition.create()); }
            set { Condition = (value == null) ? null : new ralveto.Project.Props5.Search.PropertyCondition(vim.SearchProto.PropertyCondition.Deserialize(value)); }
        }
        #endregion

        /// <summary>
        /// Convenience reader that starts from a default instance, whose null lists the ref
        /// overload replaces with empty ones. It reads fields until the stream ends.
        /// </summary>
        public static SClashTestIgnoreRule Deserialize(System.IO.Stream stream)
        {
            var instance = default(SClashTestIgnoreRule);
            SClashTestIgnoreRule.Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte-count prefix before the message, the form used when this rule is
        /// nested inside another message.
        /// </summary>
        public static SClashTestIgnoreRule DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = default(SClashTestIgnoreRule);
            SClashTestIgnoreRule.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// For a caller that already knows the message size; no prefix is read from the stream.
        /// </summary>
        public static SClashTestIgnoreRule DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = default(SClashTestIgnoreRule);
            SClashTestIgnoreRule.DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the whole array must be
        /// exactly one message with no length prefix.
        /// </summary>
        public static SClashTestIgnoreRule Deserialize(byte[] buffer)
        {
            var instance = default(SClashTestIgnoreRule);
            using (var ms = new System.IO.MemoryStream(buffer))
                SClashTestIgnoreRule.Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance: RuleType and Condition are overwritten, and
        /// list fields get the new entries appended. The returned value is a struct copy that
        /// shares the same lists as the ref argument.
        /// </summary>
        public static SClashTestIgnoreRule Deserialize(byte[] buffer, ref SClashTestIgnoreRule instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                SClashTestIgnoreRule.Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads tag bytes until ReadByte reports end of stream (-1), so a top-level message needs
        /// no length but must be the last thing in the stream. Each case value is a complete
        /// one-byte key: the field number shifted left three bits, plus the wire type. For example,
        /// 18 = 2&lt;&lt;3 | 2 is field 2, length-delimited, and 8 = 1&lt;&lt;3 | 0 is field 1 as a
        /// varint.
        /// </summary>
        public static SClashTestIgnoreRule Deserialize(System.IO.Stream stream, ref SClashTestIgnoreRule instance)
        {
            // Lists are created only when null, so deserializing into a prepared instance appends
            // to what it already holds.
            if (instance.SearchSets == null)
                instance.SearchSets = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new System.Collections.Generic.List<SSearchSetRef>();
            for (; ; )
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and then narrowed; RuleType shows how
                        // negative values survive this.
                        instance.RuleType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        // Each search-set entry has its own length prefix, so the nested reader
                        // stops exactly at the end of that entry.
                        instance.SearchSets.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        break;
                    case 26:
                        instance.SearchSetsB.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        break;
                    case 34:
                        // Reads a length-prefixed byte block and passes it to condition_storage,
                        // which parses it into a new Condition.
                        instance.condition_storage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        break;
                    default:
                        {
                            // Unknown fields, and known field numbers that arrive with a different
                            // wire type, end up here. ReadKey takes the first byte already read
                            // and reads any further key bytes, which field numbers above 15 need.
                            // SkipKey then consumes the value according to its wire type, so
                            // parsing goes on with the next field.
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            // Field number zero never occurs in valid data and usually means the
                            // reader has lost its place, for example by starting in the middle of
                            // a value. The reader throws here instead of skipping garbage.
                            if (field == 0u)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Reads a varint length first and stops at the byte position that length implies, so the
        /// stream must support Position. Example: a prefix of 5, read when Position is then 10,
        /// gives an end of 15, and fields are read while Position is below 15.
        /// </summary>
        public static SClashTestIgnoreRule DeserializeLengthDelimited(System.IO.Stream stream, ref SClashTestIgnoreRule instance)
        {
            if (instance.SearchSets == null)
                instance.SearchSets = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new System.Collections.Generic.List<SSearchSetRef>();
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // The prefix counts only the bytes after itself, so the end is measured from the
            // position just after the prefix.
            length += stream.Position;
            while (stream.Position < length)
            {
                int num = stream.ReadByte();
                // Unlike the unbounded reader, running out of data here throws, since the prefix
                // promised more bytes.
                if (num == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num)
                {
                    case 8:
                        instance.RuleType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.SearchSets.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        break;
                    case 26:
                        instance.SearchSetsB.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        break;
                    case 34:
                        instance.condition_storage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        break;
                    default:
                        {
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                            uint field = key.Field;
                            if (field == 0u)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                        }
                }
            }
            // If a field's value crosses the end, for example a last field ending at 17 when the
            // end is 15, Position is left past the limit. The message is rejected instead of
            // silently eating the next message's bytes.
            if (stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same bounded loop as the length-delimited reader, but the byte count comes from the
        /// caller instead of a varint in the stream. A length of 0 reads nothing, and the instance
        /// comes back unchanged apart from the list set-up.
        /// </summary>
        public static SClashTestIgnoreRule DeserializeLength(System.IO.Stream stream, int length, ref SClashTestIgnoreRule instance)
        {
            if (instance.SearchSets == null)
                instance.SearchSets = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new System.Collections.Generic.List<SSearchSetRef>();
            long endPosition = stream.Position + (long)length;
            while (stream.Position < endPosition)
            {
                int num = stream.ReadByte();
                if (num == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num)
                {
                    case 8:
                        instance.RuleType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.SearchSets.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        break;
                    case 26:
                        instance.SearchSetsB.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        break;
                    case 34:
                        instance.condition_storage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        break;
                    default:
                        {
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                            uint field = key.Field;
                            if (field == 0u)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                        }
                }
            }
            if (stream.Position != endPosition)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes fields 1 to 4 in order. RuleType is always written, even when zero. Null lists
        /// and a null Condition are left out entirely, so they read back as empty lists and a null
        /// Condition.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SClashTestIgnoreRule instance)
        {
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.RuleType);
            if (instance.SearchSets != null)
            {
                // Each reference is first serialized into a pooled scratch stream, because the
                // length prefix must come before the bytes and is unknown until the nested message
                // is built.
                foreach (SSearchSetRef searchSetRef in instance.SearchSets)
                {
                    stream.WriteByte(18);
                    using (var msSearchSets = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SSearchSetRef.Serialize(msSearchSets, searchSetRef);
                        uint num = (uint)msSearchSets.Length;
                        // The varint length is written before the copied bytes, matching what
                        // SSearchSetRef.DeserializeLengthDelimited reads.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        msSearchSets.WriteTo(stream);
                    }
                }
            }
            if (instance.SearchSetsB != null)
            {
                foreach (SSearchSetRef searchSetRef in instance.SearchSetsB)
                {
                    stream.WriteByte(26);
                    using (var msSearchSets = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SSearchSetRef.Serialize(msSearchSets, searchSetRef);
                        uint num = (uint)msSearchSets.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        msSearchSets.WriteTo(stream);
                    }
                }
            }
            // The getter serializes the condition afresh on each call, so it is read once here and
            // the result is used both for the null test and for the write.
            byte[] conditionSerialized = instance.condition_storage;
            if (conditionSerialized != null)
            {
                stream.WriteByte(34);
                // WriteBytes writes the length prefix and then the bytes, the counterpart of
                // ReadBytes in the readers.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, conditionSerialized);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and copies its contents out with ToArray before the
        /// using block disposes the stream. The result has no length prefix, so it pairs with
        /// Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SClashTestIgnoreRule instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

    /// <summary>
    /// Full customization of one clash test, as the outer message. Field 1 is the GUID, fields 2
    /// and 3 are search-set lists A and B, fields 4 to 11 are eight nested setting messages, and
    /// field 12 holds the repeated ignore rules. db_id and IsRO have no tag in the readers or in
    /// Serialize, so their values are not carried in the byte form.
    /// </summary>
    public struct SClashesTestCustomization
    {
        public System.Collections.Generic.List<SSearchSetRef> SearchSetsA;
        public System.Collections.Generic.List<SSearchSetRef> SearchSetsB;
        /// <summary>
        /// Nested messages stored by value. The readers pass these fields by ref, so each nested
        /// reader works on the stored value rather than on a fresh one.
        /// </summary>
        public SClashesTestRule Rule;
        public SClashesTestLevelModel LevelModel;
        public SClashesTestGridModels GridModels;
        public SClashesTestClashNaming ClashNaming;
        public SClashesTestClashMetadata ClashMetadata;
        public SClashesTestGrouping Grouping;
        public SClashesTestIssueAutomation IssueAutomation;
        public SClashesTestIssueViewSettings IssueViewSettings;
        /// <summary>
        /// Each entry is written as a separately length-prefixed field 12, and the readers append
        /// to the list, never replacing it.
        /// </summary>
        public System.Collections.Generic.List<SClashTestIgnoreRule> IgnoreRules;
        public long db_id;
        public bool IsRO;
        /// <summary>
        /// The GUID in object form; the guid property below gives the byte form that travels in
        /// field 1.
        /// </summary>
        public System.Guid GUID;

        #region " Custom "
        /// <summary>
        /// Converts between GUID and bytes through Utils. The readers assign field 1's bytes to the
        /// setter, and Serialize writes field 1 only when the getter returns non-null.
        /// </summary>
        public byte[] guid
        {
            get
            {
                return Utils.toBytes(GUID);
            }

            set
            {
                GUID = Utils.fromBytes(value);
            }
        }

        #endregion

        /// <summary>
        /// Convenience readers matching those of SClashTestIgnoreRule. For a struct, new
        /// SClashesTestCustomization() equals the default value, so lists start null and the ref
        /// overloads replace them with empty ones.
        /// </summary>
        public static SClashesTestCustomization Deserialize(System.IO.Stream stream)
        {
            var instance = new SClashesTestCustomization();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesTestCustomization DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SClashesTestCustomization();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesTestCustomization DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SClashesTestCustomization();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads the whole buffer as one unprefixed message.
        /// </summary>
        public static SClashesTestCustomization Deserialize(byte[] buffer)
        {
            var instance = new SClashesTestCustomization();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance; the returned copy shares its lists and nested reference
        /// fields with the ref argument.
        /// </summary>
        public static SClashesTestCustomization Deserialize(byte[] buffer, ref SClashesTestCustomization instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Unbounded reader that loops until ReadByte returns -1. Tags 10, 18 and so on up to 98
        /// are fields 1 to 12, all length-delimited. A matched tag uses continue, which jumps to
        /// the next key and skips the code after the switch; only unmatched tag bytes fall through
        /// to the unknown-field handling.
        /// </summary>
        public static SClashesTestCustomization Deserialize(System.IO.Stream stream, ref SClashesTestCustomization instance)
        {
            if (instance.SearchSetsA == null)
                instance.SearchSetsA = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.IgnoreRules == null)
                instance.IgnoreRules = new System.Collections.Generic.List<SClashTestIgnoreRule>();
            while (true)
            {
                int num = stream.ReadByte();
                if (num == -1)
                    break;
                switch (num)
                {
                    case 10:
                        // Field 1: the byte block is turned back into the GUID by the guid setter.
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        instance.SearchSetsA.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.SearchSetsB.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        // The nested message is read in place behind its own length prefix; fields
                        // 4 through 11 follow the same pattern.
                        SClashesTestRule.DeserializeLengthDelimited(stream, ref instance.Rule);
                        continue;
                    case 42:
                        SClashesTestLevelModel.DeserializeLengthDelimited(stream, ref instance.LevelModel);
                        continue;
                    case 50:
                        SClashesTestGridModels.DeserializeLengthDelimited(stream, ref instance.GridModels);
                        continue;
                    case 58:
                        SClashesTestClashNaming.DeserializeLengthDelimited(stream, ref instance.ClashNaming);
                        continue;
                    case 66:
                        SClashesTestClashMetadata.DeserializeLengthDelimited(stream, ref instance.ClashMetadata);
                        continue;
                    case 74:
                        SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance.Grouping);
                        continue;
                    case 82:
                        SClashesTestIssueAutomation.DeserializeLengthDelimited(stream, ref instance.IssueAutomation);
                        continue;
                    case 90:
                        SClashesTestIssueViewSettings.DeserializeLengthDelimited(stream, ref instance.IssueViewSettings);
                        continue;
                    case 98:
                        // Each ignore rule is a separately length-prefixed entry appended to the
                        // list, so the bounded nested reader cannot run into the next field.
                        instance.IgnoreRules.Add(SClashTestIgnoreRule.DeserializeLengthDelimited(stream));
                        continue;
                }
                // Reached only for tag bytes not listed above. As in SClashTestIgnoreRule, the key
                // is completed, checked for field 0, and its value skipped.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num, stream);
                uint field = key.Field;
                if (field == 0u)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Bounded variant: reads a varint length and processes fields until Position reaches the
        /// position after the prefix plus that length. Here continue re-checks the loop bound
        /// before each new key.
        /// </summary>
        public static SClashesTestCustomization DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestCustomization instance)
        {
            if (instance.SearchSetsA == null)
                instance.SearchSetsA = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.IgnoreRules == null)
                instance.IgnoreRules = new System.Collections.Generic.List<SClashTestIgnoreRule>();
            long num = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            num += stream.Position;
            while (stream.Position < num)
            {
                int num2 = stream.ReadByte();
                // Data ending before the promised length counts as an error here.
                if (num2 == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num2)
                {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        instance.SearchSetsA.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.SearchSetsB.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        SClashesTestRule.DeserializeLengthDelimited(stream, ref instance.Rule);
                        continue;
                    case 42:
                        SClashesTestLevelModel.DeserializeLengthDelimited(stream, ref instance.LevelModel);
                        continue;
                    case 50:
                        SClashesTestGridModels.DeserializeLengthDelimited(stream, ref instance.GridModels);
                        continue;
                    case 58:
                        SClashesTestClashNaming.DeserializeLengthDelimited(stream, ref instance.ClashNaming);
                        continue;
                    case 66:
                        SClashesTestClashMetadata.DeserializeLengthDelimited(stream, ref instance.ClashMetadata);
                        continue;
                    case 74:
                        SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance.Grouping);
                        continue;
                    case 82:
                        SClashesTestIssueAutomation.DeserializeLengthDelimited(stream, ref instance.IssueAutomation);
                        continue;
                    case 90:
                        SClashesTestIssueViewSettings.DeserializeLengthDelimited(stream, ref instance.IssueViewSettings);
                        continue;
                    case 98:
                        instance.IgnoreRules.Add(SClashTestIgnoreRule.DeserializeLengthDelimited(stream));
                        continue;
                }
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num2, stream);
                uint field = key.Field;
                if (field == 0u)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // Overrun check: a nested message that reaches past the outer limit leaves Position
            // beyond it, and this throws.
            if (stream.Position != num)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited reader, except the caller supplies the byte count and no
        /// prefix is read.
        /// </summary>
        public static SClashesTestCustomization DeserializeLength(System.IO.Stream stream, int length, ref SClashesTestCustomization instance)
        {
            if (instance.SearchSetsA == null)
                instance.SearchSetsA = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.SearchSetsB == null)
                instance.SearchSetsB = new System.Collections.Generic.List<SSearchSetRef>();
            if (instance.IgnoreRules == null)
                instance.IgnoreRules = new System.Collections.Generic.List<SClashTestIgnoreRule>();
            long num = stream.Position + (long)length;
            while (stream.Position < num)
            {
                int num2 = stream.ReadByte();
                if (num2 == -1)
                    throw new System.IO.EndOfStreamException();
                switch (num2)
                {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 18:
                        instance.SearchSetsA.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.SearchSetsB.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        SClashesTestRule.DeserializeLengthDelimited(stream, ref instance.Rule);
                        continue;
                    case 42:
                        SClashesTestLevelModel.DeserializeLengthDelimited(stream, ref instance.LevelModel);
                        continue;
                    case 50:
                        SClashesTestGridModels.DeserializeLengthDelimited(stream, ref instance.GridModels);
                        continue;
                    case 58:
                        SClashesTestClashNaming.DeserializeLengthDelimited(stream, ref instance.ClashNaming);
                        continue;
                    case 66:
                        SClashesTestClashMetadata.DeserializeLengthDelimited(stream, ref instance.ClashMetadata);
                        continue;
                    case 74:
                        SClashesTestGrouping.DeserializeLengthDelimited(stream, ref instance.Grouping);
                        continue;
                    case 82:
                        SClashesTestIssueAutomation.DeserializeLengthDelimited(stream, ref instance.IssueAutomation);
                        continue;
                    case 90:
                        SClashesTestIssueViewSettings.DeserializeLengthDelimited(stream, ref instance.IssueViewSettings);
                        continue;
                    case 98:
                        instance.IgnoreRules.Add(SClashTestIgnoreRule.DeserializeLengthDelimited(stream));
                        continue;
                }
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)num2, stream);
                uint field = key.Field;
                if (field == 0u)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            if (stream.Position != num)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes fields 1 to 12 in ascending order. The eight nested setting messages (tags 34 to
        /// 90) are written every time, even when their struct holds default values, so a reader
        /// always receives them. Null lists are skipped.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SClashesTestCustomization instance)
        {
            byte[] guid = instance.guid;
            if (guid != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, guid);
            }
            if (instance.SearchSetsA != null)
            {
                foreach (SSearchSetRef searchSetRef2 in instance.SearchSetsA)
                {
                    stream.WriteByte(18);
                    // Scratch stream used to learn the nested length before the prefix is written;
                    // disposing it returns it to the pool.
                    using (var searchSetRef5 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SSearchSetRef.Serialize(searchSetRef5, searchSetRef2);
                        uint num2 = (uint)searchSetRef5.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num2);
                        searchSetRef5.WriteTo(stream);
                    }
                }
            }
            if (instance.SearchSetsB != null)
            {
                foreach (SSearchSetRef searchSetRef4 in instance.SearchSetsB)
                {
                    stream.WriteByte(26);
                    using (var searchSetRef5 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SSearchSetRef.Serialize(searchSetRef5, searchSetRef4);
                        uint num4 = (uint)searchSetRef5.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num4);
                        searchSetRef5.WriteTo(stream);
                    }
                }
            }
            // From here on, each nested setting follows the same pattern: tag byte, serialize into
            // a pooled stream, write its length as a varint, then copy the bytes.
            stream.WriteByte(34);
            using (var rule = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestRule.Serialize(rule, instance.Rule);
                uint num5 = (uint)rule.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num5);
                rule.WriteTo(stream);
            }
            stream.WriteByte(42);
            using (var levelModel = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestLevelModel.Serialize(levelModel, instance.LevelModel);
                uint num6 = (uint)levelModel.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num6);
                levelModel.WriteTo(stream);
            }
            stream.WriteByte(50);
            using (var gridModels = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestGridModels.Serialize(gridModels, instance.GridModels);
                uint num7 = (uint)gridModels.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num7);
                gridModels.WriteTo(stream);
            }
            stream.WriteByte(58);
            using (var ClashNaming = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestClashNaming.Serialize(ClashNaming, instance.ClashNaming);
                uint num7 = (uint)ClashNaming.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num7);
                ClashNaming.WriteTo(stream);
            }
            stream.WriteByte(66);
            using (var ClashMetadata = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestClashMetadata.Serialize(ClashMetadata, instance.ClashMetadata);
                uint num7 = (uint)ClashMetadata.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num7);
                ClashMetadata.WriteTo(stream);
            }
            stream.WriteByte(74);
            using (var Grouping = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestGrouping.Serialize(Grouping, instance.Grouping);
                uint num7 = (uint)Grouping.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num7);
                Grouping.WriteTo(stream);
            }
            stream.WriteByte(82);
            using (var issueAutomation = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestIssueAutomation.Serialize(issueAutomation, instance.IssueAutomation);
                uint num8 = (uint)issueAutomation.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num8);
                issueAutomation.WriteTo(stream);
            }
            stream.WriteByte(90);
            using (var issueViewSettings = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashesTestIssueViewSettings.Serialize(issueViewSettings, instance.IssueViewSettings);
                uint num9 = (uint)issueViewSettings.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num9);
                issueViewSettings.WriteTo(stream);
            }
            if (instance.IgnoreRules != null)
            {
                foreach (SClashTestIgnoreRule clashTestIgnoreRule in instance.IgnoreRules)
                {
                    // Each ignore rule is nested behind an outer length prefix, which
                    // SClashTestIgnoreRule.DeserializeLengthDelimited consumes on the way back;
                    // the rule's own Serialize writes no prefix.
                    stream.WriteByte(98);
                    using (var clashTestIgnoreRule2 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SClashTestIgnoreRule.Serialize(clashTestIgnoreRule2, clashTestIgnoreRule);
                        uint num2 = (uint)clashTestIgnoreRule2.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num2);
                        clashTestIgnoreRule2.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Produces the unprefixed byte form that Deserialize(byte[]) reads. ToArray copies the
        /// data out before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestCustomization instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

}
