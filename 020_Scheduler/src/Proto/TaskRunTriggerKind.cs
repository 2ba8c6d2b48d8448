/*
 * Manual is zero, so a default-initialized value reads as a manual run.
 */
namespace Scheduler.Proto;

public enum TaskRunTriggerKind
{
    Manual = 0,
    Trigger = 1,
}
