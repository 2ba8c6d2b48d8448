/*
 * Maps length and slope unit enum values to fixed strings used as localization keys, one string
 * per listed value, with a shared "None" fallback for anything else.
 */
using settings;
using UnitsEnum = settings.UnitsEnum;

public static class UnitsExtensions
{
    public static string GetLocalizationKey(this UnitsEnum units)
    {
        switch (units)
        {
            case UnitsEnum.Feet_And_Inches:
                return "Feet and inches";
            case UnitsEnum.Decimal_Feet:
                return "Feet";
            case UnitsEnum.Meters:
                return "Meters";
            case UnitsEnum.Millimeters:
                return "Millimeters";
            // Any value without a case above, such as a newly added unit, returns "None" instead
            // of throwing.
            default:
                return "None";
        }
    }

    public static string GetLocalizationKey(this SlopeUnitsEnum units)
    {
        switch (units)
        {
            case SlopeUnitsEnum.Degrees:
                return "Degrees";
            case SlopeUnitsEnum.RatioTo10:
                return "Ratio:10";
            case SlopeUnitsEnum.OneToRatio:
                return "1:Ratio";
            case SlopeUnitsEnum.Percentage:
                return "Percentage";
            case SlopeUnitsEnum.Rise1000:
                return "Rise/1000";
            default:
                return "None";
        }
    }
}
