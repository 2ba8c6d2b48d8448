/*
 * Upcoming is zero, so it is the default value.
 */
namespace SharedGui.Scheduler.Data.Type
{
    public enum ReferenceDateType
    {
        Upcoming,
        Next
    }
}
