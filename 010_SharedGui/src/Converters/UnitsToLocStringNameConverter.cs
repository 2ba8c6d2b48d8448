/*
 * Gives the localized display name for a Units value, for showing measurement units in the
 * interface. Each of the eleven listed units maps to its own Resources string. Null, non-Units
 * values and any unit not listed fall back to the miles name. Conversion runs one way only, since
 * ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PellaTia;
using vim;

namespace SharedGui.Converters
{
    public class UnitsToLocStringNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The pattern match rejects null and values of other types, which skip to the fallback
            // below.
            if (value is Units values)
            {
                switch (values)
                {
                    case Units.Centi:
                        return Resources.Centimeters;
                    case Units.Feet:
                        return Resources.Feet;
                    case Units.Inches:
                        return Resources.Inches;
                    case Units.Kilo:
                        return Resources.Kilometers;
                    case Units.Meters:
                        return Resources.Meters;
                    case Units.MicroInches:
                        return Resources.Microinches;
                    case Units.Micro:
                        return Resources.Micrometers;
                    case Units.Miles:
                        return Resources.Miles;
                    case Units.Millimeters:
                        return Resources.Millimeters;
                    case Units.Mils:
                        return Resources.Mils;
                    case Units.Yards:
                        return Resources.Yards;
                }
            }
            // Input that no case matched ends here and shows the miles name, the same text as
            // Units.Miles.
            return Resources.Miles;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throwing here means bindings through this converter must not write back to their
            // source.
            throw new NotSupportedException();
        }
    }
}
