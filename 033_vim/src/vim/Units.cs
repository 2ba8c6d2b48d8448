// Written for the build: vim.Units, the length unit of a model file (UnitTransform.units, field 1,
// default 3 = Meters). The upper-case names are the same values as spelled by the CAD plug-ins.
namespace vim
{
    public enum Units
    {
        Inches = 0,
        Feet = 1,
        Millimeters = 2,
        Meters = 3,
        Centimeters = 4,
        Kilometers = 5,
        Yards = 6,
        Miles = 7,
        Micrometers = 8,
        Mils = 9,
        Microinches = 10,

        INCH = Inches, FEET = Feet, MILLIMETER = Millimeters, METER = Meters, CENTIMETER = Centimeters,
        KILOMETER = Kilometers, YARD = Yards, MILE = Miles, MICROMETER = Micrometers, MIL = Mils, MICROINCH = Microinches,
        Centi = Centimeters, Kilo = Kilometers, Micro = Micrometers, MicroInches = Microinches,
        // the Navisworks plug-in's names (024 NwUnitInfo)
        inch = Inches, foot = Feet, millimeter = Millimeters, meter = Meters, centimeter = Centimeters,
        kilometer = Kilometers, yard = Yards, mile = Miles, micrometer = Micrometers, mil = Mils, microinch = Microinches,
        // the unit systems SharedGui's point-cloud spacing names pick: feet, else millimetres
        IMPERIAL = Feet, METRIC = Millimeters,
        // vimexp's names (UnitInfo scales, the model record's default Metric).
        vim_in = Inches, vim_ft = Feet, vim_mm = Millimeters, vim_m = Meters, vim_cm = Centimeters, vim_km = Kilometers,
        vim_yd = Yards, vim_mile = Miles, vim_um = Micrometers, vim_mil = Mils, vim_nmile = 11, Metric = Meters,
        // 007 (MicroStation) names.
        mm = Millimeters, Mm = Millimeters, cm = Centimeters, m = Meters, in_ = Inches, ft = Feet,
        // the Rhino plug-in's (051 RhinoUnitInfo) names
        Inch = Inches, Foot = Feet, Yard = Yards, Microinch = Microinches, Cm = Centimeters, Meter = Meters, Km = Kilometers, Micron = Micrometers,
    }
}
