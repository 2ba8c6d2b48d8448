/*
 * Records usage events in memory and ships them as JSON text through RevisionControl.SendStats.
 * Each addStat call appends an entry under its ActionType, holding the whole seconds elapsed since
 * this instance was created and a duration. Send and Post both serialize the entries, clear them,
 * and skip sending when nothing was produced. Send transmits on the calling thread, and Post does
 * so on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorviLin;
using amazon.lib;

namespace BribeRo
{
    // collect our usage
    public class Statistic
    {
        /// <summary>
        /// UTC time of construction; every offset is measured from it.
        /// </summary>
        DateTime startTime;
        public Statistic()
        {
            startTime = DateTime.UtcNow;
        }

        public static void AddStat(ActionType type)
        {
            AddStat(type, 0);
        }

        public static void AddStat(ActionType type, float duration)
        {
        }

        public void addStat(ActionType type)
        {
            addStat(type, 0);
        }

        /// <summary>
        /// Convert.ToUInt64 rounds to the nearest integer, with halves going to even: 12.5 s
        /// becomes 12 and 13.5 s becomes 14. A negative duration below -0.5 throws
        /// OverflowException.
        /// </summary>
        public void addStat(ActionType type, float duration)
        {
            var dict = statistic;
            IList<StatEntry> list;
            // Creates each type's list on first use.
            if (!dict.TryGetValue(type, out list))
            {
                list = new List<StatEntry>();
                dict.Add(type, list);
            }
            var ts = DateTime.UtcNow - startTime;
            double offset = ts.TotalSeconds;

            var entry = new StatEntry()
            {
                offset = Convert.ToUInt64(offset),
                duration = Convert.ToUInt64(Convert.ToDouble(duration)),
            };

            list.Add(entry);
        }

        /// <summary>
        /// Entries for each type are kept in the order they were recorded.
        /// </summary>
        IDictionary<ActionType, IList<StatEntry>> statistic = new Dictionary<ActionType, IList<StatEntry>>();


        bool IsStatisticEmpty { get { return statistic.Count == 0; } }

        /// <summary>
        /// Writes a flat array with one object per entry, for example
        /// {"id":"clash_sync","offset":42,"duration":0}. Any exception is logged and yields an
        /// empty string, which Send and Post treat as nothing to send.
        /// </summary>
        string SerializeStatistic()
        {
            try
            {
                var sb = new StringBuilder();
                var jw = new LitJson.JsonWriter(sb);
                jw.PrettyPrint = true;
                jw.WriteArrayStart();

                foreach (var pair in statistic)
                {
                    // Empty lists produce no objects.
                    if (pair.Value == null || pair.Value.Count == 0)
                        continue;

                    var id = pair.Key;
                    foreach (var one in pair.Value)
                    {
                        jw.WriteObjectStart();
                        jw.WritePropertyName("id");
                        jw.Write(id.ToString());
                        jw.WritePropertyName("offset");
                        jw.Write(one.offset);
                        jw.WritePropertyName("duration");
                        jw.Write(one.duration);
                        jw.WriteObjectEnd();
                    }
                }
                jw.WriteArrayEnd();
                return sb.ToString();
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e);
                return string.Empty;
            }
        }

        void ClearStatistic()
        {
            statistic.Clear();
        }

        delegate void Delegate_send(string stats);

        void send(string stats)
        {
            RevisionControl.SendStats(stats, 0);
        }

        /// <summary>
        /// Returns immediately. Exceptions from sending are caught and discarded inside the task,
        /// so they never reach the caller.
        /// </summary>
        void post(string stats)
        {
            Delegate_send func = new Delegate_send(send);
            Task.Run(() =>
            {
                try { func(stats); }
                catch (Exception e) { e.ToString(); }
            });
        }

        /// <summary>
        /// The entries are cleared before sending, so none are kept for a retry if serialization or
        /// sending fails.
        /// </summary>
        public void Send()
        {
            if (IsStatisticEmpty)
                return;

            string stats = SerializeStatistic();
            ClearStatistic();
            if (string.IsNullOrEmpty(stats))
                return;

            send(stats);
        }

        public void Post()
        {
            if (IsStatisticEmpty)
                return;

            string stats = SerializeStatistic();
            ClearStatistic();
            if (string.IsNullOrEmpty(stats))
                return;

            post(stats);
        }

        /// <summary>
        /// Members are serialized by name as the id, so renaming a member changes the emitted id.
        /// </summary>
        public enum ActionType
        {
            // Issues
            issue_created,
            issue_picture_drawn,
            issue_create_cancelled,
            issues_filters_toggle,
            issues_chat_toggle,
            issues_info_toggle,
            issues_attachments_toggle,
            issues_delete_issue,
            issues_attach_image,
            issues_attach_document,
            issue_commented, // sending a message (text, sound or attachment)

            issues_status_open,
            issues_status_inprogress,
            issues_status_solved,
            issues_status_closed,

            issues_edit_title,
            issues_edit_deadline,
            issues_edit_assignee,       // from Chat context menu
            issues_edit_reporter,
            issues_edit_watchers,
            issues_edit_public,
            issues_edit_tags,

            issues_change_filter,
            issues_filter_by_tag,
            issues_filter_by_watchers,

            // Export / Import
            issues_export_native,
            issues_export_bcf,
            issues_import_native,
            issues_import_bcf,

            // Clash
            clash_import,
            clash_sync,

        }

        /// <summary>
        /// Stored by value, so each list element is a copy.
        /// </summary>
        struct StatEntry
        {
            public ulong offset;
            public ulong duration;       // in some cases we need duration of event
        }

    }
}
