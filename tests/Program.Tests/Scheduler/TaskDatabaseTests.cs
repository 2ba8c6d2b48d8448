using System;
using System.IO;
using System.Linq;
using amazon.lib;
using Scheduler.Library;
using Scheduler.Library.Database;
using Scheduler.Library.Database.Migrations;
using Scheduler.Library.Database.Tables1;
using SQLite;
using Xunit;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace Program.Tests.Scheduler
{
    // The service's task database (the service migrates it when it starts).
    // with the hub tests: their scheduler service (process name the watchdog looks for) and the scheduler
    // settings in the machine-wide registry are never about while these run
    [Collection("Hub")]
    public class TaskDatabaseTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "sched-db-" + Guid.NewGuid().ToString("N"));
        readonly string _savedFolder = GlobalConfig.WorkingFolder;
        readonly string _savedName = Constants.SchedulerName;

        public TaskDatabaseTests()
        {
            Directory.CreateDirectory(_folder);
            GlobalConfig.WorkingFolder = _folder;
            Constants.SchedulerName = "test";
        }

        public void Dispose()
        {
            GlobalConfig.WorkingFolder = _savedFolder;
            Constants.SchedulerName = _savedName;
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void OpeningCreatesTheDatabaseAndAppliesEveryMigrationOnce()
        {
            using (var db = new TasksDatabase(true))
                Assert.True(db.Open().IsOk, "open");
            Assert.True(File.Exists(Constants.DatabasePath));

            var latest = MigrationPlan.Migrations.Max(m => m.AddedInDbVersion);
            using (var dbc = new SQLiteConnection(Constants.DatabasePath, Constants.ReadOnlyFlags, true))
                Assert.Equal(latest, dbc.Find<ParamAsLong>(1).Value);

            // A second start finds the version stored and has nothing to migrate.
            using (var db = new TasksDatabase(true))
                Assert.True(db.Open().IsOk, "reopen");
        }

        [Fact]
        public void ReadOnlyOpenOfAMissingDatabaseFails()
        {
            using var db = new TasksDatabase(false);
            var result = db.Open(readOnlyMode: true);
            Assert.Equal(Result.DatabaseNotFound, result.res);
            Assert.False(db.IsOpen);
        }
    }
}
