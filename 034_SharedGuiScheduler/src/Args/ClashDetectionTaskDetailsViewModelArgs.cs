/*
 * Arguments for clash detection task details; they carry only the inherited task and task type.
 */
namespace SharedGui.Scheduler.Args;

public class ClashDetectionTaskDetailsViewModelArgs : TaskDetailsViewModelArgs;
