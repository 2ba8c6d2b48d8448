/*
 * Edits a list of one-off date-and-time entries, starting with one blank entry, and turns them
 * into a single OneTime trigger.
 */
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Scheduler.Helpers;

namespace SharedGui.Scheduler.ViewModels;

public class ScheduleCustomDatesViewModel : ScheduleBaseViewModel
{
	protected override TriggerType TriggerType => TriggerType.Custom;

	public ScheduleCustomDatesViewModel()
	{
		CreateScheduleData();
	}

	/// <summary>
	/// Lazy: the unset-date check throws only on enumeration. Each moment is date plus time, sorted
	/// ascending.
	/// </summary>
	public IEnumerable<ITaskTrigger> GetTaskTriggers()
	{
		if (!Schedule.Any())
		{
			yield break;
		}
		if (Schedule.Any((ScheduleDataViewModel d) => !d.ReferenceDate.HasValue))
		{
			throw new InvalidOperationException("Date cannot be unset");
		}
		yield return new OneTime(Schedule.Select((ScheduleDataViewModel s) => s.ReferenceDate.Value + s.Time).OrderBy((DateTime t) => t));
	}

	/// <summary>
	/// Only entries are compared, in order.
	/// </summary>
	public bool IsSameAs(ScheduleCustomDatesViewModel? other)
	{
		if (other == null)
		{
			return false;
		}
		if (GetType() != other.GetType())
		{
			return false;
		}
		if (this == other)
		{
			return true;
		}
		ScheduleDataViewModelComparer comparer = new ScheduleDataViewModelComparer();
		return Schedule.SequenceEqual(other.Schedule, comparer);
	}
}
