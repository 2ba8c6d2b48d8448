// Written for the build: TaskRunContext starts DontSleeper.Run(this) and leaves it running until the run ends
// (IsEnded). It keeps Windows from going to sleep while a task runs; elsewhere there is no sleep to hold off.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Scheduler.Library.Tasks.RunContext;

public static class DontSleeper
{
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint esFlags);

    public static async Task Run(ITaskRunContext context)
    {
        var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        while (!context.IsEnded)
        {
            if (onWindows)
                SetThreadExecutionState(ES_SYSTEM_REQUIRED);
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
        if (onWindows)
            SetThreadExecutionState(ES_CONTINUOUS);
    }
}
