using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SharedGui.Converters;

/// <summary>
/// Evaluates several boolean bindings (all of them, or any, see <see cref="CheckType"/>) to one of two values.
/// A binding that isn't a boolean (unset, null) counts as false.
/// </summary>
public class MultiBooleanToValueConverter<T> : IMultiValueConverter
{
    public MultiBooleanToValueConverter(T trueValue, T falseValue)
    {
        True  = trueValue;
        False = falseValue;
    }

    public T True { get; set; }

    public T False { get; set; }

    public MultiBooleanCheckType CheckType { get; set; } = MultiBooleanCheckType.All;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length == 0)
            return False;
        var result = CheckType == MultiBooleanCheckType.Any
            ? values.Any(v => v is true)
            : values.All(v => v is true);
        return result ? True : False;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
