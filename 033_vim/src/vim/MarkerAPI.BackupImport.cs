// Written from the backup import in MarkerAPI.Convert.cs, their one caller: nothing in the tree held these.
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using SQLite;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            /// <summary>
            /// Stores an issue taken from a backup: a new row, or the row of the issue already
            /// loaded (m) rewritten. A renamed markups comment takes its new GUID. The GUIDs of
            /// the custom type and status the issue refers to are added to u_guids.
            /// </summary>
            internal ResultInfo insert_marker_from_full_cache(SQLiteConnection dbc, SMarker s, Marker m, Guid markupPrevGuid, Guid markupGuid, HashSet<Guid> u_guids)
            {
                if (markupGuid != markupPrevGuid && s.comments != null)
                    foreach (SMarker.Comment c in s.comments)
                        if (c != null && c.GUID == markupPrevGuid) c.GUID = markupGuid;
                if (s.custom_type_GUID != Guid.Empty) u_guids.Add(s.custom_type_GUID);
                if (s.custom_status_GUID != Guid.Empty) u_guids.Add(s.custom_status_GUID);

                var row = m == null ? null : dbc.Table<dbMarker>().Where(r => r.guid == s.guid).FirstOrDefault();
                if (row == null)
                {
                    row = new dbMarker() { guid = s.guid, marker = SMarker.SerializeToBytes(s) };
                    dbc.Insert(row);
                }
                else
                {
                    row.marker = SMarker.SerializeToBytes(s);
                    dbc.Update(row);
                }
                s.db_id = row.id;
                if (markersMap.TryGetValue(s.GUID, out var old)) markersList.Remove(old);
                markersMap[s.GUID] = s;
                markersList.Add(s);
                return ResultInfo.Ok;
            }

            /// <summary>AddCustom's work inside the caller's transaction.</summary>
            internal void addCustomPending(SQLiteConnection dbc, SCustom add)
            {
                SCustom original = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                byte[] last = dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value;
                if (last != null) add = SCustom.Add(SCustom.Deserialize(last), add);
                DBUpdateCustomAdded(dbc, add);
                Custom = new CustomAPI(IsWorkflowEnabled, original, add);
            }

            /// <summary>Adds the tags to the project's tag list, saved when it grew.</summary>
            internal bool updateMarkerTagsContains(SQLiteConnection dbc, Guid guid, List<string> tags)
            {
                if (tags != null && addTags(tags)) saveTags(dbc);
                return true;
            }
        }

        public partial class CustomAPI
        {
            /// <summary>
            /// Adds to the cache's pending custom set (uploaded later) the statuses, workflows and
            /// types of this registry whose GUIDs are in u_guids and that the cache doesn't hold.
            /// </summary>
            internal ResultInfo cache_UploadCustom(Cache cache, SQLiteConnection dbc, HashSet<Guid> u_guids, bool statuses, bool types, bool workflows)
            {
                SCustom mine = create();
                var add = new SCustom();
                if (statuses) add.statuses.AddRange(mine.statuses.Where(x => u_guids.Contains(x.GUID) && !cache.Custom.StatusByGuid.ContainsKey(x.GUID)));
                if (types) add.types.AddRange(mine.types.Where(x => u_guids.Contains(x.GUID) && !cache.Custom.TypeByGuid.ContainsKey(x.GUID)));
                if (workflows) add.workflows.AddRange(mine.workflows.Where(x => u_guids.Contains(x.GUID) && !cache.Custom.WorkflowByGuid.ContainsKey(x.GUID)));
                if (add.statuses.Count == 0 && add.types.Count == 0 && add.workflows.Count == 0) return ResultInfo.Ok;
                cache.addCustomPending(dbc, add);
                return ResultInfo.Ok;
            }
        }
    }
}
