/*
 * Watches the monitor pointer from PlatformHelper. When it changes, this starts one monitor-save
 * coroutine, unless one is already running.
 */
using aux;
using UnityEngine;

public sealed partial class ResolutionFixer : MonoBehaviour
{
    int currentMonitorPointer = 0;
    void CheckCurrentMonitor()
    {
        if (currentMonitorPointer == PlatformHelper.MonitorPointer)
        {
            return;
        }
        currentMonitorPointer = PlatformHelper.MonitorPointer;

        if (saveMonitorRoutine == null)
        {
            saveMonitorRoutine = StartCoroutine(SaveCurrentMonitor());
        }
    }
}
