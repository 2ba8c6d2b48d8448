/*
 * A date-range pager control: from the bounds MinDate and MaxDate and a window length Interval it
 * keeps a current window, IntervalMinDate to IntervalMaxDate, and lets the user move it with four
 * optional template buttons. Changing a bound, the interval or ReversedOrder reruns
 * SetInitialStates, which places the window at the start or, when reversed, the end of the range.
 * Each button click moves the window, then UpdateButtonsStates shows or collapses the buttons and
 * Changed is raised with the new window. Setting either window edge also refreshes its short-date
 * string property for display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Data;

namespace SharedGui.CustomControls
{
    public class DatesFilter : Control
    {
        /// <summary>
        /// Template parts found in OnApplyTemplate; each stays null when the template lacks it, and
        /// UpdateButtonsStates then skips it.
        /// </summary>
        private Button _firstDateButton;
        private Button _prevButton;
        private Button _nextButton;
        private Button _lastDateButton;

        /// <summary>
        /// Bounds of the whole range and the window length; a change to any of these, or to
        /// ReversedOrder, recomputes the window from scratch.
        /// </summary>
        public static readonly DependencyProperty MinDateProperty;
        public static readonly DependencyProperty MaxDateProperty;
        public static readonly DependencyProperty IntervalProperty;

        /// <summary>
        /// Current window edges; each DateTime edge has a string twin that its change callback
        /// fills with the date-only short format.
        /// </summary>
        public static readonly DependencyProperty IntervalMinDateProperty;
        public static readonly DependencyProperty IntervalMinDateStringProperty;
        public static readonly DependencyProperty IntervalMaxDateProperty;
        public static readonly DependencyProperty IntervalMaxDateStringProperty;

        public static readonly DependencyProperty ReversedOrderProperty;

        /// <summary>
        /// Raised with the new window after any button moves it, and after SetInitialStates once
        /// the control is loaded.
        /// </summary>
        public event EventHandler<DatesFilterChangedArgs> Changed;

        public DateTime MinDate
        {
            get => (DateTime)GetValue(MinDateProperty);
            set => SetValue(MinDateProperty, value);
        }

        public DateTime MaxDate
        {
            get => (DateTime)GetValue(MaxDateProperty);
            set => SetValue(MaxDateProperty, value);
        }

        public TimeSpan Interval
        {
            get => (TimeSpan) GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public DateTime IntervalMinDate
        {
            get => (DateTime) GetValue(IntervalMinDateProperty);
            set => SetValue(IntervalMinDateProperty, value);
        }

        public string IntervalMinDateString
        {
            get => (string)GetValue(IntervalMinDateStringProperty);
            set => SetValue(IntervalMinDateStringProperty, value);   
        }

        public DateTime IntervalMaxDate
        {
            get => (DateTime) GetValue(IntervalMaxDateProperty);
            set => SetValue(IntervalMaxDateProperty, value);
        }

        public string IntervalMaxDateString
        {
            get => (string) GetValue(IntervalMaxDateStringProperty);
            set => SetValue(IntervalMaxDateStringProperty, value);
        }

        public bool ReversedOrder
        {
            get => (bool) GetValue(ReversedOrderProperty);
            set => SetValue(ReversedOrderProperty, value);
        }

        /// <summary>
        /// The MinValue and MaxValue defaults make SetInitialStates return early until both bounds
        /// are given real dates; the interval falls back to 14 days when none is set.
        /// </summary>
        static DatesFilter()
        {
            MinDateProperty = DependencyProperty.Register("MinDate", typeof(DateTime),
                typeof(DatesFilter),
                new PropertyMetadata(DateTime.MinValue, InitialStatesChanged));

            MaxDateProperty = DependencyProperty.Register("MaxDate", typeof(DateTime),
                typeof(DatesFilter),
                new PropertyMetadata(DateTime.MaxValue, InitialStatesChanged));

            IntervalProperty = DependencyProperty.Register("Interval", typeof(TimeSpan), typeof(DatesFilter),
                new PropertyMetadata(TimeSpan.FromDays(14), InitialStatesChanged));

            IntervalMinDateProperty = DependencyProperty.Register("IntervalMinDate", typeof(DateTime),
                typeof(DatesFilter),
                new PropertyMetadata(new DateTime(), IntervalMinDateChanged));

            IntervalMinDateStringProperty = DependencyProperty.Register("IntervalMinDateString", typeof(string), typeof(DatesFilter), new PropertyMetadata(null));


            IntervalMaxDateProperty = DependencyProperty.Register("IntervalMaxDate", typeof(DateTime),
                typeof(DatesFilter),
                new PropertyMetadata(new DateTime(), IntervalMaxDateChanged));

            IntervalMaxDateStringProperty = DependencyProperty.Register("IntervalMaxDateString", typeof(string), typeof(DatesFilter), new PropertyMetadata(null));




            ReversedOrderProperty = DependencyProperty.Register("ReversedOrder",  typeof(bool), typeof(DatesFilter),
                new PropertyMetadata(false, InitialStatesChanged));


            // Points the default style key at this type, so the theme style keyed by DatesFilter
            // supplies the template and its PART_ buttons.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DatesFilter),
                new FrameworkPropertyMetadata(typeof(DatesFilter)));
        }

        /// <summary>
        /// Hooks each part that exists, then calls SetInitialStates so button visibility reflects
        /// bounds that were set before the template was applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            if (GetTemplateChild("PART_FirstDateButton") is Button firstDateButton)
            {
                _firstDateButton = firstDateButton;
                _firstDateButton.Click += FirstDateButton_OnClick;
            }

            if (GetTemplateChild("PART_PrevButton") is Button prevButton)
            {
                _prevButton = prevButton;
                _prevButton.Click += PrevButton_OnClick;
            }

            if (GetTemplateChild("PART_NextButton") is Button nextButton)
            {
                _nextButton = nextButton;
                _nextButton.Click += NextButton_OnClick;
            }

            if (GetTemplateChild("PART_LastDateButton") is Button lastDateButton)
            {
                _lastDateButton = lastDateButton;
                _lastDateButton.Click += LastDateButton_OnClick;
            }

            SetInitialStates();
            
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Shared callback for MinDate, MaxDate, Interval and ReversedOrder; the current window
        /// position is discarded and rebuilt.
        /// </summary>
        private static void InitialStatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DatesFilter datesFilter))
                return;
            
            datesFilter.SetInitialStates();
        }

        private static void IntervalMinDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DatesFilter datesFilter))
                return;

            // Format "d" is the current culture's short date pattern, so the time of day is
            // dropped from the string.
            datesFilter.IntervalMinDateString = datesFilter.IntervalMinDate.ToString("d");
        }

        private static void IntervalMaxDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DatesFilter datesFilter))
                return;

            datesFilter.IntervalMaxDateString = datesFilter.IntervalMaxDate.ToString("d");
        }

        /// <summary>
        /// Returns without touching the window while the interval is zero or either bound is
        /// default or still at its registered extreme; otherwise places the window, refreshes the
        /// buttons and notifies.
        /// </summary>
        private void SetInitialStates()
        {
            if (Interval == TimeSpan.Zero)
                return;

            if (MinDate == default || MaxDate == default)
                return;

            if (MinDate == DateTime.MinValue || MaxDate == DateTime.MaxValue)
                return;

            // When the range fits in one interval the window is the range itself; e.g. bounds 10
            // days apart with a 14-day interval give a window equal to the bounds.
            if (MaxDate - MinDate <= Interval)
            {
                IntervalMaxDate = MaxDate;
                IntervalMinDate = MinDate;
            }
            else if (ReversedOrder)
            {
                IntervalMaxDate = MaxDate;
                // The window ends at MaxDate and starts Interval minus one day earlier; e.g.
                // MaxDate at day 30 midnight with 14 days gives a start at day 17 midnight, 14
                // calendar days counting both ends.
                IntervalMinDate = MaxDate - Interval + TimeSpan.FromDays(1.0);
            }
            else
            {
                IntervalMinDate = MinDate;
                // Forward window: starts at MinDate and ends one millisecond before MinDate plus
                // Interval.
                IntervalMaxDate = GetIntervalMaxDate(MinDate);
            }

            UpdateButtonsStates();

            // Changed is held back until the control is loaded, so bounds bound during
            // construction do not raise it.
            if (IsLoaded)
            {
                if (IntervalMinDate != default && IntervalMaxDate != default)
                {
                    Changed?.Invoke(this, new DatesFilterChangedArgs(IntervalMinDate, IntervalMaxDate));   
                }
            }
        }

        /// <summary>
        /// Prev shows while the window starts after MinDate and Next while it ends before MaxDate;
        /// First and Last also need the bound to differ from its MinValue or MaxValue default.
        /// Collapsed, not Hidden, is used, so hidden buttons take no layout space.
        /// </summary>
        private void UpdateButtonsStates()
        {
            if (_firstDateButton != null)
            {
                _firstDateButton.Visibility = IntervalMinDate > MinDate && MinDate != DateTime.MinValue
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (_prevButton != null)
            {
                _prevButton.Visibility = IntervalMinDate > MinDate
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (_nextButton != null)
            {
                _nextButton.Visibility = IntervalMaxDate < MaxDate
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (_lastDateButton != null)
            {
                _lastDateButton.Visibility = IntervalMaxDate < MaxDate && MaxDate != DateTime.MaxValue
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Jumps to a full-length window starting at MinDate.
        /// </summary>
        private void FirstDateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
                return;
            
            IntervalMinDate = MinDate;
            IntervalMaxDate = GetIntervalMaxDate(MinDate);
            UpdateButtonsStates();
            Changed?.Invoke(this, new DatesFilterChangedArgs(IntervalMinDate, IntervalMaxDate));
        }

        private void PrevButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button prevButton))
                return;

            // Steps back one Interval, clamping the start at MinDate, then derives the end from
            // the new start, capped at MaxDate. Example: MinDate day 1, start day 10, 14 days: day
            // 10 minus 14 falls before day 1, so the start becomes day 1 and the end day 15 minus
            // 1 ms.
            IntervalMinDate = IntervalMinDate - Interval >= MinDate
                ? IntervalMinDate - Interval
                : MinDate;

            IntervalMaxDate = GetIntervalMaxDate(IntervalMinDate) <= MaxDate
                ? GetIntervalMaxDate(IntervalMinDate)
                : MaxDate;

            UpdateButtonsStates();
            Changed?.Invoke(this, new DatesFilterChangedArgs(IntervalMinDate, IntervalMaxDate));
        }

        private void NextButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button nextButton))
                return;

            // Steps forward one Interval; the end is capped at MaxDate, so the last window can be
            // shorter. Example: start day 1, 14 days, MaxDate day 20: new start day 15,
            // GetIntervalMaxDate gives day 29 minus 1 ms, which passes MaxDate, so the end becomes
            // day 20.
            IntervalMinDate = IntervalMinDate + Interval >= MinDate
                ? IntervalMinDate + Interval
                : MinDate;

            IntervalMaxDate = GetIntervalMaxDate(IntervalMinDate) <= MaxDate
                ? GetIntervalMaxDate(IntervalMinDate)
                : MaxDate;

            UpdateButtonsStates();
            Changed?.Invoke(this, new DatesFilterChangedArgs(IntervalMinDate, IntervalMaxDate));
        }

        private void LastDateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
                return;

            // Window ending exactly at MaxDate and starting one full Interval earlier.
            IntervalMinDate = MaxDate - Interval;
            IntervalMaxDate = MaxDate;
            UpdateButtonsStates();
            Changed?.Invoke(this, new DatesFilterChangedArgs(IntervalMinDate, IntervalMaxDate));
        }

        /// <summary>
        /// Last instant of a window starting at minDate, so consecutive windows share no instant;
        /// e.g. start day 1 midnight with 14 days ends at day 14, 23:59:59.999.
        /// </summary>
        private DateTime GetIntervalMaxDate(DateTime minDate)
        {
            return minDate + Interval - TimeSpan.FromMilliseconds(1);
        }
    }
}
