/*
 * Reads and writes three message types in the protocol buffer wire format, and keeps an in-memory
 * index over a list of clash presets. SyncClashesOptionsFile holds a header (Ident and two version
 * numbers), a SyncClashesOptions message and a SyncClashesPresets message. SyncClashesPresets
 * holds a list of SyncClashesPreset entries, each made of four optional strings. Every type
 * decodes from a whole stream, from a length-prefixed segment or from a segment of given length,
 * and it writes nested messages with a length prefix. After loading, KeyAsGuid must be set to a
 * new non-null value to build the lookup that GetPreset uses; SetPreset then keeps the items and
 * that lookup in step and sets Changed whenever it edits them.
 */
namespace vim {
    using System;
    using System.IO;
    using System.Collections.Generic;
    using global::SilentOrbit.ProtocolBuffers;
    /// <summary>
    /// One preset record of four string fields, numbered 1 to 4 on the wire in the order test_guid,
    /// test_name, assign, preset_guid. A null property means the field is absent, and it is not
    /// written.
    /// </summary>
    public class SyncClashesPreset {
        public string test_guid {
            get;
            set;
        }
        public string test_name {
            get;
            set;
        }
        public string assign {
            get;
            set;
        }
        public string preset_guid {
            get;
            set;
        }
        /// <summary>
        /// Reads fields until the stream reports its end, so the stream must hold this message and
        /// nothing after it.
        /// </summary>
        public static SyncClashesPreset Deserialize(Stream stream) {
            var instance = new SyncClashesPreset();
            Deserialize(stream, instance);
            return instance;
        }
        /// <summary>
        /// Expects a varint byte count first and reads exactly that many bytes, which leaves the
        /// stream positioned just after the message; this is the form used when the message is
        /// nested inside another.
        /// </summary>
        public static SyncClashesPreset DeserializeLengthDelimited(Stream stream) {
            var instance = new SyncClashesPreset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        /// <summary>
        /// Works like the length-delimited form, except that the caller supplies the byte count
        /// instead of it being read from the stream.
        /// </summary>
        public static SyncClashesPreset DeserializeLength(Stream stream, int length) {
            var instance = new SyncClashesPreset();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads the whole buffer as one message.
        /// </summary>
        public static SyncClashesPreset Deserialize(byte[] buffer) {
            var instance = new SyncClashesPreset();
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }
        /// <summary>
        /// Fills the given instance rather than a new one, so fields absent from the buffer keep
        /// the values the instance already had.
        /// </summary>
        public static SyncClashesPreset Deserialize(byte[] buffer, SyncClashesPreset instance) {
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }
        /// <summary>
        /// Merges the decoded fields into instance. If a field occurs more than once, each
        /// occurrence overwrites the earlier value, so the last one wins.
        /// </summary>
        public static SyncClashesPreset Deserialize(Stream stream, SyncClashesPreset instance) {
            while (true) {
                int i = stream.ReadByte();
                if (i == -1) break;
                switch (i) {
                    // The single-byte cases are protocol buffer keys, made of the field number
                    // shifted left three bits and ORed with wire type 2 for length-delimited data:
                    // 10 is field 1, 18 is field 2, 26 is field 3 and 34 is field 4.
                    case 10:
                        instance.test_guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.test_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.assign = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.preset_guid = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any other byte starts a key that may span more bytes, such as a larger
                        // field number or a different wire type, and ReadKey decodes it from this
                        // byte and the ones after it. Field 0 is never valid in the format, so it
                        // aborts. Other unknown fields are skipped according to their wire type,
                        // so data carrying fields this class does not define can still be read.
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static SyncClashesPreset DeserializeLengthDelimited(Stream stream, SyncClashesPreset instance) {
            // The segment length is a varint, and limit is the absolute position just past the
            // message, so the stream must support reading Position.
            long length = ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true) {
                // Reaching limit exactly ends the message. Being beyond it means a field's data
                // ran over the declared length, and this is reported as an error rather than
                // accepted.
                if (stream.Position >= limit) {
                    if (stream.Position == limit) break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int i = stream.ReadByte();
                // Unlike the whole-stream form, running out of data before limit means the message
                // was cut short, so it throws.
                if (i == -1) throw new EndOfStreamException();
                switch (i) {
                    case 10:
                        instance.test_guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.test_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.assign = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.preset_guid = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static SyncClashesPreset DeserializeLength(Stream stream, int length, SyncClashesPreset instance) {
            // Runs the same bounded loop as the length-delimited form, with the limit counted from
            // the current position.
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position >= limit) {
                    if (stream.Position == limit) break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int i = stream.ReadByte();
                if (i == -1) throw new EndOfStreamException();
                switch (i) {
                    case 10:
                        instance.test_guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.test_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.assign = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.preset_guid = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        /// <summary>
        /// Writes only the non-null fields, in field order, each as its key byte followed by a
        /// length-prefixed string. An empty string is still written, so after a round trip "" stays
        /// "" and null stays null.
        /// </summary>
        public static void Serialize(Stream stream, SyncClashesPreset instance) {
            if (instance.test_guid != null) {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.test_guid);
            }
            if (instance.test_name != null) {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.test_name);
            }
            if (instance.assign != null) {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.assign);
            }
            if (instance.preset_guid != null) {
                stream.WriteByte(34);
                ProtocolParser.WriteString(stream, instance.preset_guid);
            }
        }
        /// <summary>
        /// Serializes into a stream from the parser's RecyclableMemoryStreamManager and copies its
        /// contents into an array before the using block disposes the stream.
        /// </summary>
        public static byte[] SerializeToBytes(SyncClashesPreset instance) {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Two nulls are equal, and a null against a non-null is not. Fields are compared with
        /// ordinal string equality, so null and "" differ: a preset whose assign is null does not
        /// equal one whose assign is "".
        /// </summary>
        public static bool IsEquals(SyncClashesPreset p0, SyncClashesPreset p1) {
            if (p0 == null) {
                if (p1 == null) return (true);
                return (false);
            }
            if (p1 == null) return (false);
            if (string.Equals(p0.test_guid, p1.test_guid) == false) return (false);
            if (string.Equals(p0.test_name, p1.test_name) == false) return (false);
            if (string.Equals(p0.assign, p1.assign) == false) return (false);
            if (string.Equals(p0.preset_guid, p1.preset_guid) == false) return (false);
            return (true);
        }
        /// <summary>
        /// Copies all four string references from other into this object; because strings are
        /// immutable, the two objects cannot affect each other afterwards. other must not be null.
        /// </summary>
        public void set(SyncClashesPreset other) {
            this.test_guid = other.test_guid;
            this.test_name = other.test_name;
            this.assign = other.assign;
            this.preset_guid = other.preset_guid;
        }
        /// <summary>
        /// Returns a new object with the same four field values. SyncClashesPresets uses it so that
        /// callers never hold the entries it stores.
        /// </summary>
        public SyncClashesPreset clone() {
            var result = new SyncClashesPreset();
            result.set(this);
            return result;
        }
    }
}
namespace vim {
    using System;
    using System.IO;
    using System.Collections.Generic;
    using global::SilentOrbit.ProtocolBuffers;
    /// <summary>
    /// A list of presets with a lookup over it. The entry whose test_guid and test_name are both
    /// empty is held in root, and the other entries are indexed in map under test_guid or
    /// test_name, depending on keyAsGuid. Only items is written and read on the wire; root and map
    /// are built solely by the KeyAsGuid setter and are kept up to date by SetPreset.
    /// </summary>
    public class SyncClashesPresets {
        /// <summary>
        /// The item in items whose test_guid and test_name are both empty. It is null when there is
        /// no such item or when no index has been built.
        /// </summary>
        private SyncClashesPreset root;
        /// <summary>
        /// Maps the key chosen by keyAsGuid to the same object that sits in items, so editing a map
        /// value also edits the list entry.
        /// </summary>
        private Dictionary<string, SyncClashesPreset> map = new Dictionary<string, SyncClashesPreset>();
        /// <summary>
        /// Null means the setter built no index, true keys the index by test_guid, and false keys
        /// it by test_name.
        /// </summary>
        private bool? keyAsGuid = null;
        public List<SyncClashesPreset> items {
            get;
            set;
        }
        public static SyncClashesPresets Deserialize(Stream stream) {
            var instance = new SyncClashesPresets();
            Deserialize(stream, instance);
            return instance;
        }
        public static SyncClashesPresets DeserializeLengthDelimited(Stream stream) {
            var instance = new SyncClashesPresets();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static SyncClashesPresets DeserializeLength(Stream stream, int length) {
            var instance = new SyncClashesPresets();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static SyncClashesPresets Deserialize(byte[] buffer) {
            var instance = new SyncClashesPresets();
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }
        public static SyncClashesPresets Deserialize(byte[] buffer, SyncClashesPresets instance) {
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }
        public static SyncClashesPresets Deserialize(Stream stream, SyncClashesPresets instance) {
            // The list is created only when missing, so deserializing into an existing instance
            // appends to its items instead of replacing them.
            if (instance.items == null) instance.items = new List<SyncClashesPreset>();
            while (true) {
                int i = stream.ReadByte();
                if (i == -1) break;
                switch (i) {
                    case 10:
                        // Each occurrence of field 1 is one nested preset with its own length
                        // prefix, so the repeated field becomes one list entry per occurrence, in
                        // wire order. root and map are not touched here.
                        instance.items.Add(SyncClashesPreset.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        /// <summary>
        /// Uses the same bounded framing as SyncClashesPreset's length-delimited reader; this is
        /// the form used when the list is nested as field 5 of SyncClashesOptionsFile.
        /// </summary>
        public static SyncClashesPresets DeserializeLengthDelimited(Stream stream, SyncClashesPresets instance) {
            if (instance.items == null) instance.items = new List<SyncClashesPreset>();
            long length = ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position >= limit) {
                    if (stream.Position == limit) break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int i = stream.ReadByte();
                if (i == -1) throw new EndOfStreamException();
                switch (i) {
                    case 10:
                        instance.items.Add(SyncClashesPreset.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static SyncClashesPresets DeserializeLength(Stream stream, int length, SyncClashesPresets instance) {
            if (instance.items == null) instance.items = new List<SyncClashesPreset>();
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position >= limit) {
                    if (stream.Position == limit) break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int i = stream.ReadByte();
                if (i == -1) throw new EndOfStreamException();
                switch (i) {
                    case 10:
                        instance.items.Add(SyncClashesPreset.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        /// <summary>
        /// For each preset, writes key byte 10, then the preset's byte length as a varint, then its
        /// bytes. The preset is first serialized into a temporary stream because its length must be
        /// written before its content. A null items writes nothing, which reads back as an empty
        /// list.
        /// </summary>
        public static void Serialize(Stream stream, SyncClashesPresets instance) {
            if (instance.items != null) {
                foreach (var i in instance.items) {
                    stream.WriteByte(10);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                        SyncClashesPreset.Serialize(ms, i);
                        // The length is written as a 32-bit varint, which matches the ReadUInt32
                        // call in the length-delimited readers.
                        uint _size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, _size);
                        ms.WriteTo(stream);
                    }
                }
            }
        }
        public static byte[] SerializeToBytes(SyncClashesPresets instance) {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Only this class can set it, and every assignment in it sets true: when KeyAsGuid drops
        /// duplicates and when SetPreset changes the list.
        /// </summary>
        public bool Changed {
            get;
            private set;
        }
        /// <summary>
        /// Changing the value rebuilds root and map from items, and items must be non-null when a
        /// non-null value is set. Setting the value it already has does nothing, so it does not
        /// rebuild after items are reloaded. Setting null clears both and leaves no index.
        /// </summary>
        public bool? KeyAsGuid {
            get {
                return keyAsGuid;
            }
            set {
                if (keyAsGuid == value) return;
                keyAsGuid = value;
                root = null;
                map.Clear();
                if (keyAsGuid != null) {
                    var count = items.Count;
                    for (var i = 0; i < count; i++) {
                        var item = items[i];
                        // An entry with both keys empty becomes root. If there are several, each
                        // replaces the previous one, so the last in list order is kept and the
                        // others stay in items.
                        if (string.IsNullOrEmpty(item.test_guid) && string.IsNullOrEmpty(item.test_name)) {
                            root = item;
                        } else {
                            // The index key follows the current mode: true keys by test_guid,
                            // false by test_name. Entries lacking the field the mode uses stay in
                            // items unindexed.
                            var key = keyAsGuid == true ? item.test_guid : item.test_name;
                            if (string.IsNullOrEmpty(key)) continue;
                            // A later entry whose key is already in map is removed from items and
                            // Changed is set, so the first occurrence wins. Example with keyAsGuid
                            // true and items A("g1"), B("g1"), C("g2"): at i=0, g1 is mapped to A;
                            // at i=1, g1 is found, so B is removed and the decrements make the
                            // next pass i=1 with count 2; that pass reaches C and adds g2, and
                            // items ends as A, C.
                            if (map.ContainsKey(key)) {
                                Changed = true;
                                items.RemoveAt(i);
                                // Stepping i and count back keeps the loop on the entry that slid
                                // into the removed slot and stops it from reading past the end of
                                // the shortened list.
                                --i; --count;
                            } else {
                                map.Add(key, item);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Both arguments empty asks for root; otherwise it looks up map. The result is a clone, or
        /// null when nothing matches, so a caller's edits never reach the stored entry and must go
        /// back through SetPreset.
        /// </summary>
        public SyncClashesPreset GetPreset(string test_guid, string test_name) {
            if (string.IsNullOrEmpty(test_guid) && string.IsNullOrEmpty(test_name)) {
                return root?.clone();
            } else {
                SyncClashesPreset preset = null;
                // Lookup uses the same key rule as the index; with keyAsGuid null or false the
                // name is used, and a test lacking that field has no keyed preset.
                var key = keyAsGuid == true ? test_guid : test_name;
                if (!string.IsNullOrEmpty(key)) map.TryGetValue(key, out preset);
                return preset?.clone();
            }
        }
        /// <summary>
        /// A null argument removes root. A preset with both keys empty creates or replaces root.
        /// For any other preset, one with both assign and preset_guid empty deletes the keyed
        /// entry, and anything else inserts or updates it. Changed is set only when something
        /// actually differs.
        /// </summary>
        public void SetPreset(SyncClashesPreset preset) {
            if (preset == null) {
                if (root != null) {
                    this.items.Remove(root);
                    root = null;
                    Changed = true;
                }
                return;
            }
            // Stores a clone, so later changes to the caller's object do not affect the list.
            preset = preset.clone();
            if (string.IsNullOrEmpty(preset.test_guid) && string.IsNullOrEmpty(preset.test_name)) {
                if (SyncClashesPreset.IsEquals(root, preset) == false) {
                    if (root == null) {
                        this.items.Add(preset);
                        root = preset;
                    } else {
                        // Copies into the existing root object so that its place in items is kept.
                        root.set(preset);
                    }
                    Changed = true;
                }
            } else {
                var key = keyAsGuid == true ? preset.test_guid : preset.test_name;
                // An entry with neither assign nor preset_guid is not kept, so the stored entry
                // for this key, if any, is dropped from both map and items.
                if (string.IsNullOrEmpty(preset.assign) && string.IsNullOrEmpty(preset.preset_guid)) {
                    if (map.TryGetValue(key, out var item)) {
                        map.Remove(key);
                        this.items.Remove(item);
                        Changed = true;
                    }
                } else {
                    // An existing entry is updated in place with set, so map and items keep
                    // sharing the same object. A new key adds the clone to both.
                    if (map.TryGetValue(key, out var item)) {
                        if (SyncClashesPreset.IsEquals(item, preset) == false) {
                            item.set(preset);
                            Changed = true;
                        }
                    } else {
                        map.Add(key, preset);
                        items.Add(preset);
                        Changed = true;
                    }
                }
            }
        }
        /// <summary>
        /// Replaces the list with an empty one and clears root and map, leaving keyAsGuid as it was;
        /// setting KeyAsGuid to a new value afterwards rebuilds the index from the empty list.
        /// </summary>
        public void SetDefault() {
            // Changed is left as it was.
            items = new List<SyncClashesPreset>();
            root = null;
            map.Clear();
        }
    }
}
namespace vim {
    using System;
    using System.IO;
    using System.Collections.Generic;
    using global::SilentOrbit.ProtocolBuffers;
    /// <summary>
    /// The top-level file message. Field 1 is Ident as a string, fields 2 and 3 are the version
    /// numbers as varints, and fields 4 and 5 are the options and presets messages, both
    /// length-delimited.
    /// </summary>
    public class SyncClashesOptionsFile {
        public string Ident {
            get;
            set;
        }
        public int VersionMajor {
            get;
            set;
        }
        public int VersionMinor {
            get;
            set;
        }
        public SyncClashesOptions Options {
            get;
            set;
        }
        public SyncClashesPresets Presets {
            get;
            set;
        }
        public static SyncClashesOptionsFile Deserialize(Stream stream) {
            var instance = new SyncClashesOptionsFile();
            Deserialize(stream, instance);
            return instance;
        }
        public static SyncClashesOptionsFile DeserializeLengthDelimited(Stream stream) {
            var instance = new SyncClashesOptionsFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static SyncClashesOptionsFile DeserializeLength(Stream stream, int length) {
            var instance = new SyncClashesOptionsFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static SyncClashesOptionsFile Deserialize(byte[] buffer) {
            var instance = new SyncClashesOptionsFile();
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }
        public static SyncClashesOptionsFile Deserialize(byte[] buffer, SyncClashesOptionsFile instance) {
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }
        /// <summary>
        /// Reads until the end of the stream, so this form suits a stream that holds only this
        /// message.
        /// </summary>
        public static SyncClashesOptionsFile Deserialize(Stream stream, SyncClashesOptionsFile instance) {
            while (true) {
                int i = stream.ReadByte();
                if (i == -1) break;
                switch (i) {
                    case 10:
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // Key 16 is field 2 with wire type 0 (varint). The value is read as 64
                        // bits and cast to int, keeping the low 32 bits, which undoes the sign
                        // extension applied when writing: -1 is written as 0xFFFFFFFFFFFFFFFF and
                        // reads back as -1.
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        // A repeated field 4 merges into the options already decoded instead of
                        // replacing them.
                        if (instance.Options == null) instance.Options = SyncClashesOptions.DeserializeLengthDelimited(stream); else SyncClashesOptions.DeserializeLengthDelimited(stream, instance.Options);
                        continue;
                    case 42:
                        // A repeated field 5 likewise merges into the existing Presets; because
                        // that reader appends to items, the presets from both occurrences end up
                        // in one list.
                        if (instance.Presets == null) instance.Presets = SyncClashesPresets.DeserializeLengthDelimited(stream); else SyncClashesPresets.DeserializeLengthDelimited(stream, instance.Presets);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static SyncClashesOptionsFile DeserializeLengthDelimited(Stream stream, SyncClashesOptionsFile instance) {
            long length = ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position >= limit) {
                    if (stream.Position == limit) break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int i = stream.ReadByte();
                if (i == -1) throw new EndOfStreamException();
                switch (i) {
                    case 10:
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        if (instance.Options == null) instance.Options = SyncClashesOptions.DeserializeLengthDelimited(stream); else SyncClashesOptions.DeserializeLengthDelimited(stream, instance.Options);
                        continue;
                    case 42:
                        if (instance.Presets == null) instance.Presets = SyncClashesPresets.DeserializeLengthDelimited(stream); else SyncClashesPresets.DeserializeLengthDelimited(stream, instance.Presets);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static SyncClashesOptionsFile DeserializeLength(Stream stream, int length, SyncClashesOptionsFile instance) {
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position >= limit) {
                    if (stream.Position == limit) break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int i = stream.ReadByte();
                if (i == -1) throw new EndOfStreamException();
                switch (i) {
                    case 10:
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        if (instance.Options == null) instance.Options = SyncClashesOptions.DeserializeLengthDelimited(stream); else SyncClashesOptions.DeserializeLengthDelimited(stream, instance.Options);
                        continue;
                    case 42:
                        if (instance.Presets == null) instance.Presets = SyncClashesPresets.DeserializeLengthDelimited(stream); else SyncClashesPresets.DeserializeLengthDelimited(stream, instance.Presets);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)i, stream);
                        switch (key.Field) {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        public static void Serialize(Stream stream, SyncClashesOptionsFile instance) {
            if (instance.Ident != null) {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.Ident);
            }
            // Both version numbers are written every time, even when they are 0, while Ident,
            // Options and Presets are written only when non-null.
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            if (instance.Options != null) {
                stream.WriteByte(34);
                // The nested message is built in a temporary stream first so that its byte length
                // can be written ahead of it, which is the framing the length-delimited readers
                // expect.
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                    SyncClashesOptions.Serialize(ms, instance.Options);
                    uint _size = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, _size);
                    ms.WriteTo(stream);
                }
            }
            if (instance.Presets != null) {
                stream.WriteByte(42);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                    SyncClashesPresets.Serialize(ms, instance.Presets);
                    uint _size = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, _size);
                    ms.WriteTo(stream);
                }
            }
        }
        /// <summary>
        /// Returns the whole encoded file as a new array, in the form that Deserialize(byte[])
        /// reads.
        /// </summary>
        public static byte[] SerializeToBytes(SyncClashesOptionsFile instance) {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
