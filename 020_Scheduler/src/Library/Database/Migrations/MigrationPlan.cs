/*
 * Holds the migrations the migrator applies. The property is settable, so the default list of
 * three can be replaced.
 */
namespace Scheduler.Library.Database.Migrations
{
    public class MigrationPlan
    {
        public static List<IDbMigration> Migrations { get; set; } = GetDefaultMigrationPlan();

        public static List<IDbMigration> GetDefaultMigrationPlan()
            => new()
            {
                new M1_InitializeDb(),
                new M2_AddedTaskRunSyncMap(),
                new M3_StoreTimestampsInCache(),
            };
    }
}
