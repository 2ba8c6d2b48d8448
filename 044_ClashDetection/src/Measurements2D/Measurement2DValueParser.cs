/*
 * Parses typed segment lengths for page units and scene units, choosing a parser by unit and
 * reporting success through a bool, with the number in an out parameter. Unsupported units log an
 * error and return false with the output left at zero.
 */
namespace Measurements2D
{
    public class Measurement2DValueParser
    {
        public static bool TryParsePageSegmentLength(string strValue, ePageUnits units, out double valueInPageUnits)
        {
            bool success = false;
            valueInPageUnits = 0;

            switch (units)
            {
                case ePageUnits.inch:
                    success = DoubleParser.TryParse(strValue, out valueInPageUnits);
                    break;

                case ePageUnits.foot_inch:
                    success = InchPartsToDoubleParser.TryParse(strValue, out double valueInchesParts);
                    // The parsed inch-parts value is multiplied by 12, so a parsed 2.5 is returned
                    // as 30.
                    if (success)
                        valueInPageUnits = valueInchesParts * 12d;
                    break;

                default:
                    UnityEngine.Debug.LogError($"Failed to parse - unknown units {units}");
                    break;
            }

            return success;
        }

        public static bool TryParseSceneSegmentLength(string strValue, eSceneUnits units, out double valueInSceneUnits)
        {
            bool success = false;
            valueInSceneUnits = 0;

            switch (units)
            {
                case eSceneUnits.mm:
                case eSceneUnits.cm:
                case eSceneUnits.m:
                    success = DoubleParser.TryParse(strValue, out valueInSceneUnits);
                    break;

                // Inch scene units use the same inch-parts parser and the same factor of 12 as the
                // page foot_inch case.
                case eSceneUnits.inch:
                    success = InchPartsToDoubleParser.TryParse(strValue, out double valueInchesParts);
                    if (success)
                        valueInSceneUnits = valueInchesParts * 12d;
                    break;

                case eSceneUnits.foot_inch:
                    // Feet-inch input goes straight to its own parser with no scaling.
                    success = FeetInchPartsToDoubleParser.TryParse(strValue, out valueInSceneUnits);
                    break;


                default:
                    UnityEngine.Debug.LogError($"Failed to parse - unknown units {units}");
                    break;
            }

            return success;
        }
    }
}
