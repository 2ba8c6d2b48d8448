/*
 * Keeps statistic events in memory, grouped by action type name, until they are serialized and
 * cleared. Every AddStat overload ends in the string-typed version. That version stamps the entry
 * with whole seconds since startup. For a set of frequent event types, it also drops repeats
 * within the same second. SerializeStatistic turns all entries into one JSON array of objects with
 * id, offset and optional event_properties. ClearStatistic empties the store. CollectSystemInfo
 * reads hardware and display details on the UI synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using aux;
using vim.AppOp;
using vim;
using static ralveto.Utils;

using Result = amazon.lib.Result;
using UnityEngine;
using stat = vim.StatActionType;
using Debug = UnityEngine.Debug;

using System.Threading.Tasks;
using System.Globalization;
using System.Text.Json;
using static ralveto.Project;

public static class Statistics
{
    /// <summary>
    /// One recorded event: its type name, its whole-second timestamp, and properties that come from
    /// a dictionary, a named collection, or a JSON object.
    /// </summary>
    private sealed class Entry
    {
        public string type;
        public ulong time;
        public IDictionary<string, string> data;

        // don't log empty collections
        // because if collection is empty, there is no way to know who is an item and who is a name of the collection
        public ValueTuple<string, ICollection<string>> collection;
        /// <summary>
        /// Holds a deep clone of the caller's JSON, so later edits by the caller don't change the
        /// recorded entry.
        /// </summary>
        public JsonNode jsonParams;

        /// <summary>
        /// True when the dictionary has pairs, the collection has items, or the JSON is an object
        /// with at least one property. A JSON value that is not an object never counts.
        /// </summary>
        public bool HasEventProps => !data.IsNullOrEmpty() || !collection.Item2.IsNullOrEmpty() || (jsonParams as JsonObject) is { Count: > 0 };

        public override string ToString()
        {
            // Builds a one-line form for the log, for example "OPEN, 12, OP : X", followed by JSON
            // pairs and the collection.
            string ab = $"{type}, {time}";
            
            if(this.data != null)
            {
                foreach(var pair in data)
                {
                    ab = $"{ab}, {pair.Key} : {pair.Value}";
                }
            }

            if((this.jsonParams as JsonObject) is { } jsonObject)
            {
                foreach(var pair in jsonObject)
                {
                    ab = $"{ab}, {pair.Key} : {pair.Value}";
                }
            }

            if(!collection.Item2.IsNullOrEmpty())
            {
                ab = $"{ab}, Collection {collection.Item1}:";
                ab += string.Join(',', collection.Item2);
            }

            return ab;
        }
    }

    /// <summary>
    /// Each key gets an entry in the same AddStat call that creates it, so the lists stored here
    /// are never empty.
    /// </summary>
    private static readonly Dictionary<string, IList<Entry>> ActionToEntryMap = new Dictionary<string, IList<Entry>>();
    
    /// <summary>
    /// These types keep at most one entry per second. A new one is dropped when the latest entry of
    /// the same type has the same whole-second time.
    /// </summary>
    private static readonly HashSet<string> eventsToStackInOne = new HashSet<string>()
    {
        stat.SWITCH_CIRCULAR_VIEW.ToString(),
        stat.SWITCH_CIRCULAR_VIEW_POPUP.ToString(),
        stat.SECTION_BOX_CHANGE.ToString(),
        stat.SECTION_BOX_MOVE_ALONG_STOREY_LEVELS.ToString(),
        stat.FLIP_3D_CLASH.ToString(),
        stat.FLIP_CIRCULAR_VIEW.ToString(),
        stat.CHANGE_CIRCULAR_VIEWPORT.ToString(),
        stat.CHANGE_CIRCULAR_VIEW_POINT.ToString(),
        stat.CHANGE_FLAG.ToString(),
        stat.TRANSITION_WINDOW_POSITION_CHANGED.ToString(),
        stat.TRANSITION_WINDOW_OVERLAY_POSITION_CHANGED.ToString()
    };
    
    /// <summary>
    /// True before the first AddStat and after ClearStatistic, because every key that gets created
    /// also gets an entry.
    /// </summary>
    public static bool IsStatisticsEmpty => ActionToEntryMap.IsNullOrEmpty();

    /// <summary>
    /// Makes convertTime write its startup log lines only for the first statistic of the run.
    /// </summary>
    private static bool loggedFirstInput;
    
    public static void ClearStatistic()
    {
        ActionToEntryMap?.Clear();
    }
    
    public static void AddStat(stat type, string key, string value)
    {
        AddStat(type, new Dictionary<string, string> { { key, value } });
    }

    public static void AddStat(string type, string key, string value)
    {
        AddStat(type, new Dictionary<string, string> { { key, value } });
    }
    
    public static void AddVisualOPStat(StatActionType type, SceneBuilder.VisualOperationEnum op)
    {
        AddStat(type, "OP", op.ToString());
    }
    
    public static void AddVisualOPStat(string type, SceneBuilder.VisualOperationEnum op)
    {
        AddStat(type, "OP", op.ToString());
    }

    public static void AddSheetStat(StatActionType actionType, SheetStatistics.SheetStatSource source = SheetStatistics.SheetStatSource.Regular)
    {
        AddStat(actionType, "Source", SheetStatistics.SheetStatSourceExtension.Serialize(source));
    }

    public static void AddStat<T>(T data) where T : IStatisticData
    {
        // The data object supplies its own type key and its serialized parameters.
        AddStat(data.Key, data.SerializeParams());
    }

    /// <summary> An event that carries no values: its default data. </summary>
    public static void AddStat<T>() where T : IStatisticData, new() => AddStat(new T());
    
    public static void AddStat(StatActionType type, IDictionary<string, string> parameters = null, ValueTuple<string, ICollection<string>> collection = default, JsonObject jsonParams = null)
    {
        AddStat(type.ToString(), parameters, collection, jsonParams);
    }
    
    /// <summary>
    /// The parameters dictionary is stored by reference, while jsonParams is deep-cloned.
    /// </summary>
    public static void AddStat(string type, IDictionary<string, string> parameters = null, ValueTuple<string, ICollection<string>> collection = default, JsonObject jsonParams = null)
    {
        if(!ActionToEntryMap.TryGetValue(type, out var list))
        {
            list = new List<Entry>();
            ActionToEntryMap.Add(type, list);
        }
        
        // Whole seconds since startup, rounded to nearest: 12.4 gives 12 and 12.6 gives 13.
        var virtualTime = convertTime(Time.realtimeSinceStartup);

        // Only the latest entry is compared. A repeat at 12 after an entry at 12 is dropped, while
        // one at 13 is kept.
        if(eventsToStackInOne.Contains(type) && list.Count > 0)
        {
            var count = list.Count;
            if(list[count - 1].time == virtualTime)
            {
                return;
            }
        }

        var entry = new Entry()
        {
            type = type,
            time = virtualTime,
            data = parameters
            , collection = collection
            , jsonParams = jsonParams?.DeepClone() // clone to not affect the original json
        };

        list.Add(entry);

        // With the Statistics log flag on, each new entry is printed at error level.
        if(ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.Statistics))
            UnityEngine.Debug.LogError(entry.ToString());
    }
    

    /// <summary>
    /// Returns an empty string when there are no entries, or when an exception is thrown (the
    /// exception is logged). Otherwise it returns a compact JSON array with the time written as a
    /// string under "offset".
    /// </summary>
    public static string SerializeStatistic()
    {
        try
        {
            var jsonArray = new JsonArray();
            foreach(var entries in ActionToEntryMap.Values)
            {
                if(entries.IsNullOrEmpty())
                {
                    continue;
                }

                foreach(var entry in entries)
                {
                    var jsonObject = new JsonObject
                    {
                        ["id"] = entry.type,
                        ["offset"] = entry.time.ToString(),
                    };

                    // https://amplitude.com/docs/http-api-v2#:~:text=event_properties
                    if(entry.HasEventProps)
                    {
                        JsonNode eventPropsNode;

                        // When an entry has JSON params, they alone become event_properties. The
                        // dictionary and collection are written only for entries without JSON.
                        if(entry.jsonParams is not null)
                        {
                            eventPropsNode = entry.jsonParams.DeepClone();
                        }
                        else
                        {
                            eventPropsNode = new JsonObject();
                            if(!entry.data.IsNullOrEmpty())
                            {
                                foreach(var pair in entry.data)
                                {
                                    // When dictionary keys are repeated later in the same object,
                                    // the later assignment replaces the earlier value.
                                    eventPropsNode[pair.Key] = pair.Value;
                                }
                            }

                            if(!entry.collection.Item2.IsNullOrEmpty())
                            {
                                var array = new JsonArray();
                                foreach(var s in entry.collection.Item2)
                                {
                                    // Null items are skipped, so a collection made only of nulls
                                    // ends up as an empty array.
                                    if(s != null)
                                    {
                                        array.Add(s);
                                    }
                                }
                                eventPropsNode[entry.collection.Item1] = array;
                            }
                        }

                        if(eventPropsNode is not null)
                        {
                            jsonObject["event_properties"] = eventPropsNode;
                        }
                    }

                    jsonArray.Add(jsonObject);
                }
            }

            if(jsonArray.Count == 0)
            {
                return string.Empty;
            }

            var serializedStats = jsonArray.ToJsonString();
            return serializedStats;
        }
        catch(Exception e)
        {
            UnityEngine.Debug.LogException(e);
            return string.Empty;
        }
    }

    /// <summary>
    /// Logs the first call once, then converts seconds to a ulong. Negative results become 0,
    /// values above ulong.MaxValue become ulong.MaxValue, and everything else is rounded to the
    /// nearest whole number.
    /// </summary>
    private static ulong convertTime(float time)
    {
        if(!loggedFirstInput)
        {
            loggedFirstInput = true;
            LogAfterAppStarts.Log("first stat");
            LogAfterAppStarts.Log("convertTime " + time);
        }
        
        double stage1;

        if(time < double.MinValue)
        {
            stage1 = double.MinValue;
        }
        else if(time > double.MaxValue)
        {
            stage1 = double.MaxValue;
        }
        else
        {
            stage1 = Convert.ToDouble(time);
        }

        ulong stage2;

        if(stage1 < 0)
        {
            stage2 = 0;
        }
        else if(stage1 > ulong.MaxValue)
        {
            stage2 = ulong.MaxValue;
        }
        else
        {
            stage2 = Convert.ToUInt64(stage1);
        }

        return stage2;
    }

    /// <summary>
    /// Awaits the UI synchronization context before reading Unity's SystemInfo and Screen. If an
    /// exception is thrown, it logs it and returns the info with only the fields filled so far.
    /// </summary>
    internal static async Task<ralveto.Utils.SystemInfo> CollectSystemInfo()
    {
        await AsyncUtil.SynchronizationContextUI;
        ralveto.Utils.SystemInfo info = new ralveto.Utils.SystemInfo();
        try
        {
            info.uniqId = UnityEngine.SystemInfo.deviceUniqueIdentifier;
            info.device_model = UnityEngine.SystemInfo.deviceModel;
            info.os = UnityEngine.SystemInfo.operatingSystem;
            info.processor = UnityEngine.SystemInfo.processorType;
            info.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            info.system_memory = UnityEngine.SystemInfo.systemMemorySize.ToString();
            info.video_memory = UnityEngine.SystemInfo.graphicsMemorySize.ToString();
            info.video_name = UnityEngine.SystemInfo.graphicsDeviceName;
            info.video_opengl = UnityEngine.SystemInfo.graphicsDeviceVersion;
            info.video_resolution = string.Format("{0}x{1}", Screen.currentResolution.width, Screen.currentResolution.height);
            info.word_length = "unknown";
        }
        catch(Exception e)
        {
            UnityEngine.Debug.LogException(e);
        }

        return info;
    }
}
