/*
 * Keeps an in-memory list and a GUID-keyed map of marker presets in step with the local cache and
 * with operations that arrive from a remote source. Change and Delete check caller input against
 * the map, apply it to the cache, raise Edit or Delete events and try to start an upload.
 * endOperation, reached from RemotePresetsOperation, dispatches to endAdd, endChange or endDelete,
 * which reconcile incoming presets with the map and raise events only for what actually changed.
 * While a list sync runs, remote operations are queued instead of applied. Import and Export read
 * or write a presets file through the cache's Load and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using amazon.lib;

namespace vim {
public partial class MarkerAPI
{
    public partial class PresetsAPI {

        /// <summary>
        /// Unknown GUIDs become new entries and known GUIDs are merged, so a remote add for a
        /// preset that is already loaded acts as an edit.
        /// </summary>
        private void endAdd(List<MarkerPreset> out_presets) {
            if(out_presets == null || out_presets.Count == 0) return;

            List<MarkerPreset> tmp_add = null;
            List<MarkerPreset> tmp_merge = null;
            foreach(var preset in out_presets)
            {
                if(!map.ContainsKey(preset.GUID))
                {
                    // An unknown preset is not added while the cache holds a logged Delete for its
                    // GUID, so a late add cannot bring back a preset deleted locally.
                    if(!THIS.cache.presets.existLog(preset.GUID, MarkerPresetOperation.Code.Delete, false))
                    {
                        if(tmp_add == null) tmp_add = new List<MarkerPreset>(out_presets.Count);
                        tmp_add.Add(preset);
                    }
                } else
                {
                    // A preset with Guid.Empty is never merged, even when the map holds that key.
                    if(preset.GUID != Guid.Empty)
                    {
                        if(tmp_merge == null) tmp_merge = new List<MarkerPreset>(out_presets.Count);
                        tmp_merge.Add(preset);
                    }
                }
            }

            if(tmp_add != null)
            {
                foreach(var preset in tmp_add)
                {
                    map.Add(preset.GUID, preset);
                    list.Add(preset);
                    // The cache gets a new MarkerPreset built from the entry, not the instance
                    // that the map and list hold.
                    THIS.cache.presets.EndAdd(new MarkerPreset(preset));
                }
                sendEvent(MarkerPresetOperation.Code.Add, tmp_add);
            }
            if(tmp_merge != null)
            {
                // _endChanged returns null when Merge reported nothing for any preset, and then no
                // Edit event is raised.
                List<MarkerPreset> tmp_changed = _endChanged(tmp_merge);
                if(tmp_changed != null) sendEvent(MarkerPresetOperation.Code.Edit, tmp_changed);
            }
            
        }

        /// <summary>
        /// Returns false when there is no project, the input is null or empty, or a cloud project
        /// lacks the ManageIssuePreset permission. Entries with an empty, unknown or repeated GUID
        /// are skipped. A Node preset's StampAbbr must differ from every other loaded node and from
        /// every node already accepted in this call.
        /// </summary>
        public bool Change(List<MarkerPreset> _presets) {
            if(THIS.projectReference == null || _presets == null || _presets.Count == 0) return false;
            if(THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset)) return false;

            List<MarkerPreset> presets = new List<MarkerPreset>(_presets.Count);
            List<MarkerPreset> handled_uuids = new List<MarkerPreset>();
            List<MarkerPreset> refresh_names = new List<MarkerPreset>();
            foreach(MarkerPreset preset in _presets) {
                if(preset.GUID == Guid.Empty) continue;
                if(!map.ContainsKey(preset.GUID)) continue;
                if(handled_uuids.Find(pr => pr.GUID == preset.GUID) != null) continue;
                if(preset.Role == MarkerPreset.NodeRole.Node)
                {
                    // Example: a loaded node with a different GUID has StampAbbr "A" and this node
                    // now also has "A", so this node is reset rather than saved.
                    if(list.Find(pr => pr.GUID != preset.GUID && pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null) {
                        refresh_names.Add(preset);
                        continue;
                    }
                    // The GUID check above has already excluded this preset's own GUID, so this
                    // catches two different presets in one batch that share an abbreviation; the
                    // later one loses.
                    if(handled_uuids.Find(pr => (object) preset != (object) pr && pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null) {
                        refresh_names.Add(preset);
                        continue;
                    }
                    // A node with an empty abbreviation is dropped silently and is not reset.
                    if(String.IsNullOrEmpty(preset.StampAbbr)) continue;
                }

                handled_uuids.Add(preset);
                presets.Add(preset);
            }
            if(refresh_names.Count > 0)
            {
                foreach(var node in refresh_names) {
                    MarkerPreset db_pr = THIS.cache.presets.Get(node.GUID);
                    // Conflicting nodes get back the abbreviation stored in the cache and are
                    // reported in an Edit event, even if the method then returns false.
                    if(db_pr != null) node.StampAbbr = db_pr.stamp_abbr;
                }
                sendEvent(MarkerPresetOperation.Code.Edit, refresh_names);
            }

            if(presets.Count == 0) return false;

            // A null result from the cache means nothing is announced and no upload is attempted.
            var out_presets = THIS.cache.presets.Change(presets);
            if(out_presets == null) return false;
            sendEvent(MarkerPresetOperation.Code.Edit, out_presets);
            tryStartUpload();
            return true;

        }

        private void endChange(List<MarkerPreset> out_presets) {
            if(out_presets == null || out_presets.Count == 0) return;

            // Only presets that are already loaded are merged; a remote edit for an unknown GUID
            // is ignored rather than added.
            List<MarkerPreset> tmp_check = new List<MarkerPreset>(out_presets.Count);
            foreach(var preset in out_presets)
            {
                if(map.ContainsKey(preset.GUID))
                {
                    tmp_check.Add(preset);
                }
            }
            List<MarkerPreset> tmp_changed = _endChanged(tmp_check);
            if(tmp_changed != null) sendEvent(MarkerPresetOperation.Code.Edit, tmp_changed);
        }

        /// <summary>
        /// Merges each preset into the cache against the loaded original and collects the non-null
        /// results. The map indexer throws for an unknown GUID, so every caller passes only GUIDs
        /// it has checked with ContainsKey.
        /// </summary>
        List<MarkerPreset> _endChanged(List<MarkerPreset> list)
        {
            List<MarkerPreset> tmp_changed = null;
            foreach(var preset in list) {
                MarkerPreset org = map[preset.GUID];
                MarkerPreset or = THIS.cache.presets.Merge(preset, org);
                if(or != null) {
                    if(tmp_changed == null) tmp_changed = new List<MarkerPreset>(list.Count);
                    tmp_changed.Add(or);
                }
            }
            return tmp_changed;
        }

        /// <summary>
        /// The same permission checks as Change apply. Duplicate GUIDs are dropped through the
        /// HashSet.
        /// </summary>
        public bool Delete(List<MarkerPreset> _presets) {
            if(THIS.projectReference == null || _presets == null || _presets.Count == 0) return false;
            if(THIS.projectReference.IsCloudProject()) if(!THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset)) return false;

            List<MarkerPreset> presets = new List<MarkerPreset>(_presets.Count);
            HashSet<Guid> handled_uuids = new HashSet<Guid>();
            foreach(MarkerPreset preset in _presets) {
                if(preset.GUID == Guid.Empty) continue;
                if(handled_uuids.Contains(preset.GUID)) continue;
                if(!map.ContainsKey(preset.GUID)) continue;
                handled_uuids.Add(preset.GUID);
                presets.Add(preset);
            }
            if(presets.Count == 0) return false;

            foreach(MarkerPreset preset in presets) {
                // The map's own instance is removed from the list because the caller's object may
                // be a different instance with the same GUID.
                MarkerPreset org_preset = map[preset.GUID];
                map.Remove(preset.GUID);
                list.Remove(org_preset);
            }
            THIS.cache.presets.Delete(presets);
            sendEvent(MarkerPresetOperation.Code.Delete, presets);
            tryStartUpload();
            return true;
        }

        private void endDelete(List<MarkerPreset> out_presets) {
            if(out_presets == null || out_presets.Count == 0) return;
            List<MarkerPreset> tmp_check = null;
            foreach(var preset in out_presets)
            {
                if(map.ContainsKey(preset.GUID))
                {
                    if(tmp_check == null) tmp_check = new List<MarkerPreset>(out_presets.Count);
                    // The map's instances are collected, so the list removal and the Delete event
                    // use the loaded objects rather than the incoming ones.
                    tmp_check.Add(map[preset.GUID]);
                }
            }
            if(tmp_check == null) return;
            foreach(var preset in tmp_check) {
                map.Remove(preset.GUID);
                list.Remove(preset);
                THIS.cache.presets.EndDelete(preset);
            }
            sendEvent(MarkerPresetOperation.Code.Delete, tmp_check);
        }



        /// <summary>
        /// Nothing happens without a project or in read-only mode. Malformed JSON makes
        /// JsonMapper.ToObject throw, and this method does not catch the exception.
        /// </summary>
        public void RemotePresetsOperation(MarkerPresetOperation.Code code, string sJsonPresets) {
            if(THIS.projectReference == null || THIS.IsReadOnly()) return;
            MarkerPresetOperation operation = new MarkerPresetOperation();
            operation.projectReference = THIS.projectReference;
            operation.code = code;
            JsonData dta = JsonMapper.ToObject(sJsonPresets);
            
            operation.out_presets = MarkerPreset.ListFromJson(dta, out bool exist_errors);
            // The parse error flag later makes endOperation start a full SyncList.
            operation.exist_errors = exist_errors;
            // While a list sync is running, the operation is queued in cacheOpInExecSyncList
            // instead of being applied now.
            if(syncList_executing)
            {
                if(cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<MarkerPresetOperation>();
                cacheOpInExecSyncList.Add(operation);
            } else endOperation(ResultInfo.Ok, operation);
        }

        private void endOperation(ResultInfo res, MarkerPresetOperation op) {
            // Results that belong to a project that is no longer open are dropped before the cache
            // is touched.
            if(!object.Equals(THIS.projectReference, op.projectReference)) return;
            // The operation is removed from the cache whether it succeeded or failed; only success
            // applies it. Codes other than Add, Edit and Delete are not applied.
            THIS.cache.presets.RemoveOperation(res, op);
            if(res.IsOk)
            {
                switch(op.code) {
                    case MarkerPresetOperation.Code.Add: endAdd(op.out_presets); break;
                    case MarkerPresetOperation.Code.Edit: endChange(op.out_presets); break;
                    case MarkerPresetOperation.Code.Delete: endDelete(op.out_presets); break;
                }

                // When parsing reported errors, the whole list is synced again, unless a sync is
                // already running.
                if(op.exist_errors && !syncList_executing)
                {
                    SyncList(THIS.project.Guard.NewContext("PresetsAPI.endOperation"), null);
                }
            }
        }


        // import/export

        private void importCheck(List<MarkerPreset> presets) {
            // Removes, in place, the Node presets with an empty StampAbbr. They are collected
            // first and removed afterwards, because removing during the foreach would invalidate
            // the enumerator.
            List<MarkerPreset> tmp_check = null;
            foreach(MarkerPreset preset in presets)
            {
                if(preset.Role == MarkerPreset.NodeRole.Node && String.IsNullOrEmpty(preset.StampAbbr))
                {
                    if(tmp_check == null) tmp_check = new List<MarkerPreset>();
                    tmp_check.Add(preset);
                }
            }
            if(tmp_check != null) {
                foreach(MarkerPreset preset in tmp_check) presets.Remove(preset);
            }
        }

        /// <summary>
        /// Every exception, including a missing file or a bad format, is returned as a ResultInfo.
        /// On failure presets may be null.
        /// </summary>
        public ResultInfo Import(string filePath, out List<MarkerPreset> presets) {
            presets = null;
            try {
                using(FileStream stream = File.OpenRead(filePath)) {
                    MarkerPresetsFile file = MarkerAPI.Cache.Presets.Load(stream);
                    presets = file.Presets;
                }
                importCheck(presets);
            } catch(Exception ex) {
                return ResultInfo.FromException(ex);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// The stream is not disposed here; the caller owns it.
        /// </summary>
        public ResultInfo Import(Stream fileStream, out List<MarkerPreset> presets) {
            presets = null;
            try {
                MarkerPresetsFile file = MarkerAPI.Cache.Presets.Load(fileStream);
                presets = file.Presets;
                importCheck(presets);
            } catch(Exception ex) {
                return ResultInfo.FromException(ex);
            }
            return ResultInfo.Ok;
        }

        public ResultInfo Export(string filePath, List<MarkerPreset> presets) {
            try {
                // File.Create overwrites any existing file at filePath.
                using(FileStream stream = File.Create(filePath)) {
                    MarkerPresetsFile file = new MarkerPresetsFile();
                    file.Presets = presets;
                    MarkerAPI.Cache.Presets.Save(stream, file);
                }
            } catch(Exception ex) {
                return ResultInfo.FromException(ex);
            }
            return ResultInfo.Ok;
        }
        // ----

        public int AddedCounter { get; private set; } = 0;

        /// <summary>
        /// list keeps the order and map gives lookup by GUID; both hold the same instances, and
        /// every add or remove updates both.
        /// </summary>
        private List<MarkerPreset> list = new List<MarkerPreset>();
        private Dictionary<Guid, MarkerPreset> map = new Dictionary<Guid, MarkerPreset>();
        protected internal PresetsAPI(MarkerAPI api) {
            THIS = api;
        }
    }
}
}
