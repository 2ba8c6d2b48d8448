// Written from its callers (019's enqueue and run workers, task runner): the on/off switches of the
// scheduler's global limits and custom-action waits, DWORD flags of the product settings as the
// settings window (034 GlobalSettingsViewModel) stores them.
namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>Queued runs that waited longer than the enqueued-time limit are failed (flag "SchedulerLimitEnqueuedTimeEnabled").</summary>
        public static bool SchedulerLimitEnqueuedTimeEnabled => GetRegistryFlag(string.Empty, "SchedulerLimitEnqueuedTimeEnabled", false);

        /// <summary>Runs longer than the run-time limit are cancelled (flag "SchedulerLimitRunTimeEnabled").</summary>
        public static bool SchedulerLimitRunTimeEnabled => GetRegistryFlag(string.Empty, "SchedulerLimitRunTimeEnabled", false);

        public static partial class GlobalConfig
        {
            /// <summary>The task waits for its before-actions to end before it runs (flag "WaitActionsOnBefore" under "Scheduler", on unless set off).</summary>
            public static bool WaitActionsOnBefore => GetRegistryFlag("Scheduler", "WaitActionsOnBefore", true);
            /// <summary>The run waits for its on-success actions (flag "WaitActionsOnSuccess", on unless set off).</summary>
            public static bool WaitActionsOnSuccess => GetRegistryFlag("Scheduler", "WaitActionsOnSuccess", true);
            /// <summary>The run waits for its on-failure actions (flag "WaitActionsOnFailure", on unless set off).</summary>
            public static bool WaitActionsOnFailure => GetRegistryFlag("Scheduler", "WaitActionsOnFailure", true);
        }
    }
}
