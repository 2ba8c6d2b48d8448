/*
 * Builds a StrokeDashArray so that a circle's outline is drawn as one dash covering three quarters
 * of its circumference, followed by a gap covering the last quarter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SharedGui.Converters;

public class DiameterAndThicknessToStrokeDashArrayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || !double.TryParse(values[0].ToString(), out double diameter) ||
            !double.TryParse(values[1].ToString(), out double thickness))
        {
            // A missing or unparsable diameter or thickness gives a single zero entry.
            return new DoubleCollection(new double[1]);
        }

        double circumference = Math.PI * diameter;
        double unusedBorder = circumference * 0.75;
        double visibleBorder = circumference - unusedBorder;
        // WPF measures dash lengths in multiples of StrokeThickness, hence the division; diameter
        // 20 and thickness 2 give roughly {23.56, 7.85}.
        return new DoubleCollection(new double[] { unusedBorder / thickness, visibleBorder / thickness });
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
