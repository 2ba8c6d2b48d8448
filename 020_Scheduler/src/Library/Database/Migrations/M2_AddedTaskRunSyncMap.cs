/*
 * Migration for database version 10, which adds the table that pairs local task runs with cloud
 * task runs.
 */
using Scheduler.Library.Database.Tables1;
using SQLite;

namespace Scheduler.Library.Database.Migrations
{
    public class M2_AddedTaskRunSyncMap : IDbMigration
    {
        public const int Version = 10;
        public int AddedInDbVersion => Version;

        /// <summary>
        /// Creates only the sync map table and leaves every existing table unchanged.
        /// </summary>
        public void Do(SQLiteConnection dbc) => dbc.CreateTable<TaskRunSyncMap>();

        public void UnDo(SQLiteConnection db) => throw new NotImplementedException();

        public string Serialize() => throw new NotImplementedException();

    }
}
