/*
 * Three action kinds; Before is zero, which makes it the default value.
 */
namespace Scheduler.Proto;

public enum TaskActionType
{
    Before = 0,
    OnSuccess = 1,
    OnFailure = 2,
}
