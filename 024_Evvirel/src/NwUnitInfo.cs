/*
 * Maps the active Navisworks document's length unit to the exporter's unit enum and carries the
 * angular unit alongside it. The base class is built from GetUnits, so a document must be open
 * when an instance is created. Units missing from the switch fall back to feet.
 */
using vimexp;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Evvirel
{
    public class NwUnitInfo : UnitInfo
    {
        public NwUnitInfo(nwEAngularUnits angularUnits) : base(GetUnits())
        {
            AngularUnits = angularUnits;
        }

        public nwEAngularUnits AngularUnits { get; }

        public static vim.Units GetUnits()
        {
            switch (Application.ActiveDocument.Units)
            {
                case Autodesk.Navisworks.Api.Units.Meters:
                    return vim.Units.meter;
                case Autodesk.Navisworks.Api.Units.Centimeters:
                    return vim.Units.centimeter;
                case Autodesk.Navisworks.Api.Units.Millimeters:
                    return vim.Units.millimeter;
                case Autodesk.Navisworks.Api.Units.Feet:
                    return vim.Units.foot;
                case Autodesk.Navisworks.Api.Units.Inches:
                    return vim.Units.inch;
                case Autodesk.Navisworks.Api.Units.Yards:
                    return vim.Units.yard;
                case Autodesk.Navisworks.Api.Units.Kilometers:
                    return vim.Units.kilometer;
                case Autodesk.Navisworks.Api.Units.Microinches:
                    return vim.Units.microinch;
                case Autodesk.Navisworks.Api.Units.Micrometers:
                    return vim.Units.micrometer;
                case Autodesk.Navisworks.Api.Units.Miles:
                    return vim.Units.mile;
                case Autodesk.Navisworks.Api.Units.Mils:
                    return vim.Units.mil;
                default:
                    return vim.Units.foot;
            }
        }

        public static double GetUnitsScale()
        {
            // Reads the document's units on every call, so the scale follows any unit change.
            return GetScale(GetUnits());
        }
    }

}
