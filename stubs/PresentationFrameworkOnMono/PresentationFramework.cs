// Stand-in for WPF's PresentationFramework binding contracts (System.Windows.Data.IValueConverter,
// IMultiValueConverter, Binding.DoNothing) so the converters load and run under Mono in the tests.
using System;
using System.Globalization;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
        object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture);
    }

    public class Binding
    {
        /// <summary>Returned by a converter to leave the target (or source) unchanged.</summary>
        public static readonly object DoNothing = new object();
    }
}
