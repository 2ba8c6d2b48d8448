using System;
using System.Globalization;
using System.Windows.Data;

namespace SharedGui.Converters;

/// <summary>
/// Converts a boolean to one of two values of <typeparamref name="T"/>; anything that isn't true gives False.
/// </summary>
public class BooleanToValueConverter<T> : IValueConverter
{
    public BooleanToValueConverter(T trueValue, T falseValue)
    {
        True  = trueValue;
        False = falseValue;
    }

    public T True { get; set; }

    public T False { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? True : False;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is T t && Equals(t, True);
}
