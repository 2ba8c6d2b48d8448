/*
 * Manages a project folder's SQLite database file behind the abstract Storage type. Open connects
 * to the .db5 file in a folder and creates it if needed. Create wipes and recreates the folder,
 * then seeds parameter rows and builds every table in one transaction. The create and delete table
 * methods share one table list, and their try variants turn exceptions into a logged SQLError
 * result. Close releases the connection and sets dbc to null, so the table methods need a storage
 * that is still open.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using SQLite;


namespace ralveto
{
    public abstract class Storage
    {
        /// <summary>
        /// The base implementation does nothing, and subclasses override it to release their
        /// resources.
        /// </summary>
        public virtual void Close()
        {
        }
    }


    public class FolderStorage : Storage
    {
        public string folderPath { get; protected set; }
        public SQLiteConnection dbc = null;

        /// <summary>
        /// Private, so instances come only from Open or Create.
        /// </summary>
        private FolderStorage()
        {
        }

        public override void Close()
        {
            if (dbc != null)
            {
                // The field is cleared inside the lock before closing, so a repeated Close finds
                // dbc null and does nothing.
                lock (dbc)
                {
                    var saveDbc = dbc;
                    dbc = null;
                    saveDbc.Close();
                }
            }
        }


        public static string GetDbFileName() => ".db5";

        public static FolderStorage Open(string folderPath)
        {
            var storage = new FolderStorage();
            storage.folderPath = folderPath;
            try
            {
                var dbFilePath = Path.Combine(folderPath, GetDbFileName());
                // FullMutex serialises use of the connection across threads, and DateTime and
                // TimeSpan values are stored as ticks.
                storage.dbc = new SQLiteConnection(new SQLiteConnectionString(dbFilePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true, storeTimeSpanAsTicks: true));
                // Apparently in mobile this speeds up queries, it was a huge deal in the Editor,
                // not sure about other devices.
                storage.dbc.Execute("PRAGMA temp_store=MEMORY");
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("ERROR at FolderStorage.Open : {0} [{1}]", ex, folderPath);
                // The error is logged with the folder path and rethrown unchanged.
                throw;
            }

            return storage;
        }

        public void createDbTables()
        {
            dbc.CreateTable<db.ProjectRev>();
            dbc.CreateTable<db.Location>();
            dbc.CreateTable<db.Content>();
            dbc.CreateTable<db.ContentUUID>();
            dbc.CreateTable<db.Document>();
            dbc.CreateTable<db.DocumentContent>();
            dbc.CreateTable<db.DocumentContentUUID>();
            dbc.CreateTable<db.DocumentPart>();
            dbc.CreateTable<db.DocumentPartContent>();
            dbc.CreateTable<db.DocumentPartContentUUID>();
            dbc.CreateTable<db.CloudContent>();
            dbc.CreateTable<db.ImportLocal>();
            dbc.CreateTable<db.SwitchbackLinkLocal>();
        }

        /// <summary>
        /// Returns ResultInfo.Ok, or on any exception a SQLError result carrying its message and
        /// the exception, instead of throwing.
        /// </summary>
        public amazon.lib.ResultInfo tryCreateDbTables()
        {
            try
            {
                createDbTables();
                return amazon.lib.ResultInfo.Ok;
            }

            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Drops the same tables that createDbTables creates. ProjectParamAsBlob is created only by
        /// Create and is not dropped here.
        /// </summary>
        public void deleteDbTables()
        {
            dbc.DropTable<db.ProjectRev>();
            dbc.DropTable<db.Location>();
            dbc.DropTable<db.Content>();
            dbc.DropTable<db.ContentUUID>();
            dbc.DropTable<db.Document>();
            dbc.DropTable<db.DocumentContent>();
            dbc.DropTable<db.DocumentContentUUID>();
            dbc.DropTable<db.DocumentPart>();
            dbc.DropTable<db.DocumentPartContent>();
            dbc.DropTable<db.DocumentPartContentUUID>();
            dbc.DropTable<db.CloudContent>();
            dbc.DropTable<db.ImportLocal>();
            dbc.DropTable<db.SwitchbackLinkLocal>();
        }

        public amazon.lib.ResultInfo tryDeleteDbTables()
        {
            try
            {
                deleteDbTables();
                return amazon.lib.ResultInfo.Ok;
            }

            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, ex.Message, ex);
            }
        }

        public static FolderStorage Create(string folderPath)
        {
            // An existing folder is deleted with all its contents, so Create always starts from an
            // empty directory.
            if (Directory.Exists(folderPath))
            {
                Directory.Delete(folderPath, true);
            }
            Directory.CreateDirectory(folderPath);

            var storage = Open(folderPath);
            
            if (vim.HostApp.IsRuntimePcOrUnity) Utils.GlobalConfig.SQLite3SetJournalMode(storage.dbc);

            // Seeding and table creation run in one transaction that is committed only after every
            // step has run.
            storage.dbc.BeginTransaction();
            storage.dbc.CreateTable<db.ProjectParamAsBlob>();
            
            {
                // all blobs should exist first, so we can only upsert it later
                var blob = new db.ProjectParamAsBlob();
                // Seeds one row for each id from 0 through 63, reusing one object and changing
                // only its id.
                for (var i = 0; i < 64; ++i)
                {
                    blob.id = (db.ProjectParamType)i;
                    storage.dbc.Insert(blob);
                }               
            }

            // Written with Update rather than Insert, so it depends on a row with this id already
            // being present.
            storage.dbc.Update(new db.ProjectParamAsInt { id = db.ProjectParamType.cache_format, value = 501 });
            storage.createDbTables();
            storage.dbc.Commit();

            return storage;
        }

    }


}
