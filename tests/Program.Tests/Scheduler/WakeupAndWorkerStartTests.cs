using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BribeRo.Helpers;
using Microsoft.Win32;
using ralveto.AppState;
using Xunit;
using Log = amazon.lib.Log;

namespace Program.Tests.Scheduler
{
    // The wake-up task (Windows Task Scheduler) and the worker start, as the service and the GUI use them.
    // There is no Windows Task Scheduler here: the code's own error path is what runs.
    // with the hub tests: their scheduler service (process name the watchdog looks for) and the scheduler
    // settings in the machine-wide registry are never about while these run
    [Collection("Hub")]
    public class WakeupAndWorkerStartTests : IDisposable
    {
        const string Key = "Software\\Evvirel SA\\Beldelin\\Scheduler";
        readonly List<string> _log = new();
        readonly Log.WriteLogEventHandler _collect;

        public WakeupAndWorkerStartTests()
        {
            _collect = line => { lock (_log) _log.Add(line); };
            Log.writeLogEvent += _collect;
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        public void Dispose()
        {
            Log.writeLogEvent -= _collect;
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        bool Logged(string text) { lock (_log) return _log.Exists(l => l.Contains(text)); }

        [Fact]
        public void WakeupWithoutInstalledWorkerBooksNothing()
        {
            WindowsScheduler.SetNextWakeup(DateTime.Now.AddMinutes(30));
            Assert.True(Logged("Scheduler seems to be not installed"));
        }

        [Fact]
        public void WakeupThatCannotReachTheTaskSchedulerIsLoggedNotThrown()
        {
            var worker = Path.Combine(Path.GetTempPath(), "sched-worker-" + Guid.NewGuid() + ".exe");
            using (var key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("WorkerLocation", worker);

            WindowsScheduler.SetNextWakeup(new DateTime(2026, 12, 14, 3, 0, 0));

            Assert.True(Logged("SetNextWakeup: "));
            Assert.True(Logged("Exception"));
            Assert.False(Logged("Scheduler seems to be not installed"));
        }

        [Fact]
        public async Task WorkerStartFailsWhenTheWorkerIsMissingAndIsSkippedWhenSwitchedOff()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
                key.SetValue("WorkerLocation", Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid() + ".exe"));
            var provider = new SchedulerWorkerAppStateProvider();

            Assert.False(await provider.Start());
            Assert.True(Logged("Failed to start scheduler worker: Scheduler worker path does not exist"));

            using (var key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("DoNotRunSchedulerWorker", 1, RegistryValueKind.DWord);
            Assert.True(await provider.Start());
        }
    }
}
