// An import task handed to the scheduler, and the master's login state: the share GUI (042's
// App, started as in ShareGuiMasterTests) is asked for its night import as the hub asks it
// (AppShareMasterServer.launchImportSheduler: rpcRequestImportShedule); its ImportSheduler takes the hub's sign-in,
// finds the scheduled scene of a local project through the scheduler library's state (an old task keeps the old
// scheduler) and answers the wake-up time of the next run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DorviLin;
using Program.Tests.Hub;
using ralveto;
using vim;
using Xunit;

namespace Program.Tests.Share
{
    /// <summary>The share GUI's domain: the sign-in its master holds.</summary>
    public class ShareGuiSchedulerSession : ShareGuiSession
    {
        public string UserEmail => UserInfo.IsLogin ? UserInfo.CurrentUserEMail : null;
    }

    /// <summary>The hub's side of the night import: asks the share GUI to run its scheduler and reads the answer.</summary>
    public class ImportScheduleCaller : RemoteApp
    {
        /// <summary>The wake-up time the GUI answers (sortable format), "null" for no wake-up, or the RPC error.</summary>
        public string RequestImportSchedule(int timeoutMs)
        {
            AppMirrorClient gui = null;
            for (int i = 0; i < 500 && (gui = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.ShareGUI)) == null; i++) Thread.Sleep(20);
            if (gui == null) return "no GUI";
            var done = new ManualResetEventSlim();
            string got = "no answer";
            gui.rpc.request("rpcRequestImportShedule", MsgArg.FromBool(false).ToBytes(), (res, data) =>
            {
                got = res != RPC.Result.Ok ? "rpc " + (int)res : data == null ? "null" : new DateTime((long)MsgArg.Deserialize(data).asUInt64.val).ToString("s");
                done.Set();
            });
            done.Wait(timeoutMs);
            return got;
        }
    }

    [Collection("Hub")]
    public class ShareImportSchedulerTests : IDisposable
    {
        readonly HubFixture hub;
        readonly SchedulerState stateBefore = Utils.GetSchedulerState();
        readonly string path = ProjectReference.MakeFilePath("N_" + Guid.NewGuid().ToString("N").Substring(0, 12));
        readonly DateTime due = new DateTime(DateTime.Now.AddHours(1).Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute);

        public ShareImportSchedulerTests(HubFixture hub)
        {
            this.hub = hub;
            // not decided yet: the scheduler library decides from the tasks it finds
            Utils.SetSchedulerState(SchedulerState.Undefined);
            using (var project = Project.OpenOrCreate(path, null))
            {
                var rev = project.initProjectV4("Night import", null, default);
                project.SelectRevisonById(rev.id, false);
                project.Prj4_selectViewerRevision();
                var cad = project.Prj4_AddCad(new List<string> { "model.ifc" }, "model");
                // a scene imported from a local file, imported again each week on the due day at the due time
                Assert.True(cad.ImportLocalUpdate(new ImportLocalLocation { cad_file_path = "model.ifc", model_name = "model", export_params = new ExportParams(),
                    days_of_week = ImportLocalLocation.DAY_USER | (ImportLocalLocation.DAY_SUN << (int)due.DayOfWeek), time_of_day = due.TimeOfDay.Ticks }, true));
            }
        }

        readonly List<AppDomain> domains = new List<AppDomain>();

        public void Dispose()
        {
            foreach (var d in domains)
                if (d.FriendlyName.StartsWith("Hub side")) AppDomain.Unload(d);
            Utils.SetSchedulerState(stateBefore);
            try { Directory.Delete(Path.ChangeExtension(path, null), true); File.Delete(path); } catch (IOException) { }
        }

        T InDomain<T>(string name) where T : MarshalByRefObject
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            domains.Add(domain);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        ImportScheduleCaller StartCaller()
        {
            var caller = InDomain<ImportScheduleCaller>("Hub side");
            Assert.True(caller.Start("Scheduler caller", AppType.Editor, AppType.Unknown, online: true));
            return caller;
        }

        [Fact]
        public void SignedInScheduledImportIsHandedToTheSchedulerWithItsWakeUpTime()
        {
            var caller = StartCaller();
            Assert.Equal("Ok", caller.LogIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
            try
            {
                var gui = InDomain<ShareGuiSchedulerSession>("ShareGUI");
                Assert.Equal("connected", gui.Start());

                // due in an hour, later than the scheduler waits in the GUI: it ends and hands the hub the time to wake it
                Assert.Equal(due.ToString("s"), caller.RequestImportSchedule(120000));
                Assert.Equal(HubFixture.User, gui.UserEmail);
                Assert.Equal(SchedulerState.Old, Utils.GetSchedulerState());
                for (int i = 0; i < 250 && gui.Connected; i++) Thread.Sleep(20);
                Assert.False(gui.Connected);
            }
            finally
            {
                caller.LogOut();
            }
        }

        [Fact]
        public void NotSignedInTheSchedulerEndsWithoutAWakeUpAndItsHistorySaysWhy()
        {
            var caller = StartCaller();
            caller.LogOut(); // a session the hub restored
            // the scheduler has run before: its marker is in the working folder's history
            using (var wf = new WorkingFolderDB())
                wf.try_transaction_commit_retry(dbc =>
                {
                    if (dbc.Table<ralveto.db.Import>().FirstOrDefault(r => r.type == ralveto.db.ImportRecordType.marker) == null)
                        dbc.Insert(new ralveto.db.Import { type = ralveto.db.ImportRecordType.marker, date = DateTime.Now });
                    return amazon.lib.ResultInfo.Ok;
                });
            var gui = InDomain<ShareGuiSchedulerSession>("ShareGUI");
            Assert.Equal("connected", gui.Start());

            Assert.Equal("null", caller.RequestImportSchedule(120000));
            Assert.Null(gui.UserEmail);
            // the history tells why nothing ran
            ralveto.db.Import ended = null;
            using (var wf = new WorkingFolderDB())
                wf.try_transaction_rollback(dbc =>
                {
                    ended = dbc.Table<ralveto.db.Import>().Where(r => r.type == ralveto.db.ImportRecordType.ended).OrderByDescending(r => r.id).FirstOrDefault();
                    return amazon.lib.ResultInfo.Ok;
                });
            Assert.Equal((int)amazon.lib.Result.NotLogin, ended?.result);
        }
    }

    // The rule the scheduler's next run rests on (ImportSheduler.NextImportDateTime): the first due time on a chosen day
    // at or after the marker; an excluded date is passed over unless shown; a task already run in the period waits
    // for a due time after the period's end.
    public class ImportScheduleRuleTests
    {
        [Fact]
        public void NextRunIsTheFirstChosenDayAfterTheMarkerPassingOverExcludedDatesAndThePeriodRun()
        {
            var wed = new DateTime(2026, 12, 16);
            var task = new ImportLocalLocation { days_of_week = ImportLocalLocation.DAY_USER | ImportLocalLocation.DAY_MON | ImportLocalLocation.DAY_WED,
                time_of_day = TimeSpan.FromHours(9).Ticks };
            var marker = new DateTime(2026, 12, 14, 10, 0, 0); // Monday, after Monday's run
            Func<bool, DateTime, bool, DateTime> next = (skipInPeriod, end, showExcluded) =>
                BribeRo.AppShareGUIMaster.ImportSheduler.NextImportDateTime(task, marker, skipInPeriod, end, showExcluded, out _);

            Assert.Equal(wed.AddHours(9), next(false, marker, false));
            Assert.Equal(new DateTime(2026, 12, 21, 9, 0, 0), next(true, wed.AddHours(9), false));

            task.days_exclude = new List<long> { wed.Ticks };
            Assert.Equal(new DateTime(2026, 12, 21, 9, 0, 0), next(false, marker, false));
            Assert.True(BribeRo.AppShareGUIMaster.ImportSheduler.NextImportDateTime(task, marker, false, marker, true, out var excluded) == wed.AddHours(9) && excluded);

            task.days_of_week = ImportLocalLocation.DAY_MON; // days chosen, but not by the user: not scheduled
            Assert.Equal(DateTime.MinValue, next(false, marker, false));
        }
    }
}
