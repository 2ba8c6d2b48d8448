/*
 * Serializable holder for the instants a one-time trigger fires at.
 */
namespace Scheduler.Library.Triggers;

public record OneTimeData(List<DateTime> RunAt);
