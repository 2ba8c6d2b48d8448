// Written from its callers: the eSceneUnits values they name.
public enum eSceneUnits
{
    CanadianInches,
    Centimeter,
    DecimalFeet,
    Feet,
    FeetAndInches,
    Inches,
    Meter,
    Meters,
    Millimeters,
    cm,
    foot_inch,
    inch,
    m,
    mm,
}
