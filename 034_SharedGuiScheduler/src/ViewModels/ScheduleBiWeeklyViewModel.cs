/*
 * Edits a bi-weekly schedule made of checked week days, a list of times and a reference date
 * chosen between an upcoming and a next date. Checking a day or changing a time recomputes both
 * candidate dates from today, and every change of those dates or of ReferenceDateType pushes the
 * chosen date into each entry. GetTaskTriggers turns the result into one BiWeekly trigger.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using PellaTia;
using Scheduler.Library.Extensions;
using Scheduler.Library.Triggers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;

namespace SharedGui.Scheduler.ViewModels;

public class ScheduleBiWeeklyViewModel : ScheduleBaseViewModel
{
	private DateTime _upcomingDate;

	private DateTime _nextDate;

	private ReferenceDateType _referenceDateType = ReferenceDateType.Next;

	public List<WeekDay> WeekDays { get; }

	public bool WeekDayIsChecked => WeekDays.Any((WeekDay w) => w.IsChecked);

	public ReferenceDateType ReferenceDateType
	{
		get
		{
			return _referenceDateType;
		}
		set
		{
			SetField(ref _referenceDateType, value, "ReferenceDateType");
			UpdateScheduleReferenceDate();
		}
	}

	public DateTime UpcomingDate
	{
		get
		{
			return _upcomingDate;
		}
		set
		{
			SetField(ref _upcomingDate, value, "UpcomingDate");
			UpdateScheduleReferenceDate();
			OnPropertyChanged("UpcomingClosestDayString");
		}
	}

	public DateTime NextDate
	{
		get
		{
			return _nextDate;
		}
		set
		{
			SetField(ref _nextDate, value, "NextDate");
			UpdateScheduleReferenceDate();
			OnPropertyChanged("ClosestDayString");
		}
	}

	/// <summary>
	/// Taken from UpcomingDate only, so both day strings depend on it rather than on NextDate.
	/// </summary>
	public DayOfWeek ClosestDay => UpcomingDate.DayOfWeek;

	public string ClosestDayString => ClosestDay switch
	{
		DayOfWeek.Sunday => Resources.Scheduler_BiWeekly_Sunday, 
		DayOfWeek.Monday => Resources.Scheduler_BiWeekly_Monday, 
		DayOfWeek.Tuesday => Resources.Scheduler_BiWeekly_Tuesday, 
		DayOfWeek.Wednesday => Resources.Scheduler_BiWeekly_Wednesday, 
		DayOfWeek.Thursday => Resources.Scheduler_BiWeekly_Thursday, 
		DayOfWeek.Friday => Resources.Scheduler_BiWeekly_Friday, 
		DayOfWeek.Saturday => Resources.Scheduler_BiWeekly_Saturday, 
		_ => NotImplementedFeature.WithDefault(string.Empty), 
	};

	public string UpcomingClosestDayString
	{
		get
		{
			string format = ClosestDay switch
			{
				DayOfWeek.Sunday => Resources.Scheduler_BiWeekly_UpcomingSunday, 
				DayOfWeek.Monday => Resources.Scheduler_BiWeekly_UpcomingMonday, 
				DayOfWeek.Tuesday => Resources.Scheduler_BiWeekly_UpcomingTuesday, 
				DayOfWeek.Wednesday => Resources.Scheduler_BiWeekly_UpcomingWednesday, 
				DayOfWeek.Thursday => Resources.Scheduler_BiWeekly_UpcomingThursday, 
				DayOfWeek.Friday => Resources.Scheduler_BiWeekly_UpcomingFriday, 
				DayOfWeek.Saturday => Resources.Scheduler_BiWeekly_UpcomingSaturday, 
				_ => NotImplementedFeature.WithDefault(string.Empty), 
			};
			// The localized format receives UpcomingDate as its only argument.
			return string.Format(format, UpcomingDate);
		}
	}

	public DateTime? ReferenceDate => GetReferenceDate();

	/// <summary>
	/// ORs the flags of checked days; Monday and Wednesday checked give Monday | Wednesday, and no
	/// checked day gives None.
	/// </summary>
	public DaysOfTheWeek SelectedDays => WeekDays.Where((WeekDay w) => w.IsChecked).Aggregate(DaysOfTheWeek.None, (DaysOfTheWeek days, WeekDay w) => days | w.Day);

	protected override TriggerType TriggerType => TriggerType.BiWeekly;

	public ScheduleBiWeeklyViewModel()
	{
		// Subscribed before the first entry is created, so that entry also gets the reference date
		// and time subscription.
		Schedule.CollectionChanged += Schedule_OnCollectionChanged;
		// ToList enumerates GetWeekDays at once, so every day is subscribed exactly once.
		WeekDays = GetWeekDays().ToList();
		CreateScheduleData();
	}

	/// <summary>
	/// The base result is taken first so entry errors and duplicates are refreshed; HasErrors then
	/// also sees the SelectedDays error added here.
	/// </summary>
	public override bool IsValid()
	{
		bool isBaseValid = base.IsValid();
		ErrorsVm.ClearErrors("SelectedDays");
		if (WeekDays.All((WeekDay w) => !w.IsChecked))
		{
			ErrorsVm.AddError(Resources.Scheduler_Schedule_DayOfWeekErrorMessage, "SelectedDays");
		}
		OnPropertyChanged("SelectedDays");
		return !HasErrors && isBaseValid;
	}

	/// <summary>
	/// An iterator, so the checks and exceptions happen only when the result is enumerated; an
	/// empty schedule yields no trigger. Min over nullable dates skips nulls and gives null only
	/// when every entry lacks a date. Times are passed in ascending order.
	/// </summary>
	public IEnumerable<ITaskTrigger> GetTaskTriggers()
	{
		if (!Schedule.Any())
		{
			yield break;
		}
		if (SelectedDays == DaysOfTheWeek.None)
		{
			throw new InvalidOperationException("No day(s) of the week are chosen");
		}
		DateTime? referenceDate = Schedule.Min((ScheduleDataViewModel t) => t.ReferenceDate);
		if (!referenceDate.HasValue)
		{
			throw new InvalidOperationException("Date cannot be unset");
		}
		yield return new BiWeekly(referenceDate.Value, Schedule.Select((ScheduleDataViewModel t) => t.Time).OrderBy((TimeSpan t) => t), SelectedDays);
	}

	/// <summary>
	/// Equal when the same instance, or when all date values and selected days match and the
	/// entries match in the same order by the comparer.
	/// </summary>
	public bool IsSameAs(ScheduleBiWeeklyViewModel? other)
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
		ScheduleDataViewModelComparer scheduleDataViewModelComparer = new ScheduleDataViewModelComparer();
		if (ReferenceDate.Equals(other.ReferenceDate) && UpcomingDate.Equals(other.UpcomingDate) && NextDate.Equals(other.NextDate) && ClosestDay.Equals(other.ClosestDay) && SelectedDays.Equals(other.SelectedDays))
		{
			return Schedule.SequenceEqual(other.Schedule, scheduleDataViewModelComparer);
		}
		return false;
	}

	private IEnumerable<WeekDay> GetWeekDays()
	{
		foreach (WeekDay day in WeekDay.GetAllDays())
		{
			day.PropertyChanged += WeekDay_IsCheckedChanged;
			yield return day;
		}
	}

	/// <summary>
	/// Called by each setter of the date inputs, so entries always carry the currently chosen date,
	/// possibly null.
	/// </summary>
	private void UpdateScheduleReferenceDate()
	{
		foreach (ScheduleDataViewModel item in Schedule)
		{
			item.ReferenceDate = ReferenceDate;
		}
		OnPropertyChanged("ReferenceDate");
	}

	/// <summary>
	/// Only IsChecked changes of a WeekDay count; the day error is rebuilt as in IsValid before
	/// dates are recomputed.
	/// </summary>
	private void WeekDay_IsCheckedChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (!(sender is WeekDay) || e.PropertyName != "IsChecked")
		{
			return;
		}
		ErrorsVm.ClearErrors("SelectedDays");
		if (WeekDays.All((WeekDay w) => !w.IsChecked))
		{
			ErrorsVm.AddError(Resources.Scheduler_Schedule_DayOfWeekErrorMessage, "SelectedDays");
		}
		OnPropertyChanged("WeekDayIsChecked");
		OnPropertyChanged("SelectedDays");
		OnPropertyChanged("ReferenceDate");
		SetNextReferenceDates();
		UpdateScheduleReferenceDate();
	}

	/// <summary>
	/// Runs alongside the base handler, which covers duplicates and errors; this one only gives new
	/// entries the current date and reacts to their time edits.
	/// </summary>
	private void Schedule_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.NewItems != null)
		{
			foreach (ScheduleDataViewModel item in e.NewItems.OfType<ScheduleDataViewModel>())
			{
				item.ReferenceDate = GetReferenceDate();
				item.TimeChanged += ScheduleData_OnTimeChanged;
			}
		}
		if (e.OldItems != null)
		{
			foreach (ScheduleDataViewModel item2 in e.OldItems.OfType<ScheduleDataViewModel>())
			{
				item2.TimeChanged -= ScheduleData_OnTimeChanged;
			}
		}
	}

	private void ScheduleData_OnTimeChanged(object? sender, EventArgs e)
	{
		SetNextReferenceDates();
	}

	/// <summary>
	/// Setting UpcomingDate and then NextDate makes each setter push the reference date into the
	/// entries again.
	/// </summary>
	private void SetNextReferenceDates()
	{
		BiWeeklyReferenceDates nextReferenceDates = this.GetNextReferenceDates(DateTime.Today);
		UpcomingDate = nextReferenceDates.Upcoming;
		NextDate = nextReferenceDates.Next;
	}

	/// <summary>
	/// A default DateTime counts as unset and gives null; any type other than Upcoming uses
	/// NextDate.
	/// </summary>
	private DateTime? GetReferenceDate()
	{
		if (ReferenceDateType != ReferenceDateType.Upcoming)
		{
			if (!(NextDate != default(DateTime)))
			{
				return null;
			}
			return NextDate;
		}
		if (!(UpcomingDate != default(DateTime)))
		{
			return null;
		}
		return UpcomingDate;
	}
}
