/*
 * One-way binding converter that casts the bound value to a project item, which becomes null if it
 * is not one. It passes that item to the project previews cache and returns whatever the request
 * yields; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SharedGui.Scheduler.Helpers;

namespace SharedGui.Scheduler.Converters
{
    public class ImageProjectPreviewConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ProjectPreviewsCache.ProjectPreviewRequest(value as amazon.lib.RevisionControl.ProjectItem);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
