/*
 * Checks a migration set before it is applied. No migration may keep version 0, none may be
 * numbered below the first migration's version 9, and no two may share a version.
 * ThrowErrorIfInvalidMigrations runs the three checks in that order, so the first rule that fails
 * decides the exception. Each failure throws MigrationException, and the last two checks name the
 * offending types.
 */
namespace Scheduler.Library.Database.Migrations
{
    public static class MigrationValidator
    {
        public static void ThrowErrorIfInvalidMigrations(IEnumerable<IDbMigration> migrations)
        {
            ThrowIfAnyMigrationHasDefaultVersion(migrations);

            ThrowIfAnyMigrationLessFirstVersion(migrations);

            ThrowIfMigrationsHaveSameVersions(migrations);
        }

        public static void ThrowIfAnyMigrationHasDefaultVersion(IEnumerable<IDbMigration> migrations)
        {
            // Version 0 is the int default, so this catches a version that was never set. Running
            // first, it also decides the message even though 0 is below 9.
            if (migrations.Any(m => m.AddedInDbVersion == 0))
                throw new MigrationException("Any migration has default version");
        }

        public static void ThrowIfAnyMigrationLessFirstVersion(IEnumerable<IDbMigration> migrations)
        {
            var m = migrations.Where(m => m.AddedInDbVersion < M1_InitializeDb.Version).ToArray();
            if (m.Any())
            {
                var names = ralveto.Utility.StrHelper.JoinStr(m.Select(m => m.GetType().Name), ",");
                throw new MigrationException("Migration has version less than first version: " + names);
            }
        }

        public static void ThrowIfMigrationsHaveSameVersions(IEnumerable<IDbMigration> migrations)
        {
            // Example: versions 9, 10, 10 give the groups {9} and {10, 10}. Only the second
            // group's type names are joined, and Distinct drops a repeated name when the same type
            // appears twice.
            var dub = migrations.GroupBy(m => m.AddedInDbVersion)
              .ToArray();
            if (dub.Any(gr => gr.Count() > 1))
            {
                var names = ralveto.Utility.StrHelper.JoinStr(
                    dub.Where(gr => gr.Count() > 1)
                        .SelectMany(gr => gr.ToArray())
                        .Select(m => m.GetType().Name)
                        .Distinct(), ",");
                throw new MigrationException($"Some migrations have the same versions: {names}");
            }
        }
    }
}
