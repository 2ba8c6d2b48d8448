/*
 * Holds two value types with protocol-buffer style readers and writers built on ProtocolParser: an
 * editor entry (email plus integer permission) and a test record that carries its editors as
 * nested length-delimited messages. Reading takes one key byte at a time and sends it to
 * ReadField, where known single-byte keys set a field and any other key is parsed by
 * ProtocolParser.ReadKey and skipped. Unbounded reads stop at the end of the stream, while bounded
 * reads stop at an absolute position limit and throw if a field runs past it. The test record's
 * readers first create empty Tags and Editors lists so that repeated fields can be appended, and
 * they mark both timestamps as UTC at the end. Both Serialize methods write fields in ascending
 * key order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
    public struct SClashesTestEditor
    {
        /// <summary>
        /// The shown code stores Permission as a plain int and never checks it against these
        /// values.
        /// </summary>
        public enum PermissionEnum
        {
            /// <summary>
            /// Admins can edit name, permission of the test.
            /// They can change permissions of users and drop steals.
            /// They can also publish CT and edit the name of CT.
            /// </summary>
            Admin = 0,
            /// <summary>
            /// This permissions equal to ReadOnly permission plus 
            /// the right to change statuses, priorities, assigns, drop reassigns, approve fixed states,
            /// edit comments and internal comments.
            /// </summary>
            EditResults = 1,
            /// <summary>
            /// Users can't edit name, permission of the test.
            /// They can't change permissions of users and drop steals.
            /// But they can drop himself from editors.
            /// </summary>
            NoPermissions = 2
        }

        #region Proto
        public string Email { get; set; }
        public int Permission { get; set; }
        #endregion

        /// <summary>
        /// Null and empty lists count as equal. Otherwise the counts must match and every entry of
        /// l1 must find an entry in l0 with the same email and permission. Entries are not used up,
        /// so l0 [a:0, b:0] and l1 [a:0, a:0] compare equal.
        /// </summary>
        public static bool IsEquals(List<SClashesTestEditor>? l0, List<SClashesTestEditor>? l1, bool isIgnoreCase)
        {
            // Reference equality also returns true when the same list is passed in as both
            // arguments.
            if (l0 == l1) /// применимо для того, когда обе ссылки равны null
                return true;
            if (l0 == null || l0.Count == 0)
            {
                if (l1 == null || l1.Count == 0)
                    return true;
                return false;
            }
            if (l1 == null || l1.Count == 0)
                return false;
            if (l0.Count != l1.Count)
                return false;
            // With isIgnoreCase, "A@x" and "a@x" share one key under invariant-culture comparison;
            // otherwise the bytes must match exactly.
            var map = new Dictionary<string, int>(isIgnoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.Ordinal);
            // This stays null when l0 has no null email, so any null-email entry in l1 then fails
            // the int? comparison below.
            int? nullPermission = null;
            foreach (var e in l0)
            {
                if (e.Email == null)
                {
                    if (nullPermission == null)
                        nullPermission = e.Permission;
                }
                else if (!map.ContainsKey(e.Email))
                {
                    // Duplicate emails in l0 keep the permission of their first occurrence; later
                    // duplicates are ignored.
                    map.Add(e.Email, e.Permission);
                }
            }
            foreach (var e1 in l1)
            {
                if (e1.Email == null)
                {
                    if (nullPermission != e1.Permission)
                        return false;
                }
                else if (map.TryGetValue(e1.Email, out int permission))
                {
                    if (e1.Permission != permission)
                        return false;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts from default, so a field missing from the stream leaves Email null and Permission
        /// 0.
        /// </summary>
        public static SClashesTestEditor Deserialize(Stream stream)
        {
            var instance = default(SClashesTestEditor);
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesTestEditor DeserializeLengthDelimited(Stream stream)
        {
            var instance = default(SClashesTestEditor);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesTestEditor DeserializeLength(Stream stream, int length)
        {
            var instance = default(SClashesTestEditor);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashesTestEditor Deserialize(byte[] buffer)
        {
            var instance = default(SClashesTestEditor);
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        /// <summary>
        /// Reads into the caller's instance, so fields absent from the buffer keep their earlier
        /// values.
        /// </summary>
        public static SClashesTestEditor Deserialize(byte[] buffer, ref SClashesTestEditor instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        /// <summary>
        /// Reads until ReadByte reports end of stream with -1, so it takes everything left in the
        /// stream as one message.
        /// </summary>
        public static SClashesTestEditor Deserialize(Stream stream, ref SClashesTestEditor instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }
            return instance;
        }

        public static SClashesTestEditor DeserializeLengthDelimited(Stream stream, ref SClashesTestEditor instance)
        {
            // The varint prefix is the byte length of the message, and the limit is turned into an
            // absolute position. For example, prefix 5 read when Position becomes 1 gives limit 6.
            // The stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, ref instance);
        }

        public static SClashesTestEditor DeserializeLength(Stream stream, int length, ref SClashesTestEditor instance)
        {
            long limit = stream.Position + length;
            return ReadUntil(stream, limit, ref instance);
        }

        private static SClashesTestEditor ReadUntil(Stream stream, long limit, ref SClashesTestEditor instance)
        {
            // The loop ends as soon as Position reaches the limit, so any bytes after the limit
            // are left for the caller.
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of stream before the limit means the length prefix promised more
                // bytes than were present.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }
            // Position can only pass the limit when the last field's data ran beyond the declared
            // length.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ref SClashesTestEditor instance)
        {
            switch (keyByte)
            {
                // Protobuf key byte 10 = field 1 shifted left by 3 plus wire type 2, a
                // length-delimited string.
                case 10:
                    instance.Email = ProtocolParser.ReadString(stream);
                    break;
                // Key 16 is field 2 as a varint. A permission of -1 is written as a 64-bit value
                // and cast back to int, so it reads back as -1.
                case 16:
                    instance.Permission = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                default:
                    // Covers unknown fields and keys that need more than one byte; ReadKey
                    // continues from the byte already read.
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    // Field number 0 is not valid in protobuf, so a zero field here means the
                    // reader has lost its place in the stream.
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        /// <summary>
        /// A null Email is left out completely, while Permission is always written, even when it is
        /// 0.
        /// </summary>
        public static void Serialize(Stream stream, SClashesTestEditor instance)
        {
            var email = instance.Email;
            if (email != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, email);
            }
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Permission);
        }

        /// <summary>
        /// The pooled stream is disposed after ToArray has copied its contents into a new array.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestEditor instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public struct SClashesTest
    {
        #region Proto
        /// <summary>
        /// Byte-array view of GUID used by field 1. It has no storage of its own; the getter and
        /// setter convert to and from GUID.
        /// </summary>
        public byte[]? guid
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

        public string? Name { get; set; }
        public string? Autor { get; set; }
        public DateTime Created { get; set; }
        public bool IsPublic { get; set; }
        public bool IsLock { get; set; }
        public bool IsMyLock { get; set; }
        public string? LockAuthor { get; set; }
        public DateTime LockDateTime { get; set; }
        public List<string>? Tags { get; set; }
        /// <summary>
        /// Editors and Tags may be null in memory. Every reader replaces null with an empty list,
        /// and the writer skips a null list.
        /// </summary>
        public List<SClashesTestEditor>? Editors;
        /// <summary>
        /// db_id, cloud_rev_id and local_rev_id are never written or read by Serialize or
        /// ReadField, so they exist only in memory.
        /// </summary>
        public long db_id;
        public long cloud_rev_id;
        public long local_rev_id;
        public Guid GUID;

        /// <summary>
        /// Same conversion pattern as guid, backing field 12 (key 98) through
        /// LastITSyncedResultState_GUID.
        /// </summary>
        public byte[]? LastITSyncedResultState_guid
        {
            get
            {
                return Utils.toBytes(LastITSyncedResultState_GUID);
            }

            set
            {
                LastITSyncedResultState_GUID = Utils.fromBytes(value);
            }
        }

        public Guid LastITSyncedResultState_GUID;
        #endregion

        /// <summary>
        /// Called first in Serialize, as the counterpart of AfterDeserialize.
        /// </summary>
        public void BeforeSerialize()
        {
        }

        public void AfterDeserialize()
        {
            // Tick counts read from the wire produce DateTimeKind.Unspecified. Rebuilding from the
            // same Ticks relabels them as Utc without shifting the value.
            this.Created = new DateTime(Created.Ticks, DateTimeKind.Utc);
            this.LockDateTime = new DateTime(LockDateTime.Ticks, DateTimeKind.Utc);
        }

        public static SClashesTest Deserialize(Stream stream)
        {
            var instance = default(SClashesTest);
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashesTest DeserializeLengthDelimited(Stream stream)
        {
            var instance = default(SClashesTest);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashesTest DeserializeLength(Stream stream, int length)
        {
            var instance = default(SClashesTest);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashesTest Deserialize(byte[] buffer)
        {
            var instance = default(SClashesTest);
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        public static SClashesTest Deserialize(byte[] buffer, ref SClashesTest instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        /// <summary>
        /// Lists are prepared before reading because repeated fields append. When an existing
        /// instance is passed by ref, its current tags and editors stay and new ones are added
        /// after them.
        /// </summary>
        public static SClashesTest Deserialize(Stream stream, ref SClashesTest instance)
        {
            PrepareLists(ref instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }
            instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// PrepareLists runs before the length prefix is read, so even an empty message leaves
        /// non-null lists.
        /// </summary>
        public static SClashesTest DeserializeLengthDelimited(Stream stream, ref SClashesTest instance)
        {
            PrepareLists(ref instance);
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, ref instance);
        }

        public static SClashesTest DeserializeLength(Stream stream, int length, ref SClashesTest instance)
        {
            PrepareLists(ref instance);
            long limit = stream.Position + length;
            return ReadUntil(stream, limit, ref instance);
        }

        private static void PrepareLists(ref SClashesTest instance)
        {
            if (instance.Tags == null)
                instance.Tags = new List<string>();
            if (instance.Editors == null)
                instance.Editors = new List<SClashesTestEditor>();
        }

        /// <summary>
        /// Same bounded loop as the editor's ReadUntil, plus AfterDeserialize once the limit is
        /// reached exactly.
        /// </summary>
        private static SClashesTest ReadUntil(Stream stream, long limit, ref SClashesTest instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            instance.AfterDeserialize();
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ref SClashesTest instance)
        {
            switch (keyByte)
            {
                case 10:
                    instance.guid = ProtocolParser.ReadBytes(stream);
                    break;
                case 18:
                    instance.Name = ProtocolParser.ReadString(stream);
                    break;
                case 26:
                    instance.Autor = ProtocolParser.ReadString(stream);
                    break;
                case 32:
                    // Writing casts Ticks to ulong and reading casts back to long, so every valid
                    // DateTime tick count survives the round trip.
                    instance.Created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    break;
                case 40:
                    instance.IsPublic = ProtocolParser.ReadBool(stream);
                    break;
                case 48:
                    instance.IsLock = ProtocolParser.ReadBool(stream);
                    break;
                case 56:
                    instance.IsMyLock = ProtocolParser.ReadBool(stream);
                    break;
                case 66:
                    instance.LockAuthor = ProtocolParser.ReadString(stream);
                    break;
                case 72:
                    instance.LockDateTime = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    break;
                case 82:
                    // Each key-82 entry is one tag. The ! holds because each reader that reaches
                    // ReadField calls PrepareLists first.
                    instance.Tags!.Add(ProtocolParser.ReadString(stream));
                    break;
                case 90:
                    // Each editor carries its own length prefix, so the nested reader uses only
                    // that editor's bytes before control returns here.
                    instance.Editors!.Add(SClashesTestEditor.DeserializeLengthDelimited(stream));
                    break;
                case 98:
                    instance.LastITSyncedResultState_guid = ProtocolParser.ReadBytes(stream);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, SClashesTest instance)
        {
            // BeforeSerialize runs on the local copy of the struct, because the instance is passed
            // by value.
            instance.BeforeSerialize();
            var guidBytes = instance.guid;
            if (guidBytes != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, guidBytes);
            }
            var name = instance.Name;
            if (name != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, name);
            }
            var autor = instance.Autor;
            if (autor != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, autor);
            }
            // Created, the three flags and LockDateTime are always written, even when they hold
            // default values.
            stream.WriteByte(32);
            // Ticks are written whatever the DateTimeKind, so a local time is stored as its local
            // tick count and later read back labelled Utc.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Created.Ticks);
            stream.WriteByte(40);
            ProtocolParser.WriteBool(stream, instance.IsPublic);
            stream.WriteByte(48);
            ProtocolParser.WriteBool(stream, instance.IsLock);
            stream.WriteByte(56);
            ProtocolParser.WriteBool(stream, instance.IsMyLock);
            var lockAuthor = instance.LockAuthor;
            if (lockAuthor != null)
            {
                stream.WriteByte(66);
                ProtocolParser.WriteString(stream, lockAuthor);
            }
            stream.WriteByte(72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.LockDateTime.Ticks);
            // An empty or null list writes nothing, and reading that back produces an empty list
            // rather than null.
            if (instance.Tags != null)
            {
                foreach (var tag in instance.Tags)
                {
                    stream.WriteByte(82);
                    ProtocolParser.WriteString(stream, tag);
                }
            }
            if (instance.Editors != null)
            {
                foreach (var editor in instance.Editors)
                {
                    stream.WriteByte(90);
                    // Each editor is first written to a scratch stream so its byte length is known
                    // for the prefix. An editor with email "a" and permission 0 gives bytes 10, 1,
                    // 'a', 16, 0, so the prefix is 5.
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SClashesTestEditor.Serialize(ms, editor);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
            var syncedBytes = instance.LastITSyncedResultState_guid;
            if (syncedBytes != null)
            {
                stream.WriteByte(98);
                ProtocolParser.WriteBytes(stream, syncedBytes);
            }
        }

        /// <summary>
        /// Returns a new array copied from the pooled stream before the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTest instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
