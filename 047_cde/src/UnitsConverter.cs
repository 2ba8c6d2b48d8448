/*
 * Turns stored values into display or input text in the user's chosen units. Lengths arrive in
 * feet, areas in square feet, volumes in cubic feet, angles in degrees and dates as ticks.
 * Overloads without unit arguments read the linear units, angular units and both precisions from
 * the shared settings service on every call, then forward to overloads that take them explicitly.
 * Feet-and-inches lengths are split into whole feet, whole inches and a reduced power-of-two
 * fraction before being assembled into text. Helpers also classify double-valued types and pick
 * the unit caption for a type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ralveto.db;
using static ralveto.Project.Props5;
using aux;
using settings;
using UnityEngine;
using ValueType = ralveto.db.AttribBase.ValueType;

public static class UnitsConverter
{
    /// <summary>
    /// International foot; the area and volume factors are its square and cube, 0.09290304 and
    /// 0.028316846592.
    /// </summary>
    public const double FeetToMeters = 0.3048;
    public const double SqrFeetToSqrMeters = FeetToMeters * FeetToMeters;
    public const double CubFeetToCubMeters = FeetToMeters * FeetToMeters * FeetToMeters;

    /// <summary>
    /// 304.8 millimeters per foot; MillimeterToFeet is its reciprocal.
    /// </summary>
    public const double FeetToMillimeters = FeetToMeters * 1000;
    public const double MillimeterToFeet = 1 / FeetToMillimeters;
    public const double SqrFeetToSqrMillimeters = FeetToMillimeters * FeetToMillimeters;
    public const double CubFeetToCubMillimeters = FeetToMillimeters * FeetToMillimeters * FeetToMillimeters;

    public const double RadiansToDegrees = 180 / Math.PI;
    public const double DegreesToRadians = Math.PI / 180;

    /// <summary>
    /// Float approximation of 1 / FeetToMeters: 3.28084 × 0.3048 is 1.0000000032, not exactly 1.
    /// </summary>
    public const float MetersToFeet = 3.28084f;

    public const int InchesInFeet = 12;
    /// <summary>
    /// Custom .NET pattern of day.month.year and 24-hour time; the ':' is replaced by the current
    /// culture's time separator.
    /// </summary>
    public const string DefaultDateFormat = "dd.MM.yyyy HH:mm";

    public static string MetersCaption => UserText.MetersShort;
    public static string SqrMetersCaption => UserText.SqrMetersShort;
    public static string CubMetersCaption => UserText.CubMetersShort;

    public static string MillimetersCaption => UserText.MillimetersShort;

    public static string InchesCaption => UserText.InchesShort;

    public static string FeetCaption => UserText.FeetShort;
    public static string SqrFeetCaption => UserText.SqrFeetShort;
    public static string CubFeetCaption => UserText.CubFeetShort;

    public static string DegreesCaption => UserText.DegreesShort;
    public static string RadiansCaption => UserText.RadiansShort;

    /// <summary>
    /// Re-read on every access, so each Current* property reflects the settings at the moment of
    /// the call.
    /// </summary>
    static ApplicationOptionsBase settings => SingletonShared<SettingsServiceBase>.Instance.CurrentSettings;
    public static UnitsEnum CurrentLinearUnits => (UnitsEnum)settings.LinearUnits;
    public static AngularUnitsEnum CurrentAngularUnits => (AngularUnitsEnum)settings.AngularUnits;
    public static MeterAccuracyEnum CurrentDecimalPrecision => (MeterAccuracyEnum)settings.DecimalPrecision;
    public static FeetAccuracyEnum CurrentFractionPrecision => (FeetAccuracyEnum)settings.FractionPrecision2;

    /// <summary>
    /// Picks a formatter by value type using the current settings, with unit captions appended.
    /// Bool and Date read the Long side of the value; the numeric types read the Double side.
    /// </summary>
    public static string FormatValueToString(Value value)
    {
        string result = string.Empty;
        var type = value.Type;
        var doubleValue = value.Double;
        var longValue = value.Long;

        switch (type)
        {
            // Any positive Long counts as yes; zero and negatives count as no.
            case var x when x == ralveto.db.AttribBase.ValueType.Bool:
                result = FormatBoolToString(longValue > 0);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Date:
                result = FormatDateToString(longValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Double:
                result = FormatDoubleToString(doubleValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Length:
                result = FormatLengthToString(doubleValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Angle:
                result = FormatAngleToString(doubleValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Area:
                result = FormatAreaFeetToString(doubleValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Volume:
                result = FormatVolumeToString(doubleValue);
                break;
            // Types without a dedicated formatter fall back to the value's own ToString.
            default:
                result = value.ToString();
                break;
        }
        return result;
    }

    /// <summary>
    /// Same dispatch as FormatValueToString, but the numeric unit captions are suppressed so the
    /// text holds only the number.
    /// </summary>
    public static string FormatValueToInputString(this Value value)
    {
        string result = string.Empty;
        var type = value.Type;
        var doubleValue = value.Double;
        var longValue = value.Long;

        switch (type)
        {
            case var x when x == ralveto.db.AttribBase.ValueType.Bool:
                result = FormatBoolToString(longValue > 0);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Date:
                result = FormatDateToString(longValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Double:
                result = FormatDoubleToString(doubleValue);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Length:
                result = FormatLengthToString(doubleValue, false);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Angle:
                result = FormatAngleToString(doubleValue, false);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Area:
                result = FormatAreaFeetToString(doubleValue, false);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Volume:
                result = FormatVolumeToString(doubleValue, false);
                break;
            default:
                result = value.ToString();
                break;
        }
        return result;
    }

    /// <summary>
    /// Same caption-free formatting as FormatValueToInputString, but from a raw union and an
    /// explicit type; unknown types give an empty string.
    /// </summary>
    public static string FormatDoubleLongToString(ralveto.db.AttribBase.ValueType valueType, DoubleLongUnion doubleLong)
    {
        string result;
        switch (valueType)
        {
            case var x when x == ralveto.db.AttribBase.ValueType.Bool:
                result = FormatBoolToString(doubleLong.Long > 0);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Date:
                result = FormatDateToString(doubleLong.Long);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Double:
                result = FormatDoubleToString(doubleLong.Double);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Length:
                result = FormatLengthToString(doubleLong.Double, false);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Angle:
                result = FormatAngleToString(doubleLong.Double, false);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Area:
                result = FormatAreaFeetToString(doubleLong.Double, false);
                break;
            case var x when x == ralveto.db.AttribBase.ValueType.Volume:
                result = FormatVolumeToString(doubleLong.Double, false);
                break;
            default:
                result = string.Empty;
                break;
        }
        return result;
    }

    /// <summary>
    /// Reads nothing from the settings service; every unit and precision choice comes in as an
    /// argument. The Double and Angle cases reuse metersPrecision for their decimal places.
    /// </summary>
    public static string FormatDoubleLongToString_THREAD_SAFE(ralveto.db.AttribBase.ValueType valueType, DoubleLongUnion doubleLong, UnitsEnum units, MeterAccuracyEnum metersPrecision, FeetAccuracyEnum feetPrecision, AngularUnitsEnum anglePrecision)
    {
        switch (valueType)
        {
            case var x when x == ralveto.db.AttribBase.ValueType.Bool:
                return FormatBoolToString(doubleLong.Long > 0);
            case var x when x == ralveto.db.AttribBase.ValueType.Date:
                return FormatDateToString(doubleLong.Long);
            case var x when x == ralveto.db.AttribBase.ValueType.Double:
                return FormatDoubleToString(doubleLong.Double, metersPrecision);
            case var x when x == ralveto.db.AttribBase.ValueType.Length:
                return FormatLengthToString(doubleLong.Double, units, metersPrecision, feetPrecision, false);
            case var x when x == ralveto.db.AttribBase.ValueType.Angle:
                // The argument named anglePrecision is passed here as the target angular units.
                return FormatAngleToString(doubleLong.Double, anglePrecision, metersPrecision, false);
            case var x when x == ralveto.db.AttribBase.ValueType.Area:
                return FormatAreaFeetToString(doubleLong.Double, units, metersPrecision, false);
            case var x when x == ralveto.db.AttribBase.ValueType.Volume:
                return FormatVolumeToString(doubleLong.Double, units, metersPrecision, false);
        }
        return string.Empty;
    }

    public static string FormatBoolToString(bool value)
    {
        return value ? UserText.Yes : UserText.No;
    }

    /// <summary>
    /// new DateTime throws outside the supported tick range, so both bounds are checked first, and
    /// out-of-range input is logged and returns an empty string.
    /// </summary>
    public static string FormatDateToString(long ticks)
    {
        if (ticks < DateTime.MinValue.Ticks)
        {
            Debug.LogErrorFormat("Cannot format date - ticks {0} less than min value {1}", ticks, DateTime.MinValue.Ticks);
            return string.Empty;
        }
        if (ticks > DateTime.MaxValue.Ticks)
        {
            Debug.LogErrorFormat("Cannot format date - ticks {0} more than max value {1}", ticks, DateTime.MaxValue.Ticks);
            return string.Empty;
        }
        // The DateTime has Unspecified kind, which ToLocalTime treats as UTC before shifting to
        // the local zone.
        var date = new DateTime(ticks).ToLocalTime();
        return date.ToString(DefaultDateFormat);
    }

    /// <summary>
    /// '#' places drop trailing zeros, so with "0.##" 2.567 gives "2.57", 2.5 gives "2.5" and 3.0
    /// gives "3".
    /// </summary>
    static readonly Dictionary<MeterAccuracyEnum, string> doubleFormatCache = new Dictionary<MeterAccuracyEnum, string>
    {
        {MeterAccuracyEnum.METER_1, "0"},
        {MeterAccuracyEnum.METER_01, "0.#"},
        {MeterAccuracyEnum.METER_001, "0.##"},
        {MeterAccuracyEnum.METER_0001, "0.###"},
        {MeterAccuracyEnum.METER_00001, "0.####"},
        {MeterAccuracyEnum.METER_000001, "0.#####"},
        {MeterAccuracyEnum.METER_0000001, "0.######"}
    };

    /// <summary>
    /// Used when the precision setting holds a value missing from the table above.
    /// </summary>
    const string doubleFallbackFormat = "0.###";

    public static string FormatDoubleToString(double value)
    {
        var precision = CurrentDecimalPrecision;
        return FormatDoubleToString(value, precision);
    }

    public static string FormatDoubleToString(double value, MeterAccuracyEnum precision)
    {
        if (!doubleFormatCache.TryGetValue(precision, out var format))
        {
            Debug.LogErrorFormat("Invalid value for decimal precision {0} - will use default one", precision);
            format = doubleFallbackFormat;
        }
        
        // The decimal separator follows the current culture.
        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    const string UnitsSuffixFormat = "{0} {1}";

    /// <summary>
    /// Produces the number, a space, then the suffix; a null or empty suffix leaves the bare
    /// number. A two-argument call binds to the overload above, since C# prefers the candidate that
    /// needs no default argument.
    /// </summary>
    public static string FormatDoubleToString(double value, MeterAccuracyEnum precision, string unitsSuffix = null)
    {
        var main = FormatDoubleToString(value, precision);
        if (!String.IsNullOrEmpty(unitsSuffix))
            main = string.Format(UnitsSuffixFormat, main, unitsSuffix);
        return main;
    }


	public static string FormatLengthToString(double feet, bool useDecimalUnitsSuffix = true)
    {
        var units = CurrentLinearUnits;
        var decimalPrecision = CurrentDecimalPrecision;
        var fractionPrecision = CurrentFractionPrecision;
        return FormatLengthToString(feet, units, decimalPrecision, fractionPrecision, useDecimalUnitsSuffix);
    }

    /// <summary>
    /// Returns the number and the caption separately, so a caller can lay them out apart.
    /// </summary>
    public static (string length, string units) FormatLengthAndUnitsToString(double feet)
    {
        var units = CurrentLinearUnits;
        var decimalPrecision = CurrentDecimalPrecision;
        var fractionPrecision = CurrentFractionPrecision;

        return FormatLengthToString(feet, units, decimalPrecision, fractionPrecision);
    }
    /// <summary>
    /// Feet-and-inches text comes back with an empty caption, so no suffix is added even when
    /// requested; the text carries its own ' and " marks.
    /// </summary>
    public static string FormatLengthToString(double feet, UnitsEnum units, MeterAccuracyEnum decimalPrecision, FeetAccuracyEnum fractionPrecision, bool useDecimalUnitsSuffix)
    {
        var (main, add) = FormatLengthToString(feet, units, decimalPrecision, fractionPrecision);
        if (useDecimalUnitsSuffix && !String.IsNullOrEmpty(add))
            main = string.Format(UnitsSuffixFormat, main, add);
        return main;
    }

    /// <summary>
    /// Input fields get Decimal_Feet in place of Default and Meters in place of Millimeters, so the
    /// millimeter branch and the fallback branch below are not reached from here.
    /// </summary>
    public static (string main, string units) FormatLengthForInputField(double feet)
    {
        var units = CurrentLinearUnits switch
        {
            UnitsEnum.Default => UnitsEnum.Decimal_Feet,
            UnitsEnum.Millimeters => UnitsEnum.Meters,
            _ => CurrentLinearUnits
        };
        var decimalPrecision = CurrentDecimalPrecision;
        var fractionPrecision = CurrentFractionPrecision;
        return FormatLengthToString(feet, units, decimalPrecision, fractionPrecision);
    }

    /// <summary>
    /// Core length formatter; the other length overloads end here.
    /// </summary>
    public static (string main, string units) FormatLengthToString(double feet, UnitsEnum units, MeterAccuracyEnum decimalPrecision, FeetAccuracyEnum fractionPrecision)
    {
        if (units == UnitsEnum.FeetInch)
        {
            var main = FormatFeetToFeetInchesString(feet, fractionPrecision);
            return (main, string.Empty);
        }
        else if (units == UnitsEnum.Decimal_Feet)
        {
            return (FormatDoubleToString(feet, decimalPrecision), FeetCaption);
        }
        else if (units == UnitsEnum.Meters)
        {
            return (FormatDoubleToString(FeetToMeters * feet, decimalPrecision), MetersCaption);
        }
        else if (units == UnitsEnum.Millimeters)
        {
            // Millimeters ignore the precision setting and always round to whole units: 1 ft is
            // 304.8 mm, shown as "305".
            return (FormatDoubleToString(FeetToMillimeters * feet, MeterAccuracyEnum.METER_1), MillimetersCaption);
        }
        else
        {
            // Default and any unlisted units show raw feet with no caption.
            return (FormatDoubleToString(feet, decimalPrecision), string.Empty);
        }
    }
    
    public static string FormatAngleToString(double degrees, bool useUnitsSuffix = true)
    {
        var units = CurrentAngularUnits;
        var decimalPrecision = CurrentDecimalPrecision;
        return FormatAngleToString(degrees, units, decimalPrecision, useUnitsSuffix);
    }

    /// <summary>
    /// Angles share the decimal precision setting with lengths. Units other than degrees or radians
    /// give plain degrees without a caption, whatever useUnitsSuffix says.
    /// </summary>
    public static string FormatAngleToString(double degrees, AngularUnitsEnum targetUnits, MeterAccuracyEnum precision, bool useUnitsSuffix = true)
    {
        if (targetUnits == AngularUnitsEnum.Degrees)
        {
            return FormatDoubleToString(degrees, precision, useUnitsSuffix ? DegreesCaption : null);
        }
        else if (targetUnits == AngularUnitsEnum.Radians)
        {
            // For example, 180 degrees becomes π, shown as "3.14" at two decimal places.
            return FormatDoubleToString(DegreesToRadians * degrees, precision, useUnitsSuffix ? RadiansCaption : null);
        }
        else
        {
            return FormatDoubleToString(degrees, precision);
        }
    }

    public static string FormatAreaFeetToString(double squareFeet, bool useUnitsSuffix = true)
    {
        var units = CurrentLinearUnits;
        var decimalPrecision = CurrentDecimalPrecision;
        return FormatAreaFeetToString(squareFeet, units, decimalPrecision, useUnitsSuffix );
    }

    /// <summary>
    /// Millimeter settings still show square meters. Default and unlisted units show raw square
    /// feet with no caption.
    /// </summary>
    public static string FormatAreaFeetToString(double squareFeet, UnitsEnum units, MeterAccuracyEnum precision, bool useUnitsSuffix = true)
    {
        if (units == UnitsEnum.FeetInch || units == UnitsEnum.Decimal_Feet)
        {
            return FormatDoubleToString(squareFeet, precision, useUnitsSuffix ? SqrFeetCaption : null);
		}
		else if (units == UnitsEnum.Meters || units == UnitsEnum.Millimeters)
		{
			// For example, 100 sq ft × 0.09290304 = 9.290304, shown as "9.29" at two decimal
			// places.
			return FormatDoubleToString(SqrFeetToSqrMeters * squareFeet, precision, useUnitsSuffix ? SqrMetersCaption : null);
		}
		else
		{
			return FormatDoubleToString(squareFeet, precision);
		}
    }

    public static string FormatVolumeToString(double cubicFeet, bool useUnitsSuffix = true)
    {
        var units = CurrentLinearUnits;
        var decimalPrecision = CurrentDecimalPrecision;
        return FormatVolumeToString(cubicFeet, units, decimalPrecision, useUnitsSuffix);
    }

    public static string FormatVolumeToString(double cubicFeet, UnitsEnum units, MeterAccuracyEnum precision, bool useUnitsSuffix = true)
    {
        if (units == UnitsEnum.FeetInch || units == UnitsEnum.Decimal_Feet)
        {
            return FormatDoubleToString(cubicFeet, precision, useUnitsSuffix ? CubFeetCaption : null);
		}
		else if (units == UnitsEnum.Meters || units == UnitsEnum.Millimeters)
		{
			// For example, 100 cu ft × 0.028316846592 ≈ 2.8317, shown as "2.83" at two decimal
			// places.
			return FormatDoubleToString(CubFeetToCubMeters * cubicFeet, precision, useUnitsSuffix ? CubMetersCaption : null);
		}
		else
		{
			return FormatDoubleToString(cubicFeet, precision);
		}
    }

    /// <summary>
    /// Maps each fraction setting to the inch denominator; FEET_1 maps to 0, meaning no fractional
    /// inches.
    /// </summary>
    static readonly Dictionary<FeetAccuracyEnum, uint> fractionPrecisionCache = new Dictionary<FeetAccuracyEnum, uint>
    {
        {FeetAccuracyEnum.FEET_1, 0},
        {FeetAccuracyEnum.FEET_INCH_1, 1},
        {FeetAccuracyEnum.FEET_INCH_2, 2},
        {FeetAccuracyEnum.FEET_INCH_4, 4},
        {FeetAccuracyEnum.FEET_INCH_8, 8},
        {FeetAccuracyEnum.FEET_INCH_16, 16},
        {FeetAccuracyEnum.FEET_INCH_32, 32},
        {FeetAccuracyEnum.FEET_INCH_64, 64},
        {FeetAccuracyEnum.FEET_INCH_128, 128},
        {FeetAccuracyEnum.FEET_INCH_256, 256}
    };

    /// <summary>
    /// An unknown setting logs an error and uses denominator 1, which yields whole inches only.
    /// </summary>
    static uint GetPrecision(FeetAccuracyEnum precision)
    {
        if (!fractionPrecisionCache.TryGetValue(precision, out var value))
        {
            Debug.LogErrorFormat("Invalid value for fraction precision {0} - will use default one", precision);
            value = 1;
        }
        return value;
    }

    /// <summary>
    /// Expresses the whole length in inches, with the feet part left at zero.
    /// </summary>
    static string FormatFeetToInchesString(double feet, FeetAccuracyEnum accuracy)
    {
        var isNegative = feet < 0;

        GetInchesParts(feet * InchesInFeet, accuracy, out var inchesInt, out var inchParts, out var precision);

        return FormatFeetInchesParts(isNegative, 0, inchesInt, inchParts, precision);
    }

    static string FormatFeetToFeetInchesString(double feet, FeetAccuracyEnum accuracy)
    {
        var isNegative = feet < 0;
        // Whole-feet precision skips the inch split entirely.
        if (accuracy == FeetAccuracyEnum.FEET_1)
        {
            // Rounding is banker's rounding on the magnitude: 2.5 ft gives 2', 3.5 ft gives 4'.
            var feetIntOnly = (long)Math.Round(Math.Abs(feet), MidpointRounding.ToEven);
            return FormatFeetInchesParts(isNegative, feetIntOnly, 0, 0, 0);
        }
        GetFeetInchesParts(feet, accuracy, out var feetInt, out var inchesInt, out var inchParts, out var precision);
        return FormatFeetInchesParts(isNegative, feetInt, inchesInt, inchParts, precision);
    }

    /// <summary>
    /// Works on the magnitude; the sign is handled by the caller. Whole feet come from Floor, and
    /// the leftover fraction of a foot is converted to inches.
    /// </summary>
    static void GetFeetInchesParts(double feet, FeetAccuracyEnum accuracy, out long feetInt, out long inchesInt,
                                   out uint inchParts, out uint precision)
    {
        var abs = Math.Abs(feet);

        feetInt = (long)Math.Floor(abs);
        var roundedFeet = abs - feetInt;
        GetInchesParts(roundedFeet * InchesInFeet, accuracy, out inchesInt, out inchParts, out precision);
        // Inch rounding can reach 12. For example, 4.999 ft at 1/16 gives 11 inches and 15.808/16,
        // which rounds to 16/16. That carries to 12 inches, which carries again to 5' 0".
        if (inchesInt >= InchesInFeet)
        {
            inchesInt -= InchesInFeet;
            feetInt += 1;
        }
    }

    /// <summary>
    /// Splits inches into a whole part and a fraction numerator over the chosen denominator, then
    /// reduces that fraction.
    /// </summary>
    static void GetInchesParts(double inches, FeetAccuracyEnum accuracy, out long inchesInt, out uint inchParts,
                               out uint precision)
    {
        inchesInt = (long)Math.Floor(inches);
        precision = GetPrecision(accuracy);
        // Banker's rounding: 8 × 0.3125 = 2.5 rounds to 2, so 0.3125 inch at 1/8 becomes 2/8.
        inchParts = (uint)Math.Round((precision) * (inches - inchesInt), MidpointRounding.ToEven);
        // A numerator equal to the denominator becomes one more whole inch. The precision > 0 test
        // keeps the FEET_1 case, where the numerator is always 0, out of this carry.
        if (precision > 0 && inchParts >= precision)
        {
            inchParts -= precision;
            inchesInt += 1;
        }
        // Halves numerator and denominator while the numerator is even, e.g. 8/16 → 4/8 → 2/4 →
        // 1/2. The zero check stops an endless loop, since 0 is always even.
        if (inchParts > 0)
        {
            while (inchParts % 2 == 0)
            {
                inchParts /= 2;
                precision /= 2;
            }
        }
    }

    /// <summary>
    /// Builds text such as 5' - 3 1/4" for (5, 3, 1, 4), 7" for inches only, or 1/2" for a fraction
    /// only.
    /// </summary>
    static string FormatFeetInchesParts(bool isNegative, long feetInt, long inchesInt, uint inchParts, uint precision)
    {
        using var builderWrapper = new SharedStringBuilder(out var builder);

        // A minus sign is written only when some part is non-zero, so a value that rounds to
        // nothing never shows as "-0'".
        if (isNegative && (feetInt > 0 || inchesInt > 0 || inchParts > 0))
            builder.Append('-');

        if (feetInt > 0)
        {
            builder.Append(feetInt);
            builder.Append('\'');
            // The " - " separator appears only when inches or a fraction follow the feet.
            if (inchesInt > 0 || inchParts > 0)
            {
                builder.Append(' ');
                builder.Append('-');
                builder.Append(' ');
            }
        }

        // A following fraction takes a space, and the closing " mark goes after the fraction
        // instead.
        if (inchesInt > 0)
        {
            builder.Append(inchesInt);
            if (inchParts > 0)
                builder.Append(' ');
            else
                builder.Append('"');
        }
        if (inchParts > 0)
        {
            builder.Append(inchParts);
            builder.Append('/');
            builder.Append(precision);
            builder.Append('"');
        }
        // Every part is zero, which is also reached for negative values that round to zero.
        if (builder.Length == 0)
            return "0'";

        return builder.ToString();
    }

    /// <summary>
    /// True for the value types whose payload is read from the Double side of a value.
    /// </summary>
    public static bool IsDouble(this ValueType valueType)
    {
        switch (valueType)
        {
            case ValueType.Double:
            case ValueType.Angle:
            case ValueType.Length:
            case ValueType.Area:
            case ValueType.Volume:
                return true;
        }
        return false;
    }
    /// <summary>
    /// The same classification for search-condition data types, where length is named Linear.
    /// </summary>
    public static bool IsDouble(this ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum type)
    {
        switch (type)
        {
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Double:
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Linear:
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Area:
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Volume:
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Angle:
                return true;
        }
        return false;
    }

    /// <summary>
    /// The parameter named CurrentLinearUnits hides the property of the same name, but the angle
    /// branch still reads the angular units from settings. FeetInch and unlisted units get an empty
    /// length suffix. Millimeters give square or cubic meters for area and volume, matching the
    /// formatters above.
    /// </summary>
    public static string GetCurrentUnitsSuffix(ValueType valueType, UnitsEnum CurrentLinearUnits)
    {
        string suffix = String.Empty;

        if (valueType == ValueType.Length)
        {
            if (CurrentLinearUnits == UnitsEnum.Default || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
                suffix = FeetCaption;
            else if (CurrentLinearUnits == UnitsEnum.Meters)
                suffix = MetersCaption;
            else if (CurrentLinearUnits == UnitsEnum.Millimeters)
                suffix = MillimetersCaption;
        }
        else if (valueType == ValueType.Angle)
        {
            if (CurrentAngularUnits == AngularUnitsEnum.Degrees)
                suffix = DegreesCaption;
            else if (CurrentAngularUnits == AngularUnitsEnum.Radians)
                suffix = RadiansCaption;
        }
        else if (valueType == ValueType.Area)
        {
            if (CurrentLinearUnits == UnitsEnum.Default || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
                suffix = SqrFeetCaption;
            else if (CurrentLinearUnits == UnitsEnum.Meters || CurrentLinearUnits == UnitsEnum.Millimeters)
                suffix = SqrMetersCaption;
        }
        else if (valueType == ValueType.Volume)
        {
            if (CurrentLinearUnits == UnitsEnum.Default || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
                suffix = CubFeetCaption;
            else if (CurrentLinearUnits == UnitsEnum.Meters || CurrentLinearUnits == UnitsEnum.Millimeters)
                suffix = CubMetersCaption;
        }

        return suffix;
    }

    /// <summary>
    /// Uses the linear units from the current settings.
    /// </summary>
    public static string GetCurrentUnitsSuffix(this ValueType valueType)
    {
        return GetCurrentUnitsSuffix(valueType, CurrentLinearUnits);
    }


    /// <summary>
    /// Counts only Default and Decimal_Feet as feet, so FeetInch returns false.
    /// </summary>
    public static bool IsCurrentUnitsFeets()
    {
        bool result = false;

        var CurrentLinearUnits = settings.LinearUnits.Value;

        if (CurrentLinearUnits == UnitsEnum.Default || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
            result = true;

        return result;
    }

    /// <summary>
    /// Collapses every linear setting into two choices; FeetInch and Millimeters both map to
    /// Meters.
    /// </summary>
    public static UnitsEnum GetCurrentUnitsAsFeetMeters()
    {
        if (IsCurrentUnitsFeets())
            return UnitsEnum.Decimal_Feet;
        return UnitsEnum.Meters;
    }
}
