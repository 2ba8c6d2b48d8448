/*
 * Opens the scheduler's SQLite file at Constants.DatabasePath and brings its schema up to date by
 * running Migrator.Migrate in a committed transaction. In write mode a file that fails to open is
 * deleted and created again empty; in read-only mode a missing or unopenable file is returned as
 * an error instead. A failure after that drops the connection and returns the exception as a
 * ResultInfo.
 */
using System;
using System.IO;
using amazon.lib;
using Scheduler.Library.Database.Migrations;
using SQLite;
using static ralveto.Utils;

namespace Scheduler.Library.Database
{
    public class TasksDatabase : AbstractSqliteDb
    {
        public TasksDatabase(bool isServiceDb) : base()
        {
        }

        public bool IsReadOnly { get; private set; }

        public bool IsOpen
        {
            get { return _sqlc != null; }
        }

        public ResultInfo Open(bool readOnlyMode = false)
        {
            // Any earlier connection is released first, so calling Open again starts from scratch.
            Close();

            try
            {
                var path = Constants.DatabasePath;
                var exists = File.Exists(path);
                if (!exists && readOnlyMode)
                {
                    return new ResultInfo(Result.DatabaseNotFound, $"Database file '{path}' not found");
                }
                if (exists)
                {
                    try
                    {
                        var flags = readOnlyMode
                            ? SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex
                            : SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex;
                        _sqlc = new SQLiteConnection(path, flags, true);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        DropConnection();
                        if (readOnlyMode)
                        {
                            return ResultInfo.FromException(e);
                        }
                        // Deleting lets the code below create a fresh database file, and
                        // everything stored in the old one is lost.
                        File.Delete(path);
                    }
                }

                if (_sqlc == null && !readOnlyMode)
                {
                    _sqlc = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                }

                GlobalConfig.SQLite3SetJournalMode(_sqlc);

                // The throwing variant lets a migration error reach the outer catch, which drops
                // the connection.
                TryTransactionCommitAndThrow(dbc =>
                {
                    Migrator.Migrate(dbc);
                    return ResultInfo.Ok;
                });
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                DropConnection();
                return ResultInfo.FromException(e);
            }

            // Set only on success; a failed open leaves the earlier value.
            IsReadOnly = readOnlyMode;

            return ResultInfo.Ok;
        }
    }
}
