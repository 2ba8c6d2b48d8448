namespace settings
{
    public enum UnitsEnum
    {
        /// <summary>
        /// None is -1; the real units start at 0.
        /// </summary>
        None = -1,

        Feet_And_Inches,
        Meters,
        Millimeters,
        Decimal_Feet,

        // Units the 2D calibration and the distance fields name beside the four above.
        Centimeters,
        Inches,
        Inches_fractional,
        Canadian_inches,

        // The names other screens use for the same units. Default is the unset setting, shown as feet.
        Default = None,
        FeetInch = Feet_And_Inches, FeetInches = Feet_And_Inches, FeetFractional = Feet_And_Inches,
        Feet_fractional = Feet_And_Inches, UNITS_TYPE_FEET_INCHES = Feet_And_Inches,
        unit_imperial_fractionalFeet = Feet_And_Inches,
        Meter = Meters, TrueMeter = Meters, unit_metric_meter = Meters,
        Milimeter = Millimeters, unit_metric_millimetre = Millimeters,
        Feet = Decimal_Feet, FEET = Decimal_Feet, Feet_decimal = Decimal_Feet, unit_metric_feet = Decimal_Feet,
        INCH = Inches, Inches_decimal = Inches
    }
}
