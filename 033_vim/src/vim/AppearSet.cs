/*
 * Models a named, shareable appearance set that holds visual operations and a list of search-set
 * references. It converts that set between memory, JSON, a database-cache row and protocol-buffers
 * bytes. The Guid property GUID and the string guid are two views of one identifier. update_guid
 * copies GUID into guid before the JSON and binary writers run, and update_GUID parses guid back
 * after the JSON, binary and cache readers, so code that sets guid directly must call update_GUID
 * before trusting GUID. Changing Name stamps updated from the offset-adjusted clock.
 * RefreshSearchSets and RefreshLinkFoundStatus use the marker API to re-resolve and check the
 * referenced search sets, and the nested Refs class holds and encodes those references.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public class AppearSet
    {
        internal MarkerAPI.Cache.dbAppearSetBodyLog dbBodyLog;

        /// <summary>
        /// Holds the result of the most recent RefreshLinkFoundStatus call; before the first call
        /// it keeps the enum's default value.
        /// </summary>
        public ralveto.Project.Props5.Search.LinkFoundStatusEnum LinkFoundStatus { get; internal set; }

        /// <summary>
        /// In-memory identity; the string guid matches it only after update_guid has run.
        /// </summary>
        public Guid GUID { get; internal set; }

        /// <summary>
        /// Read-only views over the created and updated properties below, which readers and set
        /// assign directly without going through Name's change tracking.
        /// </summary>
        public DateTime Created { get { return created; } }
        public DateTime Updated { get { return updated; } }

        public string Name
        {
            get { return name; }
            set
            {
                // Only a real change bumps updated; string.Equals treats two nulls as equal, so
                // assigning null to a null name leaves the timestamp alone.
                if (string.Equals(name, value) == false)
                {
                    name = value;
                    updateTime();
                }
            }
        }

        /// <summary>
        /// Moves only updated; created is never touched here.
        /// </summary>
        internal void updateTime()
        {
            this.updated = ralveto.Utils.NowWithLocalClockOffset;
        }

        /// <summary>
        /// Replaces the identity and resyncs guid immediately, so a following CopyTo, which copies
        /// guid without calling update_guid, stores the new value.
        /// </summary>
        internal void AssignNewGuid()
        {
            GUID = Guid.NewGuid();
            update_guid();
        }
        /// <summary>
        /// Order matters: Name's setter calls updateTime, and created is copied from updated
        /// afterwards, so both end up equal. If name is null the setter sees no change, updated
        /// stays at DateTime's default, and created takes that default too.
        /// </summary>
        public AppearSet(string name)
        {
            GUID = Guid.NewGuid();
            update_guid();

            Name = name;
            this.created = updated;
        }

        /// <summary>
        /// Queries each referenced search set in list order and stops at the first status that is
        /// not Ok, storing that one; with no refs or no items the stored status becomes Ok. For
        /// items [a, b, c] where b is not Ok, c is never queried and b's status is kept. Returns
        /// true only when the stored status differs from the previous one.
        /// </summary>
        internal bool RefreshLinkFoundStatus(MarkerAPI api)
        {
            var old_LinkFoundStatus = LinkFoundStatus;
            var current_LinkFoundStatus = ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;

            if (refs != null && refs.items != null)
            {
                foreach (var v in refs.items)
                {
                    // A null entry queries nothing and keeps the status of the previous entry,
                    // which is Ok when it comes first.
                    if (v != null)
                        current_LinkFoundStatus = api.SearchSets.GetLinkFoundStatus(new ralveto.Project.Props5.Search.SetRef(v));
                    if (current_LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok)
                        break;
                }
            }
            LinkFoundStatus = current_LinkFoundStatus;

            return current_LinkFoundStatus != old_LinkFoundStatus;
        }

        /// <summary>
        /// Compares identity and descriptive fields only; visual_operations is never compared, and
        /// the flags can drop share or the two timestamps from the check. name is compared
        /// ordinally with two nulls equal, and refs goes through Refs.IsEquals. Both arguments must
        /// be non-null.
        /// </summary>
        public static bool headerIsEquals(AppearSet p0, AppearSet p1, bool check_share = true, bool isCheckCreatedUpdated = true)
        {
            if (p0.GUID != p1.GUID) return false;

            if (check_share)
                if (p0.share != p1.share) return false;
            if (isCheckCreatedUpdated)
            {
                if (p0.Created != p1.Created) return false;
                if (p0.Updated != p1.Updated) return false;
            }

            if (string.Equals(p0.name, p1.name) == false) return false;
            if (Refs.IsEquals(p0.refs, p1.refs) == false) return false;

            return true;
        }

        /// <summary>
        /// Copies content but not identity: GUID, guid and LinkFoundStatus keep this instance's
        /// values. visual_operations and refs are assigned by reference, so both objects then share
        /// the same operations and reference list.
        /// </summary>
        internal void set(AppearSet other)
        {
            this.created = other.created;
            this.updated = other.updated;
            this.name = other.name;
            this.share = other.share;

            this.visual_operations = other.visual_operations;
            this.refs = other.refs;
        }

        /// <summary>
        /// Used by the readers: no GUID is assigned, so GUID stays Guid.Empty until update_GUID
        /// reads guid, and name and timestamps keep their defaults.
        /// </summary>
        internal AppearSet()
        {
        }

        /// <summary>
        /// Guid.Empty maps to null rather than to text, which makes Serialize leave out the guid
        /// field entirely.
        /// </summary>
        public void update_guid()
        {
            if (this.GUID != Guid.Empty)
                this.guid = this.GUID.ToString();
            else
                this.guid = null;
        }

        /// <summary>
        /// Inverse of update_guid: null, empty or unparsable text yields Guid.Empty instead of
        /// throwing, so a damaged identifier loads as an empty identity.
        /// </summary>
        public void update_GUID()
        {
            if (string.IsNullOrEmpty(this.guid))
            {
                this.GUID = Guid.Empty;
            }
            else
            {
                try
                {
                    this.GUID = new Guid(this.guid);
                }
                catch
                {
                    this.GUID = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Called first by both ToJson and Serialize so that the string guid reflects any change
        /// made through GUID.
        /// </summary>
        public void BeforeSerialize()
        {
            update_guid();
        }

        /// <summary>
        /// Called at the end of each AppearSet Deserialize variant so that GUID reflects the guid
        /// just read.
        /// </summary>
        public void AfterDeserialize()
        {
            update_GUID();
        }

        /// <summary>
        /// Writes one JSON object. A null name makes it a header-only record: only uuid is written
        /// and all other fields are dropped. visualOperations and refs are protocol-buffers bytes
        /// wrapped in Base64 strings, and visibility is 1 for Everyone and 0 for anything else.
        /// </summary>
        public void ToJson(LitJson.JsonWriter w)
        {
            this.BeforeSerialize();

            w.WriteObjectStart();
            {
                w.WritePropertyName("uuid");
                w.Write(this.guid);

                if (this.name != null)
                {
                    w.WritePropertyName("created"); SMarker.toJson(this.created, w);
                    w.WritePropertyName("updated"); SMarker.toJson(this.updated, w);

                    w.WritePropertyName("title"); w.Write(this.name);
                    w.WritePropertyName("visibility"); w.Write(this.share == ShareEnum.Everyone ? 1 : 0);
                    if (visual_operations != null)
                    {
                        // When the operations name a file, the inline storage bytes are kept out
                        // of the JSON by nulling them around the encode; the saved array is put
                        // back afterwards so the in-memory object keeps its storage.
                        var storage = visual_operations.storage;
                        if (string.IsNullOrEmpty(visual_operations.file_name) == false)
                            visual_operations.storage = null;

                        w.WritePropertyName("visualOperations");
                        w.Write(Convert.ToBase64String(SMarker.VisualOperations.SerializeToBytes(visual_operations)));

                        visual_operations.storage = storage;
                    }
                    if (this.refs != null)
                    {
                        w.WritePropertyName("refs");
                        w.Write(Convert.ToBase64String(Refs.SerializeToBytes(this.refs)));
                    }
                }
            }
            w.WriteObjectEnd();
        }
        /// <summary>
        /// Wraps the writer overload and returns the text of a single set.
        /// </summary>
        public string ToJson()
        {
            var w = new LitJson.JsonWriter();
            this.ToJson(w);
            return w.ToString();
        }
        /// <summary>
        /// Null entries are skipped, so the array can have fewer elements than the list.
        /// </summary>
        public static void ListToJson(List<AppearSet> list, LitJson.JsonWriter w)
        {
            w.WriteArrayStart();
            foreach (var v in list)
                if (v != null) v.ToJson(w);
            w.WriteArrayEnd();
        }
        public static string ListToJson(List<AppearSet> list)
        {
            var w = new LitJson.JsonWriter();
            AppearSet.ListToJson(list, w);
            return w.ToString();
        }
        /// <summary>
        /// Reads every field as optional. An unparsable date is ignored and keeps DateTime's
        /// default, and a date equal to SMarker.dateZero is turned into DateTime.MinValue. A
        /// visibility other than 1 maps to Personal, and a missing visibility leaves share at
        /// Personal (0). Bad Base64 or protobuf data in visualOperations or refs is logged, and
        /// that field stays null.
        /// </summary>
        public static AppearSet FromJson(LitJson.JsonData json)
        {
            var x = new AppearSet();

            string a;
            if (json.TryGetValue("uuid", out a)) x.guid = a;
            // Runs even when uuid is absent, so a missing identifier gives Guid.Empty.
            x.update_GUID();

            if (json.TryGetValue("created", out a))
            {
                try
                {
                    // Invariant formatting keeps the parse independent of the machine's culture.
                    x.created = DateTime.Parse(a, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if (x.created == SMarker.dateZero) x.created = DateTime.MinValue;
                }
                catch { }
            }
            if (json.TryGetValue("updated", out a))
            {
                try
                {
                    x.updated = DateTime.Parse(a, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if (x.updated == SMarker.dateZero) x.updated = DateTime.MinValue;
                }
                catch { }
            }

            if (json.TryGetValue("title", out a)) x.name = a;

            int visibility;
            if (json.TryGetValue("visibility", out visibility))
                x.share = (visibility == 1) ? ShareEnum.Everyone : ShareEnum.Personal;

            if (json.TryGetValue("visualOperations", out a) && string.IsNullOrEmpty(a) == false)
            {
                try
                {
                    x.visual_operations = SMarker.VisualOperations.Deserialize(Convert.FromBase64String(a));
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write("Error parsing AppearSet.visual_operations : {0}", ex.Message);
                }
            }

            if (json.TryGetValue("refs", out a) && string.IsNullOrEmpty(a) == false)
            {
                try
                {
                    x.refs = Refs.Deserialize(Convert.FromBase64String(a));
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write("Error parsing AppearSet.refs : {0}", ex.Message);
                }
            }
            return x;
        }
        /// <summary>
        /// Returns null after logging when the text can't be parsed as JSON or FromJson throws.
        /// </summary>
        public static AppearSet FromJsonString(string sJson)
        {
            try
            {
                LitJson.JsonData data = LitJson.JsonMapper.ToObject(sJson);

                return FromJson(data);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Error parsing AppearSet : {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Accepts two element shapes: a bare set object, or a wrapper object with data and an
        /// integer result. A wrapped item is kept only when result is 0; other results set
        /// exist_errors and are dropped, and a wrapper without result is dropped without flagging.
        /// For example, [{data:A,result:0},{data:B,result:3},C] gives [A, C] with exist_errors
        /// true. Returns null for a non-array or on an exception, and exist_errors may already be
        /// true by then.
        /// </summary>
        public static List<AppearSet> ListFromJson(LitJson.JsonData json, out bool exist_errors)
        {
            exist_errors = false;
            if (json.IsArray == false) return null;
            try
            {
                var n = json.Count;
                var x = new List<AppearSet>(n);
                for (int i = 0; i < n; i++)
                {
                    var one = json[i];
                    LitJson.JsonData data;
                    if (one.IsObject == true && one.TryGetValue("data", out data) == true)
                    {
                        int result;
                        if (one.TryGetValue("result", out result) == true)
                        {
                            if (result == 0) // Ok Result
                                x.Add(AppearSet.FromJson(data));
                            else
                                exist_errors = true;
                        }
                    }
                    else x.Add(AppearSet.FromJson(one));
                }
                return x;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Error parsing AppearSets : {0}", ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Unlike ListFromJson, this neither checks IsArray nor unwraps data/result wrappers; each
        /// element is read directly as a set.
        /// </summary>
        public static List<AppearSet> ListFromJsonString(string sJsonPresets)
        {
            try
            {
                LitJson.JsonData data = LitJson.JsonMapper.ToObject(sJsonPresets);

                int n = data.Count;
                var x = new List<AppearSet>(n);
                for (int i = 0; i < n; i++)
                {
                    var one = data[i];
                    x.Add(AppearSet.FromJson(one));
                }
                return x;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Error parsing AppearSets : {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds a set from a cache row. visual_operations is not taken from the row and stays
        /// null, refs bytes are decoded as protocol buffers, and update_GUID then derives GUID from
        /// the stored string.
        /// </summary>
        internal static AppearSet FromDbAppearSet(MarkerAPI.Cache.dbAppearSet db)
        {
            var x = new AppearSet
            {
                guid = db.guid,
                created = db.created,
                updated = db.updated,
                share = (ShareEnum)db.share,
                name = db.name,
                refs = db.refs != null ? Refs.Deserialize(db.refs) : null,
            };
            x.update_GUID();
            return x;
        }
        /// <summary>
        /// Mirror of FromDbAppearSet: writes guid as it currently stands, without calling
        /// update_guid, and does not write visual_operations.
        /// </summary>
        internal void CopyTo(MarkerAPI.Cache.dbAppearSet db)
        {
            db.guid = this.guid;
            db.created = this.created;
            db.updated = this.updated;
            db.share = (int)this.share;
            db.name = this.name;
            db.refs = this.refs != null ? AppearSet.Refs.SerializeToBytes(this.refs) : null;
        }

        /// <summary>
        /// Re-resolves each search set referenced by the stored visual operations through
        /// Marker.api.SearchSets.Refresh and rebuilds refs from the results. It does anything only
        /// when the API is open, refs has items, and the operations carry inline storage with
        /// format 0 and a nonzero hash. The storage is decompressed, parsed, edited in place,
        /// recompressed and rehashed, so storage and refs agree afterwards.
        /// </summary>
        internal void RefreshSearchSets()
        {
            if (Marker.api.IsOpen() && this.refs?.items?.Count > 0)
            {
                if (this.visual_operations?.storage != null
                    && this.visual_operations.storage_format == 0
                    && this.visual_operations.storage_hash != 0)
                {
                    // inputStream is reassigned to the decompressed stream before parsing.
                    Stream inputStream = new MemoryStream(this.visual_operations.storage);
                    inputStream = ralveto.Utils.Decompress(inputStream, null);

                    var storage = SMarker.VisualOperationsStorage.Deserialize(inputStream);
                    var items = storage.items;
                    var refs = new Refs { items = new List<vim.SearchProto.SetRef>() };
                    var hs = new HashSet<Guid>();

                    foreach (var vo in items)
                    {
                        // Operations of type H are skipped, so their selections are neither
                        // refreshed nor counted in refs.
                        if (vo.op == SMarker.VisualOperationType.H) continue;

                        var s = vo.selection;
                        // Only selections with exactly one item that carries a set reference are
                        // refreshed; other selections keep their old references and add nothing to
                        // refs.
                        if (s?.items?.Count == 1 && s.items[0].set_cond?.set_ref != null)
                        {
                            var xref = s.items[0].set_cond.set_ref;

                            // The refreshed reference is written back into the operation, so the
                            // re-serialized storage holds it.
                            xref = Marker.api.SearchSets.Refresh(new ralveto.Project.Props5.Search.SetRef(xref)).create();

                            s.items[0].set_cond.set_ref = xref;

                            // hs removes duplicates by GUID while keeping first-seen order;
                            // operations pointing to X, Y, X give refs [X, Y].
                            if (hs.Contains(xref.GUID) == false)
                            {
                                hs.Add(xref.GUID);
                                refs.items.Add(xref);
                            }
                        }
                    }
                    // Replaces the list as a whole, so a reference no longer used by any
                    // qualifying operation drops out of refs; the Refs object itself is kept.
                    this.refs.items = refs.items;

                    // The recompressed stream is copied into a buffer sized to its Length, and
                    // storage_hash is recomputed from these new bytes so it matches storage.
                    using (Stream outputStream = ralveto.Utils.Compress(SMarker.VisualOperationsStorage.SerializeToBytes(storage), -1))
                    {
                        byte[] buf = new byte[outputStream.Length];
                        outputStream.Read(buf, 0, buf.Length);
                        this.visual_operations.storage = buf;
                        this.visual_operations.storage_hash = Hash.Long(buf, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Serialized state. guid is the text form of GUID and matches it only through update_guid
        /// and update_GUID.
        /// </summary>
        public string guid { get;set; }
        public DateTime created { get;set; }
        public DateTime updated { get;set; }
        public string name { get;set; }
        public AppearSet.ShareEnum share { get;set; }
        public SMarker.VisualOperations visual_operations { get;set; }
        public AppearSet.Refs refs { get;set; }

        /// <summary>
        /// Parse from stream
        /// </summary>
        /// <returns>The deserialized message</returns>
        public static AppearSet Deserialize(Stream stream)
        {
            // Reads until the stream ends, so the stream must hold nothing after this message.
            AppearSet instance = new AppearSet();
            return Deserialize(stream, instance);
        }
        /// <summary>
        /// Expects a length prefix first and stops exactly where it says the message ends.
        /// </summary>
        public static AppearSet DeserializeLengthDelimited(Stream stream)
        {
            AppearSet instance = new AppearSet();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        /// <summary>
        /// The caller supplies the byte length instead of a prefix.
        /// </summary>
        public static AppearSet DeserializeLength(Stream stream, int length)
        {
            AppearSet instance = new AppearSet();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// Reads the whole buffer as one message.
        /// </summary>
        public static AppearSet Deserialize(byte[] buffer)
        {
            AppearSet instance = new AppearSet();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Fills an existing instance, so fields absent from the buffer keep their old values,
        /// apart from share.
        /// </summary>
        public static AppearSet Deserialize(byte[] buffer, AppearSet instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// share is reset to Personal before reading so a message without that field does not keep
        /// the value of a reused instance; other absent fields keep their old values.
        /// </summary>
        public static AppearSet Deserialize(Stream stream, AppearSet instance)
        {
            instance.share = vim.AppearSet.ShareEnum.Personal;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each single-byte case is a protocol-buffers key, field number times eight plus
                // wire type: 10 is field 1 length-delimited (guid), 16 field 2 varint (created),
                // 24 field 3 (updated), 34 field 4 (name), 40 field 5 (share), 50 field 6
                // (visual_operations) and 58 field 7 (refs).
                switch (keyByte)
                {
                default:
                    {
                        // Any other key, including multi-byte keys, is decoded in full and its
                        // value skipped, so unknown fields are tolerated; field 0 is never valid
                        // and stops the read.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                        case 0:
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        default:  
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                    }

                case 10:
                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                
                case 16:
                    // Timestamps are raw ticks read as an unsigned varint; DateTime.Kind is not
                    // stored, so it comes back Unspecified, and ticks outside DateTime's range
                    // throw.
                    instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                
                case 24:
                    instance.updated = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                
                case 34:
                    instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                
                case 40:
                    // The number is cast directly, so a value such as 2 is kept as an unnamed
                    // ShareEnum value.
                    instance.share = (AppearSet.ShareEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;

                case 50:
                    // A repeated occurrence merges into the existing object instead of replacing
                    // it, and on a reused instance the old operations are merged with the new
                    // data.
                    if (instance.visual_operations == null)
                        instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
                    else
                        SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
                    continue;
                
                case 58:
                    if (instance.refs == null)
                        instance.refs = AppearSet.Refs.DeserializeLengthDelimited(stream);
                    else
                        AppearSet.Refs.DeserializeLengthDelimited(stream, instance.refs);
                    continue;
                }
            }

            instance.AfterDeserialize();

            return instance;
        }
        /// <summary>
        /// Same field handling as Deserialize, but bounded: the prefix plus the current position
        /// gives an absolute end, and reading must land exactly on it. For example, position 100
        /// with prefix 20 gives limit 120; running out of stream before 120 throws
        /// EndOfStreamException, and a field ending past 120 throws InvalidOperationException. The
        /// stream must support Position.
        /// </summary>
        public static AppearSet DeserializeLengthDelimited(Stream stream, AppearSet instance)
        {
            instance.share = vim.AppearSet.ShareEnum.Personal;
            long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                default:
                    {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                        case 0:
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        default:  
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                    }

                case 10:
                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                
                case 16:
                    instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                
                case 24:
                    instance.updated = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                
                case 34:
                    instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                
                case 40:
                    instance.share = (AppearSet.ShareEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;

                case 50:
                    if (instance.visual_operations == null)
                        instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
                    else
                        SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
                    continue;
                case 58:
                    if (instance.refs == null)
                        instance.refs = AppearSet.Refs.DeserializeLengthDelimited(stream);
                    else
                        AppearSet.Refs.DeserializeLengthDelimited(stream, instance.refs);
                    continue;
                }
            }

            instance.AfterDeserialize();

            return instance;
        }
        /// <summary>
        /// Same as DeserializeLengthDelimited, except the length comes from the caller and no
        /// prefix is read.
        /// </summary>
        public static AppearSet DeserializeLength(Stream stream, int length, AppearSet instance)
        {
            instance.share = vim.AppearSet.ShareEnum.Personal;
            long limit = stream.Position + length;
            while (true)
            {
            	if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    	break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                default:
                    {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                        case 0:
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        default:  
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                    }

                case 10:
                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                
                case 16:
                    instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                
                case 24:
                    instance.updated = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                    continue;
                
                case 34:
                    instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                
                case 40:
                    instance.share = (AppearSet.ShareEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;

                case 50:
                    if (instance.visual_operations == null)
                        instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
                    else
                        SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
                    continue;
                case 58:
                    if (instance.refs == null)
                        instance.refs = AppearSet.Refs.DeserializeLengthDelimited(stream);
                    else
                        AppearSet.Refs.DeserializeLengthDelimited(stream, instance.refs);
                    continue;
                }
            }

            instance.AfterDeserialize();

            return instance;
        }
   
        /// <summary>
        /// Writes fields in number order. guid and name are left out when null, while created,
        /// updated and share are always written, even at default values. Each embedded message is
        /// first serialized into a separate memory stream so that its length can be written as a
        /// prefix before its bytes.
        /// </summary>
        public static void Serialize(Stream stream, AppearSet instance)
        {
            instance.BeforeSerialize();

            var guid = instance.guid;
            if(guid != null)
            {
            	stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, guid);
            }
            
        	stream.WriteByte(16);
            // Ticks are never negative, so the cast to ulong keeps the value; Kind is not written.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
            
        	stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);
            
            var name = instance.name;
            if(name != null)
            {
            	stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, name);
            }
            
        	stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.share);
            
            if(instance.visual_operations != null)
            {
            	stream.WriteByte(50);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SMarker.VisualOperations.Serialize(ms, instance.visual_operations);
                    // The reader takes exactly this many bytes after the prefix as the embedded
                    // message.
                    uint arrivingSize = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, arrivingSize);
                    ms.WriteTo(stream);
                }
            }
            if(instance.refs != null)
            {
            	stream.WriteByte(58);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    AppearSet.Refs.Serialize(ms, instance.refs);
                    uint arrivingSize = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, arrivingSize);
                    ms.WriteTo(stream);
                }
            }
        }
        
        /// <summary>
        /// Returns a fresh array copied from the temporary stream before it is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(AppearSet instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    AppearSet.Serialize(ms, instance);
                    return ms.ToArray();
                }
        }

        /// <summary>
        /// List of search-set references, encoded as repeated field 1 with each entry
        /// length-delimited.
        /// </summary>
        public class Refs
        {
            /// <summary>
            /// Null-aware, order-sensitive comparison: a null Refs equals only null, a null items
            /// equals only a null items, and lists must match element by element, with a null entry
            /// matching only null. [A, B] and [B, A] are unequal.
            /// </summary>
            public static bool IsEquals(AppearSet.Refs r0, AppearSet.Refs r1)
            {
                if (r0 == null)
                {
                    if (r1 == null) return true;
                    return false;
                }
                else
                {
                    if (r1 == null) return false;

                    if (r0.items == null)
                    {
                        if (r1.items == null) return true;
                        return false;
                    }
                    else
                    {
                        if (r1.items == null) return false;

                        if (r0.items.Count != r1.items.Count) return false;

                        for (var i = 0; i < r0.items.Count; ++i)
                        {
                            var r00 = r0.items[i];
                            var r01 = r1.items[i];

                            if (r00 == null)
                            {
                                if (r01 == null) continue;
                                return false;
                            }
                            if (r01 == null) return false;

                            if (vim.SearchProto.SetRef.IsEquals(r00, r01) == false) return false;
                        }

                        return true;
                    }
                }
            }
            public List<vim.SearchProto.SetRef> items { get;set; }

            /// <summary>
            /// Parse from stream
            /// </summary>
            /// <returns>The deserialized message</returns>
            public static AppearSet.Refs Deserialize(Stream stream)
            {
                AppearSet.Refs instance = new AppearSet.Refs();
                return Deserialize(stream, instance);
            }
            public static AppearSet.Refs DeserializeLengthDelimited(Stream stream)
            {
                AppearSet.Refs instance = new AppearSet.Refs();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }
            public static AppearSet.Refs DeserializeLength(Stream stream, int length)
            {
                AppearSet.Refs instance = new AppearSet.Refs();
                DeserializeLength(stream, length, instance);
                return instance;
            }
            public static AppearSet.Refs Deserialize(byte[] buffer)
            {
                AppearSet.Refs instance = new AppearSet.Refs();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
            public static AppearSet.Refs Deserialize(byte[] buffer, AppearSet.Refs instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
            public static AppearSet.Refs Deserialize(Stream stream, AppearSet.Refs instance)
            {
                // items is created only when missing, so decoded entries are appended to any
                // existing list and a reused instance accumulates references.
                if(instance.items == null)
                	instance.items = new List<vim.SearchProto.SetRef>();
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                    default:
                        {
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:  
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                        }
 
                    case 10:
                        // Field 1 repeats; each occurrence adds one SetRef.
                        instance.items.Add(vim.SearchProto.SetRef.DeserializeLengthDelimited(stream));
                        continue;
                    }
                }

                
                return instance;
            }
            /// <summary>
            /// Bounded by the length prefix in the same way as
            /// AppearSet.DeserializeLengthDelimited, and it also appends to an existing items list.
            /// </summary>
            public static AppearSet.Refs DeserializeLengthDelimited(Stream stream, AppearSet.Refs instance)
            {
                if(instance.items == null)
                	instance.items = new List<vim.SearchProto.SetRef>();
                long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                	if(stream.Position >= limit)
                	{
                        if (stream.Position == limit)
                			break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");
                	}
	                int keyByte = stream.ReadByte();
	                if (keyByte == -1)
	                    throw new System.IO.EndOfStreamException();
	                switch (keyByte)
	                {
	                default:
	                    {
	                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
	                        switch (key.Field)
	                        {
	                        case 0:
	                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
	                        default:  
	                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	                            continue;
	                        }
	                    }
 
	                case 10:
	                    instance.items.Add(vim.SearchProto.SetRef.DeserializeLengthDelimited(stream));
	                    continue;
	                }
                }
                
                return instance;
            }
            /// <summary>
            /// The caller supplies the length; the rules otherwise match
            /// DeserializeLengthDelimited.
            /// </summary>
            public static AppearSet.Refs DeserializeLength(Stream stream, int length, AppearSet.Refs instance)
            {
                if(instance.items == null)
                	instance.items = new List<vim.SearchProto.SetRef>();
                long limit = stream.Position + length;
                while (true)
                {
                	if(stream.Position >= limit)
                	{
                        if (stream.Position == limit)
                			break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");
                	}
	                int keyByte = stream.ReadByte();
	                if (keyByte == -1)
	                    throw new System.IO.EndOfStreamException();
	                switch (keyByte)
	                {
	                default:
	                    {
	                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
	                        switch (key.Field)
	                        {
	                        case 0:
	                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
	                        default:  
	                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	                            continue;
	                        }
	                    }
 
	                case 10:
	                    instance.items.Add(vim.SearchProto.SetRef.DeserializeLengthDelimited(stream));
	                    continue;
	                }
                }
                
                return instance;
            }

            /// <summary>
            /// Writes nothing for null or empty items, and the readers turn that back into an empty
            /// list, not null.
            /// </summary>
            public static void Serialize(Stream stream, AppearSet.Refs instance)
            {
	            if (instance.items != null)
	            {
	                foreach(var i in instance.items)
	                {
	                	stream.WriteByte(10);
	                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
	                    {
	                        vim.SearchProto.SetRef.Serialize(ms, i);
	                        uint arrivingSize = (uint)ms.Length;
	                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, arrivingSize);
	                        ms.WriteTo(stream);
	                    }
	                }
                }
            }
            
            /// <summary>
            /// Returns the encoded references as a fresh array; this is the form stored in the
            /// cache row and in JSON refs.
            /// </summary>
            public static byte[] SerializeToBytes(AppearSet.Refs instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    AppearSet.Refs.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Stored as an integer in the binary form and the cache row; JSON writes 1 only for
        /// Everyone.
        /// </summary>
        public enum ShareEnum
        {
            Personal = 0,
            Everyone = 1,
        }
    }
}
