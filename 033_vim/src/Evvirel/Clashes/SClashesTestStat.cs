/*
 * Holds per-test counts of clashes, clash groups and their linked issues, together with a
 * result-state identifier, and moves them to and from the protocol-buffers wire format. The Reset,
 * Set and IssueUpdateStep methods let callers zero the issue or clash counters and rebuild the
 * issue counters one clash or group at a time from the loaded markers. Equality and hashing cover
 * every counter plus ResultState, so two snapshots compare equal only when all of them match. The
 * Deserialize family reads tagged fields until the stream ends or a byte limit is reached, and
 * Serialize writes every field in ascending field-number order.
 */
using System;
using System.Diagnostics;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;
using System.IO;
using vim;
namespace Evvirel.Clashes
{
    /// <summary>
    /// Because this is a struct, the mutating methods below change only the copy they are called
    /// on, so a value read from a collection indexer or returned by a property must be stored back
    /// after counting.
    /// </summary>
    public struct SClashesTestStat
    {
        /// <summary>
        /// Each backing field is hidden from the debugger so that only its public property shows
        /// when the struct is inspected.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int clashesNew;
        public int ClashesNew
        {
            get { return clashesNew; }
            set { clashesNew = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int clashesClashing;
        public int ClashesClashing
        {
            get { return clashesClashing; }
            set { clashesClashing = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int clashesResolved;
        public int ClashesResolved
        {
            get { return clashesResolved; }
            set { clashesResolved = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsNew;
        public int GroupsNew
        {
            get { return groupsNew; }
            set { groupsNew = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsClashing;
        public int GroupsClashing
        {
            get { return groupsClashing; }
            set { groupsClashing = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsResolved;
        public int GroupsResolved
        {
            get { return groupsResolved; }
            set { groupsResolved = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsReviewed;
        public int GroupsReviewed
        {
            get { return groupsReviewed; }
            set { groupsReviewed = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int issue;
        public int Issue
        {
            get { return issue; }
            set { issue = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int notIssue;
        public int NotIssue
        {
            get { return notIssue; }
            set { notIssue = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int issueOpen;
        public int IssueOpen
        {
            get { return issueOpen; }
            set { issueOpen = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int issueInprogress;
        public int IssueInprogress
        {
            get { return issueInprogress; }
            set { issueInprogress = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int issueSolved;
        public int IssueSolved
        {
            get { return issueSolved; }
            set { issueSolved = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int issueClosed;
        public int IssueClosed
        {
            get { return issueClosed; }
            set { issueClosed = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int issueDeleted;
        public int IssueDeleted
        {
            get { return issueDeleted; }
            set { issueDeleted = value; }
        }

        /// <summary>
        /// Stored on the wire as field 15 in length-delimited form through the ResultState_guid
        /// byte property, unlike the counters, which all travel as varints.
        /// </summary>
        public Guid ResultState;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsNotReviewed;
        public int GroupsNotReviewed
        {
            get { return groupsNotReviewed; }
            set { groupsNotReviewed = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsApproved;
        public int GroupsApproved
        {
            get { return groupsApproved; }
            set { groupsApproved = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int groupsOnHold;
        public int GroupsOnHold
        {
            get { return groupsOnHold; }
            set { groupsOnHold = value; }
        }

        /// <summary>
        /// Zeroes only the seven issue counters, leaving clash and group counters and ResultState
        /// untouched, so a caller can recount issues without losing clash totals.
        /// </summary>
        public void IssueReset() {
            Issue = 0;
            NotIssue = 0;
            IssueOpen = 0;
            IssueInprogress = 0;
            IssueSolved = 0;
            IssueClosed = 0;
            IssueDeleted = 0;
        }

        /// <summary>
        /// Counts a clash only when its GroupGUID is empty, so a clash that belongs to a group adds
        /// nothing here and can be counted once through its group instead.
        /// </summary>
        public void IssueUpdateStep(ref SClash clash){
            if (clash.GroupGUID == Guid.Empty){
                issueUpdateStep(clash.SingleIssueGUID);
            }
        }

        /// <summary>
        /// Every group is counted, whether or not it has an issue, because the shared step turns an
        /// empty IssueGUID into a NotIssue count.
        /// </summary>
        public void IssueUpdateStep(ref SGroup group){
            issueUpdateStep(group.IssueGUID);
        }

        /// <summary>
        /// Adds exactly one to either NotIssue or Issue for each call, and for an issue whose
        /// marker is loaded, at most one more to a status counter chosen by the marker's status
        /// category.
        /// </summary>
        private void issueUpdateStep(Guid markerGuid) {
            // An empty marker id means no issue is attached, so only NotIssue grows and no marker
            // lookup is made.
            if (markerGuid == Guid.Empty) { NotIssue++; }
            else
            {
                Issue++;
                // A lookup that returns null is counted as a deleted issue below, so Issue still
                // rises while IssueDeleted records the missing marker.
                Marker marker = Marker.api.GetLoaded(markerGuid);
                if (marker != null)
                {
                    switch (Marker.api.Custom.StatusByName[marker.CustomStatusName].Category)
                    {
                        case Marker.CustomStatus.CategoryEnum.ToDo:
                            IssueOpen++;
                            break;
                        case Marker.CustomStatus.CategoryEnum.Tracking:
                            IssueInprogress++;
                            break;
                        case Marker.CustomStatus.CategoryEnum.Completed:
                            IssueClosed++;
                            break;
                    }
                }
                else IssueDeleted++;
            }
        }

        /// <summary>
        /// Copies only the seven issue counters from another value; clash and group counters and
        /// ResultState stay as they were.
        /// </summary>
        public void SetIssues(SClashesTestStat from) {
            Issue = from.Issue;
            NotIssue = from.NotIssue;
            IssueOpen = from.IssueOpen;
            IssueInprogress = from.IssueInprogress;
            IssueSolved = from.IssueSolved;
            IssueClosed = from.IssueClosed;
            IssueDeleted = from.IssueDeleted;
        }

        /// <summary>
        /// Zeroes the three clash counters and seven group counters, leaving issue counters and
        /// ResultState unchanged, the mirror of IssueReset.
        /// </summary>
        public void ClashesReset() {
            ClashesNew = 0;
            ClashesClashing = 0;
            ClashesResolved = 0;
            GroupsNew = 0;
            GroupsClashing = 0;
            GroupsResolved = 0;
            GroupsReviewed = 0;
            GroupsNotReviewed = 0;
            GroupsApproved = 0;
            GroupsOnHold = 0;
        }

        /// <summary>
        /// Copies the ten clash and group counters from another value; issue counters and
        /// ResultState are not copied, so pairing this with SetIssues still leaves ResultState as
        /// it was.
        /// </summary>
        public void SetClashes(SClashesTestStat from) {
            ClashesNew = from.ClashesNew;
            ClashesClashing = from.ClashesClashing;
            ClashesResolved = from.ClashesResolved;
            GroupsNew = from.GroupsNew;
            GroupsClashing = from.GroupsClashing;
            GroupsResolved = from.GroupsResolved;
            GroupsReviewed = from.GroupsReviewed;
            GroupsNotReviewed = from.GroupsNotReviewed;
            GroupsApproved = from.GroupsApproved;
            GroupsOnHold = from.GroupsOnHold;
        }

        /// <summary>
        /// A boxed value of another type, or null, is never equal; a boxed SClashesTestStat is
        /// unboxed and compared field by field.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is SClashesTestStat) ? (Equals((SClashesTestStat)obj)) : false;
        }

        /// <summary>
        /// Compares all seventeen counters and ResultState; the same set of values feeds
        /// GetHashCode, which keeps equal values hashing alike.
        /// </summary>
        public bool Equals(SClashesTestStat s2)
        {
            return (ClashesNew == s2.ClashesNew && ClashesClashing == s2.ClashesClashing && ClashesResolved == s2.ClashesResolved && GroupsNew == s2.GroupsNew
                && GroupsClashing == s2.GroupsClashing && GroupsResolved == s2.GroupsResolved && GroupsReviewed == s2.GroupsReviewed && GroupsNotReviewed == s2.GroupsNotReviewed
                && GroupsApproved == s2.GroupsApproved && GroupsOnHold == s2.GroupsOnHold && Issue == s2.Issue && NotIssue == s2.NotIssue
                && IssueOpen == s2.IssueOpen && IssueInprogress == s2.IssueInprogress && IssueSolved == s2.IssueSolved && IssueClosed == s2.IssueClosed
                && IssueDeleted == s2.IssueDeleted && ResultState == s2.ResultState);
        }

        /// <summary>
        /// Seeds the hash with ResultState, then for each counter multiplies by the constant and
        /// XORs in the counter, so the same counts in a different order give a different hash.
        /// </summary>
        public override int GetHashCode()
        {
            // In the default unchecked context the products below wrap around on overflow instead
            // of throwing.
            const int p = 16777619;
            int hash = ResultState.GetHashCode();
            // For example, with hash 1 and ClashesNew 3: 1 times 16777619 is 16777619, and
            // 16777619 XOR 3 is 16777616.
            hash = hash * p ^ ClashesNew;
            hash = hash * p ^ ClashesClashing;
            hash = hash * p ^ ClashesResolved;
            hash = hash * p ^ GroupsNew;
            hash = hash * p ^ GroupsClashing;
            hash = hash * p ^ GroupsResolved;
            hash = hash * p ^ GroupsReviewed;
            hash = hash * p ^ GroupsNotReviewed;
            hash = hash * p ^ GroupsApproved;
            hash = hash * p ^ GroupsOnHold;
            hash = hash * p ^ Issue;
            hash = hash * p ^ NotIssue;
            hash = hash * p ^ IssueOpen;
            hash = hash * p ^ IssueInprogress;
            hash = hash * p ^ IssueSolved;
            hash = hash * p ^ IssueClosed;
            hash = hash * p ^ IssueDeleted;
            return hash;
        }

        /// <summary>
        /// Value equality through Equals, so two separately built values with the same counts and
        /// ResultState compare equal.
        /// </summary>
        public static bool operator ==(SClashesTestStat s1, SClashesTestStat s2)
        {
            return s1.Equals(s2);
        }

        public static bool operator !=(SClashesTestStat s1, SClashesTestStat s2)
        {
            return !(s1 == s2);
        }

        /// <summary>
        /// Bridges the Guid field to the byte form the parser reads and writes, converting through
        /// Utils in both directions; Serialize skips field 15 when the getter yields null.
        /// </summary>
        public byte[] ResultState_guid { get{ return Utils.toBytes(ResultState); } set{ ResultState = Utils.fromBytes(value); } }

        /// <summary>
        /// Reads fields until the stream ends, starting from a zeroed value, so an empty stream
        /// yields all counters zero and a default ResultState.
        /// </summary>
        public static SClashesTestStat Deserialize(Stream stream)
        {
            SClashesTestStat instance = new SClashesTestStat();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte length before the message and stops at that boundary, which lets
        /// several messages sit one after another in one stream.
        /// </summary>
        public static SClashesTestStat DeserializeLengthDelimited(Stream stream)
        {
            SClashesTestStat instance = new SClashesTestStat();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Like the length-delimited read, but the caller supplies the byte count instead of
        /// reading it from the stream.
        /// </summary>
        public static SClashesTestStat DeserializeLength(Stream stream, int length)
        {
            SClashesTestStat instance = new SClashesTestStat();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads until its end; the stream is disposed once
        /// the read returns.
        /// </summary>
        public static SClashesTestStat Deserialize(byte[] buffer)
        {
            var instance = new SClashesTestStat();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance in place, so fields absent from the buffer keep their
        /// earlier values, and also returns a copy of the result.
        /// </summary>
        public static SClashesTestStat Deserialize(byte[] buffer, ref SClashesTestStat instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads tagged fields until ReadByte reports end of stream; a field that appears twice
        /// ends with its last value, and fields absent from the input keep whatever the instance
        /// already held.
        /// </summary>
        public static SClashesTestStat Deserialize(Stream stream, ref SClashesTestStat instance)
        {
            while (true)
            {
                // Each key is first read as one byte; keys for field numbers 1 to 15 fit in a
                // single byte, so they are matched directly below.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    // Key byte 8 is field 1 with varint wire type (field number shifted left by
                    // three, low bits 0); each following case adds 8 for the next field, up to 112
                    // for field 14.
                    case 8:
                        // Negative counts are written as sign-extended 64-bit varints, so casting
                        // the read value back to int restores them; for example -1 is read as
                        // 0xFFFFFFFFFFFFFFFF and casts to -1.
                        instance.ClashesNew = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.ClashesClashing = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.ClashesResolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.GroupsNew = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.GroupsClashing = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.GroupsResolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.GroupsReviewed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.Issue = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 72:
                        instance.NotIssue = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.IssueOpen = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 88:
                        instance.IssueInprogress = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.IssueSolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 104:
                        instance.IssueClosed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 112:
                        instance.IssueDeleted = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key byte 122 is field 15 with length-delimited wire type (15 shifted left by
                    // three, plus 2), carrying the ResultState bytes.
                    case 122:
                        instance.ResultState_guid = ProtocolParser.ReadBytes(stream);
                        continue;
                    // Any other first byte is either a multi-byte key or an unknown field, so the
                    // full key is decoded from this byte and the rest of the varint.
                    default: 
                        // Fields 16 to 18 need two-byte keys, which is why they are matched here
                        // by field number rather than among the single-byte cases.
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field number 0 is not valid in protocol buffers, so it signals a
                            // misaligned or corrupt stream and the read stops with an exception.
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            // Each of fields 16 to 18 is read only when the key's wire type is
                            // varint.
                            case 16:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsNotReviewed = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 17:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsApproved = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsOnHold = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        }
                        // Unknown fields are skipped according to their wire type, so data written
                        // with extra fields still reads without error.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
        
            return instance;
        }

        /// <summary>
        /// The stream must support Position, since the loop stops by comparing the current position
        /// against the computed end.
        /// </summary>
        public static SClashesTestStat DeserializeLengthDelimited(Stream stream, ref SClashesTestStat instance)
        {
            // The length prefix counts payload bytes only; adding the current position after the
            // prefix has been read turns it into an absolute end offset.
            long limit = ProtocolParser.ReadUInt32(stream);
            // For example, a prefix of 20 read so that Position is then 100 gives a limit of 120,
            // and fields are read while Position is below 120.
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Here end of stream before the limit is an error, unlike the unbounded read,
                // because the prefix promised more bytes.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.ClashesNew = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.ClashesClashing = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.ClashesResolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.GroupsNew = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.GroupsClashing = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.GroupsResolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.GroupsReviewed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.Issue = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 72:
                        instance.NotIssue = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.IssueOpen = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 88:
                        instance.IssueInprogress = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.IssueSolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 104:
                        instance.IssueClosed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 112:
                        instance.IssueDeleted = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 122:
                        instance.ResultState_guid = ProtocolParser.ReadBytes(stream);
                        continue;
                    default: 
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsNotReviewed = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 17:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsApproved = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsOnHold = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
        
            // A field whose value runs across the limit leaves Position beyond it, which is
            // reported as an error instead of returning a value read from the next message's
            // bytes.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same bounded loop as the length-delimited read, but the limit is the current position
        /// plus the given length, with no prefix read from the stream.
        /// </summary>
        public static SClashesTestStat DeserializeLength(Stream stream, int length, ref SClashesTestStat instance)
        {
            // With Position 40 and length 10 the loop reads up to offset 50, and anything other
            // than exactly 50 at the end throws.
            var limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.ClashesNew = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.ClashesClashing = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.ClashesResolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.GroupsNew = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.GroupsClashing = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.GroupsResolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.GroupsReviewed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.Issue = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 72:
                        instance.NotIssue = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.IssueOpen = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 88:
                        instance.IssueInprogress = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.IssueSolved = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 104:
                        instance.IssueClosed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 112:
                        instance.IssueDeleted = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 122:
                        instance.ResultState_guid = ProtocolParser.ReadBytes(stream);
                        continue;
                    default: 
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsNotReviewed = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 17:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsApproved = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (key.WireType != Wire.Varint)
                                    continue;
                                instance.GroupsOnHold = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
        
            // Ending exactly on the limit is required; overrunning it means the given length did
            // not match the message's field boundaries.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Writes every counter even when it is zero, so a round trip through Deserialize sets
        /// every field explicitly; fields appear in ascending field-number order.
        /// </summary>
        public static void Serialize(Stream stream, SClashesTestStat instance)
        {
            // Each key byte is the field number shifted left by three with varint wire type 0,
            // matching the single-byte cases in the readers.
            stream.WriteByte(8);
            // Casting a negative int to ulong sign-extends it, so it takes the full ten-byte
            // varint form and reads back to the same int.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashesNew);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashesClashing);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashesResolved);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsNew);
            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsClashing);
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsResolved);
            stream.WriteByte(56);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsReviewed);
            stream.WriteByte(64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Issue);
            stream.WriteByte(72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.NotIssue);
            stream.WriteByte(80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueOpen);
            stream.WriteByte(88);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueInprogress);
            stream.WriteByte(96);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueSolved);
            stream.WriteByte(104);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueClosed);
            stream.WriteByte(112);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueDeleted);
            // Field 15 is written only when the byte form is not null; otherwise readers keep
            // whatever ResultState their instance already holds.
            byte[] resultStateBytes = instance.ResultState_guid;
            if(resultStateBytes != null)
            {
                stream.WriteByte(122);
                ProtocolParser.WriteBytes(stream, resultStateBytes);
            }
            // Field 16 with varint type gives key 128, which as a varint is the two bytes 128 then
            // 1; fields 17 and 18 give 136 and 144 in the same way.
            stream.Write(new byte[2]{ 128, 1}, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsNotReviewed);
            stream.Write(new byte[2]{ 136, 1}, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsApproved);
            stream.Write(new byte[2]{ 144, 1}, 0, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsOnHold);
        }

        /// <summary>
        /// Returns the complete message without a length prefix, so it pairs with
        /// Deserialize(byte[]) rather than with the length-delimited readers.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestStat instance)
        {
            // The stream comes from the parser's shared recyclable pool, so its buffers are reused
            // across calls rather than allocated fresh each time.
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                // The array is taken before the using block disposes the stream and hands its
                // buffers back to the pool.
                return ms.ToArray();
            }
        }
    }
}
