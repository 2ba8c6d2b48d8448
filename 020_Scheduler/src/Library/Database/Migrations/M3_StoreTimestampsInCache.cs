/*
 * Migration for database version 11, which rewrites stored long timestamps through their DateTime
 * properties. Each raw long is read as a DateTime tick count and assigned to the matching DateTime
 * property. For the tables shown here, that property's setter re-encodes the value with the shared
 * converter before the row is updated.
 */
using Scheduler.Library.Database.Tables1;
using SQLite;

namespace Scheduler.Library.Database.Migrations
{
    public class M3_StoreTimestampsInCache : IDbMigration
    {
        public const int Version = 11;
        public int AddedInDbVersion => Version;

        /// <summary>
        /// Passes a lower bound of 0, so every row with a positive timestamp is converted and rows
        /// holding 0 are left alone.
        /// </summary>
        public void Do(SQLiteConnection db) => Do(db, 0);

        /// <summary>
        /// The static overload converts only rows whose stored value is greater than the given
        /// bound.
        /// </summary>
        public static void Do(SQLiteConnection db, long since)
        {
            foreach (var tr in db.Table<TaskRun>().Where(item => item.ModifiedAt > since))
            {
                var dt = new DateTime(tr.ModifiedAt);
                tr.ModifiedAtDateTime = dt;
                db.Update(tr);
            }

            foreach (var tr in db.Table<TaskRunEvent>().Where(item => item.ModifiedAt > since))
            {
                var dt = new DateTime(tr.ModifiedAt);
                tr.ModifiedAtDateTime = dt;
                db.Update(tr);
            }

            foreach (var trh in db.Table<TaskRunHeader>().Where(item => item.ScheduledTime > since))
            {
                var dt = new DateTime(trh.ScheduledTime);
                trh.ScheduledTimeDateTime = dt;
                db.Update(trh);
            }

            foreach (var trm in db.Table<TaskRunMessage>().Where(item => item.When > since))
            {
                var dt = new DateTime(trm.When);
                trm.WhenDateTime = dt;
                db.Update(trm);
            }

            // Region rows are read in full because their two columns are checked against the bound
            // separately.
            foreach (var ts in db.Table<TimeStampRegion>())
            {
                // Becomes true only if at least one column changed, so a row with neither value
                // above the bound is not written.
                var upd = false;
                if (ts.TaskDefinitions > since)
                {
                    var dt = new DateTime(ts.TaskDefinitions);
                    ts.TaskDefinitionsDateTime = dt;
                    upd = true;
                }

                if (ts.TaskRuns > since)
                {
                    var dt = new DateTime(ts.TaskRuns);
                    ts.TaskRunsDateTime = dt;
                    upd = true;
                }

                if (upd)
                {
                    db.Update(ts);
                }
            }
        }

        public void UnDo(SQLiteConnection db) => throw new NotImplementedException();

        public string Serialize() => throw new NotImplementedException();
    }
}
