/*
 * Holds an editable list of schedule entries and combines their validation with its own error
 * container; subclasses supply the trigger type every new entry is created with. The constructor
 * wires the error container, the remove command and a collection-change handler. That handler
 * subscribes each added entry's time, reference-date and error events, unsubscribes removed ones,
 * and reruns the duplicate check. Entry error changes are re-raised as this object's ErrorsChanged
 * together with a HasErrors notification.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Scheduler.Data.Type;
using SharedGui.ViewModels;
using vim.AppOp;

namespace SharedGui.Scheduler.ViewModels;

public abstract class ScheduleBaseViewModel : BaseViewModel, INotifyDataErrorInfo
{
	public ObservableCollection<ScheduleDataViewModel> Schedule { get; } = new ObservableCollection<ScheduleDataViewModel>();

	public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

	protected abstract TriggerType TriggerType { get; }

	protected ErrorsViewModel ErrorsVm { get; }

	/// <summary>
	/// True when the object's own container holds errors or when any entry reports errors of its
	/// own.
	/// </summary>
	public bool HasErrors
	{
		get
		{
			if (!ErrorsVm.HasErrors)
			{
				return Schedule.Any((ScheduleDataViewModel s) => s.HasErrors);
			}
			return true;
		}
	}

	public Command<ScheduleDataViewModel> RemoveScheduleDataCommand { get; }

	private bool _isReadOnly;

	public bool IsReadOnly
	{
		get
		{
			return _isReadOnly;
		}
		set
		{
			SetField(ref _isReadOnly, value, "IsReadOnly");
		}
	}

	protected ScheduleBaseViewModel()
	{
		ErrorsVm = new ErrorsViewModel(this);
		ErrorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
		RemoveScheduleDataCommand = new Command<ScheduleDataViewModel>(RemoveScheduleData);
		Schedule.CollectionChanged += Schedule_OnCollectionChanged;
	}

	/// <summary>
	/// Entries are validated first, and the duplicate check runs only when all of them pass, so the
	/// IsUnique flags read on the next line are fresh.
	/// </summary>
	public virtual bool IsValid()
	{
		if (!Schedule.All((ScheduleDataViewModel s) => s.IsValid()))
		{
			return false;
		}
		CheckDuplicates();
		return Schedule.All((ScheduleDataViewModel s) => s.IsUnique);
	}

	public void CreateScheduleData()
	{
		ScheduleDataViewModel item = new ScheduleDataViewModel(TriggerType, RemoveScheduleDataCommand);
		Schedule.Add(item);
	}

	public IEnumerable GetErrors(string propertyName)
	{
		return ErrorsVm.GetErrors(propertyName);
	}

	public void ClearErrors()
	{
		foreach (ScheduleDataViewModel item in Schedule)
		{
			item.ClearErrors();
		}
		ErrorsVm.Clear();
	}

	/// <summary>
	/// Null or unknown entries are ignored; removing the last entry adds a blank one at once, so
	/// removal through the command never leaves the list empty.
	/// </summary>
	private void RemoveScheduleData(ScheduleDataViewModel? value)
	{
		if (value == null)
		{
			return;
		}
		int num = Schedule.IndexOf(value);
		if (num >= 0)
		{
			Schedule.RemoveAt(num);
			if (!Schedule.Any())
			{
				CreateScheduleData();
			}
		}
	}

	/// <summary>
	/// Awaits the UI synchronization context first, so the IsUnique flags bound to the view are
	/// written there.
	/// </summary>
	private async Task CheckDuplicatesAsync()
	{
		await AsyncUtil.SynchronizationContextUI;
		CheckDuplicates();
	}

	/// <summary>
	/// Works on a snapshot of the list. For Custom, entries without a date keep their previous
	/// flag; otherwise an entry is unique when no entry with another Id has the same calendar date
	/// and Time. For example, 09:00 on the 3rd and 09:00 on the 4th are both unique for Custom, but
	/// for other trigger types only Time counts, so both are duplicates.
	/// </summary>
	private void CheckDuplicates()
	{
		List<ScheduleDataViewModel> source = Schedule.ToList();
		foreach (ScheduleDataViewModel item in source)
		{
			if (TriggerType == TriggerType.Custom && !item.ReferenceDate.HasValue)
			{
				continue;
			}
			if (TriggerType == TriggerType.Custom)
			{
				item.IsUnique = !source.Any((ScheduleDataViewModel i) => i.Id != item.Id && (i.ReferenceDate?.Date ?? default(DateTime?)) == (item.ReferenceDate?.Date ?? default(DateTime?)) && i.Time == item.Time);
			}
			else
			{
				item.IsUnique = !source.Any((ScheduleDataViewModel i) => i.Id != item.Id && i.Time == item.Time);
			}
		}
	}

	private void Schedule_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.NewItems != null)
		{
			foreach (ScheduleDataViewModel item in e.NewItems.OfType<ScheduleDataViewModel>())
			{
				item.TimeChanged += ScheduleData_OnTimeChanged;
				item.ReferenceDateChanged += ScheduleData_OnReferenceDateChanged;
				item.ErrorsChanged += ErrorsVm_OnErrorsChanged;
			}
		}
		if (e.OldItems != null)
		{
			foreach (ScheduleDataViewModel item2 in e.OldItems.OfType<ScheduleDataViewModel>())
			{
				item2.TimeChanged -= ScheduleData_OnTimeChanged;
				item2.ReferenceDateChanged -= ScheduleData_OnReferenceDateChanged;
				item2.ErrorsChanged -= ErrorsVm_OnErrorsChanged;
			}
		}
		CheckDuplicates();
	}

	private void ScheduleData_OnTimeChanged(object? sender, EventArgs e)
	{
		CheckDuplicatesAsync().ConfigureAwait(continueOnCapturedContext: false);
	}

	private void ScheduleData_OnReferenceDateChanged(object? sender, EventArgs e)
	{
		CheckDuplicatesAsync().ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// Serves both the container and every entry, so any error change refreshes the bound
	/// HasErrors.
	/// </summary>
	private void ErrorsVm_OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
	{
		this.ErrorsChanged?.Invoke(this, e);
		OnPropertyChanged("HasErrors");
	}
}
