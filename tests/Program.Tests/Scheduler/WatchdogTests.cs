using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests.Scheduler
{
    // The watchdog (027) started as its README says; the service it watches is a script that exits at once,
    // so every start fails and the watchdog tries again after its back-off (5 s start check, then 20 s, 40 s ... up to 1 h).
    // with the hub tests: their scheduler service (process name the watchdog looks for) and the scheduler
    // settings in the machine-wide registry are never about while these run
    [Collection("Hub")]
    public class WatchdogTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "sched-watchdog-" + Guid.NewGuid());
        Process _worker;

        public void Dispose()
        {
            if (_worker != null && !_worker.HasExited) _worker.Kill();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void ServiceThatExitsIsStartedAgainAfterTheBackOff()
        {
            Directory.CreateDirectory(_dir);
            var runs = Path.Combine(_dir, "runs.txt");
            var service = Path.Combine(_dir, "service.sh");
            File.WriteAllText(service, "#!/bin/sh\ndate +%s >> '" + runs + "'\n");
            Process.Start("chmod", "+x '" + service + "'").WaitForExit();
            // the watchdog runs with a home of its own, so its user registry (Mono keeps it in ~/.mono/registry) is
            // this test's alone, not the machine's that test runs of other checkouts write at the same time: the
            // service's location is written there as the registry stores it
            var home = Path.Combine(_dir, "home");
            var scheduler = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "evvirel sa", "beldelin", "scheduler");
            Directory.CreateDirectory(scheduler);
            File.WriteAllText(Path.Combine(scheduler, "values.xml"),
                "<values>\n<value name=\"ServiceLocation\" type=\"string\">" + System.Security.SecurityElement.Escape(service) + "</value>\n</values>\n");

            // the exe in its own output folder (tests/Program.Tests/bin/Debug/net48 -> 027_WindowsWorker/bin/Debug/net48)
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../027_WindowsWorker/bin/Debug/net48/Evvirel.Scheduler.WindowsWorker.exe"));
            // the watchdog takes any process of the service's name for the service (test runs of other checkouts on
            // this machine start theirs): it starts once none is about
            for (var until = DateTime.Now.AddSeconds(90); DateTime.Now < until && ralveto.AppState.SchedulerServiceAppStateProvider.FindActiveServiceProcess() != null; )
                Thread.Sleep(500);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            _worker = Process.Start(start);
            _worker.BeginOutputReadLine();

            var deadline = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < deadline && (!File.Exists(runs) || File.ReadAllLines(runs).Length < 2))
                Thread.Sleep(500);

            var starts = File.ReadAllLines(runs).Select(long.Parse).ToArray();
            Assert.True(starts.Length >= 2);
            // the 10 s interval doubled after the failed start (20 s), counted from the start or from the
            // failure seen 5 s later, as the worker's timer ticks fall
            Assert.InRange(starts[1] - starts[0], 18, 40);
            Assert.False(_worker.HasExited);
        }
    }
}
