/*
 * Notification triggers stored as bit flags in a short, so they combine: OnFail | OnSkip gives 5.
 */
using System.ComponentModel;

namespace SharedGui.Scheduler.Data.Type;

[Flags]
public enum NotificationType : short
{
    [Description("#ID_STR_SHARED_GUI_SCHEDULER_RUN_FAIL")]
    OnFail = 0x0001,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_RUN_COMPLETE")]
    OnComplete = 0x0002,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_TASK_RUN_SKIPPED")]
    OnSkip = 0x0004
}
