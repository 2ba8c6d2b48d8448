/*
 * Maps an enum binding value to one of two Visibility values by comparing it with the names in the
 * converter parameter. Several names may be given, separated by '|'. Each name is parsed as the
 * value's own enum type. With FlagsComparison on, a match means the value has any listed flag set;
 * otherwise the value must equal one of the names.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SharedGui.Converters;

public class EnumToVisibilityConverter : IValueConverter
{
    public Visibility True { get; set; } = Visibility.Visible;

    public Visibility False { get; set; } = Visibility.Collapsed;

    public bool FlagsComparison { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is null)
            return False;
        if (value is not Enum currentValue)
            return False;

        string? comparisonValue = parameter.ToString();
        if (string.IsNullOrEmpty(comparisonValue))
        {
            return False;
        }

        // With parameter "Idle|Busy" and value Busy, equality gives True; with FlagsComparison,
        // any listed flag contained in the value matches.
        var enumParameters = comparisonValue.Split('|').Select(p => (Enum)Enum.Parse(value.GetType(), p));
        return FlagsComparison
            ? enumParameters.Any(currentValue.HasFlag)
                ? True
                : False
            : enumParameters.Any(value.Equals)
                ? True
                : False;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
