/*
 * Keeps the offline marker cache in step with its log of pending operations and with its file
 * storage. Read-only queries on MarkerLog run inside try_transaction_rollback and rebuild
 * per-marker state from the log: uploading fields, posted flags and unread comment counts. They
 * also answer whether log rows exist. The delete paths and the clearLog helpers remove log rows,
 * except rows whose ids belong to upload_ops, the operations being sent right now. Attachments,
 * snapshots and visual-operation files live in storage under paths that start with the marker
 * guid, and each can be read back either as a path on disk or as an extracted stream. Permission
 * checks combine projectReference, permissions and IsReadOnly, and setPermissions stores a changed
 * permission set in the database.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using ralveto;
using LitJson;
using amazon.lib;
using SQLite;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            /// <summary>
            /// For every Change row in the log, ORs that row's uploading_fields into the marker in
            /// map with the same guid. A marker with several pending Change rows ends up with the
            /// union of their fields, and rows whose guid is not in map are skipped. Flags already
            /// on a marker are only added to here, never cleared.
            /// </summary>
            public void uploadingFieldsReset(Dictionary<Guid, Marker> map)
            {
                try_transaction_rollback((dbc) =>
                {
                    foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.code == (int)SMarkerOperation.Code.Change))
                    {
                        // Guid.Parse throws FormatException when a stored guid string is
                        // malformed.
                        Guid guid = Guid.Parse(log.guid);
                        if (map.TryGetValue(guid, out Marker m))
                        {
                            m.UploadingFields |= (Marker.Field)log.uploading_fields;
                        }
                    }

                    // The callback returns only a status for the transaction wrapper; the real
                    // output is the flags written onto the markers in map.
                    return ResultInfo.Ok;
                }, false);
            }

            /// <summary>
            /// Single-marker form of the same union. It ORs uploading_fields from every Change row
            /// for GUID and returns Field.None when there are none. Example: two rows with fields A
            /// and A|B give A|B.
            /// </summary>
            public Marker.Field uploadingFieldsSearch(Guid GUID)
            {
                Marker.Field result = Marker.Field.None;

                // result is captured by the callback, so the value returned below is whatever the
                // callback built before it finished.
                try_transaction_rollback((dbc) =>
                {
                    // log.guid is a string column, so the Guid is turned into its default string
                    // form once and compared as text in the query.
                    String guid = GUID.ToString();
                    foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.guid == guid && row.code == (int)SMarkerOperation.Code.Change))
                    {
                        result |= (Marker.Field)log.uploading_fields;
                    }

                    return ResultInfo.Ok;
                }, false);

                return result;
            }

            // Metoda se zde pusti jen kdyz je vse OK - ale overeni zda je z DB cist vse v poradku (v PC verzi je to vzdy OK), 
            // takze je nutne ji brat s rezervou a podle toho to vyhodnocovat
            public void fixUnread(Marker m, SMarker s)
            {
                // Adjusts the incoming copy s so that local reads still waiting in the log are not
                // lost. If the cached marker m is already read but s says unread and a Readed row
                // exists, s.unread is cleared. After that, s.unread_comments is reduced by the
                // comment reads the log accounts for. Only s is changed; m is only read.
                try_transaction_rollback((dbc) =>
                {
                    //projz_online pri PC-cteni marker precte s unread = true, i kdyz ma existuji posledni log == 5 (precten), coz skutecne probehne az po pusteni PC-cteni
                    if (!m.Unread && s.unread)
                    {
                        // A Readed row means the local read has not reached the server yet, so the
                        // unread flag in s is out of date.
                        if (existLogReaded(dbc, s.guid))
                            s.unread = false;   
                    }
                    // Totals taken from this marker's AddComments and ReadedComments rows. They
                    // decide how many comments the server does not yet count as read.
                    int comments_count_in_log = 0, comments_readed_in_log = 0;

                    // ma komentare, ktere jeste nejsou ulozene v cache DB - tj. cache je novejsi nez predchozi V2 verze
                    foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.guid == s.guid && row.code == (int)SMarkerOperation.Code.AddComments))
                    {
                        // Sums comments_count over all pending AddComments rows of the marker.
                        comments_count_in_log += log.comments_count;
                    }

                    foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.guid == s.guid && row.code == (int)SMarkerOperation.Code.ReadedComments))
                    {
                        // Each ReadedComments row overwrites the value, so the last row the query
                        // returns decides comments_readed_in_log.
                        comments_readed_in_log = log.comments_readed;
                    }

                    int new_unread_comments = 0;
                    // Pending added comments take precedence. The number of cached comments minus
                    // the number still pending in the log gives new_unread_comments. The
                    // ReadedComments value is used only when no added comments are pending.
                    if (comments_count_in_log > 0)
                    {
                        // Counts this marker's rows in the MarkerComment table. Example: 12 cached
                        // comments with 2 still pending gives new_unread_comments = 10.
                        int comments_count_DB = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerComment WHERE marker_guid == ?", s.guid);
                        new_unread_comments = comments_count_DB - comments_count_in_log;

                    }
                    else if (comments_readed_in_log > 0)
                    {
                        new_unread_comments = comments_readed_in_log;
                    }

                    // used_unread_count is how many comments s already treats as read
                    // (last_order_comments minus unread_comments), and only the excess of
                    // new_unread_comments over it is subtracted. Example: last_order_comments 10,
                    // unread_comments 6, new 7 gives used 4, so 3 is subtracted and
                    // unread_comments becomes 3. If new is smaller than used, the difference is
                    // negative and unread_comments grows.
                    if (new_unread_comments > 0)
                    {
                        // stale je ve hre rozdil
                        int used_unread_count = s.last_order_comments - s.unread_comments;
                        int new_unread_comments_minus_used = new_unread_comments - used_unread_count;
                        s.unread_comments -= new_unread_comments_minus_used;
                    }
                    return ResultInfo.Ok;
                }, false);
            }


            //metoda se zde pusti jen kdyz je vse OK - overeni zda online komunikace probehla v poradku
            public void fixUnPosted(Dictionary<Guid, Marker> map, bool fixComments)
            {
                // Sets isPosted to false on every marker in map that has a pending Add or Change
                // row. When fixComments is true, it does the same for every comment listed in the
                // comment_guids blob of a pending AddComments row. Flags are only ever set to
                // false here, never back to true.
                try_transaction_rollback((dbc) =>
                {
                    // jednoduse modifikacni lze rozpoznat podle log <ADD_MARKER || MOD_MARKER>
                    foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.code == (int)SMarkerOperation.Code.Add || row.code == (int)SMarkerOperation.Code.Change))
                    {
                        // new Guid(string) throws when the stored guid text is malformed.
                        Guid m_guid = new Guid(log.guid);
                        if (map.TryGetValue(m_guid, out Marker m))
                        {
                            m.isPosted = false;
                        }
                    }

                    // Comments are found through a packed blob of guids on AddComments rows, not
                    // through their own log rows, so they need this separate pass.
                    if (fixComments)
                    {
                        // komentarovy model je jiny - extra pzde log ADD_COMMENT u tech se nastavuji komentarum dane pole
                        foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.code == (int)SMarkerOperation.Code.AddComments))
                        {
                            if (log.comment_guids != null)
                            {
                                Guid m_guid = new Guid(log.guid);
                                if (map.TryGetValue(m_guid, out Marker m))
                                {
                                    // jeden guid je zabiraji presne 16 byte
                                    int count = log.comment_guids.Length / 16;
                                    // Length / 16 drops trailing bytes that do not fill a whole
                                    // guid, so a 40-byte blob gives 2 guids. One buffer is reused
                                    // for every slice. new Guid(byte[]) reads the bytes in the
                                    // .NET layout, so they match only if they were written with
                                    // Guid.ToByteArray.
                                    byte[] one = new byte[16];
                                    // orderComments is read once per log row. Each decoded guid is
                                    // then found by a linear scan, so the cost grows with guids
                                    // times comments.
                                    List<Marker.Comment> ordComments = m.orderComments;
                                    for (int index = 0; index < count; index++)
                                    {
                                        Array.Copy(log.comment_guids, 16 * index, one, 0, 16);
                                        Guid c_guid = new Guid(one);
                                        foreach (Marker.Comment comment in ordComments)
                                        {
                                            // The scan stops at the first match, so if a GUID
                                            // appears twice in the list, later copies keep their
                                            // flag.
                                            if (c_guid == comment.GUID)
                                            {
                                                comment.isPosted = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return ResultInfo.Ok;
                }, false);

            }

            /// <summary>
            /// Single-marker form of the comment pass in fixUnPosted. It clears isPosted on each
            /// comment in ordComments whose GUID appears in any pending AddComments row of marker.
            /// The list comes from the caller, so any list can be checked against this marker's
            /// log.
            /// </summary>
            public void fixUnPostedComments(Marker marker, List<Marker.Comment> ordComments)
            {
                try_transaction_rollback((dbc) =>
                {
                    String m_guid = marker.GUID.ToString();
                    // komentarovy model je jiny - extra pzde log ADD_COMMENT jen z tech se nastavuji komentarm dane pole
                    foreach (dbMarkerLog log in dbc.Table<dbMarkerLog>().Where(row => row.code == (int)SMarkerOperation.Code.AddComments && row.guid == m_guid))
                    {
                        if (log.comment_guids != null)
                        {
                            // jeden guid je zabiraji presne 16 byte
                            int count = log.comment_guids.Length / 16;
                            // Same 16-byte slicing as in fixUnPosted; a partial trailing slice is
                            // ignored.
                            byte[] one = new byte[16];
                            for (int index = 0; index < count; index++)
                            {
                                Array.Copy(log.comment_guids, 16 * index, one, 0, 16);
                                Guid c_guid = new Guid(one);
                                foreach (Marker.Comment comment in ordComments)
                                {
                                    if (c_guid == comment.GUID)
                                    {
                                        comment.isPosted = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    return ResultInfo.Ok;
                }, false);
            }

            // zjisti aspon jeden zda existuje marker v log
            public bool existLogMarkers(List<Marker> markers)
            {
                // Builds a quoted, comma-separated list of guids and asks SQLite whether any
                // MarkerLog row, of any code, belongs to one of the markers. An empty list returns
                // false without a query, which also avoids an empty IN () clause.
                StringBuilder sb;
                bool exist = false;
                int count = markers.Count;
                if (count == 0)
                    return exist;

                sb = new StringBuilder();
                // Example: markers with guids g1 and g2 give 'g1', 'g2' as the IN list.
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append("'");
                    sb.Append(markers[i].GUID.ToString());
                    sb.Append("'");
                }

                try_transaction_rollback((dbc) =>
                {
                    // EXISTS yields 1 or 0. exist starts as false, so if the callback never
                    // reaches this line the method reports false.
                    long sql_exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid IN (" + sb.ToString() + ") LIMIT 1)");
                    exist = sql_exist == 1;
                    return ResultInfo.Ok;
                }, false);
                return exist;
            }

            /// <summary>
            /// Returns true when the marker has a pending row whose code is Add or Change. The code
            /// values are written into the SQL text from the enum.
            /// </summary>
            public bool existLogMarkerChange(Guid GUID)
            {
                bool exist = false;
                try_transaction_rollback((dbc) =>
                {
                    String guid = GUID.ToString();
                    long sql_exist = dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == '{guid}' AND " +
                        $"(code == {(int)SMarkerOperation.Code.Add} OR code == {(int)SMarkerOperation.Code.Change} OR code == {(int)SMarkerOperation.Code.Change}) LIMIT 1)");
                    exist = sql_exist == 1;
                    return ResultInfo.Ok;
                }, false);
                return exist;
            }

            /// <summary>
            /// Connection-level check for a pending Delete row, for callers that already hold an
            /// open transaction. The public overload below opens its own.
            /// </summary>
            bool existLogDeleteMarker(SQLiteConnection dbc, Guid GUID)
            {
                String guid = GUID.ToString();
                long sql_exist = dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == '{guid}' AND code == {(int)SMarkerOperation.Code.Delete} LIMIT 1)");
                return sql_exist == 1;
            }

            /// <summary>
            /// Wraps the connection-level check in its own rollback transaction; it returns false
            /// if the callback does not run.
            /// </summary>
            public bool existLogDeleteMarker(Guid GUID)
            {
                bool exist = false;
                try_transaction_rollback((dbc) =>
                {
                    exist = existLogDeleteMarker(dbc, GUID);
                    return ResultInfo.Ok;
                }, false);
                return exist;
            }

            /// <summary>
            /// smaze log operace add bez ID operace ktere nechceme - s vyjimkou ID operaci, ktere nechceme mazat (na ktere zrovna probiha online komunikace)
            /// </summary>
            /// <param name="dbc">DB</param>
            /// <param name="s">marker</param>
            /// <returns>existLogDeleteMarker může vrátit true pouze v případě kdy existuje log add s ID, která nechceme mazat - v takovém případě znamená že problém smazat marker je v tom že;
            ///  - buď se zrovna nahrává na server nebo
            ///  - je zde log add a marker je čeká v cache ještě na nahrání na server </returns>
            bool clearLogDeletedMarkerAndCheckAdded(SQLiteConnection dbc, SMarker s)
            {
                // This local flag shares its name with the method existLogDeleteMarker. It records
                // whether an Add row outside upload_ops was found.
                bool existLogDeleteMarker = false;

                // Collects the db_id of every operation in upload_ops, so rows being uploaded now
                // are neither counted nor deleted. Example: db_ids 4 and 7 give id NOT IN (4, 7).
                StringBuilder sb = new StringBuilder();
                int count = 0;
                foreach (var pair in upload_ops)
                {
                    if (count > 0)
                        sb.Append(", ");
                    sb.Append(pair.Value.db_id.ToString());
                    count++;
                }

                String guid = s.guid;
                // When nothing is being uploaded, every row for the guid is checked and removed,
                // which avoids an empty NOT IN () list.
                if (count > 0)
                {
                    // The Add check must run before the DELETE below, because afterwards the row
                    // would be gone.
                    existLogDeleteMarker = dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == ? AND code == {(int)SMarkerOperation.Code.Add} AND id NOT IN ({sb.ToString()}) LIMIT 1)", guid) == 1;
                    // The DELETE goes through ExecuteScalar and its return value is discarded.
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ? AND id NOT IN (" + sb.ToString() + ")", guid);
                }
                else
                {
                    existLogDeleteMarker = dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == ? AND code == {(int)SMarkerOperation.Code.Add} LIMIT 1)", guid) == 1;
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ?", guid);
                }

                return existLogDeleteMarker;
            }

            /// <summary>
            /// Deletes every log row of the marker, or every row except the ids in excludes.
            /// excludes is a ready-made comma-separated id list, as built in delete, and null means
            /// nothing is excluded.
            /// </summary>
            void clearLogDeletedMarker(SQLiteConnection dbc, string s_guid, string excludes)
            {
                if (excludes != null)
                {
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ? AND id NOT IN (" + excludes + ")", s_guid);
                }
                else
                {
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerLog WHERE guid == ?", s_guid);
                }
            }

            /// <summary>
            /// Checks for a Readed row on a connection the caller already holds; fixUnread uses it
            /// inside its own transaction.
            /// </summary>
            public bool existLogReaded(SQLiteConnection dbc, string guid)
            {
                long sql_exist = dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM MarkerLog WHERE guid == ? AND code == {(int)SMarkerOperation.Code.Readed} LIMIT 1)", guid);
                return sql_exist == 1;
            }


            /// <summary>
            /// smaze log operace readed_comments bez ID operace ktere nechceme - s vyjimkou ID operaci, ktere nechceme mazat (na ktere zrovna probiha online komunikace)
            /// </summary>
            /// <param name="s">marker</param>
            /// <latest>readed_comments mohu del libovole - zatim se del jen na serveru a neuploadoval se, kdybych se rozhodl, ze ukladat budu, je nutne lock v aplikaie MarkerLogos zrusit</latest>
            public void clearLogReadedComments(SMarker s)
            {
                // Removes this marker's pending ReadedComments rows, keeping rows whose ids are in
                // upload_ops. The id list is built before the transaction starts, in the same way
                // as in clearLogDeletedMarkerAndCheckAdded.
                StringBuilder sb = new StringBuilder();
                int count = 0;
                foreach (var pair in upload_ops)
                {
                    if (count > 0)
                        sb.Append(", ");
                    sb.Append(pair.Value.db_id.ToString());
                    count++;
                }

                this.try_transaction_commit((SQLiteConnection dbc) =>
                {
                    long rows_changed = 0;
                    String guid = s.guid;
                    // With no uploads in flight the NOT IN clause is left out entirely, so an
                    // empty list never reaches the SQL.
                    if (count > 0)
                    {
                        rows_changed = dbc.ExecuteScalar<long>($"DELETE FROM MarkerLog WHERE guid == ? AND code == {(int)SMarkerOperation.Code.ReadedComments} AND id NOT IN ({sb.ToString()})", guid);
                    }
                    else
                    {
                        rows_changed = dbc.ExecuteScalar<long>($"DELETE FROM MarkerLog WHERE guid == ? AND code == {(int)SMarkerOperation.Code.ReadedComments}", guid);
                    }
                    // The callback reports NoChanges when rows_changed is not positive and Ok
                    // otherwise.
                    return (rows_changed > 0) ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
                }, false, true);
            }


            /// <summary>
            /// Records a failed operation and writes diagnostic log lines. The operation is stored
            /// unless it has a marker and carries no uploading fields. For an AddComments failure,
            /// each comment whose differences include CustomType or CustomStatus also gets a
            /// separate Change operation built from those differences, and that operation is
            /// stored, so the field change can be retried on its own.
            /// </summary>
            public void ErrorsAdd(SMarkerOperation op)
            {
                // fallback na minimalni operaci - pokud neprojde change (vetsinou pokud se meni markersQL), tak fallback by mel projit 
                if (op.uploading_fields != (ulong)Marker.Field.None || op.in_marker == null)
                    StoreFailedOperation(op);

                // fallback starts as op and is replaced by each Change operation created below.
                // The final log line therefore shows the last one created, or op if none were.
                SMarkerOperation fallback = op;

                // extra logovani pri chybe
                if (op.in_marker != null)
                {
                    String ISSUE_title = op.in_marker.title;
                    int ISSUE_id = op.in_marker.id;
                    // Comments are paired with results by index, so this branch needs both lists
                    // non-null, non-empty and of equal length. Otherwise one summary line is
                    // logged.
                    if (op.code == SMarkerOperation.Code.AddComments && op.results != null && op.in_comments != null && op.results.Count == op.in_comments.Count && op.results.Count > 0)
                    {
                        for (int i = 0; i < op.results.Count; i++)
                        {
                            SMarkerOperation.Result r = op.results[i];
                            SMarker.Comment comment = op.in_comments[i];
                            // A null result or a null comment at one index skips only that pair.
                            if (r == null || comment == null)
                                continue;
                            // Comments with no CustomType or CustomStatus difference are only
                            // logged; nothing extra is stored for them.
                            if (!comment.differences.HasFlag(Marker.Field.CustomType) && !comment.differences.HasFlag(Marker.Field.CustomStatus))
                            {
                                fallback = op;
                                Log.Write($"MarkersAPI.ERROR:'{r.ResInfo}' OP:{fallback.code} ISSUE:{ISSUE_id}/{op.in_marker.GUID}/{ISSUE_title} COMMENT:{comment.type}");
                                continue;
                            }
                            else
                            {
                                // uploading_fields is set to that comment's differences, so the
                                // stored Change carries exactly the fields this comment changed.
                                // in_comments is passed on whole.
                                SMarkerOperation operation = new SMarkerOperation
                                {
                                    projectReference = op.projectReference,
                                    code = SMarkerOperation.Code.Change,
                                    in_marker = op.in_marker,
                                    in_comments = op.in_comments,
                                    src = op.src,
                                    import = op.import,
                                    uploading_fields = (ulong)comment.differences
                                };
                                StoreFailedOperation(operation);
                                fallback = operation;
                                Log.Write($"MarkersAPI.ERROR:'{r.ResInfo}' OP:{fallback.code} ISSUE:{ISSUE_id}/{op.in_marker.GUID}/{ISSUE_title} COMMENT:{comment.type}");
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Non-AddComments failures, or AddComments failures whose lists do not
                        // pair up, get one line built from the operation's own ResInfo.
                        Log.Write($"MarkersAPI.ERROR:'{op.ResInfo}' OP:{fallback.code} ISSUE:{ISSUE_id}/{op.in_marker.GUID}/{ISSUE_title}");
                    }
                }

                // extra logovani pri chybe
                Log.Write($"MarkersAPI.ERROR: fields: {(Marker.Field)fallback.uploading_fields} raw: {JsonMapper.ToJson(fallback)}");
            }

            /// <summary>
            /// ulozi oba attachmenty anebo jeden z nich anebo vubec - podle bool hodnot ve Stream
            /// </summary>
            /// <param name="s">OG SMarker</param>
            /// <param name="sc">comment co se bude storovat</param>
            /// <param name="disposeStream">pokud je True, tak je OK uzavrit Stream (resp. ridi se true, i pokud Strea neexistuje)</param>
            void addAttachment(SMarker s, SMarker.Comment sc, bool disposeStream = false)
            {
                // Writes the comment's original and small streams under "<marker guid>/<comment
                // guid>/", named by attachmentShortName(false) and attachmentShortName(true). Each
                // stream reference is set to null after it is passed to storage, so a second call
                // does not write it again. disposeStream is passed through to ReplaceEntry
                // unchanged.
                String local_file_path = s.guid + "/" + sc.guid + "/";
                // ulozime full attachmnet jako "<MarkerGUID>/<CommentGUID>/<POrjguid>.ext"
                if (sc.data_original != null)
                {
                    storage.ReplaceEntry(local_file_path + sc.attachmentShortName(false), sc.data_original, disposeStream);
                    // mazeme lokalni stream (istroze jej mame zpacovany v DB a ulozeny v ZIP). Pokud je disposeStream == false, je na zodpovednosti UI zmenit index a zkusit ziskat znova
                    sc.data_original = null;
                }
                // ulozime small
                if (sc.data_small != null)
                {
                    storage.ReplaceEntry(local_file_path + sc.attachmentShortName(true), sc.data_small, disposeStream);
                    // mazeme lokalni stream (istroze jej mame zpacovany v DB a ulozeny v ZIP). Pokud je disposeStream == false, je na zodpovednosti UI zmenit index a zkusit ziskat znova
                    sc.data_small = null;
                }
            }

            /// <summary>
            /// Builds the project-folder path of an attachment. A request for the small version
            /// falls back to the original name when exist_small is false, and an empty short name
            /// gives null. Example: small true and exist_small false give the path of the original
            /// file.
            /// </summary>
            String getAttachmentFullPathShort(String file_name, String s_guid, String sc_guid, bool small, bool exist_small)
            {
                if (small)
                    small = exist_small;

                String local_file_path = SMarker.Comment.attachmentShortName(file_name, small);
                if (String.IsNullOrEmpty(local_file_path))
                    return null;

                local_file_path = s_guid + "/" + sc_guid + "/" + local_file_path;
                // project_folder_path is joined by plain string concatenation; no separator is
                // added here.
                return storage.project_folder_path + local_file_path;
            }

            /// <summary>
            /// Unlike getAttachmentFullPathShort, a small request with no small version fails here
            /// instead of falling back. Returns true only when the file exists on disk. When the
            /// existence check fails, full_path still holds the path that was tried.
            /// </summary>
            bool getAttachmentFile(String file_name, String s_guid, String sc_guid, bool small, bool exist_small, out String full_path)
            {
                full_path = null;
                if (small && !exist_small)
                    return false;

                full_path = getAttachmentFullPathShort(file_name, s_guid, sc_guid, small, exist_small);

                try
                {
					// Path.GetFullPath throws on a null or invalid path. Any exception is logged
					// and reported as false.
					full_path = Path.GetFullPath(full_path);
                    if (File.Exists(full_path))
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
                return false;
            }

            /// <summary>
            /// Reads the attachment from storage as a stream instead of a path on disk. An empty
            /// file name or guid, or a small request with no small version, returns false with a
            /// null stream.
            /// </summary>
            bool extractAttachment(String file_name, String s_guid, String sc_guid, bool small, bool exist_small, out Stream stream)
            {
                if ((small && !exist_small) || String.IsNullOrEmpty(file_name) || String.IsNullOrEmpty(s_guid) || String.IsNullOrEmpty(sc_guid))
                {
                    stream = null;
                    return false;
                }

                // Uses the same "<marker guid>/<comment guid>/short name" key layout as
                // addAttachment, so an entry stored there can be found here.
                stream = storage.ExtractEntry(s_guid + "/" + sc_guid + "/" + SMarker.Comment.attachmentShortName(file_name, small));
                return stream != null;
            }

            public bool GetAttachmentFile(SMarker s, SMarker.Comment sc, bool small, out String full_path)
            {
                return getAttachmentFile(sc.filename, s.guid, sc.guid, small, sc.ExistSmall(), out full_path);
            }

            public bool GetAttachmentFile(Marker s, Marker.BaseAttachmentComment sc, bool small, out String full_path)
            {
                // Overload for the Marker model. It converts both GUIDs to strings so they match
                // the storage layout used for SMarker.
                return getAttachmentFile(sc.Filename, s.GUID.ToString(), sc.GUID.ToString(), small, sc.ExistSmall(), out full_path);
            }

            public bool ExtractAttachment(SMarker s, SMarker.Comment sc, bool small, out Stream stream)
            {
                // The null-conditional accesses let a null s or sc reach extractAttachment, which
                // rejects the resulting empty values.
                return extractAttachment(sc?.filename, s?.guid, sc?.guid, small, sc?.ExistSmall() ?? false, out stream);
            }


            void addSnapshot(SMarker s, bool disposeStream = false)
            {
                // Stores the marker's own current snapshot.
                addSnapshot(s, s.snapshot, disposeStream);
            }

            /// <summary>
            /// Snapshots sit directly under "&lt;marker guid&gt;/", and the small copy is prefixed
            /// "small_". A null snapshot is ignored, and each stream is set to null once it has
            /// been stored.
            /// </summary>
            protected internal void addSnapshot(SMarker s, SMarker.Snapshot snapshot, bool disposeStream = false)
            {
                if (snapshot == null)
                    return;

                String local_file_path = s.guid + "/";
                // ulozime full attachmnet jako "<MarkerGUID>/<CommentGUID>/<POrjguid>.ext"
                if (snapshot.data_original != null)
                {
                    storage.ReplaceEntry(local_file_path + snapshot.filename, snapshot.data_original, disposeStream);
                    // mazeme lokalni stream (istroze jej mame zpacovany v DB a ulozeny v ZIP). Pokud je disposeStream == false, je na zodpovednosti UI zmenit index a zkusit ziskat znova
                    snapshot.data_original = null;
                }
                // ulozime small
                if (snapshot.data_small != null)
                {
                    storage.ReplaceEntry(local_file_path + "small_" + snapshot.filename, snapshot.data_small, disposeStream);
                    // mazeme lokalni stream (istroze jej mame zpacovany v DB a ulozeny v ZIP). Pokud je disposeStream == false, je na zodpovednosti UI zmenit index a zkusit ziskat znova
                    snapshot.data_small = null;
                }
            }

            /// <summary>
            /// Builds the path in the same layout addSnapshot writes to. A null file name gives
            /// null.
            /// </summary>
            String getSnapshotFullPath(String s_guid, String file_name, bool small)
            {
                if (file_name == null)
                    return null;

                String local_file_path = s_guid + "/" + (small ? "small_" : "") + file_name;
                return storage.project_folder_path + local_file_path;
            }

            /// <summary>
            /// Same existence check as getAttachmentFile, applied to snapshot paths. A null path
            /// returns false before GetFullPath is reached.
            /// </summary>
            bool getSnapshotFile(String s_guid, String file_name, bool small, out String full_path)
            {
                full_path = getSnapshotFullPath(s_guid, file_name, small);
                if (full_path == null)
                {
                    return false;
                }

                try
                {
					full_path = Path.GetFullPath(full_path);
                    if (File.Exists(full_path))
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
                return false;
            }

            /// <summary>
            /// Stream counterpart of getSnapshotFile, using the same storage key. Empty guid or
            /// file name returns false with a null stream.
            /// </summary>
            bool extractSnapshot(String s_guid, String file_name, bool small, out Stream stream)
            {
                stream = null;
                if (String.IsNullOrEmpty(s_guid) || String.IsNullOrEmpty(file_name))
                    return false;

                stream = storage.ExtractEntry(s_guid + "/" + (small ? "small_" : "") + file_name);
                return stream != null;
            }

            public bool GetSnapshotFile(SMarker s, bool small, out String full_path)
            {
                return GetSnapshotFile(s, s.snapshot, small, out full_path);
            }

            /// <summary>
            /// The snapshot passed in may differ from s.snapshot. A null snapshot gives a null file
            /// name and therefore false.
            /// </summary>
            public bool GetSnapshotFile(SMarker s, SMarker.Snapshot snapshot, bool small, out String full_path) 
            {
                return getSnapshotFile(s.guid, snapshot?.filename, small, out full_path);
            }

            public bool GetSnapshotFile(Marker s, bool small, out String full_path)
            {
                return GetSnapshotFile(s, s.snapshot, small, out full_path);
            }

            public bool GetSnapshotFile(Marker s, Marker.Snapshot snapshot, bool small, out String full_path)
            {
                return getSnapshotFile(s.GUID.ToString(), snapshot?.Filename, small, out full_path);
            }

            public bool ExtractSnapshot(SMarker s, bool small, out Stream stream)
            {
                return ExtractSnapshot(s, s?.snapshot, small, out stream);
            }

            public bool ExtractSnapshot(SMarker s, SMarker.Snapshot snapshot, bool small, out Stream stream)
            {
                return extractSnapshot(s?.guid, snapshot?.filename, small, out stream);
            }


            /// <summary>
            /// Stores any stream at "&lt;marker guid&gt;/&lt;local_file_name&gt;". Nothing is
            /// written when the name is empty or the stream is null.
            /// </summary>
            void addFile(SMarker s, String local_file_name, Stream stream, bool disposeStream = false)
            {
                if (String.IsNullOrEmpty(local_file_name) || stream == null)
                    return;

                String local_file_path = s.guid + "/" + local_file_name;
                // ulozime full attachmnet jako "<MarkerGUID>/<CommentGUID>/<POrjguid>.ext"
                storage.ReplaceEntry(local_file_path, stream, disposeStream);
            }

            /// <summary>
            /// Path builder shared by the generic file and visual-operations lookups. An empty
            /// relative path gives null.
            /// </summary>
            String getFullPath(String s_guid, String local_file_path)
            {
                if (String.IsNullOrEmpty(local_file_path))
                    return null;

                local_file_path = s_guid + "/" + local_file_path;
                return storage.project_folder_path + local_file_path;
            }

            /// <summary>
            /// Returns true only when the built path exists on disk. Errors from GetFullPath are
            /// logged and give false.
            /// </summary>
            public bool getFile(String s_guid, String local_file_path, out String full_path)
            {
                full_path = getFullPath(s_guid, local_file_path);
                if (full_path == null)
                {
                    return false;
                }

                try
                {
					full_path = Path.GetFullPath(full_path);
                    if (File.Exists(full_path))
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
                return false;
            }

            /// <summary>
            /// Stream counterpart of getFile, using the same key layout as addFile.
            /// </summary>
            bool extractFile(String s_guid, String local_file_path, out Stream stream)
            {
                stream = null;
                if (String.IsNullOrEmpty(s_guid) || String.IsNullOrEmpty(local_file_path))
                    return false;

                stream = storage.ExtractEntry(s_guid + "/" + local_file_path);
                return stream != null;
            }

            public bool GetFile(SMarker s, String local_file_path, out String full_path)
            {
                return getFile(s.guid, local_file_path, out full_path);
            }

            public bool GetFile(Marker s, String local_file_path, out String full_path)
            {
                return getFile(s.GUID.ToString(), local_file_path, out full_path);
            }

            /// <summary>
            /// Stores a visual-operations stream under the file name recorded in vo. A null vo, or
            /// an empty name in addFile, writes nothing.
            /// </summary>
            protected internal void addVOFile(SMarker s, SMarker.VisualOperations vo, Stream stream, bool disposeStream = false)
            {
                if (vo == null)
                    return;

                addFile(s, vo.file_name, stream, disposeStream);
            }

            /// <summary>
            /// Returns the expected path without checking that the file exists. Null when vo or its
            /// file name is missing.
            /// </summary>
            public String GetVOPath(SMarker s, SMarker.VisualOperations vo)
            {
                if (vo == null)
                    return null;

                return getFullPath(s.guid, vo.file_name);
            }

            public String GetVOPath(Marker s, SMarker.VisualOperations vo)
            {
                if (vo == null)
                    return null;

                return getFullPath(s.GUID.ToString(), vo.file_name);
            }

            /// <summary>
            /// Checks that the visual-operations file actually exists on disk. A null vo returns
            /// false with a null path.
            /// </summary>
            public bool GetVOFile(SMarker s, SMarker.VisualOperations vo, out String full_path)
            {
                if (vo == null)
                {
                    full_path = null;
                    return false;
                }
                return GetFile(s, vo.file_name, out full_path);
            }

            public bool GetVOFile(Marker s, SMarker.VisualOperations vo, out String full_path)
            {
                if (vo == null)
                {
                    full_path = null;
                    return false;
                }
                return GetFile(s, vo.file_name, out full_path);
            }

            /// <summary>
            /// Null s or vo reaches extractFile as a null value and is rejected there.
            /// </summary>
            public bool ExtractVO(SMarker s, SMarker.VisualOperations vo, out Stream stream)
            {
                return extractFile(s?.guid, vo?.file_name, out stream);
            }

            /// <summary>
            /// ulozi VO jako vlastni soubor do project foldru - podminky:
            ///     SMarkerOperation.Src.Regualar nebo SMarkerOperation.Src.RClashImport
            ///     existuji data
            ///     los nebo jeste neexistuje soubor (ukladani zavisi na data_hash)
            ///     a je dostatecne velky na ulozeni do souboru (aktualne je podminka vetsi nez 10 KB bytu)
            /// </summary>
            /// <param name="marker_guid">guid markeru</param>
            /// <param name="vo">objekt VisualOperation</param>
            /// <param name="src">typ uploadu</param>
            protected internal void trySaveToFile(String marker_guid, SMarker.VisualOperations vo, SMarkerOperation.Src src)
            {
                // Moves a visual-operations blob out of vo.storage into its own file. This happens
                // only when the source is Regular or RClashImport, a project exists, the blob has
                // a non-zero hash, no file name is set yet, and the blob is at least 10 KB.
                // Projects with local storage are skipped unless HostApp.IsRuntimePcOrUnity is
                // true.
                if ((src != SMarkerOperation.Src.Regular && src != SMarkerOperation.Src.RClashImport) || project == null)
                    return;
                if (vo == null || vo.storage_hash == 0 || vo.storage == null || !String.IsNullOrEmpty(vo.file_name))
                    return;
                if (!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage) {
                    //lokalni storage se cloudem ukaldat nebudem
                    return;
                }
                // Example: a 9000-byte blob stays inline, while a 10240-byte blob is written to a
                // file.
                if (vo.storage.Length < 10 * 1024)
                    //mensi files nemusime ani ukladat
                    return;
                try
                {
                    // A fresh guid names the file, so each save creates a new file and never
                    // overwrites an existing one.
                    String file_name = Guid.NewGuid().ToString() + ".vo";
                    String local_path = marker_guid + "/" + file_name;
                    using (var stream = new MemoryStream(vo.storage))
                    {
                        // If DoReplaceEntry reports failure, vo is left unchanged and the data
                        // stays in vo.storage.
                        if (!FolderStorage.DoReplaceEntry(storage.project_folder_path + local_path, stream))
                            return;
                    }

                    // The inline data is dropped and file_name is set only after a successful
                    // write, so vo points either at its bytes or at the file.
                    vo.storage = null;
                    vo.file_name = file_name;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }

            /// <summary>
            /// Lists the operations that IsEnable and IsEnableMarker check against the project-wide
            /// User role instead of a marker's role. Every other operation is treated as tied to a
            /// marker.
            /// </summary>
            bool notMarkerOp(Marker.OP op)
            {
                switch (op)
                {
                    case Marker.OP.CreateMarker:
                    case Marker.OP.CreateTag:
                    case Marker.OP.Edit3d:
                    case Marker.OP.ViewPublicIssue:
                    case Marker.OP.ManageProjectRights:
                    case Marker.OP.ChangeProjectOwner:
                    case Marker.OP.ManageIssueTagsAcrossProject:
                    case Marker.OP.ManageIssueFilterSet:
                    case Marker.OP.ExportSheetsToPdf:
                    case Marker.OP.ExportProjectToExe:
                    case Marker.OP.ManageIssuePreset:
                    case Marker.OP.AttachProjectToProcore:
                    case Marker.OP.AttachIssueToProcore:
                    case Marker.OP.DetachIssueFromProcore:
                    case Marker.OP.DetachProjectFromProcore:
                    case Marker.OP.ChangeProjectConnectionToProcore:
                    case Marker.OP.AttachProjectToBox:
                    case Marker.OP.DetachProjectFromBox:
                    case Marker.OP.ChangeConnectedShortcutsToExternalService:
                    case Marker.OP.ManageSearchSets:
                    case Marker.OP.ManageFavoriteAttribs:
                    case Marker.OP.ManageObjectProperties:
                    case Marker.OP.AssignObjectProperties:
                    case Marker.OP.ManageAppearanceTemplates:
                        return true;
                }
                return false;
            }

            /// <summary>
            /// When isClashSync is true, maps the listed editing operations to AllowClashSync, so a
            /// clash-sync change is allowed by that one permission. In every other case the op is
            /// returned unchanged. isRClashSync is not read here.
            /// </summary>
            Marker.OP clashSyncOpTranslate(Marker.OP op, Boolean isClashSync, Boolean isRClashSync)
            {
                if (!isClashSync)
                    return op;

                switch (op)
                {
                    case Marker.OP.CreateComment:
                    case Marker.OP.EditTitle:
                    case Marker.OP.EditStatus:
                    case Marker.OP.EditIAmWathcher:
                    case Marker.OP.EditMarkup:
                    case Marker.OP.CloseIssue:
                    case Marker.OP.ChangeCamera:
                    case Marker.OP.ChangeSelection:
                    case Marker.OP.ChangeSectioncuts:
                    case Marker.OP.ChangeClash:
                        return Marker.OP.AllowClashSync;
                }
                return op;
            }

            //jestli muzu dat operaci v dane marker
            public bool IsEnable(SMarker sm, Marker.OP op, Boolean isClashSync = false, Boolean isRClashSync = false)
            {
                // Checks run in this order. A missing project reference denies. A project that is
                // not a cloud project allows everything. Missing permissions or a read-only cache
                // deny everything. Project-level ops use the User role. Marker ops need a marker,
                // are always allowed for RClash sync, and otherwise use the marker's role after
                // clash-sync translation. Example: EditTitle with isClashSync true is checked as
                // AllowClashSync.
                if (projectReference == null)
                {
                    return false;
                }
                
                if (!projectReference.IsCloudProject())
                    return true;
                if (permissions == null || IsReadOnly)
                    return false;

                if (notMarkerOp(op))
                {
                    return permissions.IsEnable(Marker.PermissionRole.User, op);
                }
                else
                {
                    //pokud neexistuje marker - tato metoda se nema pouzivat - jen hotify call
                    if (sm == null)
                        return false;
                    else if (isRClashSync)
                        return true;
                    else
                    {
                        op = this.clashSyncOpTranslate(op, isClashSync, isRClashSync);

                        return permissions.IsEnable(permissions.Role(sm), op);
                    }
                }
            }

            //protoze metoda IsEnable pouziva Marker a v PC-cteni plne markers se vsechny marker prvni preivedou na SMarker (coz je casto zbytrecne a uroven komplexity je O(n))
            //vracim tuto neceste metodu
            public bool IsEnableMarker(Marker m, Marker.OP op, bool isClashSync = false, bool isRClashSync = false)
            {
                // Mirrors IsEnable step by step, so a change to either method should be made in
                // both.
                if (projectReference == null)
                {
                    return false;
                }

                if (!projectReference.IsCloudProject())
                    return true;
                if (permissions == null || IsReadOnly)
                    return false;

                if (notMarkerOp(op))
                {
                    return permissions.IsEnable(Marker.PermissionRole.User, op);
                }
                else
                {
                    //pokud neexistuje marker - tato metoda se nema pouzivat - jen hotify call
                    if (m == null)
                        return false;
                    else if (isRClashSync)
                        return true;
                    else
                    {
                        op = this.clashSyncOpTranslate(op, isClashSync, isRClashSync);

                        return permissions.IsEnable(permissions.Role(m), op);
                    }
                }
            }


            /// <summary>
            /// Replaces the cached permissions with p and persists them. isViewPublicChanged is
            /// true when exactly one of the two sets is null, or when the ViewPublicIssue entry
            /// differs. When both sets exist and none of the compared entries differ, the method
            /// returns false without storing anything. If both are null it returns false at once.
            /// </summary>
            protected internal bool setPermissions(SPermissions p, out bool isViewPublicChanged)
            {
                isViewPublicChanged = false;
                if (permissions == null && p == null)
                {
                    return false;
                }

                if (permissions == null || p == null) 
                {  
                    isViewPublicChanged = true;
                } 
                else
                {
                    //jestli se nezmenila prava - neuklada se to a nevraci se to
                    bool changed = false;
                    // Indexing assumes both ops arrays hold at least 91 entries. Entries are
                    // compared by their author, assigned and user flags.
                    for (int index = 0; index < 91; index++)
                    {
                        SPermission permissionF = permissions.ops[index], permissionS = p.ops[index];
                        if (permissionF.author != permissionS.author || permissionF.assigned != permissionS.assigned || permissionF.user != permissionS.user)
                        {
                            changed = true;
                            break;
                        }
                    }

                    if (!changed)
                        return false;

                    SPermission publicF = permissions.ops[(int)Marker.OP.ViewPublicIssue], publicS = p.ops[(int)Marker.OP.ViewPublicIssue];
                    isViewPublicChanged = publicF.author != publicS.author || publicF.assigned != publicS.assigned || publicF.user != publicS.user;
                }

                // The in-memory set is replaced before the read-only check. A read-only cache
                // therefore uses the new permissions but returns true without writing them.
                permissions = p;
                if (IsReadOnly)
                    return true;

                return this.try_transaction_commit((dbc) => {
                    // The set is serialized to bytes and updated into the ParamAsBlob row with id
                    // 9. The method returns whether that transaction succeeded.
                    dbc.Update(new ParamAsBlob { id = 9, value = SPermissions.SerializeToBytes(permissions) });
                    return ResultInfo.Ok;
                }, false, true).IsOk;
            }



            /// <summary>
            /// smaze marker v jedne itinraci
            /// </summary>
            /// <param name="deleteList"></param>
            internal void delete(List<Guid> deleteList)
            {
                // Removes markers from markersMap and markersList only in memory-only mode;
                // otherwise the call does nothing. GUIDs that are not in the map are skipped.
                if (OnlyMem)
                {
                    foreach (Guid g in deleteList)
                    {
                        if (markersMap.TryGetValue(g, out var s))
                        {
                            // Removal uses the instance found in the map, so the list entry
                            // removed is the same object.
                            markersMap.Remove(s.GUID);
                            markersList.Remove(s);
                        }
                    }
                }
            }

            /// <summary>
            /// smaze marker v jedne itinraci
            /// </summary>
            /// <param name="deleteList"></param>
            internal void delete(List<String> deleteList)
            {
                // Database path. It does nothing in memory-only mode, and otherwise runs every
                // deletion in one committed transaction.
                if (OnlyMem)
                    return;

                this.try_transaction_commit((dbc) =>
                {
                    delete(dbc, deleteList);
                    return ResultInfo.Ok;
                }, false, true);
            }

            /// <summary>
            /// For each guid this removes the marker row, its comments, its log rows except those
            /// in upload_ops, and its storage directory. postLogChanged is called once, after the
            /// loop.
            /// </summary>
            void delete(SQLiteConnection dbc, List<String> deleteList)
            {
                //vytvorim _log_mem_string
                StringBuilder sb = new StringBuilder();
                int count = 0;
                foreach(var pair in upload_ops)
                {
                    if (count > 0)
                        sb.Append(", ");
                    sb.Append(pair.Value.db_id.ToString());
                    count++;
                }
                // A null excludes tells clearLogDeletedMarker to delete every log row, which
                // avoids an empty NOT IN list.
                string excludes = count > 0 ? sb.ToString(): null;

                //delete from db
                foreach (string guid in deleteList)
                {
                    //smaz markeru a takze i jeho komentaru
                    dbc.ExecuteScalar<long>("DELETE FROM Marker WHERE guid == ?", guid);
                    dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ?", guid);
                    clearLogDeletedMarker(dbc, guid, excludes);
                    this.storage.DeleteDir(guid);
                }

                postLogChanged();
            }

            /// <summary>
            /// Dispatches by mode. Memory-only mode collects GUIDs and does not use dbc; otherwise
            /// the string guids go through the database path on the given connection.
            /// </summary>
            void delete(SQLiteConnection dbc, List<SMarker> deleteList)
            {
                if (OnlyMem)
                {
                    List<Guid> remove = new List<Guid>(deleteList.Count);
                    foreach (SMarker s in deleteList)
                    {
                        remove.Add(s.GUID);
                    }
                    delete(remove);
                }
                else
                {
                    List<String> remove = new List<String>(deleteList.Count);
                    foreach (SMarker s in deleteList)
                    {
                        remove.Add(s.guid);
                    }
                    delete(dbc, remove);
                }
            }
            
            /// <summary>
            /// In memory-only mode, appends op to the end of log_mem and returns true. Otherwise it
            /// returns false, so the caller can tell that nothing was recorded here.
            /// </summary>
            bool logMemAdd(SMarkerOperation op)
            {
                if (OnlyMem)
                {
                    log_mem.AddLast(op);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
