/*
 * Copies the schedule view model's blackout date ranges into the end date control's BlackoutDates.
 * It keeps them in step by subscribing to the view model's change event. When the DataContext is
 * swapped, it unsubscribes from the old view model and subscribes to the new one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class ScheduleControl : UserControl
{
    public ScheduleControl()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ScheduleViewModel oldScheduleVm)
        {
            oldScheduleVm.BlackoutDatesChanged -= OnBlackoutDatesChanged;
            // Clearing here drops the old view model's dates, so none linger if the new
            // DataContext is not a schedule view model.
            SetBlackoutDates([]);
        }

        if (e.NewValue is ScheduleViewModel newScheduleVm)
        {
            newScheduleVm.BlackoutDatesChanged += OnBlackoutDatesChanged;
            SetBlackoutDates(newScheduleVm.BlackoutDates);
        }
    }

    private void OnBlackoutDatesChanged(object sender, System.EventArgs e)
    {
        if (sender is not ScheduleViewModel scheduleVm)
        {
            return;
        }

        SetBlackoutDates(scheduleVm.BlackoutDates);
    }

    private void SetBlackoutDates(IList<CalendarDateRange> blackoutDates)
    {
        // The collection is cleared before refilling so it matches the given list exactly, and an
        // empty list leaves no blackout dates.
        EndDateControl.BlackoutDates.Clear();

        foreach (var blackoutDate in blackoutDates)
        {
            EndDateControl.BlackoutDates.Add(blackoutDate);
        }
    }
}
