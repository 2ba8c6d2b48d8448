// Written from its callers: the ePageUnits values they name.
public enum ePageUnits
{
    Feet,
    Inches,
    Meter,
    Millimeters,
    foot_inch,
    inch,
}
