/*
 * Keeps a TimeSpan SelectedTime in sync with separate hour, minute and AM/PM properties that a
 * template shows as two combo boxes and a designator toggle. The constructor reads the culture's
 * short time pattern to choose 24-hour or 12-hour mode, builds the two-digit item lists and sets
 * the defaults. A change to SelectedTime sets IsPm, SelectedHours and SelectedMinutes; their
 * callbacks rebuild SelectedTime from the parts, which gives back the same value and so stops
 * there. In the template, the toggle shifts the time by 12 hours, and the editable combo boxes
 * keep typed text to two digits and snap it to a listed item when they lose focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using SharedGui.Data;

namespace SharedGui.CustomControls;

public class TimePicker : Control
{
    #region StaticAndReadOnly

    /// <summary>
    /// Fallback keys that GuessUserInput uses when the typed text matches no item: 0 in 24-hour
    /// mode and 12 in 12-hour mode for hours, and 0 for minutes.
    /// </summary>
    private readonly int _defaultHours;
    private readonly int _defaultMinutes;
    private readonly bool _is24HoursFormat;
    /// <summary>
    /// Set only at the end of the constructor; until then the hours, minutes and IsPm callbacks
    /// return at once, so assigning the defaults does not touch SelectedTime.
    /// </summary>
    private readonly bool _initialized;
    /// <summary>
    /// Read once from CurrentCulture in the static constructor and shared by every instance, while
    /// the 12/24-hour choice is made per instance.
    /// </summary>
    private static string AmDesignator { get; }
    private static string PmDesignator { get; }

    #endregion

    #region DependencyProperties

    /// <summary>
    /// Provides a <see cref="Dictionary{TKey,TValue}"/> of hours with values
    /// from 0 to 23, if is24HoursFormat is <see langword="true"/>, or
    /// from 1 to 12, otherwise, for a <see cref="ComboBox"/> to show hours variants.
    /// </summary>
    public static readonly DependencyProperty HoursItemsSourceProperty =
        DependencyProperty.Register(nameof(HoursItemsSource), typeof(Dictionary<int, string>), typeof(TimePicker), new PropertyMetadata(default));

    /// <summary>
    /// Provides a <see cref="Dictionary{TKey,TValue}"/> of minutes with values
    /// from 0 to 59 for a <see cref="ComboBox"/> to show minutes variants.
    /// </summary>
    public static readonly DependencyProperty MinutesItemsSourceProperty =
        DependencyProperty.Register(nameof(MinutesItemsSource), typeof(Dictionary<int, string>), typeof(TimePicker), new PropertyMetadata(default));

    /// <summary>
    /// Provides an <see cref="int"/> of selected hours.
    /// </summary>
    public static readonly DependencyProperty SelectedHoursProperty =
        DependencyProperty.Register(nameof(SelectedHours), typeof(int), typeof(TimePicker), new PropertyMetadata(0, OnSelectedHoursChanged));

    /// <summary>
    /// Provides an <see cref="int"/> of selected minutes.
    /// </summary>
    public static readonly DependencyProperty SelectedMinutesProperty =
        DependencyProperty.Register(nameof(SelectedMinutes), typeof(int), typeof(TimePicker), new PropertyMetadata(0, OnSelectedMinutesChanged));

    /// <summary>
    /// Provides a <see cref="string"/> of current
    /// time designator (AM or PM).
    /// </summary>
    public static readonly DependencyProperty TimeDesignatorProperty =
        DependencyProperty.Register(nameof(TimeDesignator), typeof(string), typeof(TimePicker), new PropertyMetadata(default));

    /// <summary>
    /// Indicates if there is a Time Designator PM active.
    /// </summary>
    public static readonly DependencyProperty IsPmProperty =
        DependencyProperty.Register(nameof(IsPm), typeof(bool?), typeof(TimePicker), new PropertyMetadata(default, OnIsPmChanged));

    /// <summary>
    /// Provides a <see cref="TimeSpan"/> of selected time.
    /// </summary>
    public static readonly DependencyProperty SelectedTimeProperty =
        DependencyProperty.Register(nameof(SelectedTime), typeof(TimeSpan), typeof(TimePicker), new PropertyMetadata(default(TimeSpan), OnSelectedTimeChanged));

    public static readonly DependencyProperty IsEditableProperty =
        DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(TimePicker), new PropertyMetadata(false));

    public static readonly DependencyProperty IsTextSearchableProperty =
        DependencyProperty.Register(nameof(IsTextSearchable), typeof(bool), typeof(TimePicker), new PropertyMetadata(false));

    #endregion

    #region Members

    /// <summary>
    /// Provides a <see cref="Dictionary{TKey,TValue}"/> of hours with values
    /// from 0 to 23, if is24HoursFormat is <see langword="true"/>, or
    /// from 1 to 12, otherwise, for a <see cref="ComboBox"/> to show hours variants.
    /// </summary>
    public Dictionary<int, string> HoursItemsSource
    {
        get => (Dictionary<int, string>)GetValue(HoursItemsSourceProperty);
        set => SetValue(HoursItemsSourceProperty, value);
    }

    /// <summary>
    /// Provides a <see cref="Dictionary{TKey,TValue}"/> of minutes with values
    /// from 0 to 59 for a <see cref="ComboBox"/> to show minutes variants.
    /// </summary>
    public Dictionary<int, string> MinutesItemsSource
    {
        get => (Dictionary<int, string>)GetValue(MinutesItemsSourceProperty);
        set => SetValue(MinutesItemsSourceProperty, value);
    }

    /// <summary>
    /// Provides an <see cref="int"/> of selected hours.
    /// </summary>
    public int SelectedHours
    {
        get => (int)GetValue(SelectedHoursProperty);
        set => SetValue(SelectedHoursProperty, value);
    }

    /// <summary>
    /// Provides an <see cref="int"/> of selected minutes.
    /// </summary>
    public int SelectedMinutes
    {
        get => (int)GetValue(SelectedMinutesProperty);
        set => SetValue(SelectedMinutesProperty, value);
    }

    /// <summary>
    /// Provides a <see cref="string"/> of current
    /// time designator (AM or PM).
    /// </summary>
    public string TimeDesignator
    {
        get => (string)GetValue(TimeDesignatorProperty);
        set => SetValue(TimeDesignatorProperty, value);
    }

    /// <summary>
    /// Indicates if there is a Time Designator PM active.
    /// </summary>
    public bool? IsPm
    {
        get => (bool?)GetValue(IsPmProperty);
        set => SetValue(IsPmProperty, value);
    }

    /// <summary>
    /// Provides a <see cref="TimeSpan"/> of selected time.
    /// </summary>
    public TimeSpan SelectedTime
    {
        get => (TimeSpan)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    public bool IsEditable
    {
        get => (bool)GetValue(IsEditableProperty);
        set => SetValue(IsEditableProperty, value);
    }

    public bool IsTextSearchable
    {
        get => (bool)GetValue(IsTextSearchableProperty);
        set => SetValue(IsTextSearchableProperty, value);
    }

    #endregion

    #region Constructors

    static TimePicker()
    {
        AmDesignator = CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator;
        PmDesignator = CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator;
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TimePicker), new FrameworkPropertyMetadata(typeof(TimePicker)));
    }

    public TimePicker()
    {
        // An uppercase 'H' in the short time pattern marks a 24-hour clock; any pattern without it
        // gives 12-hour mode.
        _is24HoursFormat = (CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture).DateTimeFormat.ShortTimePattern.Contains('H');
        HoursItemsSource = GetHoursItemsSource(_is24HoursFormat);
        MinutesItemsSource = GetMinutesItemsSource();

        // The keys were added in ascending order, so the default is 0 in 24-hour mode and 12 in
        // 12-hour mode; 12 with IsPm false stands for midnight, which matches the zero
        // SelectedTime.
        _defaultHours = _is24HoursFormat ? HoursItemsSource.Keys.First() : HoursItemsSource.Keys.Last();
        SelectedHours = _defaultHours;

        _defaultMinutes = MinutesItemsSource.Keys.First();
        SelectedMinutes = _defaultMinutes;

        // null means no AM/PM in 24-hour mode; in 12-hour mode false starts the control on AM.
        IsPm = _is24HoursFormat ? null : (bool?)false;

        // Set here directly because OnIsPmChanged still returns early while _initialized is false.
        TimeDesignator = !_is24HoursFormat ? AmDesignator : string.Empty;

        // Equal to the property's default, so no change callback fires and the parts set above are
        // left as they are.
        SelectedTime = TimeSpan.Zero;

        _initialized = true;
    }

    #endregion

    #region Overrides

    public override void OnApplyTemplate()
    {
        if (GetTemplateChild("PART_DesignatorToggler") is ToggleButton designatorToggler)
        {
            designatorToggler.Click += (_, _) =>
            {
                // Reads IsPm as it stands when Click runs: true adds 12 hours, false or null
                // subtracts 12. For example, 09:30 with IsPm true becomes 21:30, and
                // OnSelectedTimeChanged then sets SelectedHours to 9.
                var timeSpan = IsPm switch
                {
                    false => new TimeSpan(SelectedTime.Hours - 12, SelectedTime.Minutes, 0),
                    null => new TimeSpan(SelectedTime.Hours - 12, SelectedTime.Minutes, 0),
                    true => new TimeSpan(SelectedTime.Hours + 12, SelectedTime.Minutes, 0)
                };

                SelectedTime = timeSpan;
            };
        }

        if (GetTemplateChild("PART_MinutesSelector") is ComboBox minutesComboBox)
        {
            // On focus loss the typed text is snapped to a listed minute, with 00 as the fallback.
            minutesComboBox.LostFocus += (s, _) => GuessUserInput(s as ComboBox, MinutesItemsSource, _defaultMinutes);

            // PART_EditableTextBox belongs to the ComboBox's own template, so it is looked up once
            // the ComboBox has loaded; the handler removes itself so a later Loaded does not
            // attach the text filter a second time.
            void OnMinutesComboBoxLoaded(object o, RoutedEventArgs routedEventArgs)
            {
                minutesComboBox.Loaded -= OnMinutesComboBoxLoaded;

                if (minutesComboBox.Template.FindName("PART_EditableTextBox", minutesComboBox) is TextBox textBox)
                {
                    textBox.TextChanged += EditableCombobox_OnTextChanged;
                }
            }

            minutesComboBox.Loaded += OnMinutesComboBoxLoaded;
        }

        if (GetTemplateChild("PART_HoursSelector") is ComboBox hoursComboBox)
        {
            // Same as for minutes, with the hours list and the default hour as the fallback.
            hoursComboBox.LostFocus += (s, _) => GuessUserInput(s as ComboBox, HoursItemsSource, _defaultHours);

            void OnHoursComboBoxLoaded(object o, RoutedEventArgs routedEventArgs)
            {
                hoursComboBox.Loaded -= OnHoursComboBoxLoaded;

                if (hoursComboBox.Template.FindName("PART_EditableTextBox", hoursComboBox) is TextBox textBox)
                {
                    textBox.TextChanged += EditableCombobox_OnTextChanged;
                }
            }

            hoursComboBox.Loaded += OnHoursComboBoxLoaded;
        }

        base.OnApplyTemplate();
    }

    #endregion

    #region DependencyPropertiesChangedHandling

    /// <summary>
    /// Keeps an editable combo box's text to at most two digits by dropping other characters and
    /// cutting the rest, so "1a23" becomes "12".
    /// </summary>
    private static void EditableCombobox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // Empty text is left alone, which lets the user clear the box.
        if (string.IsNullOrEmpty(textBox.Text)) return;

        // Text that already passes the filter returns here, so the second TextChanged raised by
        // the assignment below does not rewrite it again.
        if (textBox.Text.All(char.IsDigit) && textBox.Text.Length <= 2) return;

        var regex = string.Join(string.Empty, textBox.Text.Where(char.IsDigit));

        var text = !string.IsNullOrEmpty(regex) ? regex[..Math.Min(2, regex.Length)] : string.Empty;
        textBox.Text = text;
        // Moves the caret to the end, because replacing Text would otherwise leave it at the
        // start.
        textBox.CaretIndex = text.Length;
    }

    /// <summary>
    /// Runs when an editable combo box loses focus: its digits pick the first item whose two-digit
    /// label contains them, in ascending key order. In 12-hour mode "3" gives "03" and "1" gives
    /// "01"; no digits, or digits such as "99" that no label contains, fall back to defaultKey.
    /// </summary>
    private static void GuessUserInput(ComboBox comboBox, Dictionary<int, string> items, int defaultKey)
    {
        if (comboBox?.IsEditable != true) return;
        if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is not TextBox textBox) return;

        // defaultKey must be a key in items, or First throws; the keys passed in come from these
        // same lists.
        var defaultItem = items.First(kvp => kvp.Key == defaultKey);

        textBox.Text = string.Join(string.Empty, textBox.Text.Where(char.IsDigit));

        // Unacceptable value.
        if (string.IsNullOrEmpty(textBox.Text))
        {
            textBox.Text = defaultItem.Value;
            comboBox.SelectedItem = defaultItem;
            return;
        }

        if (!items.Any(kvp => kvp.Value.Contains(textBox.Text)))
        {
            textBox.Text = defaultItem.Value;
            comboBox.SelectedItem = defaultItem;
            return;
        }

        // Acceptable value, try to guess what user wants.
        var userItem = items.First(kvp => kvp.Value.Contains(textBox.Text));

        textBox.Text = userItem.Value;
        comboBox.SelectedItem = userItem;
    }

    private static void OnSelectedHoursChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TimePicker timePicker || !timePicker._initialized) return;
        if (e.NewValue is not int hour) return;

        // In 12-hour mode the shown hour and the AM/PM flag are turned into a 24-hour value, so 7
        // with IsPm true gives 19; minutes come from the current SelectedTime.
        var hours = !timePicker._is24HoursFormat && timePicker.IsPm != null
            ? Convert12To24Hours(hour, timePicker.IsPm.Value)
            : hour;

        timePicker.SelectedTime = new TimeSpan(hours, timePicker.SelectedTime.Minutes, 0);
    }

    private static void OnSelectedMinutesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TimePicker timePicker || !timePicker._initialized) return;
        if (e.NewValue is not int minutes) return;

        // Keeps the hours of the current SelectedTime and replaces only the minutes.
        timePicker.SelectedTime = new TimeSpan(timePicker.SelectedTime.Hours, minutes, 0);
    }

    /// <summary>
    /// In 12-hour mode the shown designator follows IsPm: true gives PM, false gives AM, and null
    /// gives an empty string.
    /// </summary>
    private static void OnIsPmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TimePicker timePicker || !timePicker._initialized) return;
        if (timePicker._is24HoursFormat) return;

        var isPm = e.NewValue as bool?;

        timePicker.TimeDesignator = isPm.HasValue ? (isPm.Value ? PmDesignator : AmDesignator) : string.Empty;
    }

    /// <summary>
    /// Spreads a new time into its parts. IsPm is set before SelectedHours so that the hours
    /// callback converts with the new flag: 13:05 sets IsPm true and hours 1, and the callback
    /// rebuilds 13:05, which is unchanged and so raises no further callback.
    /// </summary>
    private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TimePicker timePicker) return;
        if (e.NewValue is not TimeSpan time) return;

        timePicker.IsPm = timePicker._is24HoursFormat ? null : time.Hours >= 12;
        timePicker.SelectedHours = !timePicker._is24HoursFormat ? Convert24To12Hours(time.Hours) : time.Hours;
        timePicker.SelectedMinutes = time.Minutes;
    }

    /// <summary>
    /// Turns 0 into 12, keeps 1 to 12, and takes 12 from 13 to 23, so 15 becomes 3.
    /// </summary>
    private static int Convert24To12Hours(int hours)
    {
        if (hours == 0) return 12;

        return hours <= 12 ? hours : hours - 12;
    }

    /// <summary>
    /// 12 AM becomes 0 and 12 PM stays 12; other hours gain 12 only for PM, so 7 PM becomes 19.
    /// </summary>
    private static int Convert12To24Hours(int hours, bool isPm)
    {
        if (hours == 12) return isPm ? 12 : 0;

        return !isPm ? hours : hours + 12;
    }

    #endregion
    
    /// <summary>
    /// Keys 0 to 23 or 1 to 12, each with a two-digit label such as "07" that is used both for
    /// display and for matching typed text.
    /// </summary>
    private static Dictionary<int, string> GetHoursItemsSource(bool is24HoursFormat)
    {
        return (is24HoursFormat ? Enumerable.Range(0, 24) : Enumerable.Range(1, 12))
            .ToDictionary(h => h, h => h.ToString().PadLeft(2, '0'));
    }

    /// <summary>
    /// Keys 0 to 59 with two-digit labels "00" to "59".
    /// </summary>
    private static Dictionary<int, string> GetMinutesItemsSource()
    {
        return Enumerable.Range(0, 60)
            .ToDictionary(m => m, m => m.ToString().PadLeft(2, '0'));
    }
}
