// Stand-in for Tekla.Structures.Datatype (Tekla Open API): distances in the current unit type.
using System;
using System.Globalization;

namespace Tekla.Structures.Datatype
{
    public struct Distance
    {
        public enum UnitType { MILLIMETER, CENTIMETER, METER, INCH, FOOT, Millimeter = MILLIMETER, Centimeter = CENTIMETER, Meter = METER, Inch = INCH, Foot = FOOT }
        /// <summary>The unit type of the user interface; millimetres unless the host sets it.</summary>
        public static UnitType CurrentUnitType { get; set; } = UnitType.MILLIMETER;
        /// <summary>Value in millimetres.</summary>
        public double Millimeters;
        public Distance(double millimeters) { Millimeters = millimeters; }
        double InCurrentUnits()
        {
            switch (CurrentUnitType)
            {
                case UnitType.CENTIMETER: return Millimeters / 10;
                case UnitType.METER: return Millimeters / 1000;
                case UnitType.INCH: return Millimeters / 25.4;
                case UnitType.FOOT: return Millimeters / 304.8;
                default: return Millimeters;
            }
        }
        public string ToDecimalString() => InCurrentUnits().ToString("0.##", CultureInfo.InvariantCulture);
        public string ToFractionalFeetAndInchesString()
        {
            double inches = Millimeters / 25.4;
            int feet = (int)Math.Floor(inches / 12);
            double rest = inches - feet * 12;
            int sixteenths = (int)Math.Round(rest * 16);
            int whole = sixteenths / 16, frac = sixteenths % 16;
            string f = frac == 0 ? "" : " " + (frac % 8 == 0 ? "1/2" : frac % 4 == 0 ? (frac / 4) + "/4" : frac % 2 == 0 ? (frac / 2) + "/8" : frac + "/16");
            return $"{feet}'-{whole}{f}\"";
        }
    }
}
