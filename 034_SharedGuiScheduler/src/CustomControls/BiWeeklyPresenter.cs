/*
 * Calendar whose multi-range selection marks the dates a bi-weekly schedule falls on around the
 * displayed month. UpdateCalendar rebuilds the selection whenever the reference date, the week-day
 * set or the displayed month changes. A user click that alters the selection also triggers a
 * rebuild, which undoes the click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Scheduler.Library.Triggers;
using Scheduler.Proto;

namespace SharedGui.Scheduler.CustomControls
{
    public class BiWeeklyPresenter : Calendar
    {
        /// <summary>
        /// True while UpdateCalendar edits SelectedDates, so OnSelectedDatesChanged ignores those
        /// edits instead of recursing.
        /// </summary>
        private bool _automaticUpdate;

        public BiWeeklyPresenter()
        {
            SelectionMode = CalendarSelectionMode.MultipleRange;
            DisplayDateChanged += OnDisplayDateChanged;
        }

        public DateTime ReferenceDate
        {
            get => (DateTime)GetValue(ReferenceDateProperty);
            set => SetValue(ReferenceDateProperty, value);
        }

        public DaysOfTheWeek WeekDays
        {
            get => (DaysOfTheWeek)GetValue(WeekDaysProperty);
            set => SetValue(WeekDaysProperty, value);
        }

        public static readonly DependencyProperty ReferenceDateProperty = DependencyProperty.Register(
            nameof(ReferenceDate), typeof(DateTime), typeof(BiWeeklyPresenter),
            new PropertyMetadata(default(DateTime), ScheduleChangedCallback));

        public static readonly DependencyProperty WeekDaysProperty = DependencyProperty.Register(
            nameof(WeekDays), typeof(DaysOfTheWeek), typeof(BiWeeklyPresenter),
            new PropertyMetadata((DaysOfTheWeek)0, ScheduleChangedCallback));

        protected override void OnSelectedDatesChanged(SelectionChangedEventArgs e)
        {
            if (_automaticUpdate)
                return;

            UpdateCalendar();
        }

        private void OnDisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            UpdateCalendar();
        }

        private static void ScheduleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is BiWeeklyPresenter sp))
                return;

            sp.UpdateCalendar();
        }

        private void UpdateCalendar()
        {
            _automaticUpdate = true;
            SelectedDates.Clear();

            // With no week days or no reference date the calendar stays empty. The flag is cleared
            // here too, otherwise user clicks would no longer be reverted.
            if (WeekDays == 0 || ReferenceDate == default)
            {
                _automaticUpdate = false;
                return;
            }
            var displayedMonth = DisplayDate.Date;
            var startDate = new DateTime(displayedMonth.Year, displayedMonth.Month, 1);
            var displayedStartDate = startDate.AddDays(-14);
            var date = displayedStartDate > ReferenceDate ? displayedStartDate : ReferenceDate;
            // The window starts 14 days before the 1st of the displayed month. It ends 58 days
            // after the later of that start and the reference date. With an earlier reference
            // date, it runs from 14 days before the 1st to 44 days after it.
            var displayedEndDate = date.AddDays(58);

            for (var next = BiWeekly.GetNextDate(ReferenceDate, WeekDays, displayedStartDate);
                 next < displayedEndDate;
                 next = BiWeekly.GetNextDate(ReferenceDate, WeekDays, next.AddDays(1)))
            {
                // The window can begin before the reference date, so earlier hits are dropped.
                // Each search resumes the day after the last hit so that the loop advances.
                if (next < ReferenceDate)
                    continue;

                SelectedDates.Add(next);
            }

            _automaticUpdate = false;
        }
    }
}
