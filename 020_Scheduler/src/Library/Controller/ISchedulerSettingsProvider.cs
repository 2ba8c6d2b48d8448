using ralveto;

namespace Scheduler.Library.Controller;

/// <summary>
/// Interface to provide scheduler settings
/// </summary>
public interface ISchedulerSettingsProvider
{
    /// <returns><see cref="vib.SchedulerState" />.</returns>
    SchedulerState GetSchedulerState();

    /// <param name="newState">New scheduler state<see cref="vib.SchedulerState" />. Will be saved.</param>
    void SetSchedulerState(SchedulerState newState);
}
