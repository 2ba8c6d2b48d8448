// Written from its callers (015's scheduler app-state providers, 020's WindowsScheduler and
// ServiceWrapperConfig, 027): where the scheduler service and worker are installed, and the switch
// that keeps the worker from running. Stored in the product settings, key "Scheduler".
using System;
using System.IO;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>True when the product settings say the scheduler worker must not run (DWORD "DoNotRunSchedulerWorker" not 0).</summary>
        public static bool DoNotRunSchedulerWorker
        {
            get => (RegGetDword("Scheduler", "DoNotRunSchedulerWorker") ?? 0) != 0;
            // 044's working folder change holds the worker off while it copies, then puts the old value back.
            set => RegSetDword("Scheduler", "DoNotRunSchedulerWorker", value ? 1 : 0);
        }

        /// <summary>The scheduler service executable: the "ServiceLocation" setting, else the service next to
        /// this program; null when neither is there.</summary>
        public static string GetSchedulerServiceLocation() => GetSchedulerLocation("ServiceLocation", "Evvirel.Scheduler.Service.exe");

        /// <summary>The scheduler worker (watchdog) executable: the "WorkerLocation" setting, else the worker
        /// next to this program; null when neither is there.</summary>
        public static string GetSchedulerWorkerLocation() => GetSchedulerLocation("WorkerLocation", "Evvirel.Scheduler.WindowsWorker.exe");

        /// <summary>The scheduler GUI (030) executable (042's "open scheduler"): the "GuiLocation" setting, else the GUI
        /// next to this program; null when neither is there.</summary>
        public static string GetSchedulerGuiLocation() => GetSchedulerLocation("GuiLocation", "Evvirel.Scheduler.Gui.exe", "SchedulerGui.exe");

        static string GetSchedulerLocation(string setting, params string[] fileNames)
        {
            foreach (var hKey in new[] { HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE })
            {
                var location = RegGetString(hKey, RegRoot + "\\Scheduler", setting);
                if (!string.IsNullOrEmpty(location))
                    return location;
            }
            foreach (var name in fileNames)
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                if (File.Exists(path))
                    return path;
            }
            return null;
        }
    }
}
