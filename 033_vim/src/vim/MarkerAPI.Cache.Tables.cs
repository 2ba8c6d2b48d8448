/*
 * Keeps a per-project SQLite cache of markers and filter presets, plus a small file store for
 * marker entries. OpenDB opens the project database file, checks it with validateDB, and if the
 * file is missing or fails the check it deletes it, creates a fresh one and runs initDB in a
 * committed transaction. The nested FilterPresets class reaches the database only through its
 * owning Cache (THIS): reads run inside try_transaction_rollback so nothing is written, and writes
 * run inside try_transaction_commit. Pending preset operations live in FilterPresetLog as rows
 * grouped by request_id. The request being executed is held in execute_request_id, and the log
 * queries skip it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SQLite;

using MindTouch.IO;
using ralveto;
using amazon.lib;

namespace vim {

    public partial class MarkerAPI
    {
        public partial class Cache
        {
            /// <summary>
            /// Opens an existing project database without validating or initializing it. It returns
            /// false with sqlc null when the file is absent or the connection cannot be built, and
            /// true with a connection whose busy timeout is set otherwise.
            /// </summary>
            static bool OpenDB_RO(ProjectReference projectReference, out SQLiteConnection sqlc)
            {
                sqlc = null;
                try
                {
                    string project_dir = ProjectReference.MakeProjectDir(projectReference.FolderName);
                    string db_path = Path.Combine(project_dir, DB_NAME);
                    if (File.Exists(db_path))
                    {
                        try
                        {
                            // The File.Exists check above means Create never makes a new file
                            // here. FullMutex puts SQLite in serialized mode for this connection.
                            // The positional true stores DateTime values as ticks.
                            sqlc = new SQLiteConnection(new SQLiteConnectionString( db_path, SQLiteOpenFlags.ReadWrite
                                                                 | SQLiteOpenFlags.Create // if database file is missing, it will be created later
                                                                 | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                    // A constructor failure has already been logged in the inner catch, so here it
                    // only becomes a false result.
                    if (sqlc == null) // database is missing or broke
                        return false;

                    // A statement that meets a lock held by another connection retries for up to
                    // 10 seconds before failing as busy, instead of failing at once.
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
                    return true;
                }
                catch (Exception ex)
                {
                    // Reached only if something after the connection was built throws. Disposing
                    // here keeps the caller from receiving a half-set-up connection.
                    if (sqlc != null)
                    {
                        try
                        {
                            sqlc.Dispose();
                        }
                        catch (Exception p)
                        {
                            Log.Write(p.ToString());
                        }
                        sqlc = null;
                    }
                    Log.Write(ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Unlike OpenDB_RO, this never leaves the caller without a database when the folder is
            /// writable. An unreadable or invalid file is dropped and a new one is built, so the
            /// old cached data is lost in that case. Failures are logged and turned into a
            /// ResultInfo built from the exception, with sqlc null.
            /// </summary>
            ResultInfo OpenDB(ProjectReference projectReference, out SQLiteConnection sqlc)
            {
                sqlc = null;
                try
                {
                    string project_dir = ProjectReference.MakeProjectDir(projectReference.FolderName);
                    string db_path = Path.Combine(project_dir, DB_NAME);
                    bool just_created = false;
                    if (File.Exists(db_path))
                    {
                        try
                        {
                            sqlc = new SQLiteConnection(new SQLiteConnectionString(db_path, SQLiteOpenFlags.ReadWrite
                                                                 | SQLiteOpenFlags.Create // if database file is missing, it will be created later
                                                                 | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
                            // database file can exis't but can be not a database, so need to check versions
                            if (!validateDB(sqlc))
                            {
                                try
                                {
                                    sqlc.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Log.Write(ex.ToString());
                                }
                                sqlc = null;
                                // The connection is disposed before the delete so its file handle
                                // is released and the delete can succeed.
                                File.Delete(db_path);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (sqlc != null)
                            {
                                try
                                {
                                    sqlc.Dispose();
                                }
                                catch (Exception p)
                                {
                                    Log.Write(p.ToString());
                                }
                                sqlc = null;
                            }
                            Log.Write(ex.ToString());
                            // If this delete throws, control goes to the outer catch and the
                            // method returns the exception as its result.
                            File.Delete(db_path);
                        }
                    }
                    // For example, a file holding random bytes fails validateDB, gets deleted
                    // above, and is recreated empty here with just_created set so its tables get
                    // built below.
                    if (sqlc == null) // database is missing or broke
                    {
                        just_created = true;
                        sqlc = new SQLiteConnection(new SQLiteConnectionString(db_path, SQLiteOpenFlags.ReadWrite
                                                    | SQLiteOpenFlags.Create // if database file is missing, it will be created later
                                                    | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
                    }
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
                    // The journal mode is set only when HostApp reports that runtime. It is set on
                    // every open, because SQLite does not keep every journal mode across
                    // connections.
                    if(HostApp.IsRuntimePcOrUnity)
                        Utils.GlobalConfig.SQLite3SetJournalMode(sqlc);
                    // initDB runs only for a newly created file. An existing file that passed
                    // validateDB keeps its tables and rows as they are.
                    if (just_created)
                        try_transaction_commit((dbc) => { initDB(dbc); return ResultInfo.Ok; }, true);
                    return ResultInfo.Ok;
                }
                catch (Exception ex)
                {
                    if (sqlc != null)
                    {
                        try
                        {
                            sqlc.Dispose();
                        }
                        catch (Exception p)
                        {
                            Log.Write(p.ToString());
                        }
                        sqlc = null;
                    }
                    Log.Write(ex.ToString());
                    return ResultInfo.FromException(ex);
                }
            }
            /// <summary>
            /// Disposes the cache's own sqlc field and clears it. A second call finds the field
            /// null and does nothing. A dispose error is logged and the field is still cleared.
            /// </summary>
            void CloseDB()
            {
                if (sqlc != null)
                {
                    try
                    {
                        sqlc.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                    sqlc = null;
                }
            }

            /// <summary>
            /// Records a failed marker operation as a MarkerError notification on the project, with
            /// the operation serialized into it. With no project, or a disposed one, the operation
            /// is dropped. The notification is stored even when events are off; the error event is
            /// posted only when they are on.
            /// </summary>
            private void StoreFailedOperation(SMarkerOperation op)
            {
                if (project == null || project.IsDisposed)
                    return;
                var rec = project.NotificationAdd(ralveto.db.Notification.TypeEnum.MarkerError, SMarkerOperation.SerializeToBytes(op));
                if (Marker.api.IsEnableEvents)
                {
                    var err = new MarkerError(project, rec, op);
                    Marker.api.postOnMarkersAddedError(err);
                }
            }

            /// <summary>
            /// File store for marker entries under "&lt;working
            /// folder&gt;/&lt;bucket&gt;/.markers/". Entry paths are appended to
            /// project_folder_path by plain string concatenation, and that root already ends in
            /// "/". So bucket "b" with entry "x/y.bin" maps to
            /// "&lt;working&gt;/b/.markers/x/y.bin".
            /// </summary>
            public class FolderStorage
            {
                public const string sub_folder = ".markers";

                /// <summary>
                /// Static, so it is shared by every FolderStorage. The instance entry methods use
                /// project_folder_path, not this value.
                /// </summary>
                public static string folder_path { get; set; }
                public string project_folder_path;

                public static void SetWorkingFolder(string projectsWorkingFolder)
                {
                    // The result depends only on the global working folder, with ".markers_cache"
                    // appended.
                    folder_path = Path.Combine(Utils.GlobalConfig.GetWorkingFolder(), ".markers_cache");
                }

                /// <summary>
                /// Returns a read-only FileStream that the caller must dispose, or null when the
                /// file is missing or cannot be opened (open errors are logged).
                /// </summary>
                public System.IO.Stream OpenEntry(string path)
                {
                    System.IO.Stream stream = null;
                    try
                    {
                        string full_path = project_folder_path + path;
                        if (File.Exists(full_path))
                            stream = new FileStream(full_path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                    return stream;
                }

                /// <summary>
                /// Copies the whole entry into memory and closes the file before returning. The
                /// caller gets a stream rewound to position 0 that holds no file handle, or null
                /// when the entry cannot be opened.
                /// </summary>
                public System.IO.Stream ExtractEntry(string path)
                {
                    var entry_stream = OpenEntry(path);
                    if (entry_stream == null)
                        return null;
                    var stream = new ChunkedMemoryStream();
                    using (entry_stream) {
                        entry_stream.CopyTo(stream);
                    }
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    return stream;
                }

                /// <summary>
                /// Writes a file in full and reports success as a bool. Existing content is
                /// truncated by FileMode.Create, and the parent directory is created when needed.
                /// Any exception is logged and gives false.
                /// </summary>
                public static bool DoReplaceEntry(string full_path, Stream stream, bool disposeStream = false, Action<System.IO.Stream> writeFunc = null)
                {
                    try
                    {
                        // The split uses '/' only. For "/w/b/.markers/a/c.bin" the directory is
                        // "/w/b/.markers/a". A path with no '/' gives -1, Substring throws, and
                        // the catch returns false.
                        int split_ind = full_path.LastIndexOf('/');
                        string dir_path = full_path.Substring(0, split_ind);
                        if (!Directory.Exists(dir_path))
                            Directory.CreateDirectory(dir_path);

                        using (FileStream entry_stream = new FileStream(full_path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            if (stream != null)
                            {
                                // A seekable source is rewound so its whole content is copied even
                                // if it was read earlier. A non-seekable one is copied from its
                                // current position.
                                if (stream.CanSeek)
                                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                                stream.CopyTo(entry_stream);
                                if (disposeStream)
                                    stream.Dispose();
                            }
                            // writeFunc runs on the same open file after the copy, so whatever it
                            // writes follows the copied bytes.
                            writeFunc?.Invoke(entry_stream);
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return false;
                    }
                }

                /// <summary>
                /// The bool from DoReplaceEntry is dropped, so callers cannot see a failed write
                /// except in the log.
                /// </summary>
                public void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<System.IO.Stream> writeFunc = null)
                {
                    DoReplaceEntry(project_folder_path + path, stream, disposeStream, writeFunc);
                }
                /// <summary>
                /// Recursively deletes a subdirectory of the project store. A missing directory is
                /// a no-op, and errors are logged rather than thrown.
                /// </summary>
                public void DeleteDir(string path)
                {
                    try
                    {
                        string full_path = project_folder_path + path;
                        if (Directory.Exists(full_path))
                            Directory.Delete(full_path, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                }

                public FolderStorage(string bucketName)
                {
                    project_folder_path = Utils.GlobalConfig.GetWorkingFolder() + "/" + bucketName + "/" + sub_folder + "/";
                }
            }

            #region MarkerDB
            /// <summary>
            /// ParamAsInt, ParamAsBlob and ParamAsString all map to the same Param table keyed by
            /// id. SQLite's dynamic typing lets one value column be read as an int, a blob or a
            /// string, depending on which class a caller uses for a given id.
            /// </summary>
            [Table("Param")]
            public class ParamAsInt
            {
                [PrimaryKey]
                public int id { get; set; }
                public int value { get; set; }
                // Ids of the schema flags validateDB/initDB keep at 1; above the ParamType ids (1-15), below SIZE.
                public static class Id { public const int INT_VERSION = 16, LOG_LAST_BYTES = 17, MARKER_HIDED = 18, MARKER_LOG = 19, ATTACHMENT_BODY = 20, SNAPSHOT_BODY = 21, MARKER_BODY = 22; }
            }
            [Table("Param")]
            public class ParamAsBlob
            {
                [PrimaryKey]
                public int id { get; set; }
                public byte[] value { get; set; }
            }
            [Table("Param")]
            public class ParamAsString
            {
                [PrimaryKey]
                public int id { get; set; }
                public string value { get; set; }
            }

            /// <summary>
            /// One row per marker: the marker itself is a serialized blob, the guid is indexed for
            /// lookup, and id is a local autoincrement row number.
            /// </summary>
            [Table("Marker")]
            public class dbMarker
            {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string guid { get; set; }
                public byte[] marker { get; set; }
            }

            /// <summary>
            /// Comment metadata for a marker. marker_guid is indexed so all comments of one marker
            /// can be fetched together.
            /// </summary>
            [Table("MarkerComment")]
            public class dbMarkerComment
            {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; } // local incremental id for compatibility
                [Indexed]
                public string marker_guid { get; set; }
                public string guid { get; set; }
                public int type { get; set; }  // EMarkerCommentType : int
                /// <summary>
                /// Stored as ticks, because the connections are opened with DateTime-as-ticks set
                /// to true.
                /// </summary>
                public DateTime created { get; set; }
                public string prev_file_name { get; set; }
            }

            /// <summary>
            /// The id has no AutoIncrement, so whoever inserts a body must supply the id.
            /// </summary>
            [Table("MarkerCommentBody")]
            public class dbMarkerCommentBody
            {
                [PrimaryKey]
                public long id { get; set; }
                public byte[] comment { get; set; }
            }

            /// <summary>
            /// Per-marker log entry; guid is indexed for lookup by marker.
            /// </summary>
            [Table("MarkerLog")]
            public class dbMarkerLog
            {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string guid { get; set; }
                public int code { get; set; } // Marker.EOperation.Code
                public int comments_count { get; set; }
                public int comments_readed { get; set; }
                public long uploading_fields { get; set; } // UploadingFields
                public byte[] comment_guids { get; set; } // GUIDList
            }
            /// <summary>
            /// A table with only a caller-supplied id column, so a row's only content is the
            /// presence of its id.
            /// </summary>
            [Table("MarkerLogOnline")]
            public class dbMarkerLogOnline
            {
                [PrimaryKey]
                public long id { get; set; }
            }
            /// <summary>
            /// The serialized operation blob is kept apart from the dbMarkerLog metadata, under a
            /// caller-supplied id.
            /// </summary>
            [Table("MarkerLogBody")]
            public class dbMarkerLogBody
            {
                [PrimaryKey]
                public long id { get; set; }
                public byte[] operation { get; set; }
            }

            /// <summary>
            /// Stored filter preset: guid plus serialized preset. Neither Set overload touches id,
            /// so an object filled by Set gets a fresh id when inserted.
            /// </summary>
            [Table("FilterPreset")]
            public class dbFilterPreset
            {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string guid { get; set; }
                public byte[] preset { get; set; }

                public void Set(dbFilterPreset other)
                {
                    this.guid = other.guid;
                    this.preset = other.preset;
                }
                /// <summary>
                /// Serializes the preset, so later edits to other do not reach this row unless Set
                /// is called again.
                /// </summary>
                public void Set(MarkerFilterPreset other)
                {
                    this.guid = other.guid;
                    this.preset = MarkerFilterPreset.SerializeToBytes(other);
                }
            }
            /// <summary>
            /// One pending preset operation. It inherits the guid and preset columns but lives in
            /// its own table with its own autoincrement ids. Rows that share request_id form one
            /// request. Reorder rows carry null guid and preset and hold the order blob instead.
            /// </summary>
            [Table("FilterPresetLog")]
            public class dbFilterPresetLog : dbFilterPreset
            {
                [Indexed]
                public long request_id { get; set; }
                public int op { get; set; } // MarkerFilterPresetOperation.Code as int field
                public byte[] order { get; set; } // MarkerFilterPresetsOrder as binary? for Reorder only
            }
            /// <summary>
            /// Only the row with id 1 is read, by GetOrder and ConvertLocalToCloud.
            /// </summary>
            [Table("FilterPresetOrder")]
            public class dbFilterPresetOrder
            {
                [PrimaryKey]
                public long id { get; set; }
                public byte[] order { get; set; } // MarkerFilterPresetsOrder as binary serialized
            }

            public partial class FilterPresets
            {
                /// <summary>
                /// Add puts at most this many log rows under one request_id before starting a new
                /// request.
                /// </summary>
                public const int PAGE_SIZE = 200;

                MarkerAPI.Cache THIS;
                /// <summary>
                /// The request currently being executed. The log lookups and clears exclude it with
                /// request_id != execute_request_id. It is reset to 0 on open and close of a
                /// project. Logged request ids are row ids, which SQLite autoincrement starts at 1,
                /// so 0 excludes no request.
                /// </summary>
                public long execute_request_id;

                /// <summary>
                /// Returns null when the cache is closed or no row has this guid. The guid is
                /// matched as its ToString form, the same form Set stores.
                /// </summary>
                public MarkerFilterPreset Get(Guid GUID)
                {
                    MarkerFilterPreset ret = null;
                    if (IsOpen)
                    {
                        // read view presets
                        THIS.try_transaction_rollback((dbc) => {

                            var guid = GUID.ToString();
                            var db_item = dbc.Table<dbFilterPreset>().Where(row => row.guid == guid).FirstOrDefault();
                            if (db_item != null)
                                ret = MarkerFilterPreset.Deserialize(db_item.preset);
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    return ret;
                }
                /// <summary>
                /// Rows are read lazily with Deferred, inside the rollback transaction. A closed
                /// cache gives an empty list.
                /// </summary>
                public List<MarkerFilterPreset> GetAll()
                {
                    var lst = new List<MarkerFilterPreset>();
                    if (IsOpen)
                    {
                        // read view presets
                        THIS.try_transaction_rollback((dbc) => {

                            var items = dbc.Table<dbFilterPreset>().Deferred();
                            foreach (var item in items)
                            {
                                lst.Add(MarkerFilterPreset.Deserialize(item.preset));
                            }
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    return lst;
                }


                /// <summary>
                /// Never returns null: a closed cache or a missing row 1 gives an order with an
                /// empty Items list.
                /// </summary>
                public MarkerFilterPresetsOrder GetOrder()
                {
                    MarkerFilterPresetsOrder ret_order = null;
                    if (IsOpen)
                    {
                        // read view presets
                        THIS.try_transaction_rollback((dbc) =>
                        {
                            var db_order = dbc.Find<dbFilterPresetOrder>(1);
                            if (db_order != null)
                                ret_order = MarkerFilterPresetsOrder.Deserialize(db_order.order);
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    if (ret_order == null)
                    {
                        ret_order = new MarkerFilterPresetsOrder
                        {
                            Items = new List<MarkerFilterPresetsOrder.Item>()
                        };
                    }
                    return ret_order;
                }

                /// <summary>
                /// In one committed transaction, turns every Everyone-shared preset into a Personal
                /// one and empties the whole operation log, so no queued operation survives the
                /// switch. Presets that are already Personal are left unwritten.
                /// </summary>
                public ResultInfo ConvertCloudToLocal()
                {
                    return THIS.try_transaction_commit((dbc) =>
                    {
                        // read view presets
                        var items = dbc.Table<dbFilterPreset>().Deferred();
                        foreach (var item in items)
                        {
                            var vset = MarkerFilterPreset.Deserialize(item.preset);
                            // change everyone share to personal
                            if (vset.Share == MarkerFilterPreset.ShareEnum.Everyone)
                            {
                                vset.Share = MarkerFilterPreset.ShareEnum.Personal;
                                item.preset = MarkerFilterPreset.SerializeToBytes(vset);
                                // save changes
                                dbc.Update(item);
                            }
                        }
                        // This runs after the loop in the same transaction, so a failure in the
                        // loop leaves both the presets and the log untouched.
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog");
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Rebuilds the log from the stored presets: the old log is cleared, then each
                /// preset gets its own Add request and, if an order exists, one Reorder request
                /// follows. For example, 3 presets plus an order give 4 requests whose ids rise in
                /// insertion order, so getLogFirst returns the Adds one at a time and then the
                /// Reorder.
                /// </summary>
                public ResultInfo ConvertLocalToCloud()
                {
                    return THIS.try_transaction_commit((dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog");
                        // read view presets
                        var items = dbc.Table<dbFilterPreset>().Deferred();
                        foreach (var item in items)
                        {
                            var vset = new dbFilterPresetLog
                            {
                                guid = item.guid,
                                preset = item.preset,
                                op = (int)MarkerFilterPresetOperation.Code.Add,
                                request_id = 0,
                                order = null
                            };
                            // sqlite-net fills the autoincrement id into vset on Insert, so the
                            // next lines can make the row its own request.
                            dbc.Insert(vset);
                            // because each log need back reference to request id
                            // write back
                            vset.request_id = vset.id;
                            dbc.Update(vset);
                        }
                        var order = dbc.Find<dbFilterPresetOrder>(1);
                        if (order != null)
                        {
                            var vset = new dbFilterPresetLog
                            {
                                guid = null,
                                preset = null,
                                op = (int)MarkerFilterPresetOperation.Code.Reorder,
                                request_id = 0,
                                order = order.order
                            };
                            dbc.Insert(vset);
                            // because each log need back reference to request id
                            // write back
                            vset.request_id = vset.id;
                            dbc.Update(vset);
                        }
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Empties the preset, order and log tables in one transaction. execute_request_id
                /// is left as it was.
                /// </summary>
                public void Reset()
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPreset");
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetOrder");
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog");
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Identity and version written by Save and checked by Load.
                /// </summary>
                public const string FileIdend = "EvvirelFilterPresets";
                public const int FileVersionMajor = 1;
                public const int FileVersionMinor = 0;
                /// <summary>
                /// Overwrites the ident and version fields on the object passed in before
                /// serializing it, so any values set there earlier are lost.
                /// </summary>
                protected internal static void Save(Stream stream, MarkerFilterPresetsFile filterPresetsFile)
                {
                    filterPresetsFile.Ident = FileIdend;
                    filterPresetsFile.VersionMajor = FileVersionMajor;
                    filterPresetsFile.VersionMinor = FileVersionMinor;
                    MarkerFilterPresetsFile.Serialize(stream, filterPresetsFile);
                }

                protected internal static MarkerFilterPresetsFile Load(Stream stream)
                {
                    var filterPresetsFile = MarkerFilterPresetsFile.Deserialize(stream);
                    if (filterPresetsFile.Ident != FileIdend)
                        throw new Exception("Unknown File Ident: " + filterPresetsFile.Ident);
                    // The major version must match exactly, while any minor version up to the
                    // current one is accepted. With 1.0 current, a file marked 1.0 loads, and 1.1
                    // or 2.0 throw.
                    if (filterPresetsFile.VersionMajor != FileVersionMajor || filterPresetsFile.VersionMinor > FileVersionMinor)
                        throw new Exception("Unknown File Version: " + filterPresetsFile.VersionMajor + "." + filterPresetsFile.VersionMinor);
                    return filterPresetsFile;
                }

                internal bool IsOpen => THIS.IsOpen;
                /// <summary>
                /// sqlite-net CreateTable creates a missing table and adds missing columns to an
                /// existing one, keeping its rows, so this can run on an existing database.
                /// </summary>
                internal void initDB(SQLiteConnection dbc)
                {
                    // create non existed tables
                    dbc.CreateTable<dbFilterPreset>();
                    dbc.CreateTable<dbFilterPresetOrder>();
                    dbc.CreateTable<dbFilterPresetLog>();
                }
                /// <summary>
                /// Opening only resets execute_request_id, the same as closing, so no request is
                /// treated as executing after a switch.
                /// </summary>
                protected internal void OpenProject()
                {
                    CloseProject();
                }

                protected internal void CloseProject()
                {
                    execute_request_id = 0;
                }

                /// <summary>
                /// Builds the oldest pending request, excluding the one being executed, into a
                /// single operation. Every log row with that request_id goes into it. code is taken
                /// from each row in turn, so rows of one request are expected to share an op.
                /// Returns null when the cache is closed or nothing is pending. Example: rows under
                /// 5 (Add, 2 rows) and 9 (Edit) with execute_request_id 5 give request 9.
                /// </summary>
                public MarkerFilterPresetOperation getLogFirst()
                {
                    MarkerFilterPresetOperation res = null;

                    if (IsOpen)
                    { 
                        THIS.try_transaction_rollback((dbc) =>
                        {
                            // Existence is checked first because MIN over no rows yields NULL
                            // instead of a request id.
                            var exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE request_id != ? LIMIT 1)", execute_request_id);
                            if (exist == 1)
                            {
                                var request_id = dbc.ExecuteScalar<int>("SELECT MIN(request_id) FROM FilterPresetLog WHERE request_id != ?", execute_request_id);
                                res = new MarkerFilterPresetOperation();
                                res.db_request_id = request_id;
                                foreach (var req in dbc.Table<dbFilterPresetLog>().Where(row => row.request_id == request_id).Deferred())
                                {
                                    res.code = (MarkerFilterPresetOperation.Code)req.op;
                                    if (res.code == MarkerFilterPresetOperation.Code.Reorder)
                                    {
                                        if (req.order != null)
                                        {
                                            var or = MarkerFilterPresetsOrder.Deserialize(req.order);
                                            res.in_orders = or.Items;
                                        }
                                        else
                                        {
                                            res.in_orders = new List<MarkerFilterPresetsOrder.Item>();
                                        }
                                    }
                                    else
                                    {
                                        // The list is created lazily, so a Reorder operation keeps
                                        // in_presets null and an Add or Edit keeps in_orders
                                        // unset.
                                        if (res.in_presets == null)
                                            res.in_presets = new List<MarkerFilterPreset>();
                                        if (req.preset != null)
                                        {
                                            res.in_presets.Add(MarkerFilterPreset.Deserialize(req.preset));
                                        }
                                        else
                                        {
                                            // A row without a preset blob still names its preset
                                            // through a preset object that holds only the guid.
                                            var ps = new MarkerFilterPreset { guid = req.guid };
                                            ps.update_GUID();
                                            res.in_presets.Add(ps);
                                        }
                                    }
                                }
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return res;
                }

                /// <summary>
                /// Reports whether a not-yet-executing Add for this preset was pending, then
                /// removes every non-executing log row for its guid, whatever the op. The executing
                /// request's rows survive.
                /// </summary>
                private bool clearLogDeleted(SQLiteConnection dbc, MarkerFilterPreset set)
                {
                    var exist_del = false; 
                    exist_del = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", set.guid, execute_request_id, (int)MarkerFilterPresetOperation.Code.Add) == 1;
                    dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog WHERE guid == ? AND request_id != ?", set.guid, execute_request_id);
                    return exist_del;
                }
                /// <summary>
                /// Rows of the request being executed are kept; only pending rows of the given op
                /// for this guid go.
                /// </summary>
                private void clearLogChanged(SQLiteConnection dbc, MarkerFilterPreset set, MarkerFilterPresetOperation.Code code)
                {
                    // remove only complete uploaded operations
                    dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog WHERE guid == ? AND request_id != ? AND op == ?", set.guid, execute_request_id, (int)code);
                }
                /// <summary>
                /// Removes every pending Reorder request; a Reorder that is executing is kept.
                /// </summary>
                private void clearLogReorder(SQLiteConnection dbc)
                {
                    // remove only complete uploaded operations
                    dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog WHERE request_id != ? AND op == ?", execute_request_id, (int)MarkerFilterPresetOperation.Code.Reorder);
                }

                /// <summary>
                /// Reports whether an op of this code is logged for the preset. By default the
                /// executing request is ignored; with exlude_execute false it counts too.
                /// </summary>
                public bool existLog(Guid GUID, MarkerFilterPresetOperation.Code code, bool exlude_execute = true)
                {
                    bool exist = false;
                    // read pending ViewSets request presets
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        if (exlude_execute)
                        {
                            exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", GUID.ToString(), execute_request_id, (int)code) == 1;
                        }
                        else
                        {
                            exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE guid == ? AND op == ? LIMIT 1)", GUID.ToString(), (int)code) == 1;
                        }
                        return ResultInfo.Ok;
                    });
                    return exist;
                }
                public bool existLogReorder()
                {
                    bool exist = false;
                    // read pending ViewSets request presets
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE request_id != ? AND op == ? LIMIT 1)", execute_request_id, (int)MarkerFilterPresetOperation.Code.Reorder) == 1;
                        return ResultInfo.Ok;
                    });
                    return exist;
                }

                /// <summary>
                /// Stores each preset. When the cache logs operations, it also queues Add rows in
                /// pages. The first row of a page is inserted with request_id 0, gets its id (say
                /// 41), and is rewritten to 41; the next rows of the page get 41 directly. After
                /// PAGE_SIZE rows the id resets, so 450 presets become requests of 200, 200 and 50
                /// rows.
                /// </summary>
                public void Add(List<MarkerFilterPreset> view_sets)
                {
                    long request_id = 0;
                    int size = 0;
                    // save view presets as trunk
                    THIS.try_transaction_commit((dbc) =>
                    {
                        foreach (var set in view_sets)
                        {
                            var vset = new dbFilterPreset();
                            vset.Set(set);
                            dbc.Insert(vset);

                            if (THIS.UseLog)
                            {
                                var log = new dbFilterPresetLog();
                                // Copies guid and the already serialized preset from the stored
                                // row, so the preset is not serialized a second time.
                                log.Set(vset);
                                log.op = (int)MarkerFilterPresetOperation.Code.Add;
                                log.request_id = request_id;
                                dbc.Insert(log);

                                if (request_id == 0)
                                {
                                    // because each log need back reference to request id
                                    request_id = log.id;
                                    // write back
                                    log.request_id = request_id;
                                    dbc.Update(log);

                                }
                                size++;
                                if (size >= PAGE_SIZE)
                                {
                                    size = 0;
                                    request_id = 0;
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    }, trace: true);
                }

                /// <summary>
                /// Stores the preset without queuing any log row, unlike Add.
                /// </summary>
                public void EndAdd(MarkerFilterPreset view_set)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        var vset = new dbFilterPreset();
                        vset.Set(view_set);
                        dbc.Insert(vset);
                        return ResultInfo.Ok;
                    }, trace: true);
                }

                /// <summary>
                /// Merge decides what changed for each preset, and only presets with a nonzero
                /// field mask are kept. The return is null when nothing changed or the list is
                /// empty. When logging is on, each change is queued as its own request: a Share
                /// change becomes one Visibility request and any other changed field one Edit
                /// request. So a preset whose share and name both changed yields two requests.
                /// </summary>
                public List<MarkerFilterPresetChanges> Change(List<MarkerFilterPreset> view_presets)
                {
                    List<MarkerFilterPresetChanges> changedFields = null;
                    foreach (var view_set_origin in view_presets)
                    {
                        var set_ch = Merge(null, view_set_origin);
                        if ((int)set_ch.Fields != 0)
                        {
                            if (changedFields == null)
                                changedFields = new List<MarkerFilterPresetChanges>(view_presets.Count);
                            changedFields.Add(set_ch);
                        }

                    }

                    if (THIS.UseLog && changedFields != null)
                    {
                        THIS.try_transaction_commit((dbc) =>
                        {
                            foreach (var set_ch in changedFields)
                            {
                                // has share field changes?
                                if ((set_ch.Fields & MarkerFilterPreset.Field.Share) == MarkerFilterPreset.Field.Share)
                                {
                                    // delete old changes for this marker
                                    clearLogChanged(dbc, set_ch.Preset, MarkerFilterPresetOperation.Code.Visibility);

                                    var vset = new dbFilterPresetLog();
                                    vset.Set(set_ch.Preset);
                                    vset.op = (int)MarkerFilterPresetOperation.Code.Visibility;
                                    vset.request_id = 0;
                                    dbc.Insert(vset);
                                    // because each log need back reference to request id
                                    // write back
                                    vset.request_id = vset.id;
                                    dbc.Update(vset);
                                }
                                // has other marker field changes?
                                if ((set_ch.Fields & ~MarkerFilterPreset.Field.Share) != 0)
                                {
                                    var log = new dbFilterPresetLog();
                                    log.Set(set_ch.Preset);
                                    log.op = (int)MarkerFilterPresetOperation.Code.Edit;
                                    log.request_id = 0;
                                    dbc.Insert(log);

                                    // because each log need back reference to request id
                                    // write back
                                    log.request_id = log.id;
                                    dbc.Update(log);
                                }
                            }


                            return ResultInfo.Ok;
                        }, trace: true);
                    }
                    return changedFields;
                }
            }
            #endregion
        }
    }
}
