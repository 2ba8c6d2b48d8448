/*
 * First migration, at database version 9, which creates the full set of cache tables on an empty
 * database. It first seeds the parameter table with rows 1 to 31 and then creates every task, run
 * and event table.
 */
using amazon.lib;
using Scheduler.Library.Database.Tables1;
using SQLite;

namespace Scheduler.Library.Database.Migrations
{
    /// <summary>
    /// In first version we will create schema and a service table to store version number
    /// </summary>
    public class M1_InitializeDb : IDbMigration
    {
        /// <summary>
        /// This is the lowest version allowed: MigrationValidator rejects any migration numbered
        /// below it.
        /// </summary>
        public const int Version = 9;
        public int AddedInDbVersion => Version;

        public void Do(SQLiteConnection dbc)
        {
            dbc.CreateTable<ParamAsBlob>();
            var p = new ParamAsBlob();
            // Writes 31 rows with ids 1 through 31. One object is reused, and only its Id changes
            // before each insert.
            for (int i = 1; i < 32; i++)
            {
                p.Id = i;
                dbc.Insert(p);
            }

            dbc.CreateTable<TimeStampRegion>();

            dbc.CreateTable<TaskDefinition>();
            dbc.CreateTable<TaskDefinitionBody>();

            dbc.CreateTable<TaskSchedule>();
            dbc.CreateTable<TaskScheduleSkipCondition>();
            dbc.CreateTable<TaskAdditionalProperties>();
            dbc.CreateTable<TaskSettings>();
            dbc.CreateTable<TaskStatistics>();

            dbc.CreateTable<TaskRun>();
            dbc.CreateTable<TaskRunHeader>();
            dbc.CreateTable<TaskRunState>();
            dbc.CreateTable<TaskRunMessage>();
            dbc.CreateTable<TaskRunErrorLogs>();

            dbc.CreateTable<TaskDefinitionEvent>();
            dbc.CreateTable<TaskDefinitionEventBody>();

            dbc.CreateTable<TaskRunEvent>();
            dbc.CreateTable<TaskRunEventBody>();
        }

        public void UnDo(SQLiteConnection db) => throw new NotImplementedException();

        public string Serialize() => throw new NotImplementedException();
    }
}
