/*
 * Gives the vimexp scene the unit system of the active Rhino document, converting Rhino's model
 * unit value to vim.Units.
 */
using vimexp;

namespace Evvirel
{
    internal sealed class RhinoUnitInfo : UnitInfo
    {
        public RhinoUnitInfo() : base(GetUnits())
        {
        }

        /// <summary>
        /// Every Rhino unit without its own case, Feet and None included, falls to Foot;
        /// RhinoDoc.ActiveDoc is read directly, so an active document is required.
        /// </summary>
        public static vim.Units GetUnits()
        {
            switch (Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                case Rhino.UnitSystem.Inches:
                    return vim.Units.Inch;

                case Rhino.UnitSystem.Yards:
                    return vim.Units.Yard;

                case Rhino.UnitSystem.Microinches:
                    return vim.Units.Microinch;

                case Rhino.UnitSystem.Centimeters:
                    return vim.Units.Cm;

                case Rhino.UnitSystem.Millimeters:
                    return vim.Units.Mm;

                case Rhino.UnitSystem.Meters:
                    return vim.Units.Meter;

                case Rhino.UnitSystem.Kilometers:
                    return vim.Units.Km;

                case Rhino.UnitSystem.Microns:
                    return vim.Units.Micron;

                default:
                    return vim.Units.Foot;
            }
        }
    }
}
