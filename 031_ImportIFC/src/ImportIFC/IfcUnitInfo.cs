/*
 * Reads the unit assignment of an IFC model and turns it into the length, area and volume units
 * the exporter uses. GetUnits takes the first IfcProject instance, loads its units into a
 * dictionary keyed by unit type, and maps the length, area and volume entries to vim.Units values.
 * Create then builds the unit info from those values and keeps the raw dictionary alongside.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ImportIFC.RDF;
using IfcEngine;
namespace ImportIFC
{
    public sealed class IfcUnitInfo : vimexp.UnitInfo
    {
        /// <summary>
        /// Area and volume units are expressed as the matching length unit, so each factor is that
        /// unit's scale raised to the dimension. If GetScale gives 0.001 for millimetres, a
        /// square-millimetre unit yields 0.000001 and a cubic-millimetre unit yields 0.000000001.
        /// </summary>
        public IfcUnitInfo(vimexp.CustomUnits units): base(units.Linear)
        {
            AreaScale = Math.Pow(GetScale(units.Area), 2);
            VolumeScale = Math.Pow(GetScale(units.Volume), 3);
        }

        public double AreaScale { get; }
        public double VolumeScale { get; }
        /// <summary>
        /// Set only through the object initializer in Create, after the constructor has run.
        /// </summary>
        public IReadOnlyDictionary<string, IfcUnit> UnitsCollection { get; private init; }

        public static (vimexp.CustomUnits, IReadOnlyDictionary<string, IfcUnit>) GetUnits(IfcModel model)
        {
            const string projectType = "IfcProject";
            // Element 0 of the IfcProject extent is taken as the project; the type name is passed
            // to the engine as UTF-16 bytes.
            Engine.engiGetAggrElement(Engine.sdaiGetEntityExtentBN(model.ModelPtr, Encoding.Unicode.GetBytes(projectType)), 0, Engine.sdaiINSTANCE, out var ifcProject);
            var unitsCollection = IfcUnit.LoadUnits(model.ModelPtr, ifcProject);

            unitsCollection.TryGetValue("LENGTHUNIT", out var linUnit);
            unitsCollection.TryGetValue("AREAUNIT", out var areaUnit);
            unitsCollection.TryGetValue("VOLUMEUNIT", out var volumeUnit);

            // A unit type absent from the dictionary falls back to metres, whereas a present but
            // unrecognised unit name maps to feet in the Get*Units methods.
            var lenUnits = linUnit != null ? GetLinearUnits(linUnit) : vim.Units.Meters;
            var areaUnits = areaUnit != null ? GetAreaUnits(areaUnit) : vim.Units.Meters;
            var volUnits = volumeUnit != null ? GetVolumeUnits(volumeUnit) : vim.Units.Meters;
            var units = new vimexp.CustomUnits(lenUnits, areaUnits, volUnits);
            return (units, unitsCollection);
        }

        public static IfcUnitInfo Create(IfcModel model)
        {
            var (units, unitsCollection) = GetUnits(model);
            return new IfcUnitInfo(units) { UnitsCollection = unitsCollection };
        }

        /// <summary>
        /// Name and prefix are compared upper-cased, so "metre" with prefix "milli" gives
        /// Millimeters. A prefix is considered only for METRE, and for MICRO on INCH, which yields
        /// Mils. Any other name, including null, falls to Feet.
        /// </summary>
        private static vim.Units GetLinearUnits(IfcUnit unit)
        {
            var prefix = unit?.Prefix?.ToUpper();
            switch (unit?.Name?.ToUpper())
            {
                case "METRE" when prefix == "MILLI":
                    return vim.Units.Millimeters;
                case "METRE" when prefix == "CENTI":
                    return vim.Units.Centimeters;
                case "METRE" when prefix == "KILO":
                    return vim.Units.Kilometers;
                case "METRE" when prefix == "MICRO":
                    return vim.Units.Micrometers;
                case "METRE":
                    return vim.Units.Meters;
                case "INCH" when prefix == "MICRO":
                    return vim.Units.Mils;
                case "INCH":
                    return vim.Units.Inches;
                case "YARD":
                    return vim.Units.Yards;
                case "MILE":
                    return vim.Units.Miles;
                default:
                    return vim.Units.Feet;
            }
        }

        /// <summary>
        /// Maps an area unit to the length unit it is the square of, so that the constructor can
        /// square that unit's scale. For example, SQUARE METRE with CENTI gives Centimeters.
        /// </summary>
        private static vim.Units GetAreaUnits(IfcUnit unit)
        {
            var prefix = unit?.Prefix?.ToUpper();
            switch (unit?.Name?.ToUpper())
            {
                case "SQUARE METRE" when prefix == "MILLI":
                    return vim.Units.Millimeters;
                case "SQUARE METRE" when prefix == "CENTI":
                    return vim.Units.Centimeters;
                case "SQUARE METRE" when prefix == "KILO":
                    return vim.Units.Kilometers;
                case "SQUARE METRE" when prefix == "MICRO":
                    return vim.Units.Micrometers;
                case "SQUARE METRE":
                    return vim.Units.Meters;
                case "SQUARE INCH" when prefix == "MICRO":
                    return vim.Units.Mils;
                case "SQUARE INCH":
                    return vim.Units.Inches;
                case "SQUARE YARD":
                    return vim.Units.Yards;
                case "SQUARE MILE":
                    return vim.Units.Miles;
                default:
                    return vim.Units.Feet;
            }
        }

        /// <summary>
        /// Same mapping for volume, whose scale the constructor cubes; CUBIC YARD gives Yards, and
        /// unknown names also give Feet.
        /// </summary>
        private static vim.Units GetVolumeUnits(IfcUnit unit)
        {
            var prefix = unit?.Prefix?.ToUpper();
            switch (unit?.Name?.ToUpper())
            {
                case "CUBIC METRE" when prefix == "MILLI":
                    return vim.Units.Millimeters;
                case "CUBIC METRE" when prefix == "CENTI":
                    return vim.Units.Centimeters;
                case "CUBIC METRE" when prefix == "KILO":
                    return vim.Units.Kilometers;
                case "CUBIC METRE" when prefix == "MICRO":
                    return vim.Units.Micrometers;
                case "CUBIC METRE":
                    return vim.Units.Meters;
                case "CUBIC INCH" when prefix == "MICRO":
                    return vim.Units.Mils;
                case "CUBIC INCH":
                    return vim.Units.Inches;
                case "CUBIC YARD":
                    return vim.Units.Yards;
                case "CUBIC MILE":
                    return vim.Units.Miles;
                default:
                    return vim.Units.Feet;
            }
        }
    }
}
