/*
 * Brings the SQLite cache up to the newest schema. It reads the last applied version from
 * parameter row 1 and validates the plan. It then applies, in ascending order, every migration
 * with a higher version, recording each version right after that migration succeeds. A cache that
 * is newer than the plan is left untouched and only a warning is logged.
 */
using amazon.lib;
using Scheduler.Library.Database.Tables1;
using SQLite;

namespace Scheduler.Library.Database.Migrations
{
    /// <summary>
    /// Migrator is performing migrations from lower to higher version 
    /// </summary>
    public static class Migrator
    {
        public static void Migrate(SQLiteConnection dbc)
        {
            int latestAppliedMigrationVersion = 0;
            try
            {
                // If this throws SQLiteException, the version stays 0 and every migration in the
                // plan runs.
                latestAppliedMigrationVersion = (int)dbc.Find<Scheduler.Library.Database.Tables1.ParamAsLong>(1).Value;
            }
            catch (SQLiteException)
            {
                // Do nothing if database does not exist
                // In case when database does not exist
                // All migrations will be performed in for loop
            }

            var migrations = MigrationPlan.Migrations;

            MigrationValidator.ThrowErrorIfInvalidMigrations(migrations);

            var maxDbVersion = migrations.Max(x => x.AddedInDbVersion);
            // Example: a stored version 12 against a plan maximum of 11 returns here without
            // running anything.
            if (latestAppliedMigrationVersion > maxDbVersion)
            {
                Log.Warning($"Version {latestAppliedMigrationVersion} of local cache is newer than latest supported {maxDbVersion}");
                return;
            }

            // Example: with version 10 stored, only the version 11 migration is selected.
            var migrationsToPerform = migrations
                .Where(x => x.AddedInDbVersion > latestAppliedMigrationVersion)
                .OrderBy(x => x.AddedInDbVersion)
                .ToList();

            foreach (var m in migrationsToPerform)
            {
                try
                {
                    Log.Write($"Started new migration: {m.GetType().Name}, version: {m.AddedInDbVersion}");

                    m.Do(dbc);

                    var param = new ParamAsLong() { Id = 1, Value = m.AddedInDbVersion };
                    // Updates the existing row 1 rather than inserting one. A later failure
                    // therefore still leaves the versions of earlier migrations recorded.
                    dbc.Update(param);
                    latestAppliedMigrationVersion = m.AddedInDbVersion;
                }
                catch (Exception ex)
                {
                    // Wraps any failure with the migration's type name and version, which stops
                    // the remaining migrations.
                    throw new MigrationException($"Error while migrating: {m.GetType().Name}, version: {m.AddedInDbVersion}"
                        , ex);
                }
            }
        }
    }
}
