/*
 * Declares an exception type with no members of its own, which can be told apart from other
 * exceptions only by its type.
 */
namespace Scheduler.Library.Wrappers;

public class TaskAbortedException : Exception
{
}
