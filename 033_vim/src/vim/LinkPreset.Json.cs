/*
 * Converts presets to and from JSON, through LitJson writers and readers and through
 * System.Text.Json elements. Writing first syncs guid from GUID, then emits uuid, an optional
 * title and storage as Base64 text. Reading sets guid from uuid, parses it into GUID and then
 * decodes storage. The list readers accept either bare preset objects or wrapper objects with data
 * and result fields, and they return null rather than throw on bad input.
 */
using System;
using System.Collections.Generic;
using LitJson;
using SilentOrbit.ProtocolBuffers;
using amazon.lib;
using System.Text.Json;

namespace vim
{
    public partial class LinkPreset
    {
        /// <summary>
        /// Same GUID-to-text sync as in Item: Guid.Empty clears guid to null.
        /// </summary>
        public void update_guid()
        {
            if (GUID != Guid.Empty)
                guid = GUID.ToString();
            else
                guid = null;
        }

        /// <summary>
        /// Text that Guid can't parse gives Guid.Empty instead of an exception.
        /// </summary>
        public void update_GUID()
        {
            if (string.IsNullOrEmpty(guid))
            {
                GUID = Guid.Empty;
            }
            else
            {
                try
                {
                    GUID = new Guid(guid);
                }
                catch
                {
                    GUID = Guid.Empty;
                }
            }
        }

        public void BeforeSerialize()
        {
            update_guid();
        }

        public void AfterDeserialize()
        {
            update_GUID();
        }

        /// <summary>
        /// Title and storage are each written only when present.
        /// </summary>
        public void ToJson(JsonWriter w)
        {
            // Runs before writing so uuid reflects GUID; uuid is written even when this leaves
            // guid null.
            BeforeSerialize();
            w.WriteObjectStart();
            w.WritePropertyName("uuid");
            w.Write(guid);
            if (Name != null)
            {
                w.WritePropertyName("title");
                w.Write(Name);
            }
            if (storage != null)
            {
                w.WritePropertyName("storage");
                // Raw bytes go out as Base64, the string form that FromJson expects back.
                w.Write(System.Convert.ToBase64String(storage));
            }
            w.WriteObjectEnd();
        }

        public string ToJson()
        {
            JsonWriter w = new JsonWriter();
            ToJson(w);
            return w.ToString();
        }

        /// <summary>
        /// Null entries are skipped, so the array may be shorter than the list. A null list throws
        /// in foreach.
        /// </summary>
        public static void ListToJson(List<LinkPreset> list, JsonWriter w)
        {
            w.WriteArrayStart();
            foreach (var p in list)
                if (p != null)
                    p.ToJson(w);
            w.WriteArrayEnd();
        }

        public static string ListToJson(List<LinkPreset> list)
        {
            JsonWriter w = new JsonWriter();
            ListToJson(list, w);
            return w.ToString();
        }

        public static LinkPreset FromJson(JsonData json)
        {
            var preset = new LinkPreset();
            string sValue;
            if (json.TryGetValue("uuid", out sValue)) preset.guid = sValue;
            // Runs whether or not uuid was present, so a preset without uuid gets Guid.Empty.
            preset.update_GUID();
            if (json.TryGetValue("title", out sValue)) preset.Name = sValue;
            // ["storage"] as string !!!
            if (json.TryGetValue("storage", out sValue))
            {
                // Missing or empty storage leaves storage null. Bad Base64 is only logged, and the
                // preset is still returned with storage null.
                if (!String.IsNullOrEmpty(sValue))
                {
                    try {
                        preset.storage = System.Convert.FromBase64String(sValue);
                    }
                    catch (Exception ex) {
                        Log.Write("Error parsing LinkPreset.Attribs : {0}", ex.Message);
                    }
                }
            }
            return preset;
        }

        /// <summary>
        /// Mirrors the JsonData overload for System.Text.Json elements.
        /// </summary>
        public static LinkPreset FromJson(JsonElement json)
        {
            var preset = new LinkPreset();
            string sValue;
            if (json.TryGetValue("uuid", out sValue)) preset.guid = sValue; 
            preset.update_GUID();
            if (json.TryGetValue("title", out sValue)) preset.Name = sValue;
            // ["storage"] as string !!!
            if (json.TryGetValue("storage", out sValue))
            {
                if (!String.IsNullOrEmpty(sValue))
                {
                    try {
                        preset.storage = System.Convert.FromBase64String(sValue);
                    }
                    catch (Exception ex) {
                        Log.Write("Error parsing LinkPreset.Attribs : {0}", ex.Message);
                    }
                }
            }
            return preset;
        }

        /// <summary>
        /// Any parse or conversion failure is logged and gives null.
        /// </summary>
        public static LinkPreset FromJsonString(string sJsonPreset)
        {
            try
            {
                JsonData json = JsonMapper.ToObject(sJsonPreset);
                return FromJson(json);
            }
            catch (Exception ex)
            {
                Log.Write("Error parsing LinkPreset : {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A non-array input gives null, and any exception while reading entries turns the whole
        /// result into null.
        /// </summary>
        public static List<LinkPreset> ListFromJson(JsonData json)
        {
            if (!json.IsArray)
                return null;
            try
            {
                var count = json.Count;
                var list = new List<LinkPreset>(count);
                for (int i = 0; i < count; i++)
                {
                    var l = json[i];
                    JsonData data;
                    // An object with a data field is a wrapper. Its inner preset is added only
                    // when result is present and equals 0; otherwise the entry is dropped without
                    // logging. Anything else is read as a preset directly. Example:
                    // [{result:0,data:{…}}, {result:1,data:{…}}, {uuid:…}] yields two presets.
                    if (l.IsObject && l.TryGetValue("data", out data))
                    {
                        int result;
                        if (l.TryGetValue("result", out result))
                        {
                            if (result == 0)
                                list.Add(FromJson(data));
                        }
                    }
                    else
                        list.Add(FromJson(l));
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Write("Error parsing LinkPresets : {0}", ex.Message);
                return null;
            }
        }

        public static List<LinkPreset> ListFromJson(JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Array)
                return null;
            try
            {
                var count = json.GetArrayLength();
                var list = new List<LinkPreset>(count);
                for (int i = 0; i < count; i++)
                {
                    var l = json[i];
                    JsonElement data;
                    if (l.ValueKind == JsonValueKind.Object && l.TryGetValue("data", out data))
                    {
                        int result;
                        if (l.TryGetValue("result", out result))
                        {
                            if (result == 0)
                                list.Add(FromJson(data));
                        }
                    }
                    else
                        list.Add(FromJson(l));
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Write("Error parsing LinkPresets : {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike ListFromJson, this neither checks for an array nor unwraps data/result entries:
        /// every element is read as a bare preset.
        /// </summary>
        public static List<LinkPreset> ListFromJsonString(string sJsonPresets)
        {
            try
            {
                JsonData json = JsonMapper.ToObject(sJsonPresets);
                int count = json.Count;
                List<LinkPreset> list = new List<LinkPreset>(count);
                for (int i = 0; i < count; i++)
                {
                    JsonData value = json[i];
                    list.Add(FromJson(value));
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Write("Error parsing LinkPresets : {0}", ex.Message);
                return null;
            }
        }
    }
}
