/*
 * Maps the FBX scene's unit name to an engine unit and passes it to the base unit info, logging
 * the chosen unit. The match ignores case, and unrecognised names fall back to feet.
 */
using FbxWrapper;
using amazon.lib;
using vim;
using vimexp;
using Scene = FbxWrapper.Scene;

namespace ImportFBX;

public sealed class FbxUnitInfo:UnitInfo
{
    public FbxUnitInfo(Scene model) : base(GetUnits(model))
    {
        Log.Write($"Unit : [{Units}]");
    }
    public static Units GetUnits(Scene model)
    {
        // Lowercasing makes the match case-insensitive, so "Meters" and "METERS" both map to
        // Units.Meters.
        var u = model.UnitType.ToLower();

        switch(u)
        {
        case "feet":
            return Units.Feet;
        case "meters":
            return Units.Meters;
        case "millimeters":
            return Units.Millimeters;
        case "inches":
            return Units.Inches;
        case "centimeters":
            return Units.Centimeters;
        case "miles":
            return Units.Miles;
        // For example, "yards" logs a warning and is treated as feet.
        default:
            Log.Write($"unknown units '{u}'");
            return Units.Feet;
        }
    }
}
