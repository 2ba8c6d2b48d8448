// Written for the build: ralveto.Utils scheduler-state helpers (kept apart from Utils.Common.cs,
// since SchedulerState builds with the cluster): the state is a DWORD "SchedulerState" in the
// product settings, read through RegGetDword.
using System;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>Which scheduler the machine runs, as stored in the product settings ("SchedulerState");
        /// Undefined when not stored or not a known state.</summary>
        public static SchedulerState GetSchedulerState()
        {
            var v = RegGetDword(string.Empty, "SchedulerState");
            return v.HasValue && Enum.IsDefined(typeof(SchedulerState), v.Value) ? (SchedulerState)v.Value : SchedulerState.Undefined;
        }

        /// <summary>Stores the scheduler state for this user.</summary>
        public static void SetSchedulerState(SchedulerState state)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegRoot))
                key.SetValue("SchedulerState", (int)state, Microsoft.Win32.RegistryValueKind.DWord);
        }

        /// <summary>True when the new scheduler is in use (Old and Undefined answer false).</summary>
        public static bool UseNewScheduler() => GetSchedulerState() == SchedulerState.New;
    }
}
