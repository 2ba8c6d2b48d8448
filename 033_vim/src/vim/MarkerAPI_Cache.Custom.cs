/*
 * Persists and reconciles a project's custom definitions (statuses, workflows, types), cloud sync
 * state, team, tags and the queue of pending marker operations in the cache's SQLite parameters
 * and tables. Two blobs drive the custom flow: the CustomAdded parameter holds the base set, and
 * the CustomUploaded parameter holds additions still waiting to be sent. AddCustom grows that
 * pending set. NextCustomOp turns it into one server operation at a time, and EndCustomOp folds
 * the server's answer back into the base set, rewriting GUID references in markers, queued
 * operations and diff comments when the server assigns new ones. Each change to the definitions
 * rebuilds the shared Custom object from the base and pending sets. Nearly every public method
 * wraps its work in try_transaction_commit, or in try_transaction_rollback for reads.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Data.Common;
using amazon.lib;
using static ralveto.Utils;
using vim;
using SQLite;


namespace vim {
public partial class MarkerAPI {

    public partial class Cache {

        /// <summary>
        /// Reads the base set before merging so the rebuilt Custom still separates base from
        /// pending. The new additions are combined with any pending set already stored, so repeated
        /// calls accumulate rather than replace. A non-null replacement_type_uuid is stored for
        /// NextCustomOp, which later emits the default-type deletion from it.
        /// </summary>
        public ResultInfo AddCustom(SCustom scustomAdd, string replacement_type_uuid = null) {
            return try_transaction_commit((SQLiteConnection dbc) => {
                SCustom scustomOriginal = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                byte[] old_custom_added = dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value;
                if (old_custom_added != null) {
                    SCustom scustomLast = SCustom.Deserialize(old_custom_added);
                    scustomAdd = SCustom.Add(scustomLast, scustomAdd);
                }
                // Stores the merged pending set, not only the new items, so earlier pending
                // additions are kept.
                DBUpdateCustomAdded(dbc, scustomAdd);
                if (replacement_type_uuid != null) {
                    dbc.Update(new ParamAsString { id = (int)dbParmId.CustomDeletedDefaultReplacement, value = replacement_type_uuid });
                }
                Custom = new CustomAPI(IsWorkflowEnabled, scustomOriginal, scustomAdd);
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Adopts a set of definitions that came from the cloud as the new base. Inside one
        /// transaction it drops every pending addition, deletes all cached markers and clears the
        /// sync state, so the next sync starts from nothing against the new definitions.
        /// </summary>
        public ResultInfo UpdateCloudCustom(SCustom scustom) {
            return try_transaction_commit((SQLiteConnection dbc) => {
                dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomAdded, value = SCustom.SerializeToBytes(scustom) });
                dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomUploaded, value = null });
                deleteAllMarkers(dbc);
                // Passing null makes syncSave write the Sync parameter with no value, which
                // SyncLoad then reports as null.
                syncSave(dbc, null);
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Folds any pending additions into the base set. CustomAPI.create() builds the combined
        /// set from base and pending, which then overwrites CustomAdded while CustomUploaded is
        /// emptied. Without a pending blob nothing is written. The caller supplies the transaction.
        /// </summary>
        private void mergeCustom(SQLiteConnection dbc) {
            byte[] old_custom_added = dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value;
            SCustom scustomLast = null;
            if (old_custom_added != null)
                scustomLast = SCustom.Deserialize(old_custom_added);
            if (scustomLast != null) {
                SCustom merged = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                var api = new MarkerAPI.CustomAPI(IsWorkflowEnabled, merged, scustomLast);
                merged = api.create();

                dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomAdded, value = SCustom.SerializeToBytes(merged) });
                dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomUploaded, value = null });
            }
        }

        /// <summary>
        /// Brings stored data up to date with the custom definitions. It ensures a base set exists,
        /// merges pending additions into it, fills in empty custom status and type GUIDs on every
        /// marker, and then normalises the status and type flags on difference comments. The work
        /// runs in a single transaction.
        /// </summary>
        public ResultInfo UpdateLocalCustom() {
            return try_transaction_commit((SQLiteConnection dbc) => {
                byte[] old_custom_added = dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value;
                // With no base set yet, the standard definitions from SMarker.SCustomStandard()
                // are seeded so that mergeCustom and the default-type lookup below have something
                // to read.
                if (old_custom_added == null) {
                    dbc.Update(new ParamAsBlob {
                        id = (int)dbParmId.CustomAdded,
                        value = SCustom.SerializeToBytes(SMarker.SCustomStandard())
                    });
                }
                mergeCustom(dbc);

                SCustom merged = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                var api = new MarkerAPI.CustomAPI(IsWorkflowEnabled, merged, null);
                // Markers whose type cannot be inferred any other way fall back to this default
                // type GUID of the merged set.
                Guid standardTypeGUID = api.TypeDefaultGUID;

                foreach (var mm in dbc.Table<dbMarker>()) {
                    if (mm.marker != null) {
                        var m = SMarker.Deserialize(mm.marker);
                        // Only markers missing a status or type GUID are rewritten. Markers that
                        // already have both are left unserialized and untouched.
                        if (m.custom_status_GUID == Guid.Empty || m.custom_type_GUID == Guid.Empty) {
                            if (m.custom_status_GUID == Guid.Empty) {
                                // The status GUID comes from the marker's numeric status through
                                // StandardCustomStatusGUID.
                                m.custom_status_GUID = MarkerAPI.CustomAPI.StandardCustomStatusGUID((Marker.StatusEnum)m.status);
                            }
                            if (m.custom_type_GUID == Guid.Empty) {
                                // A marker carrying clash data always gets the Navisworks clash
                                // type, whatever its comments say.
                                if (m.clash != null) {
                                    m.custom_type_GUID = CustomAPI.TypeNavisworksClashGUID;
                                } else {

                                    var typeGUID = standardTypeGUID;
                                    var comments = getComments(dbc, m.guid);
                                    // Walks the marker's comments in the order getComments returns
                                    // them. Each difference comment that flags CustomType and has
                                    // a non-empty new type overwrites typeGUID, so the last such
                                    // comment wins. For example, comments setting type A and then
                                    // type B leave B. With none, the default type stays.
                                    foreach (var comment in comments) {
                                        if (comment.type == SMarker.Comment.CommentType.Differences) {
                                            if (comment.differences.HasFlag(Marker.Field.CustomType)) {
                                                if (comment.new_marker != null && comment.new_marker.custom_type_GUID != Guid.Empty) {
                                                    typeGUID = comment.new_marker.custom_type_GUID;
                                                }
                                            }
                                        }
                                    }
                                    m.custom_type_GUID = typeGUID;
                                }
                            }
                            mm.marker = SMarker.SerializeToBytes(m);
                            dbc.Update(mm);
                        }
                    }
                }

                // Second pass over every comment of type Differences. Each body is loaded by the
                // header's id and written back only when is_modified is set.
                foreach (var cc in dbc.Table<dbMarkerComment>().Where(x => x.type == (int)SMarker.Comment.CommentType.Differences)) {
                    var cb = dbc.Find<dbMarkerCommentBody>(cc.id);
                    var comment = SMarker.Comment.Deserialize(cb.comment);
                    bool is_modified = false;
                    // A status change now implies a custom status change as well. The flag is
                    // added, and empty status GUIDs on either side are derived from that side's
                    // numeric status.
                    if (comment.differences.HasFlag(Marker.Field.Status)) {
                        if (!comment.differences.HasFlag(Marker.Field.CustomStatus)) {
                            comment.differences |= Marker.Field.CustomStatus;
                            is_modified = true;
                        }
                        if (comment.prev_marker != null) {
                            if (comment.prev_marker.custom_status_GUID == Guid.Empty) {
                                comment.prev_marker.custom_status_GUID = MarkerAPI.CustomAPI.StandardCustomStatusGUID((Marker.StatusEnum)comment.prev_marker.status);
                                is_modified = true;
                            }
                        }
                        if (comment.new_marker != null) {
                            if (comment.new_marker.custom_status_GUID == Guid.Empty) {
                                comment.new_marker.custom_status_GUID = MarkerAPI.CustomAPI.StandardCustomStatusGUID((Marker.StatusEnum)comment.new_marker.status);
                                is_modified = true;
                            }
                        }
                    }
                    // A custom type difference is kept only when both sides exist and both carry a
                    // non-empty type GUID. Otherwise the CustomType flag is cleared so the comment
                    // no longer claims a type change.
                    if (comment.differences.HasFlag(Marker.Field.CustomType)) {
                        bool prevOrNewNull = false;
                        if (comment.prev_marker == null || comment.prev_marker.custom_type_GUID == Guid.Empty) {
                            prevOrNewNull = true;
                        }
                        if (comment.new_marker == null || comment.new_marker.custom_type_GUID == Guid.Empty) {
                            prevOrNewNull = true;
                        }
                        if (prevOrNewNull) {
                            comment.differences &= ~Marker.Field.CustomType;
                            is_modified = true;
                        }
                    }

                    if (is_modified) {
                        cb.comment = SMarker.Comment.SerializeToBytes(comment);
                        dbc.Update(cb);
                    }
                }

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Builds the next server operation from the pending additions without changing the
        /// database, since the transaction is rolled back. The kinds go in a fixed order: statuses,
        /// then workflows, then types, then deletion of the default type. EndCustomOp remaps status
        /// GUIDs inside pending workflows and workflow GUIDs inside pending types, so each kind
        /// goes up only after the kinds it refers to. Returns a null operation when there are no
        /// pending additions, or when they are empty and no replacement type is stored.
        /// </summary>
        public (ResultInfo, SMarkerOperation) NextCustomOp() {
            SMarkerOperation op = null;
            var res = try_transaction_rollback((SQLiteConnection dbc) => {
                byte[] custom_added = dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value;
                if (custom_added != null) {
                    SCustom scustomAdded = SCustom.Deserialize(custom_added);
                    // The operation captures isEnableRenameCustomGuids as it stands now. The last
                    // branch below clears the field only after this copy is taken.
                    op = new SMarkerOperation {
                        projectReference = projectReference,
                        projectUuid = project.Params.uuid,
                        isEnableRenameCustomGuids = isEnableRenameCustomGuids
                    };
                    if (scustomAdded.statuses.Count > 0) {
                        op.code = SMarkerOperation.Code.AddStatuses;
                        op.in_statuses = scustomAdded.statuses;
                    } else if (scustomAdded.workflows.Count > 0) {
                        // Removes pending workflows that are marked deleted in the current Custom,
                        // as looked up by GUID, before they are sent.
                        scustomAdded.RemoveDeletedWorkflows(Custom.WorkflowByGuid);
                        op.code = SMarkerOperation.Code.AddWorkflow;
                        op.in_workflows = scustomAdded.workflows;
                    } else if (scustomAdded.types.Count > 0) {
                        scustomAdded.RemoveDeletedWorkflows(Custom.WorkflowByGuid);
                        op.code = SMarkerOperation.Code.AddTypes;
                        op.in_types = scustomAdded.types;
                    } else {
                        // Once statuses, workflows and types are all empty, the rename-retry flag
                        // is cleared for later operations.
                        isEnableRenameCustomGuids = false;
                        var replacemant_guid = dbc.Find<ParamAsString>((int)dbParmId.CustomDeletedDefaultReplacement).value;
                        if (replacemant_guid != null) {
                            op.code = SMarkerOperation.Code.DeleteDefaultType;
                            // The type to delete is always the standard issue type. The
                            // replacement is whatever AddCustom stored.
                            op.delete_type_uuid = MarkerAPI.CustomAPI.TypeStandardIssueGUID.ToString();
                            op.replacement_type_uuid = replacemant_guid;
                        } else {
                            op = null;
                        }
                    }
                }
                return ResultInfo.Ok;
            });
            return (res, op);
        }

        /// <summary>
        /// Applies a server response for an operation from NextCustomOp. resInfo is the overall
        /// call result, and op.results holds one result per item. The whole update runs in one
        /// commit transaction, and the current Custom is rebuilt whenever base or pending change.
        /// </summary>
        internal ResultInfo EndCustomOp(ResultInfo resInfo, SMarkerOperation op) {
            return try_transaction_commit((SQLiteConnection dbc) => {
                if (op.code == SMarkerOperation.Code.DeleteDefaultType) {
                    if (resInfo.IsOk) {
                        var replacemant_guid = dbc.Find<ParamAsString>((int)dbParmId.CustomDeletedDefaultReplacement).value;
                        // The replacement parameter is cleared only if it still matches the one
                        // that was sent. A replacement stored by a later AddCustom call therefore
                        // survives and is sent again.
                        if (replacemant_guid == op.replacement_type_uuid) {
                            dbc.Update(new ParamAsString { id = (int)dbParmId.CustomDeletedDefaultReplacement, value = null });
                        }

                        SCustom scustom = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                        // Marks the standard issue type as deleted in the base set. It is written
                        // back through the list index because the element is reassigned after
                        // being changed.
                        int idx = scustom.types.FindIndex(s => s.GUID == MarkerAPI.CustomAPI.TypeStandardIssueGUID);
                        var type = scustom.types[idx];
                        if (!type.isDeleted) {
                            type.isDeleted = true;
                            scustom.types[idx] = type;
                            dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomAdded, value = SCustom.SerializeToBytes(scustom) });
                            SCustom scustomAdded = null;
                            byte[] scustomAdded_buf = dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value;
                            if (scustomAdded_buf != null)
                                scustomAdded = SCustom.Deserialize(scustomAdded_buf);
                            Custom = new MarkerAPI.CustomAPI(IsWorkflowEnabled, scustom, scustomAdded);
                        }
                    }
                } else {
                    // Item success needs a non-empty results list with no failing entry. A missing
                    // or empty list counts as an error.
                    var resInfoWork = new ResultInfo(Result.UnexpectedError);
                    if (op.results?.Count > 0) {
                        if (op.results.Find(r => !r.ResInfo.IsOk) == null) resInfoWork = ResultInfo.Ok;
                    }
                    // With both the call and every item succeeding, the sent items move from the
                    // pending set into the base set. If rename is enabled, the server's output
                    // GUIDs replace the ones sent everywhere they are referenced. If the call
                    // failed but the items did not, nothing is changed and Ok is returned.
                    if (resInfo.IsOk && resInfoWork.IsOk) {
                        SCustom scustom = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                        SCustom scustomAdded = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value);
                        switch (op.code) {
                            case SMarkerOperation.Code.AddStatuses:
                                if (op.isEnableRenameCustomGuids) {
                                    // The map pairs each sent item with the returned item at the
                                    // same index. For example, in_statuses[1].GUID maps to
                                    // out_statuses[1].GUID, so both lists must be in the same
                                    // order and have the same length.
                                    var count = op.in_statuses.Count;
                                    var map = new Dictionary<Guid, Guid>(count);
                                    for (var i = 0; i < count; i++) {
                                        map[op.in_statuses[i].GUID] = op.out_statuses[i].GUID;
                                    }
                                    // Pending workflows still refer to statuses by GUID string, so
                                    // those strings are rewritten before the workflows themselves
                                    // are sent.
                                    foreach (var workflow in scustomAdded.workflows) {
                                        var count2 = workflow.statuses_guids.Count;
                                        for (var i = 0; i < count2; i++) {
                                            var guid = Guid.Parse(workflow.statuses_guids[i]);
                                            if (map.TryGetValue(guid, out var newGuid)) {
                                                workflow.statuses_guids[i] = newGuid.ToString();
                                            }
                                        }
                                    }
                                    // Renames status GUIDs in stored markers and in queued
                                    // operations, then in the before and after snapshots of
                                    // difference comments.
                                    renameCustomGuids(dbc, (SMarker sm) => {
                                        if (map.TryGetValue(sm.custom_status_GUID, out var out_
                                            )) {
                                            sm.custom_status_GUID = out_;
                                            return true;
                                        } else {
                                            return false;
                                        }
                                    });
                                    renameDiffCustomGuids(dbc, (SMarker.Diff sm) => {
                                        if (map.TryGetValue(sm.custom_status_GUID, out var out_
                                            )) {
                                            sm.custom_status_GUID = out_;
                                            return true;
                                        } else {
                                            return false;
                                        }
                                    });
                                }
                                // Each returned status removes the pending status with the same
                                // name and is appended to the base set. Matching goes by name
                                // because the GUIDs may have changed.
                                op.out_statuses.ForEach(o => scustomAdded.statuses.Remove(scustomAdded.statuses.Find(s => s.name == o.name)));
                                scustom.statuses.AddRange(op.out_statuses);
                                break;
                            case SMarkerOperation.Code.AddWorkflow:
                                if (op.isEnableRenameCustomGuids) {
                                    var count = op.in_workflows.Count;
                                    var map = new Dictionary<Guid, Guid>(count);
                                    for (var i = 0; i < count; i++) {
                                        map[op.in_workflows[i].GUID] = op.out_workflows[i].GUID;
                                    }
                                    // Pending types refer to their workflow by GUID, so those are
                                    // remapped before the types are sent. Each type is written
                                    // back through its index after the change.
                                    var count2 = scustomAdded.types.Count;
                                    for (var i = 0; i < count2; i++) {
                                        var typ = scustomAdded.types[i];
                                        if (map.TryGetValue(typ.workflowGUID, out var out_)) {
                                            typ.workflowGUID = out_;
                                            scustomAdded.types[i] = typ;
                                        }
                                    }
                                }
                                op.out_workflows.ForEach(o => scustomAdded.workflows.Remove(scustomAdded.workflows.Find(s => s.name == o.name)));
                                scustom.workflows.AddRange(op.out_workflows);
                                break;
                            case SMarkerOperation.Code.AddTypes:
                                if (op.isEnableRenameCustomGuids) {
                                    var count = op.in_types.Count;
                                    var map = new Dictionary<Guid, Guid>(count);
                                    for (var i = 0; i < count; i++) {
                                        map[op.in_types[i].GUID] = op.out_types[i].GUID;
                                    }
                                    renameCustomGuids(dbc, (SMarker sm) => {
                                        if (map.TryGetValue(sm.custom_type_GUID, out var out_
                                            )) {
                                            sm.custom_type_GUID = out_;
                                            return true;
                                        } else {
                                            return false;
                                        }
                                    });
                                    renameDiffCustomGuids(dbc, (SMarker.Diff sm) => {
                                        if (map.TryGetValue(sm.custom_type_GUID, out var out_
                                            )) {
                                            sm.custom_type_GUID = out_;
                                            return true;
                                        } else {
                                            return false;
                                        }
                                    });
                                }
                                op.out_types.ForEach(o => scustomAdded.types.Remove(scustomAdded.types.Find(s => s.name == o.name)));
                                scustom.types.AddRange(op.out_types);
                                break;
                        }
                        // The base set is saved directly, while the pending set is stored through
                        // DBUpdateCustomAdded, whose returned set is the one used to rebuild
                        // Custom.
                        dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomAdded, value = SCustom.SerializeToBytes(scustom) });
                        scustomAdded = DBUpdateCustomAdded(dbc, scustomAdded);
                        Custom = new MarkerAPI.CustomAPI(IsWorkflowEnabled, scustom, scustomAdded);
                    } else if (!resInfoWork.IsOk) {
                        using (var x = new LogStopwatch($"EndCustomOp: {op.code}: Some items with error")) {
                            // On the first failure with rename disabled, the flag is only switched
                            // on and Ok is returned. The pending set is untouched, so NextCustomOp
                            // builds the same operation again with renaming enabled.
                            if (!isEnableRenameCustomGuids) {
                                amazon.lib.Log.Write("retry with isEnableRenameCustomGuids = true");
                                isEnableRenameCustomGuids = true;
                            } else {
                                if (op.results != null) {
                                    // Partial recovery for workflows when the call itself
                                    // succeeded. results[i] is paired with in_workflows[i]. Every
                                    // sent workflow leaves the pending set. A failed one is passed
                                    // to FixTypeWorkflow on the pending set, and a successful one
                                    // joins the base set unless a workflow with that name is
                                    // already there.
                                    if (op.code == SMarkerOperation.Code.AddWorkflow && resInfo.IsOk) {
                                        SCustom scustom = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomAdded).value);
                                        SCustom scustomAdded = SCustom.Deserialize(dbc.Find<ParamAsBlob>((int)dbParmId.CustomUploaded).value);
                                        var fix = false;
                                        for (int i = 0; i < op.results.Count; i++) {
                                            var r = op.results[i];
                                            var w_new = op.in_workflows[i];
                                            scustomAdded.workflows.Remove(scustomAdded.workflows.Find(s => s.name == w_new.name));
                                            if (!r.ResInfo.IsOk) {
                                                scustomAdded.FixTypeWorkflow(w_new);
                                                fix = true;
                                            } else {
                                                if (scustom.workflows.FindIndex(w => w.name == w_new.name) < 0)
                                                    scustom.workflows.Add(w_new);
                                                else
                                                    amazon.lib.Log.Write($"skip adding existing workflow");
                                            }
                                        }
                                        dbc.Update(new ParamAsBlob { id = (int)dbParmId.CustomAdded, value = SCustom.SerializeToBytes(scustom) });
                                        scustomAdded = DBUpdateCustomAdded(dbc, scustomAdded);
                                        Custom = new MarkerAPI.CustomAPI(IsWorkflowEnabled, scustom, scustomAdded);
                                        // When any workflow failed, this returns the call's
                                        // result, which is Ok here, so the item errors below are
                                        // not logged or returned.
                                        if (fix) return resInfo;
                                    }
                                    using (var o = LogStopwatch.New("errors")) {
                                        foreach (var un in op.results) {
                                            if (!un.ResInfo.IsOk) amazon.lib.Log.Write(un.ResInfo.ToString());
                                        }
                                    }
                                }
                                return resInfoWork;
                            }
                        }
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Applies a GUID rewrite to every stored marker and, when not memory-only, to the input
        /// marker of every queued operation. The callback changes the marker in place and returns
        /// true only when it changed something, and only those rows are serialized and updated.
        /// Deferred() streams rows instead of loading the whole table.
        /// </summary>
        private void renameCustomGuids(SQLiteConnection dbc, Func<SMarker, bool> action) {
            foreach (var mc in dbc.Table<dbMarker>().Deferred()) {
                if (mc.marker == null) continue;
                var marker = SMarker.Deserialize(mc.marker);
                if (action(marker)) {
                    mc.marker = SMarker.SerializeToBytes(marker);
                    dbc.Update(mc);
                }
            }
            if (OnlyMem) return;
            foreach (var op in dbc.Table<dbMarkerLogBody>().Deferred()) {
                var operation = SMarkerOperation.Deserialize(op.operation);
                // Queued operations without in_marker have nothing to rename and are skipped.
                if (operation.in_marker == null) continue;
                if (action(operation.in_marker)) {
                    op.operation = SMarkerOperation.SerializeToBytes(operation);
                    dbc.Update(op);
                }
            }
        }

        /// <summary>
        /// Applies the rewrite to both snapshots of the comments selected by the join, and only
        /// when both snapshots exist. The `|=` still runs the callback on the new snapshot after it
        /// changed the previous one, so both sides are renamed.
        /// </summary>
        private void renameDiffCustomGuids(SQLiteConnection dbc, Func<SMarker.Diff, bool> action) {
            foreach (var cc in dbc.DeferredQuery<dbMarkerCommentBody>("SELECT mc.id AS id, mcb.comment AS comment FROM MarkerComment mc INNER JOIN MarkerCommentBody mcb ON mc.id == mcb.id WHERE mc.type == 2")) {
                var comment = SMarker.Comment.Deserialize(cc.comment);
                if (comment.prev_marker != null && comment.new_marker != null) {
                    var modified = action(comment.prev_marker);
                    modified |= action(comment.new_marker);
                    if (modified) {
                        cc.comment = SMarker.Comment.SerializeToBytes(comment);
                        dbc.Update(cc);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the cloud sync state in a rolled-back transaction. A missing value and a value
        /// that fails to deserialize both give null, and the failure is only logged.
        /// </summary>
        public SMarkerCloudSync SyncLoad() {
            SMarkerCloudSync cloud_sync = null;
            try_transaction_rollback((SQLiteConnection dbc) => {
                var data = dbc.Find<ParamAsBlob>((int)dbParmId.Sync).value;
                if (data != null) {
                    try {
                        cloud_sync = SMarkerCloudSync.Deserialize(data);
                    } catch (Exception ex) {
                        amazon.lib.Log.Write("Open sync failed : {0}", ex.Message);
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            });
            return cloud_sync;
        }

        public void SyncSave(SMarkerCloudSync cloud_sync) {
            try_transaction_commit((SQLiteConnection dbc) => {
                syncSave(dbc, cloud_sync);
                return amazon.lib.ResultInfo.Ok;
            });
        }

        /// <summary>
        /// A null state writes the Sync row with its value left at the default rather than deleting
        /// the row.
        /// </summary>
        private void syncSave(SQLiteConnection dbc, SMarkerCloudSync cloud_sync) {
            if (cloud_sync != null)
                dbc.Update(new ParamAsBlob { id = (int)dbParmId.Sync, value = SMarkerCloudSync.SerializeToBytes(cloud_sync) });
            else
                dbc.Update(new ParamAsBlob { id = (int)dbParmId.Sync });
        }

        /// <summary>
        /// Without a connection in sqlc an empty list is returned, the same as when no team has
        /// been stored.
        /// </summary>
        public List<ralveto.Project.TeamUser> teamLoad() {
            var team = new List<ralveto.Project.TeamUser>();
            if (sqlc == null) return team;
            try_transaction_rollback(dbc => {
                var data = dbc.Find<ParamAsBlob>((int)dbParmId.Team).value;
                if (data != null) {
                    SProjectTeam t = SProjectTeam.Deserialize(data);
                    foreach (var u in t.users) {
                        team.Add(new ralveto.Project.TeamUser(u));
                    }
                }
                return ResultInfo.Ok;
            });
            return team;
        }

        /// <summary>
        /// Stores the whole team as one blob, converting each user with TeamUser.to into a new
        /// SProjectTeamUser. Without a connection this does nothing.
        /// </summary>
        public void teamSave(List<ralveto.Project.TeamUser> team) {
            if (sqlc == null) return;
            try_transaction_commit(dbc => {
                var t = new SProjectTeam();
                t.users = new List<SProjectTeamUser>();
                foreach (var u in team) {
                    var j = new SProjectTeamUser();
                    t.users.Add(u.to(j));
                }
                dbc.Update(new ParamAsBlob { id = (int)dbParmId.Team, value = SProjectTeam.SerializeToBytes(t) });
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Returns the cache's own list, so callers that change it change the cached tags without
        /// saving them.
        /// </summary>
        public List<string> Tags() {
            return tagsList;
        }

        /// <summary>
        /// Keeps a copy of the given list. Read-only caches hold it in memory only.
        /// </summary>
        public void setTags(List<string> tags) {
            tagsList = new List<string>(tags);
            if (!IsReadOnly) {
                saveTags();
            }
        }

        public List<string> AddedTags() {
            return added_tagsList;
        }
        public bool IsExistAddedTags() {
            return added_tagsList.Count > 0;
        }
        /// <summary>
        /// Unlike setTags, this saves even when IsReadOnly is set.
        /// </summary>
        public void setAddedTags(List<string> tags) {
            added_tagsList = new List<string>(tags);
            saveTags();
        }
        /// <summary>
        /// Appends each tag to both lists as given, without the presence check that addTag makes,
        /// and then saves.
        /// </summary>
        public ResultInfo addAddedTags(List<string> tags) {
            foreach (var t in tags) {
                added_tagsList.Add(t);
                tagsList.Add(t);
            }
            return saveTags();
        }
        /// <summary>
        /// Both lists go into one SProjectTag blob, so every save writes tags and added tags
        /// together. A memory-only cache writes nothing.
        /// </summary>
        private void saveTags(SQLiteConnection dbc) {
            if (OnlyMem) return;
            var tag = new SProjectTag();
            tag.tags = tagsList;
            tag.added_tags = added_tagsList;
            dbc.Update(new ParamAsBlob { id = (int)dbParmId.Tags, value = SProjectTag.SerializeToBytes(tag) });
        }
        /// <summary>
        /// Makes the added-tags list a copy of the current tags and stores both, using the caller's
        /// connection and transaction.
        /// </summary>
        public void saveAddedTagsFromTags(SQLiteConnection dbc) {
            if (OnlyMem) return;
            var tag = new SProjectTag();
            added_tagsList = new List<string>(tagsList); // copy
            tag.tags = tagsList;
            tag.added_tags = added_tagsList;
            dbc.Update(new ParamAsBlob { id = (int)dbParmId.Tags, value = SProjectTag.SerializeToBytes(tag) });
        }
        private ResultInfo saveTags() {
            return try_transaction_commit((SQLiteConnection dbc) => {
                saveTags(dbc);
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Returns true if at least one tag was new. It only changes the in-memory list and saves
        /// nothing.
        /// </summary>
        private bool addTags(List<string> tags) {
            if (tags == null) return false;
            bool change = false;
            foreach (var tag in tags)
                if (addTag(tag))
                    change = true;
            return change;
        }
        /// <summary>
        /// Null, empty and already present tags are ignored and return false.
        /// </summary>
        private bool addTag(String tag) {
            if (string.IsNullOrEmpty(tag)) return false;
            if (!tagsList.Contains(tag)) {
                tagsList.Add(tag);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Returns the live in-memory operation list, not a copy.
        /// </summary>
        public LinkedList<SMarkerOperation> getLogMem() {
            return log_mem;
        }
        /// <summary>
        /// Finds the oldest queued operation, the one with the lowest MarkerLog id, whose guid is
        /// not among the operations being uploaded in upload_ops, and loads its body. It returns
        /// null when the queue is empty or every queued operation is in flight.
        /// </summary>
        public SMarkerOperation getLogFirst() {
            SMarkerOperation operation = null;
            try_transaction_rollback((SQLiteConnection dbc) => {
                if (dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerLog") == 0) return ResultInfo.Ok;
                var id_first = (long)0;
                if (upload_ops.Count > 0) {
                    // find id_first where
                    var in_request_ops = new StringBuilder();
                    var in_request_args = new List<object>();
                    var index = 0;
                    // Builds one placeholder per key with matching arguments. For example, three
                    // keys give "?, ?, ?" and three GUID strings.
                    foreach (Guid key in upload_ops.Keys) {
                        if (index > 0) in_request_ops.Append(", ");
                        in_request_ops.Append("?");
                        in_request_args.Add(key.ToString());
                        index++;
                    }
                    var text_in_request_ops = in_request_ops.ToString();
                    var args_in_request_ops = in_request_args.ToArray();
                    // Existence is checked first, so MIN runs only when a row qualifies. Otherwise
                    // id_first stays 0, which is read as none found.
                    var exist_id = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid NOT IN (" + text_in_request_ops + ") LIMIT 1)", args_in_request_ops);
                    if (exist_id == 1)
                        id_first = dbc.ExecuteScalar<long>("SELECT MIN(id) FROM MarkerLog WHERE guid NOT IN (" + text_in_request_ops + ")", args_in_request_ops);
                } else {
                    id_first = dbc.ExecuteScalar<long>("SELECT MIN(id) FROM MarkerLog");
                }
                if (id_first == 0) return ResultInfo.Ok;
                var def_buf = dbc.Find<dbMarkerLogBody>(id_first);
                operation = SMarkerOperation.Deserialize(def_buf.operation);
                // An operation counts as online when a MarkerLogOnline row shares its id.
                operation.isOnline = dbc.Find<dbMarkerLogOnline>(id_first) != null;
                operation.db_id = id_first;
                // Converts the input marker and comments from their stored form before the
                // operation is returned.
                operation.in_marker?.fromStorage();
                SMarker.fromStorage(operation.in_comments);
                return ResultInfo.Ok;
            });
            return operation;
        }

        public ResultInfo LogClear() {
            return try_transaction_commit((SQLiteConnection dbc) => {
                logClear(dbc);
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Empties the operation headers, bodies and online flags together so no table is left
        /// referring to another table's removed rows.
        /// </summary>
        private void logClear(SQLiteConnection dbc) {
            dbc.Execute("DELETE FROM MarkerLog");
            dbc.Execute("DELETE FROM MarkerLogBody");
            dbc.Execute("DELETE FROM MarkerLogOnline");
        }
        /// <summary>
        /// Deleting every online row makes each queued operation read as offline in getLogFirst
        /// while the queue itself is kept.
        /// </summary>
        public void setLogAllOffline() {
            try_transaction_commit((SQLiteConnection dbc) => {
                dbc.Execute("DELETE FROM MarkerLogOnline");
                return ResultInfo.Ok;
            });
        }
    }

}

}
