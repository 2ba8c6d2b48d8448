/*
 * SQLite file holding a backup of old tasks, with its format version kept as major and minor
 * numbers in the Param table. Create makes a new file and refuses an existing one; Initialize then
 * writes the version rows and the OldTasks table in one transaction. TryOpenReadOnly opens an
 * existing file only if its major format is not newer than this code's. AddTasks inserts rows in
 * one commit transaction, and GetTasks reads them all back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using SQLite;
using Scheduler.Library.Database;
using vim;

namespace Scheduler.Library.MigrateOldTask;

public class OldTasksBackupDb : AbstractSqliteDb, IOldTasksBackup, IReadOnlyOldTasksBackup
{
    public const int CurrentMajorFormat = 1;
    public const int CurrentMinorFormat = 0;

    OldTasksBackupDb(SQLiteConnection sqlc) : base(sqlc)
    {
    }

    OldTasksBackupDb Initialize()
    {
        var initResult = TryTransactionCommit(dbc =>
        {
            dbc.CreateTable<IntParam>();
            dbc.InsertOrReplace(new IntParam
            {
                Id = IntParam.Key.MajorFormatVersion,
                Value = CurrentMajorFormat
            });
            dbc.InsertOrReplace(new IntParam
            {
                Id = IntParam.Key.MinorFormatVersion,
                Value = CurrentMinorFormat
            });
            dbc.CreateTable<OldTask>();
            return ResultInfo.Ok;
        });
        // A failed setup becomes an exception carrying the result's info text, so Create does not
        // return an uninitialized backup.
        if (!initResult.IsOk)
            throw new Exception(initResult.info);

        return this;
    }

    public static IReadOnlyOldTasksBackup TryOpenReadOnly(string dbPath)
    {
        if (!File.Exists(dbPath))
        {
            return null;
        }

        SQLiteConnection sqlc = null;
        try
        {
            sqlc = new SQLiteConnection(new SQLiteConnectionString(dbPath,
                SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
            // Only the major version is compared. A file without this row makes Get throw, which
            // ends in the catch below and returns null.
            var versions = sqlc.Get<IntParam>(IntParam.Key.MajorFormatVersion);
            if (versions.Value > CurrentMajorFormat)
            {
                Log.Write(
                    $"Backup {dbPath} has major version {versions.Value} which is greater than latest supported {CurrentMajorFormat}");
                sqlc.Close();
                return null;
            }

            return new OldTasksBackupDb(sqlc);
        }
        catch (Exception e)
        {
            Log.Write(e.ToString());
            sqlc?.Close();
            return null;
        }
    }

    public static IOldTasksBackup Create(string dbPath)
    {
        if (File.Exists(dbPath))
        {
            throw new Exception(LocalizationStringExtensions.LocalizeLater("File already exists", null));
        }

        var sqlc = new SQLiteConnection(new SQLiteConnectionString(dbPath,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));

        return new OldTasksBackupDb(sqlc).Initialize();
    }

    public IReadOnlyList<OldTask> GetTasks()
    {
        List<OldTask> result = null;
        // The read runs in a transaction that is rolled back. If it fails, result stays null and
        // an empty list is returned.
        TryTransactionRollback((sqlc) =>
        {
            result = sqlc.Table<OldTask>().ToList();
            return ResultInfo.Ok;
        }, false);
        return result ?? new List<OldTask>();
    }

    public void AddTasks(IEnumerable<OldTask> tasks)
    {
        var addResult = TryTransactionCommit(sqlc =>
        {
            // The sequence is enumerated here, inside the transaction, so any work a lazy source
            // does runs before the commit.
            foreach (var task in tasks)
                sqlc.Insert(task);
            return ResultInfo.Ok;
        });
        if (!addResult.IsOk)
            throw new Exception(addResult.info);
    }
}
