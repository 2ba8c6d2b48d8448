/*
 * Provides formatting helpers, a progress throttle for long loops, and WorkingFolderDB, a wrapper
 * over one SQLite connection for the working-folder database. Every database operation goes
 * through try_transaction_rollback (reads) or try_transaction_commit (writes), which lock the
 * connection, open a transaction unless one is already active, and turn exceptions into a
 * ResultInfo. try_transaction_commit_retry repeats a commit when SQLite reports Busy or Locked.
 * The static Read/Write helpers each construct a fresh WorkingFolderDB, which also runs the schema
 * upgrade, and dispose it when done. ProgressLongOps needs Init before Pulse, then Pulse once per
 * item and Done at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;

using amazon.lib;
using ralveto.db;
using vim;

using SQLite;
namespace ralveto
{
    public static class Extensions2
    {
        /// <summary>
        /// Uses integer division, so anything below 1 MB prints as "0 MB".
        /// </summary>
        public static string ToMBString( this long n )
        {
            StringBuilder sb = new StringBuilder();
            sb.Append( n/1024/1024 );
            sb.Append( " MB" );
            return sb.ToString();
        }
        /// <summary>
        /// Single buffer shared by the long, ulong and uint ToSizeString overloads; each of them
        /// locks it.
        /// </summary>
        static StringBuilder sb2 = new StringBuilder();
        public static string ToSizeString( this long n, bool bytes = false )
        {
            // sb2 is shared by all ToSizeString overloads, and the lock keeps concurrent callers
            // from mixing their text. The string is produced before the lock is released.
            lock( sb2 ) {
                sb2.Length = 0;
                if( n < 0 ) {
                    sb2.Append( "-" );
                    n = -n;
                }
                if( n < 10240 ) { // показывать в байтах
                    if( bytes ) {
                        sb2.Append( n );
                    } else {
                        sb2.Append( (1.0f*n/1024f).ToString("g3", CultureInfo.CurrentCulture) );
                        sb2.Append( " KB" );
                    }
                } else if( n < 1048576 ) { // показывать в kb без указания десятичных
                    // Example: 500000 gives 488 and "488 KB".
                    sb2.Append( n / 1024 );
                    sb2.Append( " KB" );
                } else if( n < 104857600 ) { // показывать в мб с указанием десятичных
                    sb2.Append( n / 1024 );
                    // Inserts a space before the last three digits as a thousands separator:
                    // 5000000 gives 4882, shown as "4 882 KB".
                    sb2.Insert( sb2.Length - 3, ' ' );
                    sb2.Append( " KB" );
                } else { // показывать в мб
                    sb2.Append( n / 1024 / 1024 );
                    sb2.Append( " MB" );
                }
                return sb2.ToString();
            }
		}
        /// <summary>
        /// Scales by powers of 1000 and appends the matching SI prefix; the prefix array is indexed
        /// from -6 to 6 by adding 6.
        /// </summary>
        public static string Humanize(this double number)
        {
            string[] prefixes = new string[]{"f","a","p","n","μ","m", string.Empty,"k","M","G","T","P","E"};
            double absnumber = Math.Abs(number);
            if (absnumber == 0)
                return "0";
            int decimalPlaces;
            // Floor of the negative log gives the next lower group: 0.002 has log10 -2.7, floor
            // -3, group -1, so the result is "2m".
            if (absnumber<1)
                decimalPlaces = (int)Math.Floor(Math.Floor(Math.Log10(absnumber)) / 3);
            else
                decimalPlaces = (int)(Math.Floor(Math.Log10(absnumber)) / 3);

            var humanized = number / (Math.Pow(10, decimalPlaces * 3));
            return $"{humanized:0.###}{prefixes[decimalPlaces + 6]}";
        }
        public static string Humanize(this long number)
        {
            return number.ToString("N0"); // "12,345"
        }
        /// <summary>
        /// Same bands as the long overload, but with no sign handling and no byte option; small
        /// values are always shown as fractional KB.
        /// </summary>
        public static string ToSizeString(this UInt64 n)
        {
            lock( sb2 ) {
                sb2.Length = 0;
                if( n < 10240 ) {
                    sb2.Append((1.0f*n/1024f).ToString("g3", CultureInfo.CurrentCulture) );
                    sb2.Append( " KB" );
                } else if( n < 1048576 ) { // показывать в kb без указания десятичных
                    sb2.Append( n / 1024 );
                    sb2.Append( " KB" );
                } else if( n < 104857600 ) { // показывать в мб с указанием десятичных
                    sb2.Append( n / 1024 );
                    sb2.Insert( sb2.Length - 3, ' ' );
                    sb2.Append( " KB" );
                } else { // показывать в мб
                    sb2.Append( n / 1024 / 1024 );
                    sb2.Append( " MB" );
                }
                return sb2.ToString();
            }
        }
        public static string ToSizeString(this uint n)
        {
            lock( sb2 ) {
                sb2.Length = 0;
                if( n < 10240 ) {
                    sb2.Append((1.0f*n/1024f).ToString("g3", CultureInfo.CurrentCulture) );
                    sb2.Append( " KB" );
                } else if( n < 1048576 ) { // показывать в kb без указания десятичных
                    sb2.Append( n / 1024 );
                    sb2.Append( " KB" );
                } else if( n < 104857600 ) { // показывать в мб с указанием десятичных
                    sb2.Append( n / 1024 );
                    sb2.Insert( sb2.Length - 3, ' ' );
                    sb2.Append( " KB" );
                } else { // показывать в мб
                    sb2.Append( n / 1024 / 1024 );
                    sb2.Append( " MB" );
                }
                return sb2.ToString();
            }
        }
        /// <summary>
        /// Keeps the last n path segments. Example "a/b/c/d" with n 2: the separator scans stop at
        /// 5 and then 3, so the result is "c/d".
        /// </summary>
        public static string ToShortPath( this string fullPath, int n = 2 )
        {
            var end = fullPath.Length;
            for(; --n >= 0; ) {
                int i = fullPath.LastIndexOfAny(new char[]{Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}, end-1);
                if( i == -1 ) break;
                end = i;
            }
            // If no separator was found, the whole path comes back unchanged.
            return end == fullPath.Length ? fullPath : fullPath.Substring(end + 1);
        }
        /// <summary>
        /// Counterpart of ToShortPath that removes the last n segments: "a/b/c/d" with n 2 gives
        /// "a/b".
        /// </summary>
        public static string TrimPath( this string fullPath, int n = 2 )
        {
            var end = fullPath.Length;
            for(; --n >= 0; ) {
                int i = fullPath.LastIndexOfAny(new char[]{Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}, end-1);
                if( i == -1 ) break;
                end = i;
            }
            return end == fullPath.Length ? fullPath : fullPath.Substring(0, end);
        }
        /// <summary>
        /// Joins the segments with '/' and no leading or trailing separator; an empty sequence
        /// gives "".
        /// </summary>
        public static string ToPathString( this IEnumerable<string> path )
        {
            var sb = new StringBuilder(256);
            foreach (var p in path) {
                if( sb.Length > 0 )
                    sb.Append( '/' );
                sb.Append( p );
            }
            return sb.ToString();
        }
		public static string OnOff( this bool n )
		{
			return n ? "ON" : "OFF";
		}

        /// <summary>
        /// Flattens each tuple into two consecutive entries, so the list alternates first and
        /// second items.
        /// </summary>
        public static void AddPairs( this List<string> list, params (string, string)[] pairs )
        {
            if( pairs == null ) return;
            list.Capacity += pairs.Length*2;
            foreach( var p in pairs ) {
                list.Add( p.Item1 );
                list.Add( p.Item2 );
            }
        }
    }
    /// <summary>
    /// Throttles progress reporting in a loop. Pulse stays silent for progressTime ms after Init,
    /// and after that it calls progressFunc at most every 500 ms.
    /// </summary>
    public class ProgressLongOps
    {
        int progressTime = 0;
        long start_tm;
        long last_progress_tm;
        Stopwatch sw;
        int itemsCount;
        int current;
        bool showProgress = false;
        Func<string> writeLogFunc;
        Func<int, string, bool> progressFunc;
        string name;
        string progress_info = null;

        /// <summary>
        /// Must be called before Pulse. A null stopwatch starts a new one; timing counts from the
        /// stopwatch's value at this call.
        /// </summary>
        public void Init( Stopwatch _sw, Func<int, string, bool> progressFunc, Func<string> writeLogFunc = null, int progressTime = 15000 )
        {
            this.progressFunc = progressFunc;
            this.writeLogFunc = writeLogFunc;
            this.progressTime = progressTime;
            sw = _sw ?? Stopwatch.StartNew();
            start_tm = sw.ElapsedMilliseconds;
            last_progress_tm = start_tm;
        }
        /// <summary>
        /// This overload does not set progressFunc, so Pulse makes no progress callbacks through it
        /// unless an earlier Init assigned one.
        /// </summary>
        public void Init( string name, Stopwatch _sw, int itemsCount, Func<string> writeLogFunc = null, int progressTime = 15000 )
        {
            this.name = name;
            this.writeLogFunc = writeLogFunc;
            this.progressTime = progressTime;
            this.itemsCount = itemsCount;
            sw = _sw ?? Stopwatch.StartNew();
            start_tm = sw.ElapsedMilliseconds;
            last_progress_tm = start_tm;
        }
        public bool Pulse()
        {
            if( !showProgress ) {
                if( sw.ElapsedMilliseconds - start_tm > progressTime ) {
                    showProgress = true;
                    // writeLogFunc runs once, when the delay first expires, and its text is kept
                    // for Done.
                    if( writeLogFunc != null ) progress_info = writeLogFunc();
                }
            } else {
                if( sw.ElapsedMilliseconds - last_progress_tm > 500 ) {
                    last_progress_tm = sw.ElapsedMilliseconds;
                    // A progressFunc that returns true ends the loop: Pulse returns false without
                    // counting the item.
                    if( progressFunc != null ) if( progressFunc( current, null ) ) return false;
                }
            }
            current++;
            return true;
        }
        /// <summary>
        /// Sends the saved text as a final report with count 0, after a 300 ms pause; it does
        /// nothing if writeLogFunc was never called or returned empty.
        /// </summary>
        public void Done()
        {
            if( !string.IsNullOrEmpty( progress_info ) ) {
                Thread.Sleep( 300 );
                progressFunc?.Invoke( 0, progress_info );
            }
        }
    }

    /// <summary>
    /// Owns one SQLite connection, opened and schema-checked in the constructor and closed by
    /// Dispose.
    /// </summary>
    public class WorkingFolderDB : IDisposable
    {
        SQLiteConnection sqliteConnection;
        protected bool _disposed;

        /// <summary>
        /// Read-style wrapper. The transaction it opens is always rolled back, even when func
        /// succeeds, so any writes made inside are discarded. An exception from func is logged and
        /// becomes a ResultInfo.
        /// </summary>
        public ResultInfo try_transaction_rollback( Func<SQLiteConnection, ResultInfo> func ) 
        {
            if( _disposed ) {
                var res = new ResultInfo( Result.UnexpectedError, "WorkingFolderDB disposed", null );
                Log.Write( res.ToString() );
                return res;
            }  
            SQLiteConnection connection;
            try {
                connection = sqliteConnection;
            } catch( Exception ex ) {
                Log.Write( ex.ToString() );
                return new ResultInfo( Result.UnexpectedError, null, ex );
            }
            // Locking on the connection serializes every caller that shares this instance.
            lock( connection ) { // for multithread safe
                // When a transaction is already open (a nested call), this call neither begins nor
                // ends it; the outer caller owns it.
                var in_transaction = connection.IsInTransaction;
                try {
                    if( !in_transaction )
                        connection.BeginTransaction();
                    return func( connection );
                } catch( Exception ex ) {
                    Log.Write( ex.ToString() );
                    return ResultInfo.FromException( ex, null );
                } finally {
                    if( !in_transaction ) {
                        try { connection.Rollback(); } catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Commits only when func returns Result.Ok and this call opened the transaction; any other
        /// result, or an exception, rolls it back.
        /// </summary>
        public ResultInfo try_transaction_commit( Func<SQLiteConnection, ResultInfo> func ) 
        {
            if( _disposed ) {
                var res = new ResultInfo( Result.UnexpectedError, "WorkingFolderDB disposed", null );
                Log.Write( res.ToString() );
                return res;
            }  
            SQLiteConnection connection;
            try {
                connection = sqliteConnection;
            } catch( Exception ex ) {
                Log.Write( ex.ToString() );
                return new ResultInfo( Result.UnexpectedError, null, ex );
            }
            lock( connection ) { // for multithread safe
                var in_transaction = connection.IsInTransaction;
                try {
                    if( !in_transaction )
                        connection.BeginTransaction();
                    var res = func( connection );
                    if( !in_transaction ) { 
                        if( res.res == Result.Ok )
                            connection.Commit();
                        else
                            connection.Rollback();
                    }
                    return res;
                } catch( Exception ex ) {
                    Log.Write( ex.ToString() );
                    if( !in_transaction ) {
                        try { connection.Rollback(); } catch { }
                    }
                    return ResultInfo.FromException( ex, null );
                }
            }
        }
        /// <summary>
        /// Repeats the commit only for SQLError results whose exception is a SQLite Busy or Locked
        /// error. With retry 3 there are at most three attempts, with a 3 s sleep after each of the
        /// first two failures.
        /// </summary>
        public ResultInfo try_transaction_commit_retry( Func<SQLiteConnection, ResultInfo> func, int retry = 3 ) 
        {
            while(true) { // retry loop
                var res = try_transaction_commit( func );
                if( res.res != Result.SQLError ) 
                    return res; // no error?
                if( !(res.ex is SQLiteException ex)
                    || ex.Result != SQLite3.Result.Busy && ex.Result != SQLite3.Result.Locked ) 
                    return res; // not a blocking error
                if( --retry <= 0 ) return res;
                Log.Write( "Retrying... {0} attemp(s) left", retry ); 
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Returns the first stored link whose cad_id and path match, or null when none does or the
        /// read fails.
        /// </summary>
        public ProjectLink FindCadLink( string cad_id, string cad_file_path )
        {
            ProjectLink link = null;
            try_transaction_rollback( dbc => {
                // во избежании путаницы - снова удостоверимся в том, что подключение не закрыто
                ThrowIfDisposed();

                var items = findCadLink( dbc, cad_id, cad_file_path );
                if( items != null && items.Count > 0 )
                    link = items[0];
                return ResultInfo.Ok;
            });
            return link;
        }
        List<ProjectLink> findCadLink( SQLiteConnection dbc, string cad_id, string cad_file_path )
        {
            // cad_id is filtered in SQL; the path is compared afterwards in memory, ignoring case.
            var items = dbc.Table<ProjectLink>().Where( row => row.cad_id == cad_id ).ToList();
            return items.Where(item => 
                item != null && string.Equals(item.cad_file_path, cad_file_path, StringComparison.InvariantCultureIgnoreCase)
            ).ToList();
        }
        /// <summary>
        /// Upserts a link keyed by cad_id and a case-insensitive path. updated stays null when
        /// import is null. Otherwise it is true when an existing row changed in more than
        /// positioning, or when several duplicates were merged into one. inserted is true only when
        /// no row matched.
        /// </summary>
        public ProjectLink UpdateCadLink( ProjectLink import, out bool? updated, out bool inserted )
        {
            ProjectLink res = null;
            updated = null;
            inserted = false;
            if( import == null ) return res;
            import.Normalise();
            bool? update = null;
            bool insert = false;

            try_transaction_commit_retry( dbc => {
                var items = findCadLink( dbc, import.cad_id, import.cad_file_path );
                if( items != null ) {
                    // A single match keeps its id, so the row is rewritten in place.
                    if( items.Count == 1 ) {
                        var origItem = items[0];
                        update = !import.EqualsExceptPositioning( origItem );
                        import.id = origItem.id;
                        dbc.Update( import );
                    } else {
                        // Zero matches, or duplicates: every match is deleted and import is
                        // inserted as a new row.
                        update = items.Any();
                        insert = update == false;
                        foreach( var item in items ) {
                            dbc.Delete<ProjectLink>( item.id );
                        }
                        dbc.Insert( import );
                    } 
                } else {
                    update = false;
                    insert = true;
                    dbc.Insert( import );
                }
                res = import;
                return ResultInfo.Ok;
            });
            updated = update;
            inserted = insert;
            return res;
        }

        public void DeleteCadLink(ProjectLink import)
        {
            try_transaction_commit_retry( dbc => {
                dbc.Delete<ProjectLink>( import.id );
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Reads the settings stored under key 1 and fills in fields missing from older saved data.
        /// Those additions stay in memory and are not written back here. A missing row, a null
        /// value or any exception yields SetDefaults settings.
        /// </summary>
        public static LoadFullCahceAndGCSettings ReadLoadFullCahceAndGCSettings() 
        {
            LoadFullCahceAndGCSettings settings = null;
            try { 
                using( var db = new WorkingFolderDB() ) {
                    db.try_transaction_rollback( dbc => {
                        var item = dbc.Table<WorkingFolderProp>().FirstOrDefault(row => row.key == 1);
                        if( item?.value != null ) {
                            settings = LoadFullCahceAndGCSettings.Deserialize(item.value);
                            if( !settings.cde.existIssueMaxFileSize ) {
								settings.cde.existIssueMaxFileSize = true;
                                settings.cde.IssueMaxFileSizeMB = 20;
                            }
                            // Migrates the single old remove-by-date option into the separate
                            // last-opening and last-sync options; both start disabled at 14 days
                            // unless the old option was enabled.
                            if( !settings.cde.SplittedRemovingDocsSettingsExist ) {
                                settings.cde.EnableRemoveDocsByLastOpeningDate = false;
                                settings.cde.EnableRemoveDocsByLastSyncDate = false;
                                settings.cde.RemoveDocsByLastOpeningDateAfterDays = 14;
                                settings.cde.RemoveDocsByLastSyncDateAfterDays = 14;
                                if( settings.cde.EnableRemoveBySyncOpenDate ) { // was Enable "Remove by synchronized/opened date" parameters
                                    if( settings.cde.RemoveBySyncOpenDate == LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum.Opened.AsInt() ) {
                                        // In old version "Remove by synchronized/opened date" = "opened document", now = "last opening date"
                                        settings.cde.EnableRemoveDocsByLastOpeningDate = settings.cde.EnableRemoveBySyncOpenDate; // Enable with same value
                                        settings.cde.RemoveDocsByLastOpeningDateAfterDays = settings.cde.RemoveBySyncOpenDateDays;
                                    } else if( settings.cde.RemoveBySyncOpenDate == LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum.Synced.AsInt() ) {
                                        // In old version "Remove by synchronized/opened date" = "synced document", now = "last sync date"
                                        settings.cde.EnableRemoveDocsByLastSyncDate = settings.cde.EnableRemoveBySyncOpenDate; // Enable with same value
                                        settings.cde.RemoveDocsByLastSyncDateAfterDays = settings.cde.RemoveBySyncOpenDateDays;
                                    }
                                    // old value of settings.cde.RemoveBySyncOpenDate will be loaded, we can ignore it
                                }
                                settings.cde.SplittedRemovingDocsSettingsExist = true;
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

            } catch( Exception ex ) {
                Log.Write( ex.ToString() );
            }
            if( settings == null ) {
                settings = new LoadFullCahceAndGCSettings();
                settings.SetDefaults();
            }
            return settings;
        }
        /// <summary>
        /// The same 20 MB default is applied here before saving, so stored data always has that
        /// field marked as present.
        /// </summary>
        public static ResultInfo WriteLoadFullCahceAndGCSettings(LoadFullCahceAndGCSettings settings) 
        {
            try {
                using( var db = new WorkingFolderDB() ) {
                    return db.try_transaction_commit_retry(dbc => {
                        if( !settings.cde.existIssueMaxFileSize ) {
							settings.cde.existIssueMaxFileSize = true;
                            settings.cde.IssueMaxFileSizeMB = 20;
                        }

                        var item = new WorkingFolderProp(){key = 1, value = LoadFullCahceAndGCSettings.SerializeToBytes(settings)};
                        dbc.InsertOrReplace( item );
                        return ResultInfo.Ok;
                    }, retry: 3 );
                }
            } catch( Exception ex ) {
                Log.Write( ex.ToString() );
                return new ResultInfo( Result.UnexpectedError, ex.Message, ex );
            }
        }

        /// <summary>Keys of the ReadProp/WriteProp table (key 1 is taken by the cache and cleanup settings).</summary>
        public static class StorageProperties
        {
            /// <summary>Serialized DorviLin.MsgClockOffset: the last NTP clock offset (Web.TryUpdateClockOffset).</summary>
            public const int ClockOffset = (int)ralveto.db.WorkingFolderPropEnum.LocalClockOffset;
        }

        /// <summary>
        /// val is null when the key has no row or the read fails; the ResultInfo tells these cases
        /// apart.
        /// </summary>
        public static ResultInfo ReadProp( int prop_id, out byte[] val )
        {
            byte[] prop_val = null;
            ResultInfo res;
            try {
                using( var db = new WorkingFolderDB() ) {
                    res = db.try_transaction_rollback( dbc => {
                        var item = dbc.Table<WorkingFolderProp>().FirstOrDefault(row => row.key == prop_id);
                        prop_val = item?.value;
                        return ResultInfo.Ok;
                    });
                }
            } catch( Exception ex ) {
                res = new ResultInfo( Result.UnexpectedError, ex.Message, ex );
                Log.Write( ex.ToString() );
            }
            val = prop_val;
            return res;
        }
        /// <summary>
        /// InsertOrReplace overwrites any existing value under the same key.
        /// </summary>
        public static ResultInfo WriteProp( int prop_id, byte[] val )
        {
            ResultInfo res;
            try {
                using( var db = new WorkingFolderDB() ) {
                    res = db.try_transaction_commit_retry(dbc => {
                        var item = new WorkingFolderProp(){key = prop_id, value = val};
                        dbc.InsertOrReplace( item );
                        return ResultInfo.Ok;
                    }, retry: 3 );
                }
            } catch( Exception ex ) {
                res = new ResultInfo( Result.UnexpectedError, ex.Message, ex );
                Log.Write( ex.ToString() );
            }
            return res;
        }

        /// <summary>
        /// Returns null when the project has no row, its preset is empty, or the read fails.
        /// </summary>
        public static string ReadFullCacheLinkPreset(string project_uuid)
        {
            string preset_uuid = null;
            try { 
                using( var db = new WorkingFolderDB() ) {
                    db.try_transaction_rollback( dbc => {
                        var item = dbc.Find<FullCacheLinkPreset>(project_uuid);
                        preset_uuid = item?.preset_guid;
                        return ResultInfo.Ok;
                    });
                }
            } catch( Exception ex ) {
                Log.Write( ex.ToString() );
            }
            return preset_uuid;
        }
        public static ResultInfo WriteFullCacheLinkPreset(string project_uuid, Guid preset_GUID)
        {
            try {
                using( var db = new WorkingFolderDB() ) {
                    return db.try_transaction_commit(dbc => {
                        // Guid.Empty is stored as a null preset, which ReadFullCacheLinkPreset
                        // returns as null.
                        var item = new FullCacheLinkPreset(){project_uuid = project_uuid, preset_guid = preset_GUID == Guid.Empty ? null : preset_GUID.ToString()};
                        dbc.InsertOrReplace( item );
                        return ResultInfo.Ok;
                    });
                }

            } catch( Exception ex ) {
                Log.Write( ex.ToString() );
                return new ResultInfo( Result.UnexpectedError, ex.Message, ex );
            }
        }

        public void Close() 
        {
            Dispose();
        }
        /// <summary>
        /// Close and Dispose do the same thing; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose( disposing:true );
            GC.SuppressFinalize( this );
        }
        protected virtual void Dispose( bool disposing )
        {
            if( _disposed )
                return;
            if( disposing ) {
                SQLiteConnection connection = sqliteConnection;
                // The field is cleared and _disposed is set before closing, so a failed Close
                // still leaves the object marked disposed and later calls get the "disposed"
                // result.
                sqliteConnection = null;
                _disposed = true;
                try {
                    connection.Close();
                } catch( Exception ex ) {
                    Log.Write( ex.ToString() );
                }
            }
        }
        protected void ThrowIfDisposed()
        {
			if( _disposed )
                throw new ObjectDisposedException( GetType().FullName );
		}
        /// <summary>
        /// Opens or creates the file at the configured path. FullMutex lets SQLite serialize access
        /// to the connection from several threads.
        /// </summary>
        public WorkingFolderDB()
        {
            var db_file_path = Utils.GlobalConfig.WorkingFolderDBPath;

            sqliteConnection = new SQLiteConnection( db_file_path, 
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, 
                storeDateTimeAsTicks: true );
                // autoCommit: sqlite-net-pcl connections always autocommit outside a transaction.
            // Every new instance checks the schema, and the static helpers open a new instance on
            // each call.
            UpdateTableSchema();
        }
        void UpdateTableSchema()
        {
            // A missing model_name column marks an older Import table. CreateTable adds the
            // missing columns, and each row's model_name is then filled with the file name taken
            // from cad_file_path.
            if( sqliteConnection.GetTableInfo( "Import" ).All( column => column.Name != "model_name" ) ) {
                Log.Write( "Update 'Import' table" );
                try_transaction_commit(dbc => {
                    dbc.CreateTable<Import>(CreateFlags.None);
                    var items = dbc.Table<Import>().ToList();
                    foreach( var item in items ) {
                        item.model_name = Path.GetFileName( item.cad_file_path );
                    }
                    // runInTransaction false because the surrounding try_transaction_commit
                    // already holds a transaction.
                    dbc.UpdateAll( items, runInTransaction: false );
                    return ResultInfo.Ok;
                });
            }
            // Adds the positioning column and then rewrites every existing row once.
            if( sqliteConnection.GetTableInfo( "ProjectLink" ).All( column => column.Name != "positioning" ) ) {
                Log.Write( "Update 'ProjectLink' table: add 'positioning'" );
                try_transaction_commit(dbc => {
                    dbc.CreateTable<ProjectLink>(CreateFlags.None);
                    var items = dbc.Table<ProjectLink>().ToList();
                    dbc.UpdateAll( items, runInTransaction: false );
                    return ResultInfo.Ok;
                });
            }
            try_transaction_commit( dbc => {
                // Create WorkingFolderProp if not created
                if( TableExists( dbc, "WorkingFolderProp" ) )
                    return new ResultInfo( Result.NoChanges, null, null );
                dbc.CreateTable<WorkingFolderProp>( CreateFlags.None );
                return ResultInfo.Ok;
            } );
            try_transaction_commit( dbc => {
                // Create FullCacheLinkPreset if not created
                if( TableExists( dbc, "FullCacheLinkPreset" ) )
                    return new ResultInfo( Result.NoChanges, null, null );
                dbc.CreateTable<FullCacheLinkPreset>( CreateFlags.None );
                return ResultInfo.Ok;
            } );
        }

        /// <summary>
        /// Any row in sqlite_master with this table name counts as existing.
        /// </summary>
        internal static bool TableExists( SQLiteConnection dbc, string tableName )
        {
            var res = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", tableName);
            return res != null && res.Count > 0;
        }
    }
}
