/*
 * One-way binding converter that builds the tooltip for a UI project item through the ToolTip
 * extension method. Any other value, including null, yields null, and converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Scheduler.Library.Tasks.Extensions;
using SharedGui.Windows;

namespace SharedGui.Scheduler.Converters
{
    public class UiProjectItemToolTipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not UiProjectItem projectItem)
                return null;

            return projectItem.ToolTip();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
