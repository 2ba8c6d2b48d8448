/*
 * Turns a CollectionViewGroup keyed by a DateTime into a heading for the upcoming-schedule list;
 * other inputs pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Scheduler.Gui.Converters;

public class CollectionViewGroupToUpcomingGroupNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not CollectionViewGroup { } group)
        {
            return value;
        }

        var name = group.Name;
        if (name is not DateTime dateTime)
        {
            return name;
        }

        var ci = new CultureInfo(CultureInfo.CurrentUICulture.Name);
        // Only the calendar day is compared: any time today gets the resource's today heading
        // without a weekday; other days show weekday, day, month name and year in the UI culture.
        if (dateTime.Date != DateTime.Today)
        {
            return dateTime.ToString("dddd, dd MMMM yyyy", ci);
        }

        var date = dateTime.ToString("dd MMMM yyyy", ci);
        return string.Format(PellaTia.Resources.Scheduler_UpcomingSchedule_TodayWithDate, date);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
