/*
 * Converts between an enum-valued source and a radio button's checked state, using the binding's
 * ConverterParameter as the name of the enum value that the button stands for.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SharedGui.Converters;

public class RadioButtonConverter : IValueConverter
{
    /// <summary>
    /// The value's string form must equal the parameter ignoring case; for example, a value whose
    /// ToString gives "Fast" with parameter "fast" gives true, and a null value gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string checkValue = value?.ToString();
        string targetValue = parameter?.ToString() ?? String.Empty;
        return checkValue?.Equals(targetValue, StringComparison.InvariantCultureIgnoreCase) ?? false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var useValue = parameter?.ToString();
        // Only a checked button writes back; unchecking returns DoNothing, so the source keeps the
        // value chosen by the newly checked button.
        return (value != null && value.Equals(true))
               ? Enum.Parse(targetType, useValue)
               : Binding.DoNothing;
    }
}
