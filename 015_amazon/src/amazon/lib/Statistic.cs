/*
 * Collects named events in memory, each stamped with its whole-second offset from when the single
 * instance was created. On request or on a timer, it serializes them to a JSON array and hands
 * that to RevisionControl.SendStats. Every public entry point is static and forwards to the
 * instance made by Init, so calls made before Init do nothing. Adding and draining share one
 * dictionary guarded by a lock on the instance, and draining clears it, so an event is sent at
 * most once. Send delivers on the calling thread, and Post delivers on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using vim;

namespace amazon.lib
{
    public class Statistic
    {
        public const float DefaultAutoSendTimeSec = 120;
        /// <summary>
        /// Events are grouped by type name, and each list keeps insertion order; the whole map is
        /// emptied after every serialization.
        /// </summary>
        readonly IDictionary<string, IList<StatEntry>> _statistic = new Dictionary<string, IList<StatEntry>>();
        readonly DateTime _startTime;
        /// <summary>
        /// One recorded event; offset and duration are rounded to whole numbers when stored.
        /// </summary>
        struct StatEntry
        {
            public ulong offset;
            public ulong duration;
            public Dictionary<string, string> props;
            public Dictionary<string, List<string>> propsArray;
        }
        static Statistic _instance;

        /// <summary>
        /// Lets the caller fill a builder inline; the builder's duration and both property maps are
        /// passed on unchanged to the general overload.
        /// </summary>
        public static void Add(StatActionType type, Action<StatisticEvent.StatisticEventBuilder> propsBuilding)
        {
            var builder = new StatisticEvent.StatisticEventBuilder();
            propsBuilding(builder);
            Add(type, builder.Duration, builder.Properties, builder.PropertiesCollection);
        }

        public static void Add(StatActionType type, Dictionary<string, string> props) => Add(type, 0, props, null);
        public static void Add(StatActionType type, float duration = 0, Dictionary<string, string> props = null, Dictionary<string, List<string>> propsArray = null)
        {
            _instance?.AddImpl(type, duration, props, propsArray);
        }
        public static void Add(string type, float duration = 0, Dictionary<string, string> props = null, Dictionary<string, List<string>> propsArray = null)
        {
            _instance?.AddImpl(type, duration, props, propsArray);
        }
        public static void Send()
        {
            _instance?.SendImpl();
        }

        public static void Post()
        {
            _instance?.PostImpl();
        }

        /// <summary>
        /// The offset clock starts here; an interval of zero or less disables automatic posting.
        /// </summary>
        Statistic(float intervalSec)
        {
            _startTime = DateTime.UtcNow;
            if (intervalSec > 0)
            {
                AutoPostStatistic(intervalSec);
            }
        }
        /// <summary>
        /// Only the first call creates the instance, so a later call with a different interval has
        /// no effect.
        /// </summary>
        public static void Init(float intervalSec = DefaultAutoSendTimeSec)
        {
            if (_instance == null)
            {
                _instance = new Statistic(intervalSec);
            }
        }
        /// <summary>
        /// Schedules a callback through MainThreadActions that posts and then schedules itself
        /// again with the same interval, so posting repeats for as long as the callbacks keep
        /// running.
        /// </summary>
        void AutoPostStatistic(float intervalSec)
        {
            MainThreadActions.Add(intervalSec, () =>
            {
                PostImpl();
                AutoPostStatistic(intervalSec);
            });
        }

        void AddImpl(StatActionType type, float duration, Dictionary<string, string> props, Dictionary<string, List<string>> propsArray)
        {
            AddImpl(type.ToString(), duration, props, propsArray);
        }
        /// <summary>
        /// The list for a new type is registered before the entry is built, so a conversion that
        /// throws leaves that type with an empty list, which serialization skips. Convert.ToUInt64
        /// rounds to nearest, with halves going to even: an offset of 2.5 s stores 2, 3.5 s stores
        /// 4, and a duration of 1.6 stores 2. A negative duration throws OverflowException, which
        /// is logged, and the event is dropped.
        /// </summary>
        void AddImpl(string type, float duration, Dictionary<string, string> props, Dictionary<string, List<string>> propsArray)
        {
            try
            {
                lock (this)
                {
                    if (!_statistic.TryGetValue(type, out var list))
                    {
                        list = new List<StatEntry>();
                        _statistic.Add(type, list);
                    }
                    double offset = (DateTime.UtcNow - _startTime).TotalSeconds;
                    double durationMsDouble = Convert.ToDouble(duration);
                    var newEntry = new StatEntry
                    {
                        offset = Convert.ToUInt64(offset),
                        duration = Convert.ToUInt64(durationMsDouble),
                        props = props,
                        propsArray = propsArray
                    };
                    list.Add(newEntry);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        /// <summary>
        /// Runs under the lock taken by GetSerializedStatiticsData and does not lock on its own.
        /// </summary>
        string SerializeStatistic()
        {
            string data;
            try
            {
                var sb = new StringBuilder();
                var w = new LitJson.JsonWriter(sb) { PrettyPrint = true };
                w.WriteArrayStart();
                foreach (var (evType, evList) in _statistic)
                {
                    if (evList == null || evList.Count == 0)
                        continue;

                    foreach (var item in evList)
                    {
                        w.WriteObjectStart();

                        w.WritePropertyName("id");
                        w.Write(evType);

                        w.WritePropertyName("offset");
                        w.Write(item.offset.ToString());

                        // Copies props so that adding the duration key leaves the caller's
                        // dictionary untouched. If the caller already supplied a "duration" key,
                        // Add throws, the catch below logs it, and the result is an empty string.
                        var props = item.props != null ? new Dictionary<string, string>(item.props) : new Dictionary<string, string>();
                        props.Add("duration", item.duration.ToString());
                        w.WritePropertyName("event_properties");
                        w.WriteObjectStart();
                        foreach (var prop in props)
                        {
                            w.WritePropertyName(prop.Key);
                            w.Write(prop.Value);
                        }

                        // Array properties go into the same event_properties object as the scalar
                        // ones, each written as a JSON array of strings.
                        if (item.propsArray != null)
                        {
                            foreach (var (key, arr) in item.propsArray)
                            {
                                w.WritePropertyName(key);
                                w.WriteArrayStart();
                                foreach (var prop in arr)
                                {
                                    w.Write(prop);
                                }
                                w.WriteArrayEnd();
                            }
                        }

                        w.WriteObjectEnd();

                        w.WriteObjectEnd();
                    }
                }
                w.WriteArrayEnd();

                data = sb.ToString();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                data = string.Empty;
            }

            return data;
        }

        void ClearStatistic()
        {
            _statistic.Clear();
        }
        /// <summary>
        /// Serializing and clearing under one lock keeps events added in between from being cleared
        /// unsent. The entries are cleared even when serialization failed and returned an empty
        /// string.
        /// </summary>
        string GetSerializedStatiticsData()
        {
            string data;
            lock (this)
            {
                if (_statistic.Count == 0)
                {
                    Log.Write("Stats: no events");
                    return null;
                }

                data = SerializeStatistic();
                ClearStatistic();
            }
            return data;
        }
        void SendImpl()
        {
            var stats = GetSerializedStatiticsData();
            // Both null (no events) and empty (serialization failed) skip sending.
            if (string.IsNullOrEmpty(stats))
            {
                return;
            }
            RevisionControl.SendStats(stats);
        }
        void PostImpl()
        {
            var stats = GetSerializedStatiticsData();
            if (string.IsNullOrEmpty(stats))
            {
                return;
            }
            // Serialization has already run on this thread; only the send runs on the pool, so the
            // caller does not wait for it.
            Task.Run(() => RevisionControl.SendStats(stats));
        }
    }
}
