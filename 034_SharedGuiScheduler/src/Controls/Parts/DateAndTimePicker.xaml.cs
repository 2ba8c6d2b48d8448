/*
 * Code-behind for a date and time picker. It exposes the id, trigger type, selected date and time,
 * remove command, and read-only and removable flags as dependency properties. It also mirrors the
 * blackout date ranges of a ScheduleDataViewModel data context into the inner date picker. A data
 * context change moves the event subscription from the old view model to the new one, and each
 * BlackoutDatesChanged event copies the current list again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Scheduler.Proto;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls.Parts;

public partial class DateAndTimePicker
{
    public static readonly DependencyProperty RemoveCommandProperty = DependencyProperty.Register(
        nameof(RemoveCommand), typeof(ICommand), typeof(DateAndTimePicker));

    public static readonly DependencyProperty IdProperty =
        DependencyProperty.Register(nameof(Id), typeof(Guid), typeof(DateAndTimePicker));

    public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(nameof(Type),
        typeof(TriggerType), typeof(DateAndTimePicker));

    private static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register(nameof(SelectedDate),
        typeof(DateTime?), typeof(DateAndTimePicker));

    public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(nameof(SelectedTime),
        typeof(TimeSpan), typeof(DateAndTimePicker));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly),
        typeof(bool), typeof(DateAndTimePicker), new PropertyMetadata(false));

    /// <summary>
    /// IsReadOnly and IsRemovable both default to false; the other properties use their type
    /// defaults.
    /// </summary>
    public static readonly DependencyProperty IsRemovableProperty = DependencyProperty.Register(nameof(IsRemovable),
        typeof(bool), typeof(DateAndTimePicker), new PropertyMetadata(false));

    public DateAndTimePicker()
    {
        InitializeComponent();
        // Subscribing in the constructor means blackout dates follow every later data context
        // change, including the first assignment.
        DataContextChanged += OnDataContextChanged;
    }

    public ICommand RemoveCommand
    {
        get => (ICommand)GetValue(RemoveCommandProperty);

        set => SetValue(RemoveCommandProperty, value);
    }

    public Guid Id
    {
        get => (Guid)GetValue(IdProperty);

        set => SetValue(IdProperty, value);
    }

    public TriggerType Type
    {
        get => (TriggerType)GetValue(TypeProperty);

        set => SetValue(TypeProperty, value);
    }

    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);

        set => SetValue(SelectedDateProperty, value);
    }

    public TimeSpan SelectedTime
    {
        get => (TimeSpan)GetValue(SelectedTimeProperty);

        set => SetValue(SelectedTimeProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);

        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool IsRemovable
    {
        get => (bool)GetValue(IsRemovableProperty);

        set => SetValue(IsRemovableProperty, value);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing stops the old view model's later changes from reaching this picker, and
        // clearing removes its dates. If the new context is not a ScheduleDataViewModel, the
        // picker is left with no blackout dates.
        if (e.OldValue is ScheduleDataViewModel oldVm)
        {
            oldVm.BlackoutDatesChanged -= OnBlackoutDatesChanged;
            SetBlackoutDates([]);
        }

        if (e.NewValue is ScheduleDataViewModel newVm)
        {
            newVm.BlackoutDatesChanged += OnBlackoutDatesChanged;
            // The current list is copied immediately rather than waiting for the next
            // BlackoutDatesChanged event.
            SetBlackoutDates(newVm.BlackoutDates);
        }
    }

    private void OnBlackoutDatesChanged(object? sender, EventArgs e)
    {
        // The list comes from the sender, not from the current data context; any sender of another
        // type is ignored.
        if (sender is not ScheduleDataViewModel vm)
        {
            return;
        }

        SetBlackoutDates(vm.BlackoutDates);
    }

    private void SetBlackoutDates(IList<CalendarDateRange> blackoutDates)
    {
        // Clearing first makes each call a full replacement: a call with ranges A and B followed
        // by a call with B alone leaves only B. An empty list leaves no dates blacked out.
        DatePickerControl.BlackoutDates.Clear();
        foreach (var date in blackoutDates)
        {
            DatePickerControl.BlackoutDates.Add(date);
        }
    }
}
