/*
 * Turns a TimeSpan into localized duration text built from day, hour, minute and second pieces,
 * and passes any other value through as its string. Each piece is formatted from its own resource
 * string.
 */
using System;
using PellaTia;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SharedGui.Converters;

public class TimeSpanToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (!(value is TimeSpan span))
        {
            return value?.ToString();
        }

        var result = new List<string>();
        if (span.Days > 0)
        {
            result.Add(string.Format(Resources.Scheduler_TimeFormatForDuration_Days, span.Days));
        }
        // Once a larger unit has been added, every smaller unit follows even at zero: 1 day 0 h 5
        // min 0 s gives day, hour (0), minute (5) and second (0) pieces.
        if (span.Hours > 0 || result.Any())
        {
            result.Add(string.Format(Resources.Scheduler_TimeFormatForDuration_Hours, span.Hours));
        }
        if (span.Minutes > 0 || result.Any())
        {
            result.Add(string.Format(Resources.Scheduler_TimeFormatForDuration_Minutes, span.Minutes));
        }
        if (span.Seconds > 0 || result.Any())
        {
            result.Add(string.Format(Resources.Scheduler_TimeFormatForDuration_Seconds, span.Seconds));
        }

        // The pieces are joined with no separator, so any spacing must come from the resource
        // formats. A zero or negative span adds no pieces and gives an empty string.
        return string.Join(string.Empty, result).Trim();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
